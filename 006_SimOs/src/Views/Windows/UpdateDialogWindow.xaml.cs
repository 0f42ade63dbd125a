using System.Globalization;
using System.Windows;
using SimOs.Core;
using SimOs.Resources.Strings;
using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

/// <summary>
/// Asks whether to install the app update the manager found; DialogResult is the answer.
/// </summary>
public partial class UpdateDialogWindow : FluentWindow
{
    public UpdateDialogWindow(IUpdateManager updateManager)
    {
        InitializeComponent();
        Title = updateManager.DialogTitle;
        CurrentVersionText.Text = string.Format(CultureInfo.CurrentCulture, DialogStrings.UpdatePrompt_CurrentVersionFormat,
            updateManager.CurrentVersion, updateManager.CurrentReleaseType);
        NewVersionText.Text = string.Format(CultureInfo.CurrentCulture, DialogStrings.UpdatePrompt_NewVersionFormat,
            updateManager.NewVersion, updateManager.NewReleaseType);
    }

    private void OnUpdateClick(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnSkipClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
