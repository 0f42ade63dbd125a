using System;
using System.Windows;
using System.Windows.Controls;

using SimOs.ViewModels;

namespace SimOs.Views.Windows;

/// <summary>
///     Interaction logic for TelemetryTester.xaml
/// </summary>
public partial class TelemetryTester
{
    /// <summary>
    /// This lock guards _instance between ShowInstance and OnClosed.
    /// </summary>
    private static readonly object _lock = new();

    private static TelemetryTester? _instance;

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(TelemetryTesterViewModel), typeof(TelemetryTester), new PropertyMetadata(null));

    public TelemetryTester(TelemetryTesterViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();

        // When the timeline control provides a graph, the inspector feeds that graph, which is
        // shared with the card.
        TelemetryGraphViewModel? graph = Timeline?.ViewModel?.Graph;
        if (graph != null)
        {
            ViewModel.Graph = graph;
        }

        ViewModel.RefreshRecordings();
    }

    public TelemetryTesterViewModel ViewModel
    {
        get => (TelemetryTesterViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    ///     Shows the single shared telemetry inspector, creating it with a view model from the given factory if
    ///     it is not already open, and brings it to the front if it is.
    /// </summary>
    public static TelemetryTester ShowInstance(Func<TelemetryTesterViewModel> viewModelFactory)
    {
        lock (_lock)
        {
            // Only a loaded window is reused. A closed window has been cleared in OnClosed, and a
            // window that is not loaded is replaced.
            if (_instance is { IsLoaded: true })
            {
                _instance.Activate();
                // Setting Normal brings a minimised inspector back. It also turns a maximised
                // inspector back into a normal window.
                _instance.WindowState = WindowState.Normal;
                return _instance;
            }

            _instance = new TelemetryTester(viewModelFactory());
            _instance.Show();
            return _instance;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        lock (_lock)
        {
            // The reference check keeps a newer instance from being cleared by an older window
            // that closes late.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }

        // Stop feeding the shared card, but only if it is still this inspector's graph.
        TelemetryTesterViewModel? viewModel = ViewModel;
        if (viewModel != null && ReferenceEquals(viewModel.Graph, Timeline?.ViewModel?.Graph))
        {
            viewModel.Graph = null;
        }

        base.OnClosed(e);
    }

    private async void SourceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // ConfigureAwait(true) brings the code back on the UI thread after the await.
        if (sender is ComboBox { SelectedValue: string path } && ViewModel != null)
        {
            await ViewModel.SetSourceAsync(path).ConfigureAwait(true);
        }
    }
}
