using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;

using Strings = SimOs.Resources.Strings.ShellStrings;

namespace SimOs.Views.Windows;

/// <summary>
///     Interaction logic for SafeModeOfferWindow.xaml
/// </summary>
public partial class SafeModeOfferWindow : FluentWindow
{
    /// <summary>
    ///     Creates the startup Safe Mode offer.
    /// </summary>
    /// <param name="activeContent">Localized descriptions of content that is currently active.</param>
    public SafeModeOfferWindow(IReadOnlyList<string> activeContent)
    {
        InitializeComponent();

        // A null list and an empty list both hide the line.
        if (activeContent?.Count > 0)
        {
            // One format is used for a single entry and another for several. The count is of raw
            // entries, before repeats are merged.
            var format = activeContent.Count == 1
                ? Strings.SafeMode_Offer_ActiveContentFormat
                : Strings.SafeMode_Offer_ActiveContentListFormat;
            ActiveContentTextBlock.Text = string.Format(
                CultureInfo.CurrentCulture,
                format,
                string.Join(", ", DescribeEntries(activeContent)));
        }
        else
        {
            ActiveContentTextBlock.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    ///     Gets whether the user selected Safe Mode.
    /// </summary>
    public bool ChoseSafeMode { get; private set; }

    /// <summary>
    ///     Delivers one summary line per content name, with counts for repeated content and without counts for a
    ///     single occurrence of each content.
    /// </summary>
    private static IEnumerable<string> DescribeEntries(IReadOnlyList<string> activeContent)
    {
        // Ordinal grouping merges only exact duplicates. For example ["A", "A", "B"] gives "A"
        // with a count of 2, then "B" on its own, in order of first appearance.
        return activeContent
            .GroupBy(description => description, System.StringComparer.Ordinal)
            .Select(group => group.Count() == 1
                ? group.Key
                : string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.SafeMode_Offer_ActiveContentRepeatedFormat,
                    group.Key,
                    group.Count()));
    }

    private void SafeModeButtonOnClick(object sender, RoutedEventArgs e)
    {
        ChoseSafeMode = true;
        Close();
    }

    private void StartNormallyButtonOnClick(object sender, RoutedEventArgs e)
    {
        // ChoseSafeMode keeps its default false, so closing the window by any means other than the
        // Safe Mode button means a normal start.
        Close();
    }
}
