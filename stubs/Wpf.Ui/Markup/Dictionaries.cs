// Stand-in for WPF-UI: the theme and control resource dictionaries that App.xaml merges.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>The theme's brushes, for the theme chosen.</summary>
public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme = ApplicationTheme.Unknown;

    public ThemesDictionary()
    {
        Theme = ApplicationTheme.Dark;
    }

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            var dark = value != ApplicationTheme.Light;
            Set("ApplicationBackgroundBrush", dark ? 0xFF202020 : 0xFFF3F3F3);
            Set("TextFillColorPrimaryBrush", dark ? 0xFFFFFFFF : 0xE4000000);
            Set("TextFillColorSecondaryBrush", dark ? 0xC5FFFFFF : 0x9E000000);
            Set("TextFillColorTertiaryBrush", dark ? 0x87FFFFFF : 0x72000000);
            Set("ControlFillColorDefaultBrush", dark ? 0x0FFFFFFF : 0xB3FFFFFF);
            Set("ControlStrokeColorDefaultBrush", dark ? 0x12FFFFFF : 0x0F000000);
            Set("ControlStrokeColorSecondaryBrush", dark ? 0x18FFFFFF : 0x29000000);
            Set("DividerStrokeColorDefaultBrush", dark ? 0x15FFFFFF : 0x0F000000);
            Set("ControlElevationBorderBrush", dark ? 0x18FFFFFF : 0x29000000);
            Set("SubtleFillColorSecondaryBrush", dark ? 0x0FFFFFFF : 0x09000000);
            Set("NavigationViewItemBackgroundSelected", dark ? 0x0FFFFFFF : 0x09000000);
            Set("AccentTextFillColorPrimaryBrush", dark ? 0xFF99EBFF : 0xFF003E92);
            Set("SystemFillColorSuccessBrush", dark ? 0xFF6CCB5F : 0xFF0F7B0F);
            Set("SystemFillColorCautionBrush", dark ? 0xFFFCE100 : 0xFF9D5D00);
            Set("SystemFillColorCriticalBrush", dark ? 0xFFFF99A4 : 0xFFC42B1C);
            Set("SystemFillColorAttentionBrush", dark ? 0xFF60CDFF : 0xFF005FB8);
            Set("CardBackgroundFillColorDefaultBrush", dark ? 0x0DFFFFFF : 0xB3FFFFFF);
            Set("AccentFillColorDefaultBrush", dark ? 0xFF60CDFF : 0xFF005FB8);
            Set("TextOnAccentFillColorPrimaryBrush", dark ? 0xFF000000 : 0xFFFFFFFF);
        }
    }

    private void Set(string key, long argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        this[key] = brush;
    }
}

/// <summary>The controls' styles; they come with the controls as their theme styles.</summary>
public class ControlsDictionary : ResourceDictionary
{
}
