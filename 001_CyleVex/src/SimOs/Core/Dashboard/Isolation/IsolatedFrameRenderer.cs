using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Fonts;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Rendering.Frames;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Display.Contracts;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// The actual guest renderer the worker process runs: a <see cref="DashboardFrameRenderer"/> driven by
/// snapshot-backed providers, so localization, clocks, flag timers, popups and live-labelled regions
/// behave exactly as they do in the host (requirement 6).
/// </summary>
public sealed class IsolatedFrameRenderer : IDisposable
{
    private readonly DashboardFrameRenderer _renderer;
    private DashboardLayout _layout;
    /// <summary>
    /// True only after a render that produced pixels; it gates DirtyRegions so stale rectangles
    /// from an earlier frame are never reported.
    /// </summary>
    private bool _lastRendered;

    private readonly FrameClock _clock = new();
    private readonly SnapshotFlagIndicatorManager _flags = new();
    private readonly SnapshotPopupManager _popups = new();
    private readonly SnapshotOverlayManager _overlays = new();
    private readonly SnapshotCarProfileResolver _cars = new();
    private readonly SnapshotDevicePropertyFeed _device = new();
    private readonly HitRegionRecorder _hitRegions = new();
    private readonly DashboardFrameInputs _inputs = new();

    public IsolatedFrameRenderer(SkiaPodRendererRegistry podRegistry)
    {
        ArgumentNullException.ThrowIfNull(podRegistry);

        SkiaDashboardLayerCompositor compositor = new(podRegistry, _flags, _popups, _overlays, _clock, _cars, _device);
        _renderer = new DashboardFrameRenderer(compositor);
        _inputs.HitRegions = _hitRegions;
    }

    public int AppliedLayoutVersion { get; private set; }

    /// <summary>
    /// Empty unless the last Render produced pixels, even when the inner renderer still holds
    /// rectangles.
    /// </summary>
    public IReadOnlyList<DirtyRegion> DirtyRegions => _lastRendered ? _renderer.DirtyRegions : Array.Empty<DirtyRegion>();

    public IReadOnlyList<ComponentHitRegion> HitRegions => _hitRegions.Regions;

    public int FrameBytes => _renderer.FrameBytes;

    public bool Initialize(int width, int height, SharedFramePixelFormat format)
    {
        // A resize invalidates the previous frame's dirty rectangles.
        _lastRendered = false;
        return _renderer.Initialize(width, height, format);
    }

