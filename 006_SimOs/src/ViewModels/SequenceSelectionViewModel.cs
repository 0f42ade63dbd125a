/*
 * Describes a mode move as a pair of indexes, and an immutable lighting-dial entry holding a
 * number, label, selection flag and two brushes built once from one color in the constructor.
 */
using System.Windows.Media;
using SimOs.Controls;

namespace SimOs.ViewModels
{
    public sealed record UltraLinkModeMovedEventArgs(int FromIndex, int ToIndex);

    public sealed class UltraLinkLightingDialPosition
    {
        public UltraLinkLightingDialPosition(
            int number,
            string label,
            System.Windows.Media.Color color,
            bool isSelected)
        {
            Number = number;
            Label = label;
            IsSelected = isSelected;

            SolidColorBrush colorBrush = new(color);
            // Freezing makes the brush unmodifiable, so WPF can use it from any thread.
            colorBrush.Freeze();

            ColorBrush = colorBrush;
            TextBrush = SimOs.Views.Controls.Led.LedDotContrast.ForegroundBrushFor(color);
        }

        public int Number { get; }
        public string Label { get; }
        public System.Windows.Media.Brush ColorBrush { get; }
        public System.Windows.Media.Brush TextBrush { get; }
        public bool IsSelected { get; }
    }

}
