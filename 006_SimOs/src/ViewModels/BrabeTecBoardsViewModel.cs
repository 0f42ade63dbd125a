using System.Collections.ObjectModel;
using System.Management;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.BrabeTec;
using SimOs.Core.Logging;
using SimOs.BrabeTec;

namespace SimOs.ViewModels;

/// <summary>
/// Keeps the FPE V1 LED board panel current as the USB-serial adapters come and go
/// </summary>
public sealed partial class BrabeTecBoardsViewModel : ObservableObject, IDisposable
{
    private readonly BrabeTecBoardUpdater _updater;
    private readonly ISerialPortCatalog _catalog;
    private readonly ISerialPortWatcher _watcher;
    private readonly IBrabeTecWorkRunner _runner;
    private readonly ILoggerAdapter<BrabeTecBoardsViewModel>? _logger;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private FirmwareImage? _image;
    private bool _refreshing;
    private bool _refreshPending;

    /// <summary>The FPE boards currently plugged in</summary>
    public ObservableCollection<BrabeTecBoardViewModel> Boards { get; }
        = new ObservableCollection<BrabeTecBoardViewModel>();

    public BrabeTecBoardsViewModel(
        BrabeTecBoardUpdater updater,
        ISerialPortCatalog catalog,
        ISerialPortWatcher watcher,
        IBrabeTecWorkRunner runner,
        ILoggerAdapter<BrabeTecBoardsViewModel>? logger = null)
    {
        _updater = updater ?? throw new ArgumentNullException(nameof(updater));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _logger = logger;
        // When no WPF Application exists the constructing thread's dispatcher is used, so the view
        // model must be built on the thread that owns Boards.
        _dispatcher = System.Windows.Application.Current?.Dispatcher
            ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // HasBoards is computed, so every add or remove has to raise its change by hand.
        Boards.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasBoards));
        _watcher.Changed += OnPortsChanged;
        // The watcher is started before the first refresh so a port that appears during the
        // initial listing still raises Changed.
        _watcher.Start();
        // The first listing runs fire-and-forget; a listing failure is logged inside RefreshAsync
        // rather than thrown here.
        _ = RefreshAsync();
    }

    /// <summary>The panel is only useful when there is a board to show</summary>
    public bool HasBoards => Boards.Count > 0;

    /// <summary>True while the tool owns a serial port</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    internal async Task ReadAsync(BrabeTecBoardViewModel board)
    {
        var portName = board.PortName;
        SetBusy(true);
        try
        {
            var info = await _runner.RunAsync(() => _updater.ProbeAsync(portName));
            // The null-forgiving use assumes the runner hands back the probe result whenever it
            // does not throw.
            board.ShowBoardInfo(info!);
        }
        catch (BrabeTecUpdateException exception)
        {
            board.ShowReadFailure(exception);
        }
        finally
        {
            SetBusy(false);
        }

        // A port that came and went while the tool was using it was skipped by the
        // watcher; catch up once the work is done.
        if (_refreshPending)
        {
            await RefreshAsync();
        }
    }

    internal async Task UpdateAsync(BrabeTecBoardViewModel board)
    {
        var portName = board.PortName;
        // The bundled image is loaded once and reused for every later update.
        _image ??= FirmwareImage.LoadBundled();
        var image = _image;
        SetBusy(true);
        board.BeginUpdate();
        // Progress arrives from the runner's thread and is marshalled back through the dispatcher.
        var progress = new UiProgress(this, board);
        try
        {
            var info = await _runner.RunAsync(() => _updater.UpdateAsync(portName, image, progress));
            board.CompleteUpdate(info!);
        }
        catch (BrabeTecUpdateException exception)
        {
            board.FailUpdate(exception);
        }
        finally
        {
            SetBusy(false);
        }

        // A refresh always follows an update, since flashing can change how the board enumerates.
        await RefreshAsync();
    }

    /// <summary>Drop the port watcher when the main window closes the tool down</summary>
    public void Dispose()
    {
        _watcher.Changed -= OnPortsChanged;
        _watcher.Dispose();
    }

    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        foreach (var board in Boards)
        {
            board.NotifyCanActChanged();
        }
    }

    /// <summary>
    /// The watcher calls back on its own thread, and the panel can only read and write
    /// its boards on the window's owner thread.
    /// </summary>
    private void OnPortsChanged(object? sender, EventArgs e)
    {
        // The refresh is started on the UI thread and not awaited; the re-entrancy flags absorb
        // overlapping calls.
        RunOnUiThread(() => _ = RefreshAsync());
    }

    private void RunOnUiThread(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
            return;
        }
        _dispatcher.BeginInvoke(action);
    }

    private async Task RefreshAsync()
    {
        // Only one listing runs at a time, and none while a board holds a port. A change that
        // arrives meanwhile only sets the pending flag.
        if (_refreshing || IsBusy)
        {
            // Remember that a change arrived, and look again as soon as the board being
            // read or updated lets go of its port.
            _refreshPending = true;
            return;
        }

        _refreshing = true;
        try
        {
            do
            {
                // The flag is cleared before listing, so a change during the await triggers
                // exactly one more pass.
                _refreshPending = false;
                IReadOnlyList<SerialPortInfo> found;
                try
                {
                    found = await _runner.RunAsync(() => Task.FromResult(BrabeTecBoards.Find(_catalog)));
                }
                catch (Exception exception) when (exception is ManagementException
                                                  or COMException
                                                  or UnauthorizedAccessException)
                {
                    // A failed or denied query of Windows Management or the registry must
                    // not take the panel down.

                    _logger?.LogWarning("Listing FPE V1 LED boards failed: {0}", exception.Message);

                    // A failed query drops any pending pass; the next watcher event tries again.
                    return;
                }

                // A read or update may have started during the await; the listing could then be
                // stale, so it is deferred.
                if (IsBusy)
                {
                    _refreshPending = true;
                    return;
                }

                Reconcile(found);
            }
            while (_refreshPending);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void Reconcile(IReadOnlyList<SerialPortInfo> found)
    {
        // Port names are compared without case, so COM3 and com3 are the same board.
        var present = new HashSet<string>(found.Select(port => port.PortName), StringComparer.OrdinalIgnoreCase);
        // The loop walks backwards so RemoveAt does not shift rows that are still to be checked.
        for (var index = Boards.Count - 1; index >= 0; index--)
        {
            if (!present.Contains(Boards[index].PortName) && Boards[index].State != BrabeTecBoardState.Failed)
            {
                // A failed row stays until the tool is closed: it still owns the mismatch
                // message, and removing it would lose the only lead on a wrong device.
                Boards.RemoveAt(index);
            }
        }

        foreach (var port in found)
        {
            var existing = Boards.FirstOrDefault(board => string.Equals(board.PortName, port.PortName,
                StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                Boards.Add(new BrabeTecBoardViewModel(this, port.PortName, BrabeTecBoards.IsUpdated(port)));
            }
            else
            {
                // Existing rows are updated in place so their state and messages survive the
                // refresh.
                existing.IsCurrent = BrabeTecBoards.IsUpdated(port);
            }
        }
    }

    private sealed class UiProgress : IProgress<BrabeTecUpdateProgress>
    {
        private readonly BrabeTecBoardsViewModel _owner;
        private readonly BrabeTecBoardViewModel _board;

        public UiProgress(BrabeTecBoardsViewModel owner, BrabeTecBoardViewModel board)
        {
            _owner = owner;
            _board = board;
        }

        public void Report(BrabeTecUpdateProgress value)
        {
            _owner.RunOnUiThread(() => _board.ShowProgress(value));
        }
    }
}
