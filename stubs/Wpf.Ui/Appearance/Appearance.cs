// Stand-in for WPF-UI: the application theme and accent, and the app object that holds them.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
    }

    public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, Color systemAccent);

    /// <summary>Switches the theme of every <see cref="Markup.ThemesDictionary"/> in the application resources.</summary>
    public static class ApplicationThemeManager
    {
        private static ApplicationTheme _current = ApplicationTheme.Unknown;

        public static event ThemeChangedEvent? Changed;

        public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
        {
            if (Application.Current?.Resources is { } resources)
            {
                foreach (var themes in resources.MergedDictionaries.OfType<Markup.ThemesDictionary>())
                    themes.Theme = applicationTheme;
            }

            if (_current == applicationTheme)
                return;
            _current = applicationTheme;
            Changed?.Invoke(applicationTheme, SystemParameters.WindowGlassColor);
        }
    }
}

namespace Wpf.Ui
{
    /// <summary>The WPF application as WPF-UI sees it.</summary>
    public class UiApplication
    {
        private static UiApplication? _current;

        public static UiApplication Current => _current ??= new UiApplication();

        /// <summary>Whether the Windows accent colour is taken into the theme's accent resources.</summary>
        public bool ApplySystemAccentColor { get; set; } = true;
    }
}
