using System.Linq;
using SimOs.Models.Enums;

namespace SimOs.ViewModels;

/// <summary>
/// Rebuilding the test's controls from the wheel's current layout, modes and UltraLink routing.
/// </summary>
public sealed partial class InputTestAdvancedViewModel
{
    /// <summary>
    /// Builds the control map for the source and shows it; latches and held buttons carry over.
    /// </summary>
    public void Apply(InputControlMapSource source)
    {
        var hasPrevious = _source is not null;
        _source = source;
        var map = InputControlMap.Build(source, _latched, _held);

        _tiles.Clear();
        foreach (var tile in map.Tiles)
        {
            _tiles[tile.Number] = tile;
            if (_flagged.Contains(tile.Number)) tile.IsFlagged = true;
        }

        _wheelTiles.Clear();
        _wheelTiles.AddRange(map.WheelButtonGroups.SelectMany(group => group.Tiles));
        _encoderTiles.Clear();
        _encoderTiles.AddRange(map.EncoderTiles);
        _ultraLinkTiles.Clear();
        _ultraLinkTiles.AddRange(map.UltraLinkRows.SelectMany(row => row.Modes).SelectMany(mode => mode.Tiles));
        _rotaries.Clear();
        foreach (var (number, rotary) in map.Rotaries) _rotaries[number] = rotary;

        WheelButtonGroups = map.WheelButtonGroups.ToArray();
        ClutchButtons = map.ClutchButtons.ToArray();
        ClutchButtonsNeedButtonMode = map.ClutchButtons.Count > 0 && source.ClutchMode is { } mode && mode != ClutchMode.Button;
        PushEncoders = map.PushEncoders.ToArray();
        ThumbEncoders = map.ThumbEncoders.ToArray();
        FunkySwitches = map.FunkySwitches.ToArray();
        OnPropertyChanged(nameof(HasEncoders));
        UltraLinkRows = map.UltraLinkRows.ToArray();
        UltraLinkFootnote = map.UltraLinkFootnote;
        ApplyHats(map.HatSubtitles);
        HatNote = map.HatNote;
        ClutchModeText = map.ClutchModeText;
        // The bite point only applies to Combined and Launch; the timeline marks it there.
        Timeline.ShowBite = map.BitePercent is not null;
        Timeline.BitePercent = map.BitePercent ?? 0;
        Timeline.BiteText = map.BiteText;
        LogModeChanges(map, hasPrevious);
        ApplyHall(map, source);
        RefreshCounts();
    }

    /// <summary>
    /// Copies a Hall lane's reading onto its tile; with Hall sensors off the tile shows none.
    /// </summary>
    private void ShowHallReading(InputTestHallLaneViewModel lane, InputTestTileViewModel tile)
    {
        var on = IsHallSensorsOn;
        tile.ReadingText = on ? lane.ReadingText : string.Empty;
        tile.RangeText = on ? lane.RangeText : string.Empty;
        tile.WheelStateText = on ? lane.WheelStateText : string.Empty;
        tile.IsRangeWarning = on && lane.IsStuck;
    }
}
