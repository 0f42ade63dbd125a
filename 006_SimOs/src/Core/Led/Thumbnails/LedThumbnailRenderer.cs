using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SimOs.Content.Led.Sharing;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Thumbnails;

/// <summary>
/// Produces the catalog thumbnail for a rule set: its artwork with the LEDs
/// it lights painted in the colors it lights them in.
/// </summary>
/// <remarks>
/// <para>
/// Thumbnails must come out identical wherever they are produced, so the
/// renderer depends on nothing machine-specific.  Same rule set, same map,
/// same thumbnail.
/// </para>
/// <para>
/// Rules are evaluated by an isolated <see cref="LedEnginePreviewService"/>,
/// not by a second copy of the rule logic.  An isolated preview never reads
/// or writes the profile selected for the wheel.
/// </para>
/// <para>
/// Draws through <c>Visual</c>s, so it must run on an STA thread; a caller on
/// any other thread gets the work marshalled through one with no event loop.
/// </para>
/// </remarks>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class LedThumbnailRenderer
{
  // The sample conditions are fixed because the rule evaluator reads the wall
  // clock: a thumbnail computed "now" could never match one produced elsewhere.
  // The instant is arbitrary within a day so rules that key off the time of
  // day have something to key off.

  /// <summary>Wall-clock instant thumbnails are rendered at (a fixed time of day).</summary>
  internal static readonly DateTimeOffset SampleTime = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

  /// <summary>Effect clock given to animated effects.</summary>
  internal static readonly TimeSpan SampleEffectTime = TimeSpan.FromSeconds(1);

  /// <summary>Fraction of the sample wheel's maximum RPM that the sample frame reports.</summary>
  internal const float SampleRpmFraction = 0.6f;

  /// <summary>Maximum RPM of the sample frame.</summary>
  internal const float SampleMaxRpm = 8000f;

  /// <summary>Device identity of the sample frame.</summary>
  private const string SampleDeviceId = "catalog-thumbnail";

  /// <summary>
  /// Decode width for map artwork.  Thumbnails are 512 px wide, so this is
  /// more than enough; decoding at it keeps a large panel image from becoming
  /// a huge bitmap.
  /// </summary>
  private const int ArtworkDecodeWidth = 1024;

  private static readonly Color PageColor = Color.FromRgb(0x08, 0x07, 0x0A);
  private static readonly Color PanelColor = Color.FromRgb(0x0A, 0x0A, 0x0D);
  private static readonly Color HairlineColor = Color.FromArgb(0x17, 0xFF, 0xFF, 0xFF);

  /// <summary>Marks the rule set leaves dark are drawn in the bezel color so they read as present-but-off.</summary>
  private static readonly Color UnlitColor = Color.FromRgb(0x32, 0x34, 0x3C);

  /// <summary>
  /// Built once and shared by every render; the provider is mutated per sample, so callers lock on
  /// it before writing telemetry into a bag.
  /// </summary>
  private static readonly Lazy<(TelemetryPropertyProvider, SimOs.Core.Dashboard.Data.PropertyRegistry)> TelemetryProperties = new(() =>
  {
    (var provider, var metadata) = TelemetryPropertyProvider.Create();
    return (provider, SimOs.Core.Dashboard.Data.PropertyRegistry.Build(metadata));
  });

  /// <summary>
  /// Cache shared across all instances and threads, keyed by asset string with case ignored; a
  /// failed load caches null, so a missing asset is not retried.
  /// </summary>
  private static readonly ConcurrentDictionary<string, BitmapSource> Artwork = new(StringComparer.OrdinalIgnoreCase);

  private readonly LedEnginePreviewService _preview;

  public LedThumbnailRenderer(LedEnginePreviewService preview)
  {
    _preview = preview ?? throw new ArgumentNullException(nameof(preview));
  }

  /// <summary>The thumbnail width in pixels.</summary>
  public const int Width = 512;

  /// <summary>The thumbnail height in pixels.</summary>
  public const int Height = 288;

  /// <summary>
  /// Renders a saved profile; the map must be the one whose id and version
  /// the profile records.
  /// </summary>
  public byte[] RenderPng(LedProfile profile, LedMap map, DeviceRegionMap? regionMap)
  {
    ArgumentNullException.ThrowIfNull(profile);
    // Throws only when the map's id parses as a GUID and differs from the recorded one, or a
    // recorded version differs; a profile with no map id, or a map whose id is not a GUID, passes
    // unchecked.
    EnsureSameMap(profile.MapId, profile.MapVersion, map, nameof(profile));

    var colors = Evaluate(profile, map);
    var scene = LedThumbnailLayout.Create(map, regionMap, Width, Height);
    // Colours are evaluated and the layout is built on the calling thread; only the drawing moves
    // to an STA thread.
    return OnStaThread(() => Draw(scene, regionMap?.ImageAsset, colors));
  }

  /// <summary>
  /// Renders a rule set being authored — the thumbnail for the save about to
  /// happen, which therefore has to be produced from the in-memory draft
  /// rather than anything on disk.
  /// </summary>
  public byte[] RenderPng(LedRuleSet ruleSet, LedMap map, DeviceRegionMap? regionMap)
  {
    ArgumentNullException.ThrowIfNull(ruleSet);
    EnsureSameMap(ruleSet.MapId, ruleSet.MapVersion, map, nameof(ruleSet));

    // The draft is wrapped in a throwaway profile with an empty id so both overloads share one
    // path; the rule lists are passed by reference, not copied.
    var profile = new LedProfile
    {
      Id = Guid.Empty,
      Name = ruleSet.Name,
      WheelKey = ruleSet.WheelKey,
      Rules = ruleSet.Rules,
      Sections = ruleSet.Sections,
      RuleAuthoringStates = ruleSet.RuleAuthoringStates,
      MapId = ruleSet.MapId,
      MapVersion = ruleSet.MapVersion,
    };
    return RenderPng(profile, map, regionMap);
  }

  /// <summary>
  /// One color per profile LED, as the preview engine evaluates the rule set
  /// at the sample instant.
  /// </summary>
  internal SimOs.Models.Data.Commands.Led.RgbColor[] Evaluate(LedProfile profile, LedMap map)
  {
    // Every thumbnail uses the same fixed device id and context, so nothing about the caller's
    // machine or selected wheel feeds into the result.
    var context = new LedPreviewContext(SampleDeviceId, map.Id, profile.Id, 0);

    // The isolated service starts from an empty computed snapshot at the
    // sample instant.
    var initialSnapshot = new LedPreviewFrameSnapshot(
        context,
        SampleTime,
        SampleTime,
        LedPreviewInputState.Available,
        LedPreviewDeliveryState.Computed,
        Array.Empty<RgbColor>(),
        Diagnostics: null!);
    // Disposed at the end of the method, so the isolated preview never outlives one evaluation.
    using var preview = _preview.CreateIsolated(initialSnapshot);
    preview.SetDraft(profile, map, context, SampleInput());

    // LEDs the published snapshot does not cover stay off.
    var colors = new RgbColor[map.ProfileLedCount];
    var colors2 = preview.CurrentSnapshot?.Colors;
    if (colors2 != null)
    {
      for (var i = 0; i < colors.Length && i < colors2.Count; i++)
      {
        colors[i] = colors2[i];
      }
    }
    return colors;
  }

  /// <summary>
  /// The mark state a group is drawn in: the color most of its lit members
  /// show, or <c>null</c> when none of them is lit.
  /// </summary>
  internal static RgbColor? GroupColor(IReadOnlyList<RgbColor> colors, int firstLed, int count)
  {
    RgbColor? best = null;
    var bestCount = 0;
    var counts = new Dictionary<RgbColor, int>();
    // A negative first LED is skipped index by index rather than rejected, so a range that starts
    // below zero still counts its in-range part.
    for (var i = firstLed; i < firstLed + count && i < colors.Count; i++)
    {
      if (i < 0)
      {
        continue;
      }

      var color = colors[i];
      // Pure black means off and never votes, so a group of only black LEDs yields null and is
      // drawn in the unlit colour.
      if (IsOff(color))
      {
        continue;
      }

      var tally = counts[color] = counts.GetValueOrDefault(color) + 1;
      // Strictly greater, so on a tie the colour that reached the count first wins; e.g. red,
      // blue, blue, red gives blue, since blue reaches 2 first.
      if (tally > bestCount)
      {
        best = color;
        bestCount = tally;
      }
    }

    return best;
  }

  private static bool IsOff(RgbColor color) =>
      color.R == 0 && color.G == 0 && color.B == 0;

  private static void EnsureSameMap(Guid? mapId, int? mapVersion, LedMap map, string parameterName)
  {
    if (mapId is { } expected
        && Guid.TryParse(map.Id, out var given)
        && (expected != given || mapVersion is { } expectedVersion && expectedVersion != map.Version))
    {
      throw new ArgumentException("The LED map is not the one the content was made for.", parameterName);
    }
  }

  private static PreviewEvaluationInput SampleInput()
  {
    var telemetry = new TelemetryData
    {
      IsNull = false,
      DrivingState = TelemetryDrivingState.Driving,
      Rpm = SampleRpmFraction * SampleMaxRpm,
      MaxRpm = SampleMaxRpm,
      Gear = 3,
      Speed = 140f,
      ThrottlePercentage = 100f,
      SessionTime = TimeSpan.FromMinutes(5),
    };

    var (provider, registry) = TelemetryProperties.Value;
    var bag = registry.CreateBag();
    // The shared provider holds the last telemetry it was given, so setting it and reading it into
    // the bag must happen as one step.
    lock (provider)
    {
      provider.SetTelemetry(telemetry);
      provider.Update(bag);
    }

    return new PreviewEvaluationInput(
        telemetry,
        bag,
        registry,
        SampleTime,
        LedPreviewInputState.Available,
        SampleEffectTime);
  }

  /// <summary>
  /// <see cref="Visual"/> rendering must happen on an STA thread.  Tests and
  /// other headless callers are not, and warrant no dispatcher of their own.
  /// </summary>
  private static byte[] OnStaThread(Func<byte[]> render)
  {
    // An STA caller, such as the UI thread, draws in place with no extra thread.
    if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
    {
      return render();
    }

    byte[]? result = null;
    Exception? failure = null;
    var thread = new Thread(() =>
    {
      try
      {
        result = render();
      }
      catch (Exception ex)
      {
        failure = ex;
      }
      finally
      {
        // Shuts down any dispatcher the render created on this thread, so none is left behind once
        // the thread ends.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
      }
    })
    {
      IsBackground = true,
      Name = "LED thumbnail",
    };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
    // Blocks the caller until the render finishes; this method always returns synchronously.
    thread.Join();

    if (failure is not null)
    {
      // Rethrows on the calling thread and keeps the original stack trace.
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    return result!;
  }

  private static byte[] Draw(LedThumbnailScene scene, string? artworkAsset, IReadOnlyList<SimOs.Models.Data.Commands.Led.RgbColor> colors)
  {
    var visual = new DrawingVisual();
    using (var context = visual.RenderOpen())
    {
      // Brushes and pens are frozen throughout so they carry no thread affinity and can be
      // rendered without a dispatcher.
      context.DrawRectangle(Frozen(new SolidColorBrush(PageColor)), null, new Rect(0, 0, Width, Height));

      if (scene.PanelRect is { } panel)
      {
        context.DrawRoundedRectangle(
            Frozen(new SolidColorBrush(PanelColor)),
            Frozen(new Pen(Frozen(new SolidColorBrush(HairlineColor)), 1.0)),
            panel,
            12,
            12);
      }

      if (scene.ArtworkRect is { } artworkRect && artworkAsset is not null)
      {
        var artwork = LoadArtwork(artworkAsset);
        if (artwork is not null)
        {
          context.DrawImage(artwork, artworkRect);
        }
      }

      var outline = Frozen(new Pen(Frozen(new SolidColorBrush(PageColor)), 1.0));
      foreach (var mark in scene.Marks)
      {
        // Non-default shapes stand for groups and take the majority colour; the default shape
        // reads only its first LED, and an index outside the colour list counts as unlit.
        var color = mark.Shape != default(LedThumbnailMarkShape)
            ? GroupColor(colors, mark.FirstLed, mark.LedCount)
            : mark.FirstLed >= 0 && mark.FirstLed < colors.Count && !IsOff(colors[mark.FirstLed])
                ? colors[mark.FirstLed]
                : null;
        var brush = Frozen(new SolidColorBrush(
            color is { } c ? Color.FromRgb(c.R, c.G, c.B) : UnlitColor));
        DrawMark(context, mark, brush, outline);
      }
    }

    // At 96 DPI, one device-independent unit is one pixel, so the bitmap is exactly Width by
    // Height pixels.
    var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
    bitmap.Render(visual);
    bitmap.Freeze();

    var encoder = new PngBitmapEncoder { Interlace = PngInterlaceOption.Off };
    encoder.Frames.Add(BitmapFrame.Create(bitmap));
    using var stream = new MemoryStream();
    encoder.Save(stream);
    return stream.ToArray();
  }

  private static void DrawMark(DrawingContext context, LedThumbnailMark mark, Brush fill, Pen outline)
  {
    switch (mark.Shape)
    {
      case LedThumbnailMarkShape.Rectangle:
        context.DrawRectangle(fill, outline, mark.Bounds);
        return;

      // A polygon with fewer than three points falls through to the ellipse drawn from its bounds.
      case LedThumbnailMarkShape.Polygon when mark.Points is { Count: >= 3 } points:
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
          figure.BeginFigure(points[0], isFilled: true, isClosed: true);
          figure.PolyLineTo(points.Skip(1).ToList(), isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        context.DrawGeometry(fill, outline, geometry);
        return;

      default:
        context.DrawEllipse(fill, outline, mark.Center, mark.Bounds.Width / 2, mark.Bounds.Height / 2);
        return;
    }
  }

  private static T Frozen<T>(T freezable) where T : Freezable
  {
    freezable.Freeze();
    return freezable;
  }

  private static BitmapSource? LoadArtwork(string asset)
  {
    return Artwork.GetOrAdd(asset, static key =>
    {
      // Pack URI first, then the bare resource path; resources are embedded in
      // this assembly.
      var name = key.StartsWith("pack://application:,,,/", StringComparison.OrdinalIgnoreCase)
          ? key["pack://application:,,,/".Length..]
          : key;
      var component = name.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
      if (component >= 0)
      {
        name = name[(component + ";component/".Length)..];
      }

      try
      {
        var assembly = typeof(LedThumbnailRenderer).Assembly;
        var resources = new System.Resources.ResourceManager($"{assembly.GetName().Name}.g", assembly);
        // Keys are lower-cased because resource names in that set are stored in lower case.
        using var stream = resources.GetStream(name.ToLowerInvariant());
        if (stream is null)
        {
          return null;
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = stream;
        // OnLoad reads the whole image before the stream is disposed at the end of this block.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = ArtworkDecodeWidth;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
      }
      catch (Exception ex) when (
          ex is IOException or NotSupportedException or InvalidOperationException
          or ArgumentException or FileFormatException or System.Resources.MissingManifestResourceException
          or System.Runtime.InteropServices.COMException)
      {
        return null;
      }
    });
  }
}
