/*
 * Models a POV hat as eight direction cells on a 3×3 grid, with the centre cell left empty. Apply
 * takes each reported direction, marks the matching cell as pressed and clears the rest. A press
 * is counted only on the transition into a cell, both on that cell and on the hat's total.
 * HeldDirection drives IsHeld and StateText. ResetLatches clears the counts and the ever-pressed
 * flags but leaves the current press state in place. Center has no cell, so lookups for it fall
 * back to the centred text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

public sealed partial class InputTestHatDirectionViewModel : ObservableObject
{
    public InputTestHatDirectionViewModel(PovDirection direction, int row, int column, string name)
    {
        Direction = direction;
        Row = row;
        Column = column;
        Name = name;
        // The angle comes from the enum's underlying integer, so it is only as meaningful as those
        // values. For example, a member valued 4500 would give 45.
        Angle = (int)direction / 100d;
    }

    public PovDirection Direction { get; }

    public int Row { get; }

    public int Column { get; }

    public string Name { get; }

    public double Angle { get; }

    [ObservablePropertyAttribute] public partial bool IsPressed { get; set; }
    [ObservablePropertyAttribute] public partial bool HasBeenPressed { get; set; }
    [ObservablePropertyAttribute] public partial int PressCount { get; set; }
}

/// <summary>One POV hat: its eight directions, and which currently holds it.</summary>
public sealed partial class InputTestHatViewModel : ObservableObject
{
    public InputTestHatViewModel(int index)
    {
        Index = index;
        // Index is zero-based, and the displayed hat number adds one. For example, index 0 is
        // shown as 1.
        Name = string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Hat_NameFormat, index + 1);
        // The list runs in grid reading order, and no cell is created for Center. As a result,
        // Find(Center) returns null.
        Directions =
        [
            new InputTestHatDirectionViewModel(PovDirection.UpLeft, 0, 0, DeviceInputTestStrings.Hat_UpLeft),
            new InputTestHatDirectionViewModel(PovDirection.Up, 0, 1, DeviceInputTestStrings.Hat_Up),
            new InputTestHatDirectionViewModel(PovDirection.UpRight, 0, 2, DeviceInputTestStrings.Hat_UpRight),
            new InputTestHatDirectionViewModel(PovDirection.Left, 1, 0, DeviceInputTestStrings.Hat_Left),
            new InputTestHatDirectionViewModel(PovDirection.Right, 1, 2, DeviceInputTestStrings.Hat_Right),
            new InputTestHatDirectionViewModel(PovDirection.DownLeft, 2, 0, DeviceInputTestStrings.Hat_DownLeft),
            new InputTestHatDirectionViewModel(PovDirection.Down, 2, 1, DeviceInputTestStrings.Hat_Down),
            new InputTestHatDirectionViewModel(PovDirection.DownRight, 2, 2, DeviceInputTestStrings.Hat_DownRight),
        ];
    }

    public int Index { get; }

    public string Name { get; }

    public IReadOnlyList<InputTestHatDirectionViewModel> Directions { get; }

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(IsHeld))]
    [NotifyPropertyChangedForAttribute(nameof(StateText))]
    public partial PovDirection HeldDirection { get; private set; } = PovDirection.Center;

    public bool IsHeld => HeldDirection != PovDirection.Center;

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(PressCountText))]
    public partial int PressCount { get; private set; }

    /// <summary>
    /// Only exactly one press uses the singular text; zero and every larger count go through the
    /// plural format.
    /// </summary>
    public string PressCountText => PressCount == 1
        ? DeviceInputTestStrings.Hat_OnePress
        : string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Hat_PressesFormat, PressCount);

    public string StateText => Find(HeldDirection)?.Name ?? DeviceInputTestStrings.Hat_Centered;

    public string NameOf(PovDirection direction) => Find(direction)?.Name ?? DeviceInputTestStrings.Hat_Centered;

    public string CompactNameOf(PovDirection direction)
    {
        // ArrowOf returns null for Center and for any unlisted value, and in that case the compact
        // name falls back to the hat's full name.
        string? arrow = ArrowOf(direction);

        return arrow is null
            ? Name
            : string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Hat_CompactFormat, Index + 1, arrow);
    }

    /// <summary>
    /// Reporting Center matches no cell, so every cell is cleared and nothing is counted.
    /// </summary>
    public void Apply(PovDirection direction)
    {
        foreach (InputTestHatDirectionViewModel cell in Directions)
        {
            bool pressed = cell.Direction == direction;

            // Count only the transition into being pressed, not every report that keeps it held.
            if (pressed && !cell.IsPressed)
            {
                cell.PressCount++;
                // The hat total counts each entry into any direction. Rolling from Up to UpRight
                // therefore adds one press, because UpRight was not pressed before.
                PressCount++;
            }

            cell.IsPressed = pressed;

            if (pressed)
                cell.HasBeenPressed = true;
        }

        HeldDirection = direction;
    }

    /// <summary>
    /// IsPressed and HeldDirection are left alone. A direction still held through a reset is
    /// therefore not counted again until it is released and pressed anew.
    /// </summary>
    public void ResetLatches()
    {
        foreach (InputTestHatDirectionViewModel cell in Directions)
        {
            cell.HasBeenPressed = false;
            cell.PressCount = 0;
        }

        PressCount = 0;
    }

    private static string? ArrowOf(PovDirection direction) => direction switch
    {
        PovDirection.Up => "↑",
        PovDirection.UpRight => "↗",
        PovDirection.Right => "→",
        PovDirection.DownRight => "↘",
        PovDirection.Down => "↓",
        PovDirection.DownLeft => "↙",
        PovDirection.Left => "←",
        PovDirection.UpLeft => "↖",
        _ => null,
    };

    private InputTestHatDirectionViewModel? Find(PovDirection direction)
        => Directions.FirstOrDefault(cell => cell.Direction == direction);
}
