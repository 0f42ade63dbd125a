/*
 * Runs the lovely-car-data installation step in the background when triggered, attempting it at
 * most once per 30 seconds and never concurrently. Each call takes a non-blocking gate, applies
 * the debounce and asks the step registry whether the step is needed. If it is, the call runs the
 * step without progress output and then clears the car profile cache so profiles are resolved
 * again. Errors are logged as warnings and swallowed, leaving the next trigger to retry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services;

namespace SimOs.Core.Installer.Services;

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ILovelyCarDataAutoSyncTrigger))]
public sealed class LovelyCarDataAutoSyncTrigger : ILovelyCarDataAutoSyncTrigger, IDisposable
{
    private static readonly TimeSpan RetryDebounce = TimeSpan.FromSeconds(30);

    private readonly InstallationStepRegistry _registry;
    private readonly LovelyCarDataProfileLoader _profileLoader;
    private readonly ILoggerAdapter<LovelyCarDataAutoSyncTrigger> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// MinValue lets the first trigger always pass the debounce.
    /// </summary>
    private DateTimeOffset _lastAttemptUtc = DateTimeOffset.MinValue;

    public LovelyCarDataAutoSyncTrigger(
        InstallationStepRegistry registry,
        LovelyCarDataProfileLoader profileLoader,
        ILoggerAdapter<LovelyCarDataAutoSyncTrigger> logger)
        : this(registry, profileLoader, logger, TimeProvider.System) { }

    internal LovelyCarDataAutoSyncTrigger(
        InstallationStepRegistry registry,
        LovelyCarDataProfileLoader profileLoader,
        ILoggerAdapter<LovelyCarDataAutoSyncTrigger> logger,
        TimeProvider timeProvider)
    {
        _registry = registry;
        _profileLoader = profileLoader;
        _logger = logger;
        _timeProvider = timeProvider;
    }

    public async Task TriggerAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // A zero timeout makes an overlapping call return at once instead of queueing. This return
        // is outside the try, so a gate that was not acquired is not released.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            DateTimeOffset now = _timeProvider.GetUtcNow();
            // Example: last attempt at 10:00:00 and a trigger at 10:00:20 gives 20 s, under 30 s,
            // so it returns; at 10:00:31 it proceeds.
            if (now - _lastAttemptUtc < RetryDebounce)
            {
                return;
            }
            // Stamped before the work, so a failed attempt also blocks retries for 30 s.
            _lastAttemptUtc = now;

            // Only the first step registered for this flag is considered; with none, the call ends
            // quietly.
            InstallationStep step = _registry.GetStepsForFlags(InstallerComponentFlags.LoveCarDataProfiles)
                .FirstOrDefault();
            if (step is null)
            {
                return;
            }

            bool needed;
            try
            {
                needed = await _registry.IsStepNeededAsync(step, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    "Lovely-car-data sync check unavailable. Will retry on next trigger: {Error}",
                    ex.Message);
                return;
            }
            if (!needed)
            {
                return;
            }

            // A Progress with no handler, so its reports are discarded.
            IProgress<ProgressReport> noopProgress = new Progress<ProgressReport>();
            await _registry.ExecuteStepAsync(step, noopProgress, cancellationToken, ignoreConfiguration: false)
                .ConfigureAwait(false);

            // Cleared only after the step ran without throwing.
            _profileLoader.ClearCache();
            _logger.LogInformation("Lovely-car-data auto-sync completed. Car profile cache cleared for re-resolution.");
        }
        catch (Exception ex)
        {
            // Also catches OperationCanceledException, so cancellation is logged as a warning
            // instead of propagated.
            _logger.LogWarning("Lovely-car-data auto-sync unavailable. Will retry on next trigger: {Error}", ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }
}
