/*
 * Wraps an existing hat view model with a subtitle and, once at construction, splits that hat's
 * direction cells into cardinal and diagonal lists for the view to lay out separately.
 */
using System.Collections.Generic;
using System.Linq;
using SimOs.Models.Enums;

namespace SimOs.ViewModels;

/// <summary>The hat tile with its eight direction tiles split into the four cardinals and the four diagonals.</summary>
public sealed class InputTestAdvancedHatViewModel
{
    public InputTestAdvancedHatViewModel(InputTestHatViewModel hat, string subtitle)
    {
        Hat = hat;
        Subtitle = subtitle;
        // Both filters keep the order of hat.Directions, and a cell whose direction is none of the
        // eight listed values appears in neither list.
        Cardinals = hat.Directions.Where(cell => cell.Direction is PovDirection.Up or PovDirection.Right or PovDirection.Down or PovDirection.Left).ToArray();
        Diagonals = hat.Directions.Where(cell => cell.Direction is PovDirection.UpRight or PovDirection.DownRight or PovDirection.DownLeft or PovDirection.UpLeft).ToArray();
    }

    public InputTestHatViewModel Hat { get; }
    public string Subtitle { get; }
    /// <summary>
    /// An empty subtitle hides the subtitle line.
    /// </summary>
    public bool HasSubtitle => Subtitle.Length > 0;
    public IReadOnlyList<InputTestHatDirectionViewModel> Cardinals { get; }
    public IReadOnlyList<InputTestHatDirectionViewModel> Diagonals { get; }
}
