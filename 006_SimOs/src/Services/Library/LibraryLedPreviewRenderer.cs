using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Thumbnails;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Visualizer.Services;
using SimOs.Models.Enums;
using SimOs.Values;

namespace SimOs.Services.Library;

/// <summary>The LED profile's preview: where every LED sits on the wheel the profile is
/// recorded for, drawn as a PNG and turned into a frozen cross-thread image the Library's
/// card asks the preview service for.</summary>
/// <remarks>
/// <para>
/// Sends its work off the calling thread, so a card's first reveal does not stutter.
/// </para>
/// <para>A wheel key with no LED map answers "no preview", and the card keeps its
/// placeholder.</para>
/// </remarks>
[ServiceRegistration(Lifetime.Transient)]
public sealed class LibraryLedPreviewRenderer
{
    /// <summary>
    /// Takes the profile and a token and yields null when no preview exists; the public constructor
    /// wraps the real render in Task.Run.
    /// </summary>
    private readonly Func<LedProfile, CancellationToken, Task<BitmapSource?>> _render;

    public LibraryLedPreviewRenderer(
        LedThumbnailRenderer      thumbnails,
        LedMapRegistry            ledMaps,
        RegionMapRegistry         regionMaps)
        : this((profile, ct) => Task.Run(() => Render(thumbnails, ledMaps, regionMaps, profile), ct))
    { }

    /// <summary>The render, swapped for a test's: the work behind <see cref="RenderAsync"/>.</summary>
    internal LibraryLedPreviewRenderer(Func<LedProfile, CancellationToken, Task<BitmapSource?>> render)
    {
        _render = render;
    }

    /// <summary>A frozen image of the profile's LEDs, or null when this build has no map
    /// for the profile's wheel.</summary>
    public Task<BitmapSource?> RenderAsync(LedProfile profile, CancellationToken ct)
        => _render(profile, ct);

    private static BitmapSource? Render(
        LedThumbnailRenderer thumbnails, LedMapRegistry ledMaps,
        RegionMapRegistry regionMaps, LedProfile profile)
    {
        // A wheel key with no LED map ends here, before any PNG work, so the card keeps its
        // placeholder.
        var map = ledMaps.TryGetLedMap(profile.WheelKey);
        if (map is null) return null; // This build has no LED map for it.
        // Matches the wheel case-insensitively; a key found in the LED maps but not in
        // WheelVersions gives a default entry, whose WheelType is then not used.
        var model   = Constants.WheelVersions.FirstOrDefault(wheel =>
            string.Equals(wheel.LedMapKey, profile.WheelKey, StringComparison.OrdinalIgnoreCase));
        // The region map is optional: with no nominated wheel type the thumbnail is drawn from the
        // LED map alone.
        var wheel   = model.WheelType is { } nominated ? regionMaps.GetMapForWheelType(nominated) : null;
        using var stream = new MemoryStream(thumbnails.RenderPng(profile, map.Value, wheel));
        // OnLoad reads the whole stream now, so disposing the MemoryStream at the end of the
        // method does not cut the image short.
        var frame = BitmapFrame.Create(
            stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Freezing lets an image built on a pool thread be used by the dispatcher thread.
        frame.Freeze();
        return frame;
    }
}
