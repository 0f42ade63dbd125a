/*
 * Keeps at most one loaded diagnostics window at a time. ShowInstance either brings the existing
 * window back to the front, or builds a new one from the factory, shows it and refreshes the USB
 * tree. OnClosed clears the shared reference so the next call creates a fresh window. The three
 * tab toggle buttons act as a single choice: checking one unchecks the previous tab, shows its
 * panel, and loads system info or diagnostics the first time those tabs open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SimOs.Core.Diagnostics.Models;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using ControlsWindow = Wpf.Ui.Controls.FluentWindow;

namespace SimOs.Views.Windows;

public partial class DiagnosticsWindow : ControlsWindow
{
  private static readonly Lock _lock = new();
  private static DiagnosticsWindow? _instance;
  private ToggleButton? _currentTab;
  private bool _isUpdatingTabs;

  public DiagnosticsWindow(DiagnosticsViewModel viewModel)
  {
    ViewModel = viewModel;
    DataContext = this;
    InitializeComponent();
  }

  public DiagnosticsViewModel ViewModel { get; }

  public static DiagnosticsWindow ShowInstance(Func<DiagnosticsViewModel> viewModelFactory)
  {
    DiagnosticsWindow window;
    lock (_lock)
    {
      // Only a window that has finished loading is reused; any other stored reference is replaced
      // by a new window.
      if (_instance is { IsLoaded: true })
      {
        _instance.Activate();
        // Restores a minimized or maximized window; SetCurrentValue changes the value without
        // replacing any binding on WindowState.
        _instance.SetCurrentValue(WindowStateProperty, WindowState.Normal);
        return _instance;
      }

      _instance = new DiagnosticsWindow(viewModelFactory());
      window = _instance;
    }

    window.Show();
    window.ViewModel.RefreshUsbTreeCommand.Execute(null);
    return window;
  }

  protected override void OnClosed(EventArgs e)
  {
    lock (_lock)
    {
      // Only the current instance clears the field, so a closing older window cannot drop a newer
      // one.
      if (ReferenceEquals(_instance, this))
        _instance = null;
    }

    base.OnClosed(e);
  }

  private void OnSectionTabChecked(object sender, RoutedEventArgs e)
  {
    if (_isUpdatingTabs || sender is not ToggleButton checkedTab)
      return;

    // Unchecking the previous tab can raise Checked events again; this flag makes those nested
    // calls return at once.
    _isUpdatingTabs = true;
    try
    {
      if (_currentTab != null && !ReferenceEquals(_currentTab, checkedTab))
        _currentTab.SetCurrentValue(ToggleButton.IsCheckedProperty, false);

      _currentTab = checkedTab;
      UpdateContentVisibility(checkedTab);
    }
    finally
    {
      _isUpdatingTabs = false;
    }
  }

  private void UpdateContentVisibility(ToggleButton activeTab)
  {
    // Named panels can still be null if a tab is checked while the XAML is loading, so the update
    // waits until all three exist.
    if (UsbTreeContent is null || SystemInfoContent is null || DiagnosticsContent is null)
      return;

    UsbTreeContent.Visibility = ReferenceEquals(activeTab, UsbTreeTab) ? Visibility.Visible : Visibility.Collapsed;
    SystemInfoContent.Visibility = ReferenceEquals(activeTab, SystemInfoTab) ? Visibility.Visible : Visibility.Collapsed;
    DiagnosticsContent.Visibility = ReferenceEquals(activeTab, DiagnosticsTab) ? Visibility.Visible : Visibility.Collapsed;

    // A null value means the data has not been loaded yet, so each tab fetches its data only on
    // first display.
    if (ReferenceEquals(activeTab, SystemInfoTab) && ViewModel.SystemInfo is null)
      ViewModel.RefreshSystemInfoCommand.Execute(null);

    if (ReferenceEquals(activeTab, DiagnosticsTab) && ViewModel.DriverConflicts is null)
      ViewModel.RunDiagnosticsCommand.Execute(null);
  }

  private void OnUsbTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
  {
    // A selected item that is not a UsbTreeNodeViewModel clears the selection to null.
    ViewModel.SelectedUsbNode = e.NewValue as UsbTreeNodeViewModel;
  }
}
