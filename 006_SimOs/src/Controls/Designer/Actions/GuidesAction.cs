/*
 * These guide actions route every change through an IDesignerGuideManager instead of editing guide
 * data themselves. Add and Remove mirror each other: one inserts the stored GuideDefinition and
 * deletes it by Id, the other does the reverse, so the same definition object is reinserted on
 * undo. Move keeps only a guide id and two positions.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

/// <summary>
/// Undoable add of a canvas guide. Delegates to <see cref="IDesignerGuideManager"/>.
/// </summary>
public sealed class AddGuideAction : IDesignerAction
{
    private readonly IDesignerGuideManager _guideManager;
    private readonly GuideDefinition _guide;

    public AddGuideAction(IDesignerGuideManager guideManager, GuideDefinition guide)
    {
        _guideManager = guideManager;
        _guide = guide;
    }

    public string Label => "Add Guide";

    public void Do() => _guideManager.InsertGuide(_guide);

    /// <summary>
    /// Removal goes by Id, so undo relies on the guide still carrying the Id it had when it was
    /// inserted.
    /// </summary>
    public void Undo() => _guideManager.RemoveGuide(_guide.Id);
}

public sealed class RemoveGuideAction : IDesignerAction
{
    private readonly IDesignerGuideManager _guideManager;
    private readonly GuideDefinition _guide;

    public RemoveGuideAction(IDesignerGuideManager guideManager, GuideDefinition guide)
    {
        _guideManager = guideManager;
        _guide = guide;
    }

    public string Label => "Remove Guide";

    public void Do() => _guideManager.RemoveGuide(_guide.Id);

    public void Undo() => _guideManager.InsertGuide(_guide);
}

public sealed class MoveGuideAction : IDesignerAction
{
    private readonly IDesignerGuideManager _guideManager;
    /// <summary>
    /// Only the id is held, so the move applies to whatever guide the manager holds under that id
    /// at the time.
    /// </summary>
    private readonly string _guideId;
    private readonly double _oldPosition;
    private readonly double _newPosition;

    public MoveGuideAction(IDesignerGuideManager guideManager, string guideId, double oldPosition, double newPosition)
    {
        _guideManager = guideManager;
        _guideId = guideId;
        _oldPosition = oldPosition;
        _newPosition = newPosition;
    }

    public string Label => "Move Guide";

    public void Do() => _guideManager.MoveGuide(_guideId, _newPosition);

    public void Undo() => _guideManager.MoveGuide(_guideId, _oldPosition);
}
