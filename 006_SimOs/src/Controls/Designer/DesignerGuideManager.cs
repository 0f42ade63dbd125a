/*
 * Keeps an ordered list of ruler guides, capped in size, with positions held as fractions clamped
 * to 0–1, and raises events so listeners can mirror each change. Adding, inserting, removing and
 * moving update the list first and then raise one event per guide. LoadGuides replaces the whole
 * list and raises a single reload event instead. GetSnapTargets splits the positions by
 * orientation for snapping, and ExportGuides hands out a copy of the list.
 */
using System.Windows.Controls;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Controls.Designer;

/// <summary>
/// Manages ruler guides for the visual designer. Guides are snap targets
/// for selection, drawing, and resize operations.
/// </summary>
public sealed class DesignerGuideManager : IDesignerGuideManager
{
    /// <summary>
    /// Guides keep insertion order, and ids are found by linear scan, so when ids repeat,
    /// RemoveGuide and MoveGuide act only on the first match.
    /// </summary>
    private readonly List<GuideDefinition> _guides = new();
    private readonly int _maxGuides;

    /// <summary>
    /// The cap is not validated: with 0 or a negative value, Count &gt;= _maxGuides always holds,
    /// so every add or insert returns false.
    /// </summary>
    public DesignerGuideManager(int maxGuides = 50)
    {
        _maxGuides = maxGuides;
    }

    /// <inheritdoc />
    public event EventHandler<GuideEventArgs>? GuideAdded;

    /// <inheritdoc />
    public event EventHandler<GuideEventArgs>? GuideRemoved;

    /// <inheritdoc />
    public event EventHandler<GuideEventArgs>? GuideMoved;

    /// <inheritdoc />
    public event EventHandler? GuidesReloaded;

    /// <inheritdoc />
    public IReadOnlyList<GuideDefinition> Guides => _guides.AsReadOnly();

    /// <inheritdoc />
    public int Count => _guides.Count;

    /// <inheritdoc />
    public bool AddGuide(Orientation orientation, double position)
    {
        // LoadGuides does not check this cap, so a loaded list can exceed it; after that, both add
        // paths refuse until enough guides are removed.
        if (_guides.Count >= _maxGuides)
        {
            return false;
        }

        // Out-of-range positions are pinned rather than rejected, so -0.2 is stored as 0 and 1.3
        // as 1.
        position = Math.Clamp(position, 0.0, 1.0);
        // The id is a version-7 GUID written as 32 hex digits with no hyphens.
        var guide = new GuideDefinition(
            Id: Guid.CreateVersion7().ToString("N"),
            Orientation: orientation.ToGuideOrientation(),
            Position: position);

        _guides.Add(guide);
        GuideAdded?.Invoke(this, new GuideEventArgs(guide));
        return true;
    }

    /// <inheritdoc />
    public bool InsertGuide(GuideDefinition guide)
    {
        // The guide is stored exactly as given, with no clamping, no new id and no duplicate
        // check.
        if (_guides.Count >= _maxGuides)
        {
            return false;
        }

        _guides.Add(guide);
        GuideAdded?.Invoke(this, new GuideEventArgs(guide));
        return true;
    }

    /// <inheritdoc />
    public void RemoveGuide(string id)
    {
        var index = _guides.FindIndex(g => g.Id == id);
        if (index < 0)
        {
            return;
        }

        var guide = _guides[index];
        _guides.RemoveAt(index);
        GuideRemoved?.Invoke(this, new GuideEventArgs(guide));
    }

    /// <inheritdoc />
    public void RemoveGuides(Orientation orientation)
    {
        // The matches are copied with ToList first because removing items while the live Where
        // query enumerates the list would throw.
        var toRemove = _guides.Where(g => g.Orientation.ToOrientation() == orientation).ToList();
        foreach (var guide in toRemove)
        {
            _guides.Remove(guide);
            GuideRemoved?.Invoke(this, new GuideEventArgs(guide));
        }
    }

    /// <inheritdoc />
    public void RemoveAllGuides()
    {
        // The list is emptied before any event fires, so every handler already sees a manager with
        // no guides.
        var removed = _guides.ToList();
        _guides.Clear();
        foreach (var guide in removed)
        {
            GuideRemoved?.Invoke(this, new GuideEventArgs(guide));
        }
    }

    /// <inheritdoc />
    public void MoveGuide(string id, double newPosition)
    {
        var index = _guides.FindIndex(g => g.Id == id);
        if (index < 0)
        {
            return;
        }

        newPosition = Math.Clamp(newPosition, 0.0, 1.0);
        var oldGuide = _guides[index];
        // The record's with-expression makes a new guide that keeps the Id and Orientation, and it
        // goes back at the same index so order is unchanged.
        _guides[index] = oldGuide with { Position = newPosition };
        GuideMoved?.Invoke(this, new GuideEventArgs(_guides[index]));
    }

    /// <inheritdoc />
    public (IReadOnlyList<double> HorizontalPositions, IReadOnlyList<double> VerticalPositions) GetSnapTargets()
    {
        var horizontal = new List<double>();
        var vertical = new List<double>();

        foreach (var guide in _guides)
        {
            if (guide.Orientation.ToOrientation() == Orientation.Horizontal)
            {
                horizontal.Add(guide.Position);
            }
            else
            {
                vertical.Add(guide.Position);
            }
        }

        return (horizontal, vertical);
    }

    /// <inheritdoc />
    public void LoadGuides(IEnumerable<GuideDefinition> guides)
    {
        // Loaded guides get no clamping, no cap check and no per-guide events; listeners only
        // receive GuidesReloaded.
        _guides.Clear();
        _guides.AddRange(guides);
        GuidesReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public IReadOnlyList<GuideDefinition> ExportGuides()
    {
        // The collection expression copies the list, so later edits to the manager don't show up
        // in the exported result.
        return [.. _guides];
    }
}
