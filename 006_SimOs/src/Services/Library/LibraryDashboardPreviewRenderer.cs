using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core.Display.RenderWorker;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Display.Preview;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Logging;
using SimOs.Services.Library;
using SimOs.Services.Sharing;

namespace SimOs.Services.Library;

/// <summary>
/// Draws a dashboard for the library at a fixed one-screen width, through the shared worker (<see cref="IWorkerSnapshotRenderer"/>) with sample race data. No window anywhere draws.
/// </summary>
/// <remarks>
/// The aspect is the layout's own (<c>TargetWidth/TargetHeight</c>); only the width is fixed.
/// </remarks>
[ServiceRegistration(Lifetime.Transient)]
public sealed class LibraryDashboardPreviewRenderer
{
    /// <summary>The fixed width every preview is drawn at.</summary>
    private const int DashboardWidth = 480;

    /// <summary>
    /// Shared worker renderer; the preview never opens a window of its own.
    /// </summary>
    private readonly IWorkerSnapshotRenderer _snapshots;
    private readonly ILoggerAdapter<LibraryDashboardPreviewRenderer> _logger;

    /// <summary>
    /// Dependencies aren't null-checked here; a null only fails on first render.
    /// </summary>
    public LibraryDashboardPreviewRenderer(IWorkerSnapshotRenderer snapshots, ILoggerAdapter<LibraryDashboardPreviewRenderer> logger)
    {
        _snapshots = snapshots;
        _logger = logger;
    }

    /// <summary>
    /// No package images, so any image the layout is missing stays missing.
    /// </summary>
    public Task<BitmapSource?> RenderAsync(DashboardLayout layout, CancellationToken ct) =>
        RenderAsync(layout, images: null, ct);

    public async Task<BitmapSource?> RenderAsync(LibraryCandidate candidate, DashboardImportEvaluation evaluation, CancellationToken ct)
    {
        // An evaluation without a parsed layout has nothing to draw; returns null rather than
        // throwing.
        if (evaluation.Layout is not { } layout)
        {
            return null;
        }

        // Images are gathered first so the render call gets a finished source, possibly empty.
        return await RenderAsync(layout, await PackageImagesAsync(candidate, evaluation, ct), ct);
    }

    /// <summary>
    /// The images a layout's missing ones are rescued from: the evaluation's own assets when the candidate holds bytes or the evaluation has any, otherwise the package read back from the source file, as long as it is the same package (same hash).
    /// </summary>
    private async Task<IDashboardImageSource> PackageImagesAsync(LibraryCandidate candidate, DashboardImportEvaluation evaluation, CancellationToken ct)
    {
        // Held bytes or already-extracted assets mean the evaluation's own assets are current;
        // rereading the file is only for candidates whose bytes were dropped.
        if (!candidate.Bytes.IsEmpty || evaluation.Assets.Count > 0)
        {
            return new DashboardImportService.PackageImageSource(evaluation.Assets);
        }

        // Starts empty so any read failure or hash mismatch still renders, just without rescued
        // images.
        var assets = (IReadOnlyList<SharePackageAsset>)Array.Empty<SharePackageAsset>();
        try
        {
            // The hash check keeps images from a file changed since evaluation out of this
            // preview.
            if (await ShareFileReader.ReadCappedAsync(candidate.SourcePath, ct) is { } bytes
                && SharePackageReader.Read(bytes, SharePackageKind.Dashboard).Package is { } package
                && package.PackageSha256 == evaluation.PackageSha256)
            {
                assets = package.Assets;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are swallowed; anything else, including cancellation,
            // propagates to the caller.
            _logger.LogWarning("Library preview images of '{0}' could not be read: {1}", candidate.SourcePath, ex.Message);
        }

        return new DashboardImportService.PackageImageSource(assets);
    }

    private Task<BitmapSource?> RenderAsync(DashboardLayout layout, IDashboardImageSource? images, CancellationToken ct)
    {
        // A zero or negative target size has no aspect to keep; dividing by it would give infinity
        // or a negative height.
        if (layout.TargetWidth <= 0 || layout.TargetHeight <= 0)
        {
            return Task.FromResult<BitmapSource?>(null);
        }

        // The layout's own aspect at the fixed preview width.
        var height = Math.Max(1, (int)Math.Round(layout.TargetHeight * (double)DashboardWidth / layout.TargetWidth));
        // Fresh sample race data each call, so previews don't depend on live telemetry.
        return _snapshots.RenderAsync(layout, DashboardWidth, height, SampleRaceState.Create(), images, ct);
    }
}
