using System.Collections.Generic;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Output geometry from the design-space Skia frame. The backend can use the
/// changed bounds to drive incremental presentation; the element map exposes
/// layout geometry for extraction diagnostics.
/// </summary>
public sealed class DesignFrameGeometry
{
    private readonly Dictionary<string, SKRect> _elementBounds = new();
    private readonly List<SKRect> _changedElementBounds = new();

    public IReadOnlyDictionary<string, SKRect> ElementBounds => _elementBounds;
    public IReadOnlyList<SKRect> ChangedElementBounds => _changedElementBounds;

    /// <summary>
    /// Both collections are cleared together so the changed list only describes the current frame.
    /// </summary>
    public void Reset()
    {
        _elementBounds.Clear();
        _changedElementBounds.Clear();
    }

    /// <summary>
    /// Recording the same id again replaces its bounds in the map, but each changed record still
    /// appends to the changed list, so duplicates can appear there.
    /// </summary>
    public void Record(string elementId, SKRect bounds, bool contentChanged = false)
    {
        _elementBounds[elementId] = bounds;
        if (contentChanged)
            _changedElementBounds.Add(bounds);
    }
}
