using System;
using SimOs;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core;
using SimOs.Core.GameTelemetry.Fuel.Knowledge;
using SimOs.Core.GameTelemetry.IRacing;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Playback;

/// <summary>
/// Turns an iRacing <c>.ibt</c> file into a playback recording. The file already holds every
/// value the running sim reads, so each sample goes through the same mapping the live path uses
/// and is written into a recording a <see cref="PlaybackEngine"/> can play back unchanged.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, false, null, null)]
public sealed class IbtPlaybackImporter
{
    private readonly ILoggerAdapter<RacingTelemetryApi> _mappingLogger;

    /// <summary>
    /// Creates an importer.
    /// </summary>
    /// <param name="mappingLogger">
    /// Logger used by the iRacing mapping while it builds frames.
    /// </param>
    public IbtPlaybackImporter(ILoggerAdapter<RacingTelemetryApi> mappingLogger)
    {
        _mappingLogger = mappingLogger;
    }

    /// <summary>
    /// Picks a folder under recordings for an import, so a name already taken is never clobbered.
    /// </summary>
    public static string ResolveDestinationFolder(string root, string ibtPath)
    {
        // An empty file name falls back to a fixed name, so the folder is never the root itself.
        var name = Path.GetFileNameWithoutExtension(ibtPath);
        if (name.Length == 0)
        {
            name = "import";
        }

        var candidate = Path.Combine(root, name);
        var suffix = 2;
        // Suffixes start at 2, so "lap" is followed by "lap_2", then "lap_3"; this checks and does
        // not reserve, so two imports racing for one name can both pick it.
        while (Directory.Exists(candidate))
        {
            candidate = Path.Combine(root, name + "_" + suffix.ToString(CultureInfo.InvariantCulture));
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// Writes the recording under <paramref name="destinationFolder"/> and returns how many
    /// samples were converted, which is zero when the file could not be read.
    /// </summary>
    /// <param name="ibtPath">Path of the <c>.ibt</c> file to convert.</param>
    /// <param name="destinationFolder">
    /// Folder the recording is written to; it is created when it does not exist.
    /// </param>
    /// <param name="cancellationToken">Cancels the conversion between samples.</param>
    public async Task<int> ImportAsync(string ibtPath, string destinationFolder, CancellationToken cancellationToken = default)
    {
        // The null check also covers a successful open that hands back no file, and both cases
        // report zero samples instead of throwing.
        if (!IRacingIbtFile.TryOpen(ibtPath, out var file) || file is null)
        {
            _mappingLogger.LogWarning("Could not read the iRacing telemetry file at " + ibtPath);
            return 0;
        }

        using (file)
        {
            var queue = new AsyncFrameAwareQueue<TelemetryData>();
            // The mapping publishes into a private queue nobody reads, so converting a file never
            // feeds frames to the live consumers.
            using var mapping = new RacingTelemetryApi(_mappingLogger, queue, FuelKnowledgeStore.Disabled);
            var spool = new RecordingSpool(destinationFolder);
            try
            {
                var interval = file.SampleInterval;
                var written = 0;
                foreach (var sample in file.ReadSamples())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Elapsed time is the sample count times the interval, so with a 1/60 s
                    // interval sample 120 sits at 2 s; the first sample has no predecessor and
                    // gets a zero delta.
                    var frame = mapping.BuildTelemetryData(
                        sample,
                        interval * written,
                        written == 0 ? TimeSpan.Zero : interval);
                    await spool.AppendFrameAsync(frame, cancellationToken).ConfigureAwait(false);
                    written++;
                }

                // Flushing sits inside the try so the spool is disposed even when the flush fails
                // or is cancelled.
                await spool.FlushAsync(cancellationToken).ConfigureAwait(false);
                return written;
            }
            finally
            {
                // Disposal is not given the token, so a cancelled import still closes its spool.
                await spool.DisposeAsync();
            }
        }
    }
}
