/*
 * Undoable edits to an LED profile: per-gear RPM thresholds, the redline, single LED colours,
 * auto-suggested threshold sets and the LED count. Each action keeps both old and new values and
 * routes Do and Undo through one Apply that writes them onto the shared editable objects.
 * Threshold-related actions also swap the gear's IsManuallyEdited flag. When the caller passes no
 * old flag, the constructor reads the gear's flag at that moment, so the action must be built
 * before the gear is changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Controls.Designer.Services;
using SimOs.Core.Led.Profiles.Authoring;

namespace SimOs.Controls.Designer.Actions;

using System.Windows.Media;

public sealed class SetThresholdAction : IDesignerAction
{
    private readonly EditableGearThresholds _gear;
    private readonly int _ledIndex;
    private readonly int _oldRpm;
    private readonly int _newRpm;
    private readonly bool _oldIsManuallyEdited;
    private readonly bool _newIsManuallyEdited;

    /// <summary>
    /// Manual moves default the new flag to true. For example, moving LED 2 from 6000 to 6500 sets
    /// Thresholds[2] to 6500 and marks the gear as manually edited, and Undo restores 6000 and the
    /// earlier flag.
    /// </summary>
    public SetThresholdAction(EditableGearThresholds gear,
                              int ledIndex,
                              int oldRpm,
                              int newRpm,
                              bool? oldIsManuallyEdited = null,
                              bool newIsManuallyEdited = true)
    {
        _gear = gear ?? throw new ArgumentNullException(nameof(gear));
        _ledIndex = ledIndex;
        _oldRpm = oldRpm;
        _newRpm = newRpm;
        // Capturing here ties the old flag to construction time, not to the time Do first runs.
        _oldIsManuallyEdited = oldIsManuallyEdited ?? gear.IsManuallyEdited;
        _newIsManuallyEdited = newIsManuallyEdited;
    }

    public string Label => "Move LED Threshold";

    public void Do()
    {
        Apply(_newRpm, _newIsManuallyEdited);
    }

    public void Undo()
    {
        Apply(_oldRpm, _oldIsManuallyEdited);
    }

    private void Apply(int rpm, bool isManuallyEdited)
    {
        // An out-of-range LED index skips both writes, so neither the threshold nor the flag
        // changes.
        if (_ledIndex >= 0 && _ledIndex < _gear.Thresholds.Count)
        {
            _gear.Thresholds[_ledIndex] = rpm;
            _gear.IsManuallyEdited = isManuallyEdited;
        }
    }
}

public sealed class SetRedlineAction : IDesignerAction
{
    private readonly EditableGearThresholds _gear;
    private readonly int _oldRedline;
    private readonly int _newRedline;
    private readonly bool _oldIsManuallyEdited;
    private readonly bool _newIsManuallyEdited;

    public SetRedlineAction(EditableGearThresholds gear,
                            int oldRedline,
                            int newRedline,
                            bool? oldIsManuallyEdited = null,
                            bool newIsManuallyEdited = true)
    {
        _gear = gear ?? throw new ArgumentNullException(nameof(gear));
        _oldRedline = oldRedline;
        _newRedline = newRedline;
        _oldIsManuallyEdited = oldIsManuallyEdited ?? gear.IsManuallyEdited;
        _newIsManuallyEdited = newIsManuallyEdited;
    }

    public string Label => "Move Redline";

    public void Do()
    {
        Apply(_newRedline, _newIsManuallyEdited);
    }

    public void Undo()
    {
        Apply(_oldRedline, _oldIsManuallyEdited);
    }

    /// <summary>
    /// No index is involved here, so both writes always happen.
    /// </summary>
    private void Apply(int redline, bool isManuallyEdited)
    {
        _gear.Redline = redline;
        _gear.IsManuallyEdited = isManuallyEdited;
    }
}

public sealed class SetColorAction : IDesignerAction
{
    private readonly EditableLedColor _ledColor;
    private readonly Color _oldColor;
    private readonly Color _newColor;

    public SetColorAction(EditableLedColor ledColor,
                          Color oldColor,
                          Color newColor)
    {
        _ledColor = ledColor ?? throw new ArgumentNullException(nameof(ledColor));
        _oldColor = oldColor;
        _newColor = newColor;
    }

    public string Label => "Change LED Colour";

    /// <summary>
    /// Do and Undo assign the stored colours directly, and nothing else on the LED entry changes.
    /// </summary>
    public void Do() => _ledColor.Color = _newColor;
    public void Undo() => _ledColor.Color = _oldColor;
}

public sealed class AutoSuggestAction : IDesignerAction
{
    private readonly EditableGearThresholds _gear;
    private readonly int[] _oldThresholds;
    private readonly int[] _newThresholds;
    private readonly bool _oldIsManuallyEdited;
    private readonly bool _newIsManuallyEdited;

    /// <summary>
    /// Unlike manual moves, the new flag defaults to false, which marks suggested thresholds as not
    /// hand-edited.
    /// </summary>
    public AutoSuggestAction(EditableGearThresholds gear,
                             IEnumerable<int> oldThresholds,
                             IEnumerable<int> newThresholds,
                             bool? oldIsManuallyEdited = null,
                             bool newIsManuallyEdited = false)
    {
        _gear = gear ?? throw new ArgumentNullException(nameof(gear));
        // Both sequences are turned into arrays here, so later changes to the caller's sequences
        // do not alter what Do and Undo apply.
        _oldThresholds = (oldThresholds ?? throw new ArgumentNullException(nameof(oldThresholds))).ToArray();
        _newThresholds = (newThresholds ?? throw new ArgumentNullException(nameof(newThresholds))).ToArray();
        _oldIsManuallyEdited = oldIsManuallyEdited ?? gear.IsManuallyEdited;
        _newIsManuallyEdited = newIsManuallyEdited;
    }

    public string Label => "Auto-suggest Thresholds";

    private void Apply(int[] thresholds, bool isManuallyEdited)
    {
        // The whole Thresholds collection is replaced rather than edited item by item, so its
        // length follows the array.
        _gear.Thresholds = new(thresholds);
        _gear.IsManuallyEdited = isManuallyEdited;
    }

    public void Do() => Apply(_newThresholds, _newIsManuallyEdited);
    public void Undo() => Apply(_oldThresholds, _oldIsManuallyEdited);
}

public sealed class LedCountAction : IDesignerAction
{
    private readonly EditableLedProfile _profile;
    private readonly int _oldCount;
    private readonly int _newCount;
    private readonly Color[] _oldColors;
    private readonly Color[] _newColors;
    private readonly GearState[] _oldGears;
    private readonly GearState[] _newGears;

    public LedCountAction(EditableLedProfile profile,
                          int oldCount,
                          int newCount,
                          IEnumerable<Color> oldColors,
                          IEnumerable<Color> newColors,
                          IEnumerable<GearState> oldGears,
                          IEnumerable<GearState> newGears)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _oldCount = oldCount;
        _newCount = newCount;
        _oldColors = (oldColors ?? throw new ArgumentNullException(nameof(oldColors))).ToArray();
        _newColors = (newColors ?? throw new ArgumentNullException(nameof(newColors))).ToArray();
        _oldGears = (oldGears ?? throw new ArgumentNullException(nameof(oldGears))).ToArray();
        _newGears = (newGears ?? throw new ArgumentNullException(nameof(newGears))).ToArray();
    }

    public string Label => "Change LED Count";

    public void Do()
    {
        Apply(_newCount, _newColors, _newGears);
    }

    public void Undo()
    {
        Apply(_oldCount, _oldColors, _oldGears);
    }

    /// <summary>
    /// Writes the count, the colours and every gear snapshot in one pass, so all three come from
    /// the same side, old or new.
    /// </summary>
    private void Apply(int count, IReadOnlyList<Color> colors, IReadOnlyList<GearState> gears)
    {
        _profile.LedCount = count;
        // Colours are rebuilt with 1-based positions: [red, blue] becomes entries 1 and 2.
        _profile.LedColors = new(colors
            .Select((color, index) => new EditableLedColor(index + 1, color)));

        foreach (var gear in gears)
        {
            // Gear references are live objects, and only their thresholds and flag come from the
            // snapshot.
            gear.Gear.Thresholds = new(gear.Thresholds);
            gear.Gear.IsManuallyEdited = gear.IsManuallyEdited;
        }
    }

    /// <summary>
    /// Snapshot of one gear's thresholds and flag, paired with the gear object it belongs to.
    /// </summary>
    public sealed record GearState(EditableGearThresholds Gear, int[] Thresholds, bool IsManuallyEdited)
    {
        public static GearState Capture(EditableGearThresholds gear)
        {
            // ToArray yields a fresh array, so later edits to the gear's thresholds leave the
            // snapshot unchanged.
            return new(gear, gear.Thresholds.ToArray(), gear.IsManuallyEdited);
        }
    }
}
