using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using SimOs.Controls.Designer.Services;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

/// <summary>
/// Developer tool window that hosts the LED profile studio: a captured recording or a committed
/// profile is loaded, its per-gear shift lights edited, and the result saved or exported.
/// </summary>
public partial class LedProfileStudioWindow : FluentWindow
{
    private static readonly Lock _lock = new();
    private static LedProfileStudioWindow? _instance;
    private bool _closeConfirmed;

    public LedProfileStudioWindow(LedProfileStudioViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();

        var history = new DesignerActionHistoryService();
        history.HistoryChanged += (_, _) => ViewModel.RefreshUndoRedoTooltips();
        ViewModel.SetHistoryService(history);
        ViewModel.SetConfirmationDialogService(ConfirmationDialogService.ForDialogHost(RootContentDialogHost));
        // The timeline control shows the studio's timeline; the graph it built for itself is let go.
        var ownGraph = TimelineControl.ViewModel.Graph;
        TimelineControl.ViewModel.Graph = ViewModel.Timeline;
        ownGraph.Dispose();
        Loaded += OnLoaded;
    }

    public LedProfileStudioViewModel ViewModel { get; }

    public static LedProfileStudioWindow ShowInstance(Func<LedProfileStudioViewModel> viewModelFactory)
    {
        LedProfileStudioWindow window;
        lock (_lock)
        {
            if (_instance is { IsLoaded: true })
            {
                _instance.Activate();
                _instance.WindowState = WindowState.Normal;
                return _instance;
            }

            _instance = new LedProfileStudioWindow(viewModelFactory());
            window = _instance;
        }

        window.Show();
        return window;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        // The car name comes back even when the restore fails; only a restore that applied its
        // snapshot marks the studio unsaved, and only then does the title carry the car.
        var carName = await ViewModel.OfferRecoveryRestoreAsync();
        if (!string.IsNullOrWhiteSpace(carName) && ViewModel.HasUnsavedChanges)
            Title = $"{DevToolsStrings.Shortcut_LedProfileStudio} - {carName}";
    }

    private async void OnOpenRecordingClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = DevToolsStrings.Authoring_Open_Label };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            await ViewModel.LoadRecordingAsync(dialog.FolderName);
            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void OnLoadFromRegistryClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ViewModel.SimId) || string.IsNullOrWhiteSpace(CarIdTextBox.Text))
            return;

        try
        {
            StatusText.Text = await ViewModel.LoadExistingAsync(ViewModel.SimId, CarIdTextBox.Text.Trim())
                ? string.Empty
                : "No profile is committed for this car.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void OnSaveToRepoClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var outcome = await ViewModel.SaveToRepoWithOverwriteConfirmationAsync();
            StatusText.Text = $"{outcome.Status}: {outcome.Path}";
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void OnExportJsonClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.Profile is null)
            return;

        var dialog = new SaveFileDialog
        {
            Title = DevToolsStrings.Authoring_ExportJson_Label,
            Filter = "JSON (*.json)|*.json",
            DefaultExt = ".json",
            FileName = ViewModel.Profile.CarId
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            await ViewModel.ExportAsync(dialog.FileName);
            StatusText.Text = dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void OnResuggestAllClick(object sender, RoutedEventArgs e)
    {
        ViewModel.ResuggestAll();
    }

    /// <summary>
    /// Unsaved edits are offered for saving first; the window stays open when the user cancels or
    /// the save fails.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (_closeConfirmed || !ViewModel.HasUnsavedChanges)
        {
            base.OnClosing(e);
            return;
        }

        e.Cancel = true;
        var outcome = await ViewModel.ConfirmUnsavedChangesAsync();
        if (outcome.CanContinue || outcome.Status == StudioChangesConfirmationStatus.NoChanges)
        {
            _closeConfirmed = true;
            Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        lock (_lock)
        {
            if (ReferenceEquals(_instance, this))
                _instance = null;
        }

        base.OnClosed(e);
    }
}
