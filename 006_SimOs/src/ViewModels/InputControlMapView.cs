/*
 * Declares immutable records for an input control map: per-slot encoder mode state, rotary
 * direction and acceleration, and an analog button layout paired with its test tile.
 */
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using SimOs.Models.Data;

namespace SimOs.ViewModels;

/// <summary>
/// Being a record, two states with equal field values compare equal.
/// </summary>
internal sealed record InputControlMapModeState(
    int Slot,
    int DisplayNumber,
    string EncoderName,
    int CurrentMode,
    int ModeCount,
    string ModeName);

internal sealed record InputControlMapRotary(int Key, string Name, bool IsClockwise, bool IsAccelerated);

internal sealed record InputControlMapAnalog(
    AnalogButtonLayout Layout,
    string Name,
    InputTestTileViewModel Tile);