    /// <summary>
    /// The shared-memory layout exchange (requirement 3). Parses the versioned layout document the host
    /// serialized, registers the admitted families and invalidates the full tree, as <c>SetLayout</c> does.
    /// </summary>
    /// <returns>Null on success, otherwise why: a parse exception renders nothing rather than pixels that
    /// disagree with the host's <see cref="SetLayoutResult"/>.</returns>
    public string? ApplyLayout(int layoutVersion, string layoutJson, IReadOnlyCollection<string>? admittedFamilies = null)
    {
        DashboardLayout? parsed;

        // Any deserialization failure becomes the returned message, so a bad layout leaves the
        // previous layout and version in place.
        try
        {
            parsed = DashboardLayoutJson.Deserialize(layoutJson);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        if (parsed is null)
        {
            return "The layout JSON holds no dashboard.";
        }

        if (admittedFamilies is not null)
        {
            // Fonts are registered before the layout is swapped in, so the first frame against it
            // can resolve them.
            LayoutFontFamilies.Register(parsed, admittedFamilies);
        }

        _layout = parsed;
        AppliedLayoutVersion = layoutVersion;
        // A new layout invalidates every cached region, so the next frame is full.
        _renderer.RequireFullFrame();
        return null;
    }

    /// <summary>Forgets a layout after a failed exchange, so every request is rejected until the host resends.</summary>
    internal void ClearLayout()
    {
        // With no layout and version 0, every Render returns LayoutPending until ApplyLayout
        // succeeds.
        _layout = null;
        AppliedLayoutVersion = 0;
        _lastRendered = false;
    }

    public IsolatedFrameResult Render(FrameRequest request, Span<byte> pixels) => Render(request, pixels, hostDevice: true);

    /// <summary>
    /// Composes throwaway frames, so glyph caches, the raster and the JIT are already hot before a
    /// revision is published, then leaves the next frame a full one.
    /// </summary>
    public void Warm(FrameRequest? lastRequest)
    {
        // Without a layout or an initialized surface there is nothing to compose.
        if (_layout is null || _renderer.FrameBytes <= 0)
        {
            return;
        }

        bool withFrame = lastRequest is not null;
        // A private scratch buffer, so warm-up pixels never reach the shared slot.
        byte[] scratch = new byte[_renderer.FrameBytes];
        SceneSnapshot scene0 = lastRequest?.Scene ?? new SceneSnapshot { Device = DeviceSnapshot.CreateAbsent() };
        SceneSnapshot scene = scene0;
        // Render only accepts the applied version, so the copy stamps AppliedLayoutVersion rather
        // than the request's.
        FrameRequest warmWith = CopyWithScene(lastRequest, scene);

        // Device data comes from the host only when a real request is being warmed; otherwise the
        // placeholder compositions are warmed.
        Render(warmWith, scratch, withFrame);

        SceneSnapshot mixedScene = new()
        {
            // The scene's own cycle states and measurement preferences, so the label caches hold what the
            // first frame after publish uses.
            CycleStates = scene0.CycleStates,
            MeasurementPreferences = scene0.MeasurementPreferences,

            // A popup, so the popup surface and its open animation are composed already.
            PopupVersion = scene0.PopupVersion + 1,
            Popups = new ActivePopup[] { ActivePopup.CreatePitLimiter() },

            // A renderable overlay, so the Skia overlay paths are composed already.
            OverlayVersion = scene0.OverlayVersion + 1,
            Overlays = new[] { new OverlaySnapshot { BitePoint = new BitePointOverlayState() } },

            // A flag activated at the warmed request's own clock.
            FlagVersion = scene0.FlagVersion + 1,
            Flag = FlagType.Blue,
            FlagActivatedAt = new DateTimeOffset(warmWith.HostUtcTicks, TimeSpan.Zero),
            FlagActivatedTimestamp = warmWith.HostTimestamp,
            Device = scene0.Device,
            CarProfile = scene0.CarProfile,
        };

        // Each version is one above the scene's own, so the snapshot managers see a change and
        // compose the popup, overlay and flag.
        Render(CopyWithScene(warmWith, mixedScene), scratch, withFrame);

        // The throwaway frames must not be reported as dirty or used as the base for the next
        // incremental frame.
        _lastRendered = false;
        _renderer.RequireFullFrame();
    }

    public void Dispose() => _renderer.Dispose();

    private IsolatedFrameResult Render(FrameRequest request, Span<byte> pixels, bool hostDevice)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cleared first so an early return or a throw never leaves the previous frame's dirty
        // regions visible.
        _lastRendered = false;

        // A request for a different layout version is refused rather than drawn against the wrong
        // layout.
        if (_layout is null || request.LayoutVersion != AppliedLayoutVersion)
        {
            return new IsolatedFrameResult(Rendered: false, FullFrame: false, HasActiveAnimations: false, LayoutPending: true);
        }

        SceneSnapshot scene = request.Scene ?? new SceneSnapshot();
        // The clock is set before the managers apply the scene, so animations and flag timers read
        // the host's time for this frame.
        _clock.Set(request.HostUtcTicks, request.HostTimestamp);
        _flags.Apply(scene);
        _popups.Apply(scene);
        _overlays.Apply(scene);
        _cars.Apply(scene.CarProfile);

        // Absent host data renders the stock placeholders; renders passing hostDevice: false keep the
        // placeholder compositions.
        DeviceSnapshot device = scene.Device ?? new DeviceSnapshot();

        if (hostDevice)
        {
            _device.Apply(device);
        }
        else
        {
            _device.ApplyPlaceholder(device);
        }

        _inputs.Layout = _layout;
        _inputs.CycleStates = scene.CycleStates ?? new Dictionary<string, int>();
        _inputs.MeasurementPreferences = scene.MeasurementPreferences;

        // Two screens whose stacks resolve to the same widget revisions still render differently (the
        // active one draws its rail focus), so their frames must not share a cache entry.
        _inputs.ActiveScreenIndex = request.ActiveScreenIndex;

        // Lengths are clamped to the arrays, so a negative or oversized count from the request
        // cannot slice past them.
        double[] numeric = request.Numeric ?? Array.Empty<double>();
        string[] strings = request.Strings ?? Array.Empty<string>();
        DashboardFrameResult result = _renderer.Render(
            request.Telemetry ?? new TelemetryData(),
            _inputs,
            numeric.AsSpan(0, Math.Clamp(request.NumericLength, 0, numeric.Length)),
            strings.AsSpan(0, Math.Clamp(request.StringLength, 0, strings.Length)),
            pixels);

        // Only a real render exposes its dirty regions.
        _lastRendered = result.Rendered;
        return new IsolatedFrameResult(result.Rendered, result.FullFrame, result.HasActiveAnimations, LayoutPending: false);
    }

    /// <summary>
    /// A null source gives frame 0, zero clocks, empty arrays and preview telemetry.
    /// </summary>
    private FrameRequest CopyWithScene(FrameRequest? source, SceneSnapshot scene) => new()
    {
        FrameNumber = source?.FrameNumber ?? 0,
        LayoutVersion = AppliedLayoutVersion,
        HostUtcTicks = source?.HostUtcTicks ?? 0,
        HostTimestamp = source?.HostTimestamp ?? 0,
        ActiveScreenIndex = source?.ActiveScreenIndex ?? 0,
        Telemetry = source?.Telemetry ?? TelemetryData.PreviewData(),
        Numeric = source?.Numeric ?? Array.Empty<double>(),
        NumericLength = source?.NumericLength ?? 0,
        Strings = source?.Strings ?? Array.Empty<string>(),
        StringLength = source?.StringLength ?? 0,
        Scene = scene,
    };
}

/// <summary>What the worker reports about one composition.</summary>
/// <param name="Rendered">False when the frame stayed current (nothing dirty) — nothing is published.</param>
/// <param name="FullFrame">True when the dirty regions cover the whole frame, or the repaint was redundant.</param>
/// <param name="HasActiveAnimations">Whether a pod requested further frames.</param>
/// <param name="LayoutPending">True when the request named a layout the worker has not received yet.</param>
public readonly record struct IsolatedFrameResult(bool Rendered, bool FullFrame, bool HasActiveAnimations, bool LayoutPending);
