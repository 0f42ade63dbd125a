/*
 * Holds captured window images as PNG bytes under entry names, paired with a manifest, plus a
 * shared empty result.
 */
namespace SimOs.Core.Diagnostics;

internal sealed record WindowCapture(string EntryName, byte[] PngData);

internal sealed record WindowCaptureResult(
    IReadOnlyList<WindowCapture> Captures,
    WindowCaptureManifest Manifest)
{
    /// <summary>
    /// Built once when the type initializes, so every use shares one local-time manifest timestamp.
    /// </summary>
    public static WindowCaptureResult Empty { get; } =
        new(Array.Empty<WindowCapture>(), new WindowCaptureManifest(DateTime.Now, Array.Empty<WindowCaptureManifestEntry>()));
}
