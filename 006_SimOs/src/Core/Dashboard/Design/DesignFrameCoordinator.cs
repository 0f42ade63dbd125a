/*
 * Turns editor changes into render requests and packages each finished render as a snapshot. Every
 * change calls Invalidate, which hands the same cached ProduceFrame delegate to the scheduler.
 * When the scheduler runs it, the renderer draws with the current options plus any drag geometry,
 * and the returned element bounds become CurrentSnapshot and are raised through FrameProduced.
 * Commit raises a hold count so a frame attempted during the model change does nothing, then
 * requests one frame afterwards. Snapshots are stamped with a model version and a frame counter.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia;
using SkiaSharp;
using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Design;

/// <summary>
/// Coordinates live design frames. Model edits, geometry drags, and selection changes mark the
/// frame dirty; the scheduler decides when <see cref="IDesignFrameRenderer"/> runs.
/// </summary>
public sealed class DesignFrameCoordinator
{
    private readonly IDesignFrameScheduler _scheduler;
    private readonly IDesignFrameRenderer _renderer;
    /// <summary>
    /// Created once so every Request receives the same delegate instance.
    /// </summary>
    private readonly Action _produceFrame;
    /// <summary>
    /// Element id to in-progress drag bounds, passed to the renderer as TransientGeometry until
    /// cleared or committed.
    /// </summary>
    private readonly Dictionary<string, NormalizedRect> _transientGeometry = [];
    private long _modelVersion;
    private long _frameNumber;
    /// <summary>
    /// Nesting count of Commit calls; ProduceFrame does nothing while it is above zero.
    /// </summary>
    private int _holdDepth;
    private DesignRenderOptions _options = new();
    private DesignCanvasTransform _canvasTransform = DesignCanvasTransform.Identity;

    public DesignFrameCoordinator(IDesignFrameScheduler scheduler, IDesignFrameRenderer renderer)
    {
        _scheduler = scheduler ?? throw new System.ArgumentNullException(nameof(scheduler));
        _renderer = renderer ?? throw new System.ArgumentNullException(nameof(renderer));
        _produceFrame = ProduceFrame;
    }

    public event EventHandler<DesignFrameSnapshot>? FrameProduced;

    public DesignFrameSnapshot? CurrentSnapshot { get; private set; }

    public long ModelVersion => _modelVersion;

    public IReadOnlyDictionary<string, NormalizedRect> TransientGeometry => _transientGeometry;

    public DesignRenderOptions Options
    {
        get => _options;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _options = value;
            Invalidate();
        }
    }

    public DesignCanvasTransform CanvasTransform
    {
        get => _canvasTransform;
        set
        {
            // Record struct equality means setting an equal transform requests no frame.
            if (_canvasTransform == value)
            {
                return;
            }

            _canvasTransform = value;
            Invalidate();
        }
    }

    public void Invalidate() => _scheduler.Request(_produceFrame);

    public void NotifyModelChanged()
    {
        _modelVersion++;
        Invalidate();
    }

    public void SetTransientGeometry(string elementId, NormalizedRect bounds)
    {
        ArgumentException.ThrowIfNullOrEmpty(elementId);
        // A second drag update for the same id replaces the earlier bounds.
        _transientGeometry[elementId] = bounds;
        Invalidate();
    }

    public void ClearTransientGeometry()
    {
        // Nothing to clear means no frame is requested.
        if (_transientGeometry.Count == 0)
        {
            return;
        }

        _transientGeometry.Clear();
        Invalidate();
    }

    /// <summary>
    /// Applies an editor mutation in one render generation; only the final geometry is rasterized.
    /// </summary>
    public void Commit(Action applyModelChange)
    {
        ArgumentNullException.ThrowIfNull(applyModelChange);

        _holdDepth++;
        try
        {
            applyModelChange();
            // Bumped only when the change returns normally.
            _modelVersion++;
        }
        finally
        {
            // Runs even when the change throws, so drag geometry is dropped, the hold is released
            // and a frame is still requested.
            _transientGeometry.Clear();
            _holdDepth--;
            Invalidate();
        }
    }

    /// <summary>Cancels deferred work and renders immediately (diagnostics or forced sync).</summary>
    public void RenderNow()
    {
        // Drops any queued request first; if a Commit hold is active, ProduceFrame still returns
        // without rendering.
        _scheduler.Cancel();
        ProduceFrame();
    }

    public bool CancelPendingFrame() => _scheduler.Cancel();

    private void ProduceFrame()
    {
        if (_holdDepth > 0)
        {
            return;
        }

        // Drag geometry is copied so later edits cannot alter this frame's options; when empty it
        // is passed as null.
        DesignRenderOptions options = _options with
        {
            TransientGeometry = _transientGeometry.Count > 0
                ? new Dictionary<string, NormalizedRect>(_transientGeometry)
                : null,
        };

        IReadOnlyDictionary<string, SKRect> bounds = _renderer.RenderFrame(options);
        _frameNumber++;

        DesignFrameSnapshot snapshot = new()
        {
            FrameNumber = _frameNumber,
            ModelVersion = _modelVersion,
            Options = options,
            CanvasTransform = _canvasTransform,
            ElementBounds = new Dictionary<string, SKRect>(bounds),
        };

        CurrentSnapshot = snapshot;
        FrameProduced?.Invoke(this, snapshot);
    }
}
