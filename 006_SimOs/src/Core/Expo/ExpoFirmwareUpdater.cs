using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Exceptions;

namespace SimOs.Core.Expo;

/// <summary>
/// Asks which wheel bases need new firmware and writes it to them.
/// 
/// One write at a time: <see cref="UpdateAllAsync"/> queues rather than
/// parallelising, so several bases update one after another.
/// 
/// Nothing device-shaped lives here: finding and writing both go through
/// <see cref="IExpoFirmwareFlasher"/>.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class ExpoFirmwareUpdater : IDisposable
{
    private readonly IExpoFirmwareFlasher _flasher;
    private readonly ILoggerAdapter<ExpoFirmwareUpdater> _logger;
    /// <summary>
    /// Count 1 of 1: at most one flash holds the gate; Dispose while a write waits would leave it
    /// faulting.
    /// </summary>
    private readonly SemaphoreSlim _oneWriteAtATime = new(1, 1);

    public ExpoFirmwareUpdater(IExpoFirmwareFlasher flasher, ILoggerAdapter<ExpoFirmwareUpdater> logger)
    {
        _flasher = flasher ?? throw new ArgumentNullException(nameof(flasher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Releases the single-flight gate.</summary>
    public void Dispose() => _oneWriteAtATime.Dispose();

    /// <summary>
    /// Every base Studio can see, each with how its firmware stands — current,
    /// behind, or unknown. One frame; it does not poll.
    /// </summary>
    public IReadOnlyList<ExpoFirmwareCandidate> Survey() => _flasher.Survey();

    /// <summary>
    /// Writes one base.
    /// 
    /// The gate is held for the whole flash. A base that was written but did
    /// not reconnect is reported as a success with a warning rather than as a
    /// failure.
    /// </summary>
    public async Task<ExpoFirmwareOutcome> UpdateAsync(
        ExpoFirmwareCandidate candidate,
        IProgress<ProgressReport> progress)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(progress);

        // One write at a time: two flashes in flight would walk one into the
        // other.
        await _oneWriteAtATime.WaitAsync().ConfigureAwait(false);

        try
        {
            // Progress goes straight to the flasher; this class reports nothing to it itself.
            await _flasher.FlashAsync(candidate, progress).ConfigureAwait(false);

            _logger.LogInformation(
                "Expo firmware update finished on '{0}' (serial '{1}').",
                candidate.Model,
                candidate.Serial);

            // Success carries an empty Failure and the default empty Warning.
            return new ExpoFirmwareOutcome(candidate.Serial, candidate.Model, true, string.Empty);
        }
        catch (WheelReconnectNotObservedException e)
        {
            // Not a failure: the write landed. What Studio could not do was
            // watch the base come back.
            _logger.LogWarning(
                "Expo firmware written to '{0}' (serial '{1}'), but it did not reconnect: {2}",
                candidate.Model,
                candidate.Serial,
                e.Message);

            // Succeeded stays true; the reconnect message goes in Warning, not Failure.
            return new ExpoFirmwareOutcome(candidate.Serial, candidate.Model, true, string.Empty, e.Message);
        }
        catch (Exception e)
        {
            _logger.LogError(
                "Expo firmware update failed on '{0}' (serial '{1}'): {2}",
                candidate.Model,
                candidate.Serial,
                e.Message);

            return new ExpoFirmwareOutcome(candidate.Serial, candidate.Model, false, e.Message);
        }
        finally
        {
            // Released in finally so a throwing flash never leaves later bases waiting forever.
            _oneWriteAtATime.Release();
        }
    }

    /// <summary>
    /// Writes every base whose firmware is behind, one at a time.
    /// 
    /// <paramref name="progressFor"/> names each base's report so the caller can
    /// show one progress line per device. <paramref name="completed"/> fires as
    /// each base finishes.
    /// </summary>
    public async Task<IReadOnlyList<ExpoFirmwareOutcome>> UpdateAllAsync(
        Func<ExpoFirmwareCandidate, IProgress<ProgressReport>> progressFor,
        Action<ExpoFirmwareOutcome>? completed = null)
    {
        ArgumentNullException.ThrowIfNull(progressFor);

        // Filtered from one survey up front; a base that falls behind mid-run is not added.
        List<ExpoFirmwareCandidate> outdated = [];

        // Only Outdated bases; Unknown and Current are skipped via NeedsUpdate.
        foreach (ExpoFirmwareCandidate candidate in _flasher.Survey())
        {
            if (candidate.NeedsUpdate)
                outdated.Add(candidate);
        }

        List<ExpoFirmwareOutcome> outcomes = [];

        // Queued rather than handed off: each waits its turn behind the gate
        // in UpdateAsync.
        foreach (ExpoFirmwareCandidate candidate in outdated)
        {
            // Re-read from the bus by serial, so the write goes to the base as
            // it stands now; an unmatched base keeps its surveyed entry.
            ExpoFirmwareOutcome outcome =
                await UpdateAsync(Refresh(candidate), progressFor(candidate)).ConfigureAwait(false);

            outcomes.Add(outcome);
            // Fires after each base, in order, before the next flash starts.
            completed?.Invoke(outcome);
        }

        return outcomes;
    }

    private ExpoFirmwareCandidate Refresh(ExpoFirmwareCandidate candidate)
    {
        // A base with no serial cannot be matched, so its surveyed entry is used as is.
        if (string.IsNullOrEmpty(candidate.Serial))
            return candidate;

        foreach (ExpoFirmwareCandidate live in _flasher.Survey())
        {
            // Case-insensitive serial match; the first live match wins if serials repeat.
            if (string.Equals(live.Serial, candidate.Serial, StringComparison.OrdinalIgnoreCase))
                return live;
        }

        return candidate;
    }
}

/// <summary>How one base's update ended.</summary>
/// <param name="Warning">
/// What did not happen *after* the firmware was written — a base that did
/// not reconnect. Not a failure: the write landed.
/// </param>
public readonly record struct ExpoFirmwareOutcome(
    string Serial,
    string Model,
    bool Succeeded,
    string Failure,
    string Warning = "");
