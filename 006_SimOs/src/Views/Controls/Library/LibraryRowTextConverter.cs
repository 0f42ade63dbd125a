using System.Windows;
using System.Windows.Data;
using SimOs.ViewModels.Library;

namespace SimOs.Views.Controls.Library;

/// <summary>
/// Resolves row meaning at paint time. LibraryRowText owns every word and decision;
/// this converter only carries the row in and the resolved result out.
/// </summary>
public sealed class LibraryRowTextConverter : IMultiValueConverter
{
    public object? Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Without a row, Warning yields Collapsed so the marker stays hidden; other parameters
        // yield null.
        if (values is not [LibraryRow row, ..])
        {
            return parameter as string is "Warning" ? Visibility.Collapsed : null;
        }

        // An unknown parameter yields null instead of throwing.
        return parameter as string switch
        {
            "Badge"   => LibraryRowText.Badge(row),
            "Tone"    => LibraryRowText.Tone(row).ToString(),
            "Note"    => LibraryRowText.Note(row),
            "Warning" => LibraryRowText.HasWarnings(row) ? Visibility.Visible : Visibility.Collapsed,
            _         => null,
        };
    }

    /// <summary>
    /// One-way only, so a two-way binding here throws.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
