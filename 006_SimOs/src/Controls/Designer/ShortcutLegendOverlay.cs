/*
 * Builds a floating panel that lists designer shortcuts grouped by category. Entries come first
 * from registry commands that have a default key gesture, then from a fixed list of modifier and
 * mouse gestures, and finally a "?" toggle entry is ensured under View. Category names are grouped
 * case-insensitively. The panel is a grid with a fixed spacer between two equal columns.
 * Selection, Clipboard and Drag/Resize go left in that order; View and every remaining category go
 * right. Brushes come from application resources when present, otherwise from frozen fallback
 * colors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SimOs.Controls.Designer;

/// <summary>
/// Static helpers for rendering the keyboard/mouse shortcuts overlay legend
/// on the DesignerCanvas, abstracting shortcut metadata from each source.
/// </summary>
internal static class ShortcutLegendOverlay
{
    /// <summary>
    /// Category order for the left half of the overlay.
    /// </summary>
    private static readonly string[] LeftCategories =
        ["Selection", "Clipboard"];

    /// <summary>
    /// Category order for the right half of the overlay.
    /// </summary>
    private static readonly string[] RightCategories =
        ["View"];

    /// <summary>
    /// Static entries for Drag/Resize modifiers and View gestures --
    /// these are not command-based shortcuts, so they are hardcoded here.
    /// </summary>
    private static readonly (string Category, string Shortcut, string Label)[] ModifierEntries =
    [
        ("Drag/Resize", "Ctrl+Drag", "Copy on drag"),
        ("Drag/Resize", "Shift+Drag", "Constrain to axis"),
        ("Drag/Resize", "Alt+Drag", "Free drag (no snap)"),
        ("Drag/Resize", "Shift+Resize", "Proportional resize"),
        ("Drag/Resize", "Alt+Resize", "Resize from center"),
        ("Drag/Resize", "Alt+Hover", "Show measurements"),
        ("View", "Ctrl+Scroll", "Zoom at cursor"),
        ("View", "Middle-drag", "Pan"),
    ];

    /// <summary>
    /// Creates the legend panel (category -> shortcut pairs).
    /// </summary>
    public static Border CreateLegendPanel(DesignerCommandRegistry? registry)
    {
        // Build entries grouped by category
        var categories = new Dictionary<string, List<(string Shortcut, string Label)>>(
            StringComparer.OrdinalIgnoreCase);

        // Pull from registry
        if (registry is not null)
        {
            // Commands keep registry order within their category, and a command without a usable
            // gesture string is skipped, so it never appears in the legend.
            foreach (var cmd in registry.GetAll())
            {
                // Commands with no category land in "Other", which is not a named column slot and
                // so ends up in the right column.
                var category = cmd.Category ?? "Other";
                var gestureStr = GetGestureDisplayString(cmd.DefaultGesture);
                if (string.IsNullOrEmpty(gestureStr)) continue;

                // Because the dictionary ignores case, "view" from the registry and the fixed
                // "View" entries share one list and one heading.
                if (!categories.TryGetValue(category, out var list))
                {
                    list = [];
                    categories[category] = list;
                }

                // No deduplication happens, so two commands with the same gesture both produce
                // rows.
                list.Add((gestureStr, cmd.Label));
            }
        }

        // Add modifier entries
        foreach (var (category, shortcut, label) in ModifierEntries)
        {
            // Fixed entries are appended after registry entries, so in View any registry shortcuts
            // appear above Ctrl+Scroll and Middle-drag.
            if (!categories.TryGetValue(category, out var list))
            {
                list = [];
                categories[category] = list;
            }
            list.Add((shortcut, label));
        }

        // Add fixed entries not from registry or hardcoded list
        if (!categories.TryGetValue("View", out var viewList))
        {
            viewList = [];
            categories["View"] = viewList;
        }
        // The toggle row is added last, and only if no existing View row uses exactly "?" as its
        // shortcut text.
        if (!viewList.Exists(e => e.Shortcut == "?"))
        {
            viewList.Add(("?", "Toggle this legend"));
        }

        // Build the grid: left column and right column
        var outerGrid = new Grid();
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column 1 is left empty as a fixed 24-unit gap, and the two star columns split the
        // remaining width equally.
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });   // spacer
        outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Left column
        var leftPanel = new StackPanel();
        Grid.SetColumn(leftPanel, 0);
        outerGrid.Children.Add(leftPanel);

        // Right column
        var rightPanel = new StackPanel();
        Grid.SetColumn(rightPanel, 2);
        outerGrid.Children.Add(rightPanel);

        // Add categories that have matching entries
        foreach (var catName in LeftCategories)
        {
            // The count check skips categories whose list exists but holds no rows.
            if (categories.TryGetValue(catName, out var items) && items.Count > 0)
            {
                AddCategory(leftPanel, catName, items);
            }
        }

        // Drag/Resize gets its own spot in the left column
        if (categories.TryGetValue("Drag/Resize", out var dragItems) && dragItems.Count > 0)
        {
            // Drag/Resize follows Selection and Clipboard in the left column even though it is not
            // in LeftCategories.
            AddCategory(leftPanel, "Drag/Resize", dragItems);
        }

        foreach (var catName in RightCategories)
        {
            if (categories.TryGetValue(catName, out var items) && items.Count > 0)
            {
                AddCategory(rightPanel, catName, items);
            }
        }

        // Any categories not yet handled go to the right panel
        var handledCategories = new HashSet<string>(LeftCategories, StringComparer.OrdinalIgnoreCase)
        {
            "Drag/Resize"
        };
        foreach (var catName in RightCategories) handledCategories.Add(catName);

        // Leftover categories such as "Other" are appended to the right column in the dictionary's
        // enumeration order, after View.
        foreach (var (catName, items) in categories.Where(kv => !handledCategories.Contains(kv.Key)))
        {
            if (items.Count > 0)
            {
                AddCategory(rightPanel, catName, items);
            }
        }

        // Outer Border wrapping the grid
        var legendPanel = new Border
        {
            Background = FindBrush("ControlFillColorDefaultBrush", Color.FromArgb(240, 30, 30, 30)),
            BorderBrush = FindBrush("ControlStrokeColorSecondaryBrush", Color.FromArgb(100, 100, 100, 100)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(24, 20, 24, 20),
            MaxWidth = 680,
            Child = outerGrid,
            IsHitTestVisible = true,
            Effect = new DropShadowEffect
            {
                BlurRadius = 20,
                ShadowDepth = 4,
                Opacity = 0.5
            }
        };

        // The caller places the returned border. Its width is capped at 680, and because it is
        // hit-test visible it receives mouse input instead of the canvas beneath it.
        return legendPanel;
    }

    /// <summary>
    /// Creates the legend panel without a registry.
    /// </summary>
    public static Border CreateLegendPanel() => CreateLegendPanel(null);

    /// <summary>
    /// Appends one category to a column: an optional divider, an upper-cased accent header, then
    /// one row per shortcut. Brushes are resolved again on every call.
    /// </summary>
    private static void AddCategory(
        StackPanel parent,
        string title,
        List<(string Shortcut, string Label)> shortcuts)
    {
        var accentBrush = FindBrush("AccentTextFillColorPrimaryBrush", Color.FromRgb(0, 180, 255));
        var textPrimaryBrush = FindBrush("TextFillColorPrimaryBrush", Color.FromRgb(230, 230, 230));
        var textSecondaryBrush = FindBrush("TextFillColorPrimaryBrush", Color.FromRgb(200, 200, 200));
        var subtleBrush = FindBrush("SubtleFillColorSecondaryBrush", Color.FromArgb(60, 80, 80, 80));
        var strokeBrush = FindBrush("ControlStrokeColorSecondaryBrush", Color.FromArgb(80, 100, 100, 100));
        var dividerBrush = FindBrush("DividerStrokeColorDefaultBrush", Color.FromArgb(40, 200, 200, 200));

        // Divider before each category (except the first)
        if (parent.Children.Count > 0)
        {
            // A divider is added only when the column already has children, so the first category
            // in each column starts without one.
            parent.Children.Add(new Border
            {
                Height = 1,
                Background = dividerBrush,
                Margin = new Thickness(0, 10, 0, 10)
            });
        }

        // Category header
        parent.Children.Add(new TextBlock
        {
            Text = title.ToUpperInvariant(),
            FontWeight = FontWeights.SemiBold,
            FontSize = 10,
            Foreground = accentBrush,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Shortcut rows
        foreach (var (shortcut, label) in shortcuts)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 2)
            };

            // The key cap has a minimum width of 60, so short shortcuts like "?" still line up
            // with longer ones in the column.
            var kbdBorder = new Border
            {
                Background = subtleBrush,
                BorderBrush = strokeBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                MinWidth = 60,
                Child = new TextBlock
                {
                    Text = shortcut,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    Foreground = textPrimaryBrush
                }
            };

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = textSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };

            row.Children.Add(kbdBorder);
            row.Children.Add(labelText);
            parent.Children.Add(row);
        }
    }

    private static string GetGestureDisplayString(KeyGesture? gesture)
    {
        // With no gesture the result is empty, which makes the registry loop skip the command.
        if (gesture is null)
            return string.Empty;

        // Try the DisplayString property first (set explicitly)
        if (!string.IsNullOrEmpty(gesture.DisplayString))
            return gesture.DisplayString;

        // Fall back to culture-specific display string
        return gesture.GetDisplayStringForCulture(CultureInfo.CurrentCulture);
    }

    private static Brush FindBrush(string resourceKey, Color fallback)
    {
        // When there is no current application, the key is missing or the resource is not a Brush,
        // the result is null and the fallback color is used.
        var resource = System.Windows.Application.Current?.TryFindResource(resourceKey) as Brush;
        if (resource is not null) return resource;
        var b = new SolidColorBrush(fallback);
        // Freezing makes the fallback brush unmodifiable, which WPF allows to be shared freely
        // across elements and threads.
        b.Freeze();
        return b;
    }
}
