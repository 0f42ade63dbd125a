using System.ComponentModel;

using System.Windows;

using SimOs.ViewModels;

using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

/// <summary>
/// The firmware window: the wheel-software check and update in one place.
/// Persistent like the dashboard; showing it again refreshes the wheels.
/// </summary>
public partial class ExpoFirmwareWindow : FluentWindow
{
    #region Singleton

    /// <summary>
    /// The field holds the single live firmware window, or null once it closes. It is guarded by
    /// Sync.
    /// </summary>
    private static ExpoFirmwareWindow? _instance;

    private static readonly Lock Sync = new();
    #endregion

    #region Constructor

    /// <summary>Singleton constructor.</summary>
    /// <param name="viewModel">The view-model.</param>
    public ExpoFirmwareWindow(ExpoFirmwareViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = this;

        InitializeComponent();
    }

    #endregion

    #region Properties

    /// <summary>Gets the view-model.</summary>
    public ExpoFirmwareViewModel ViewModel { get; }

    /// <summary>Gets a value indicating whether this window is currently open.</summary>
    public static bool HasInstance
    {
        get
        {
            using Lock.Scope _ = Sync.EnterScope();
            return _instance?.IsLoaded == true;
        }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Shows the persistent instance, creating it if necessary. The dashboard passes itself as the owner,
    /// so the firmware window stays above it while the two do not fuse.
    /// </summary>
    /// <param name="viewModelFactory">Creates the view-model when a new window is needed.</param>
    /// <param name="owner">An open dashboard, when there is one to stay above.</param>
    public static ExpoFirmwareWindow ShowInstance(
        Func<ExpoFirmwareViewModel> viewModelFactory,
        Window? owner = null)
    {
        ArgumentNullException.ThrowIfNull(viewModelFactory);

        ExpoFirmwareWindow instance;
        using (Sync.EnterScope())
        {
            // Showing the window again reuses the loaded one, brings it forward, and refreshes the
            // wheels if the command allows it.
            if (_instance?.IsLoaded == true)
            {
                _instance.Activate();
                _instance.SetCurrentValue(WindowStateProperty, WindowState.Normal);
                if (_instance.ViewModel.RefreshCommand.CanExecute(null))
                {
                    _instance.ViewModel.RefreshCommand.Execute(null);
                }
                return _instance;
            }

            // The factory is called only when a new window is built, so an existing window keeps
            // its own view-model.
            _instance = new(viewModelFactory());
            instance = _instance;
        }

        // Owner is set only on a newly created window, before Show. A window never gets itself as
        // its owner, which WPF rejects.
        if (owner is not null && !ReferenceEquals(owner, instance))
        {
            instance.Owner = owner;
        }

        // Show runs outside the lock, so handlers started by Show never run while Sync is held.
        instance.Show();
        return instance;
    }

    /// <summary>Closing is refused while an update is being written.</summary>
    protected override void OnClosing(CancelEventArgs? e)
    {
        ArgumentNullException.ThrowIfNull(e);

        // Cancelling here keeps the window open, and the view-model alive, while an update is
        // being written. The base handler is skipped in that case.
        if (ViewModel.IsUpdating)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    /// <inheritdoc />
    protected override void OnClosed(EventArgs e)
    {
        using (Sync.EnterScope())
        {
            // The field is cleared only when it still refers to this window, so that HasInstance
            // and ShowInstance treat it as gone.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        base.OnClosed(e);
    }
    #endregion
}
