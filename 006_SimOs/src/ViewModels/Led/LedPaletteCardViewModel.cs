/*
 * Backs one palette card: a read-only preview of a palette's colors as a gradient brush, plus an
 * edit session for palettes that are not built in. The preview, made of DisplayColors and
 * DisplayGradient, is rebuilt whenever Palette is replaced. The Edited fields and EditedColors
 * hold a separate working copy. OpenEditor loads it, the color commands change it, Cancel restores
 * it from Palette, and BuildPalette turns it into a new palette. Replacing Palette does not touch
 * the working copy, and EditedColors stays empty until OpenEditor or Cancel fills it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Led.Palettes;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.ViewModels.Led;

public partial class LedPaletteCardViewModel : ObservableObject
{
    private LedPalette _palette;

    /// <summary>
    /// Starts transparent and is replaced, not changed in place, by RebuildDisplayColors, which
    /// raises the change itself because the setter is private.
    /// </summary>
    public Brush DisplayGradient { get; private set; }
        = Brushes.Transparent;

    public LedPaletteCardViewModel(LedPalette palette)
    {
        System.ArgumentNullException.ThrowIfNull(palette);
        DisplayColors = [];
        EditedColors = [];
        _palette = palette;
        RebuildDisplayColors();
        EditedName = palette.Name;
        EditedAuthor = palette.Author;
        EditedDescription = palette.Description;
        // Any add, remove, move or clear of the working colors refreshes whether the remove
        // command can run, since that depends on the count.
        EditedColors.CollectionChanged += (_, _) =>
            RemoveColorCommand.NotifyCanExecuteChanged();
    }

    public LedPalette Palette
    {
        get => _palette;
        set
        {
            // The preview is rebuilt before the notifications, so bindings read a preview that
            // already matches. The edit fields keep their old values.
            _palette = value;
            RebuildDisplayColors();
            OnPropertyChanged(nameof(Palette));
            OnPropertyChanged(nameof(IsBuiltIn));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(ColorCount));
        }
    }
    public int ColorCount => Palette.Colors.Length;
    public ObservableCollection<Color> DisplayColors { get; }
    public bool IsBuiltIn
        => Palette.Kind == PaletteKind.BuiltIn;
    public bool CanEdit => !IsBuiltIn;
    public bool CanDelete => !IsBuiltIn;

    [ObservableProperty] private bool isApplied;
    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private string editedName;
    [ObservableProperty] private string editedAuthor;
    [ObservableProperty] private string editedDescription;
    public ObservableCollection<Color> EditedColors { get; }

    [RelayCommand]
    private void AddColor()
    {
        // Appends a copy of the last color, or black when the list is empty, so a new slot starts
        // as its neighbor's color.
        var last = EditedColors.Count > 0
            ? EditedColors[EditedColors.Count - 1]
            : Colors.Black;
        EditedColors.Add(last);
    }

    [RelayCommand(CanExecute = nameof(CanRemoveColor))]
    private void RemoveColor(Color? slot)
    {
        if (!slot.HasValue)
            return;
        // Colors compare by value, so when colors repeat, the first equal slot is the one removed.
        EditedColors.Remove(slot.Value);
        RemoveColorCommand.NotifyCanExecuteChanged();
    }

    private bool CanRemoveColor(Color? slot)
        => EditedColors.Count > 1;

    [RelayCommand]
    private void MoveColorUp(Color? slot)
    {
        if (!slot.HasValue)
            return;
        // IndexOf finds the first equal color, so repeated colors move from their first position.
        // The top slot stays where it is.
        int index = EditedColors.IndexOf(slot.Value);
        if (index > 0)
            EditedColors.Move(index, index - 1);
    }

    [RelayCommand]
    private void MoveColorDown(Color? slot)
    {
        if (!slot.HasValue)
            return;
        int index = EditedColors.IndexOf(slot.Value);
        // The bottom slot, and a color not in the list (index -1), are left where they are.
        if (index >= 0 && index < EditedColors.Count - 1)
            EditedColors.Move(index, index + 1);
    }

    public void OpenEditor()
    {
        // Built-in palettes cannot be edited, so the call does nothing and IsEditing keeps its
        // value.
        if (IsBuiltIn) return;
        EditedName = Palette.Name;
        EditedAuthor = Palette.Author;
        EditedDescription = Palette.Description;
        EditedColors.Clear();
        foreach (var c in Palette.Colors)
            EditedColors.Add(
                Color.FromRgb(c.R, c.G, c.B));
        IsEditing = true;
        RemoveColorCommand.NotifyCanExecuteChanged();
    }

    public void Cancel()
    {
        // Restores the working copy from Palette without checking IsBuiltIn, then leaves edit
        // mode.
        EditedName = Palette.Name;
        EditedAuthor = Palette.Author;
        EditedDescription = Palette.Description;
        EditedColors.Clear();
        foreach (var c in Palette.Colors)
            EditedColors.Add(
                Color.FromRgb(c.R, c.G, c.B));
        IsEditing = false;
    }

    private void RebuildDisplayColors()
    {
        DisplayColors.Clear();
        foreach (RgbColor color in Palette.Colors)
            DisplayColors.Add(
                Color.FromRgb(
                    color.R,
                    color.G,
                    color.B));
        DisplayGradient = BuildDisplayGradient(
            DisplayColors);
        OnPropertyChanged(nameof(DisplayGradient));
    }

    private static Brush BuildDisplayGradient(
        ObservableCollection<Color> colors)
    {
        // An empty palette yields a transparent brush, and a single color yields a solid brush.
        if (colors.Count == 0)
            return Brushes.Transparent;

        Brush brush;
        if (colors.Count == 1)
        {
            brush = new SolidColorBrush(colors[0]);
        }
        else
        {
            var stops = new GradientStopCollection(
                colors.Count);
            for (int i = 0; i < colors.Count; i++)
            {
                // Stops are spaced evenly from 0 to 1; for three colors the offsets are 0, 0.5 and
                // 1.
                stops.Add(new GradientStop(
                    colors[i],
                    i / (double)(colors.Count - 1)));
            }

            // Start and end points at mid-height make the gradient run horizontally from left to
            // right.
            brush = new LinearGradientBrush(
                stops,
                new System.Windows.Point(0.0, 0.5),
                new System.Windows.Point(1.0, 0.5));
        }

        // A frozen brush cannot be changed afterwards, which lets WPF share it and skip change
        // tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Copies Palette with the edits applied and keeps its other members. A blank or whitespace
    /// name keeps the old name, while author and description are taken as typed. Alpha is dropped
    /// from each color, since only R, G and B are copied.
    /// </summary>
    public LedPalette BuildPalette()
        => Palette with
        {
            Name = string.IsNullOrWhiteSpace(EditedName)
                ? Palette.Name
                : EditedName,
            Author = EditedAuthor,
            Description = EditedDescription,
            Colors = [.. EditedColors.Select(
                c => new RgbColor(
                    c.R, c.G, c.B))]
        };
}
