/*
 * Code-behind that ties the Resume and Suspend calls of an UltraLinkLightingEditorViewModel to
 * whether the control is loaded, and sends the lighting toggle through that view model. The view
 * model is resumed on Loaded and suspended on Unloaded. On a DataContext change the old view model
 * is suspended, and the new one is resumed only if the control is already loaded, because
 * otherwise Loaded will resume it.
 */
using SimOs.ViewModels.Led;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace SimOs.Views.Controls.Led;

public partial class UltraLinkLightingEditor : UserControl
{
    public static readonly DependencyProperty HeaderActionsProperty =
        DependencyProperty.Register(
            nameof(HeaderActions),
            typeof(object),
            typeof(UltraLinkLightingEditor),
            new PropertyMetadata(null));

    public UltraLinkLightingEditor()
    {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as UltraLinkLightingEditorViewModel)?.Resume();
        Unloaded += (_, _) => (DataContext as UltraLinkLightingEditorViewModel)?.Suspend();
        DataContextChanged += (_, args) =>
        {
            (args.OldValue as UltraLinkLightingEditorViewModel)?.Suspend();
            if (IsLoaded)
                (args.NewValue as UltraLinkLightingEditorViewModel)?.Resume();
        };
    }

    public object HeaderActions
    {
        get => GetValue(HeaderActionsProperty);
        set => SetValue(HeaderActionsProperty, value);
    }

    private async void OnLightingEnabledClick(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch toggle ||
            DataContext is not UltraLinkLightingEditorViewModel viewModel)
        {
            return;
        }

        var requestedValue = toggle.IsChecked == true;
        // The switch is put back to the view model's current value before the await, so the shown
        // state follows the view model and not the click; SetCurrentValue keeps any binding on
        // IsChecked.
        toggle.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, viewModel.IsLightingEnabled);
        await viewModel.SetLightingEnabledAsync(requestedValue);
    }
}
