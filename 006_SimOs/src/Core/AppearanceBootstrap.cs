using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace SimOs.Core;

/// <summary>
/// Sets up the application's appearance at startup: turns off the Windows system
/// accent color, removes the system-accent entries from the application resources,
/// applies the dark theme and resolves the default control styles ahead of use.
/// </summary>
internal static class AppearanceBootstrap
{
    // Resource keys that carry the system accent; they are removed from the
    // application resources at startup.
    private static readonly string[] SystemAccentKeys = new[]
    {
        "TextOnAccentFillColorPrimary", "TextOnAccentFillColorSecondary",
        "TextOnAccentFillColorDisabled", "TextOnAccentFillColorSelectedText",
        "AccentTextFillColorDisabled",
        "SystemAccentColor", "SystemAccentColorPrimary", "SystemAccentColorSecondary",
        "SystemAccentColorTertiary",
        "SystemAccentBrush", "SystemFillColorAttentionBrush",
        "AccentTextFillColorPrimaryBrush", "AccentTextFillColorSecondaryBrush",
        "AccentTextFillColorTertiaryBrush", "AccentFillColorSelectedTextBackgroundBrush",
        "AccentFillColorDefault", "AccentFillColorDefaultBrush",
        "AccentFillColorSecondary", "AccentFillColorSecondaryBrush",
        "AccentFillColorTertiary", "AccentFillColorTertiaryBrush",
    };

    public static void Apply()
    {
        // The Windows system accent is not used; its resource entries are cleared.
        UiApplication.Current.ApplySystemAccentColor = false;
        ClearSystemAccentEntries();

        // Dark theme, no window backdrop, accent left untouched.
        ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType.None, false);

        // Runs after the dark theme is applied, so the styles resolved come from the dark
        // dictionaries.
        RealizeDefaultControlStyles();
    }

    /// <summary>
    /// Looks up the implicit style of each default control type once, so that it is
    /// resolved before the control is first used.
    /// </summary>
    private static void RealizeDefaultControlStyles()
    {
        var resources = System.Windows.Application.Current;
        // Application.Current is null when no WPF application is running, and then nothing is
        // resolved.
        if (resources is null)
        {
            return;
        }

        foreach (var controlType in AtlasDefaultStyles.ControlTypes)
        {
            // The result is discarded because only the lookup itself matters.
            resources.TryFindResource(controlType);
        }
    }

    /// <summary>
    /// The system-accent keys currently present in the application resources.
    /// After <see cref="Apply"/> this is empty.
    /// </summary>
    internal static IReadOnlyList<string> ShadowedSystemAccentKeys()
    {
        var resources = System.Windows.Application.Current?.Resources;
        if (resources is null)
        {
            return Array.Empty<string>();
        }

        // A set gives constant-time checks for each accent key. Keys of any type, such as Type
        // keys for styles, are kept as objects.
        var keys = new HashSet<object>();
        // Keys lists only the entries held directly in Application.Resources, not those in merged
        // dictionaries. Direct entries take precedence over merged ones, which is why these count
        // as shadowing.
        foreach (var key in resources.Keys.Cast<object>())
        {
            keys.Add(key);
        }

        var shadowed = new List<string>();
        shadowed.AddRange(SystemAccentKeys.Where(key => keys.Contains(key)));
        return shadowed.AsReadOnly();
    }

    internal static int ClearSystemAccentEntries()
    {
        var resources = System.Windows.Application.Current?.Resources;
        if (resources is null)
        {
            return 0;
        }

        // The keys are collected first so the dictionary is not changed while its Keys are being
        // enumerated.
        var shadowed = ShadowedSystemAccentKeys();
        foreach (string key in shadowed)
        {
            // Removing a direct entry lets lookups fall through to the merged theme dictionaries.
            resources.Remove(key);
        }
        // Returns the number of entries removed, or 0 when there is no application.
        return shadowed.Count;
    }
}
