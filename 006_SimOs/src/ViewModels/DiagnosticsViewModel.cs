/*
 * Backs a diagnostics screen that shows a USB device tree, either walked live or loaded from a
 * JSON snapshot. It also restarts devices or resets ports through a helper process, gathers system
 * info, driver conflicts and component status, and exports a diagnostic bundle. A live refresh and
 * a snapshot import both rebuild UsbRoots, mark the id lookup stale and reapply any active search.
 * Search runs three passes over a depth-first flattening of the tree, using an id-to-node
 * dictionary that is rebuilt lazily. USB and export failures are reported through
 * ExportProgressMessage, which serves as a shared status line.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SimOs.Core.Diagnostics;
using SimOs.Core.Diagnostics.Models;
using SimOs.Core.Diagnostics.UsbIds;
using SimOs.Core.Display;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.ViewModels;

[ServiceRegistration]
public partial class DiagnosticsViewModel(
    DiagnosticsService diagnosticsService,
    HelperProcessClient helperClient,
    UsbIdsLookupService usbIdsLookup,
    IFolderOpener folderOpener) : ObservableObject
{
    private readonly DiagnosticsService _diagnosticsService = diagnosticsService;
    private readonly HelperProcessClient _helperClient = helperClient;
    private readonly UsbIdsLookupService _usbIdsLookup = usbIdsLookup;
    private readonly IFolderOpener _folderOpener = folderOpener;

    /// <summary>
    /// Maps device instance ids to nodes, ignoring case, so ancestors can be found by id. It goes
    /// stale whenever UsbRoots is replaced, which is what the dirty flag below tracks.
    /// </summary>
    private Dictionary<string, UsbTreeNodeViewModel> _usbNodeLookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts true so that the first search builds the lookup.
    /// </summary>
    private bool _usbNodeLookupDirty = true;

    /// <summary>
    /// Holds only the top-level nodes; descendants are reached through each node's Children.
    /// </summary>
    public ObservableCollection<UsbTreeNodeViewModel> UsbRoots { get; } = new();

    /// <summary>
    /// Changing the selection re-evaluates whether the restart and reset commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestartDeviceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetPortCommand))]
    private UsbTreeNodeViewModel? _selectedUsbNode;

    [ObservableProperty]
    private bool _isUsbTreeLoading;

    [ObservableProperty]
    private bool _isViewingSnapshot;

    [ObservableProperty]
    private string? _snapshotCaption;

    [ObservableProperty]
    private string? _snapshotPortNote;

    [ObservableProperty]
    private string? _usbSearchQuery;

    /// <summary>
    /// Runs on every change of the query, including clearing it, so the tree state always follows
    /// the search box.
    /// </summary>
    partial void OnUsbSearchQueryChanged(string? value)
    {
        ApplyUsbSearch(value);
    }

    [RelayCommand]
    private async Task RefreshUsbTreeAsync()
    {
        IsUsbTreeLoading = true;
        // A live refresh always leaves snapshot mode and drops the snapshot captions.
        IsViewingSnapshot = false;
        SnapshotCaption = null;
        SnapshotPortNote = null;

        try
        {
            // Walks the tree on a thread-pool thread. If the walk or BuildTree throws, UsbRoots
            // has not been cleared yet, so the previous tree stays visible.
            var live = await Task.Run(SimOs.Core.Display.UsbTreeWalker.GetFullUsbTree);
            var tree = UsbTreeNodeViewModel.BuildTree(live, _usbIdsLookup);

            UsbRoots.Clear();
            // The flag is set before the search is reapplied, so ApplyUsbSearch rebuilds the
            // lookup from the new nodes rather than the discarded ones.
            _usbNodeLookupDirty = true;
            foreach (var root in tree)
                UsbRoots.Add(root);

            // The new nodes start without search flags, so an active query must be run again over
            // them.
            if (!string.IsNullOrWhiteSpace(UsbSearchQuery))
                ApplyUsbSearch(UsbSearchQuery);
        }
        catch (Exception ex)
        {
            ExportProgressMessage = $"USB tree refresh failed: {ex.Message}";
        }
        finally
        {
            IsUsbTreeLoading = false;
        }
    }

    [RelayCommand]
    private async Task ImportSnapshotAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import USB Tree Snapshot",
            Filter = "USB Tree Snapshot (*.json)|*.json|All Files (*.*)|*.*",
            DefaultExt = ".json"
        };

        // ShowDialog returns a nullable bool, and cancelling gives false or null.
        if (dialog.ShowDialog() != true)
            return;

        IsUsbTreeLoading = true;
        try
        {
            var snapshot = await _diagnosticsService.LoadSnapshotAsync(dialog.FileName);
            // A null result means the service could not use the file; the current tree is left
            // untouched.
            if (snapshot is null)
            {
                ExportProgressMessage = "Unable to load snapshot. Unsupported format or version.";
                return;
            }

            ShowSnapshot(snapshot);
        }
        catch (Exception ex)
        {
            ExportProgressMessage = $"Import failed: {ex.Message}";
        }
        finally
        {
            IsUsbTreeLoading = false;
        }
    }

    internal void ShowSnapshot(UsbTreeSnapshot snapshot)
    {
        var tree = UsbTreeNodeViewModel.BuildTreeFromSnapshot(snapshot.Nodes, _usbIdsLookup);
        UsbRoots.Clear();
        // Marks the lookup stale for the same reason as the live refresh.
        _usbNodeLookupDirty = true;
        foreach (var root in tree)
            UsbRoots.Add(root);
        if (!string.IsNullOrWhiteSpace(UsbSearchQuery))
            ApplyUsbSearch(UsbSearchQuery);

        IsViewingSnapshot = true;
        // The "f" format gives the full date with short time in the current culture.
        SnapshotCaption = $"Snapshot from {snapshot.CapturedAt:f} on {snapshot.HostName}";
        // The note appears only when the snapshot has hub nodes but none of them recorded
        // HubPorts. For example, two hubs that both have null HubPorts show the note, while a
        // snapshot with no hubs shows none.
        bool missingAllPorts = snapshot.Nodes.Exists(n => n.IsHub)
            && !snapshot.Nodes.Exists(n => n.HubPorts is not null);
        SnapshotPortNote = missingAllPorts
            ? DiagnosticsStrings.UsbTree_PortDetailsNotRecorded
            : null;
    }

    [RelayCommand]
    private async Task ClearSnapshotAsync()
    {
        // Leaving a snapshot is simply a live refresh, which resets IsViewingSnapshot.
        await RefreshUsbTreeAsync();
    }

    [RelayCommand]
    private async Task ExportSnapshotAsync()
    {
        // An empty tree has nothing to write, so no dialog is opened.
        if (UsbRoots.Count == 0)
            return;

        var dialog = new SaveFileDialog
        {
            Title = "Export USB Tree Snapshot",
            Filter = "USB Tree Snapshot (*.json)|*.json|Plain Text (*.txt)|*.txt",
            DefaultExt = ".json",
            FileName = $"usb-tree_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
        // The snapshot is built from the nodes currently displayed, whether they came from a live
        // walk or from an import.
        var snapshot = _diagnosticsService.CaptureUsbTreeSnapshot([.. UsbRoots]);

        // FilterIndex is 1-based, so 2 is the Plain Text entry; any other choice writes JSON.
        if (dialog.FilterIndex == 2)
            await UsbTreeTextExporter.ExportToFileAsync(snapshot, dialog.FileName);
        else
        {
            // File.Create overwrites an existing file, and await using disposes the stream after
            // serialization.
            await using var stream = File.Create(dialog.FileName);
            // Uses the source-generated JSON metadata rather than reflection.
            await JsonSerializer.SerializeAsync(
                stream,
                snapshot,
                UsbTreeSnapshotJsonContext.Default.UsbTreeSnapshot);
        }
        }
        catch (Exception ex)
        {
            ExportProgressMessage = $"Export failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Port placeholder rows have no device behind them, so neither device command applies to them.
    /// </summary>
    private bool CanActOnSelectedDevice() =>
        SelectedUsbNode is not null && !SelectedUsbNode.IsPortPlaceholder;

    [RelayCommand(CanExecute = nameof(CanActOnSelectedDevice))]
    private async Task RestartDeviceAsync()
    {
        // Repeats the CanExecute check in case the command is invoked directly.
        if (!CanActOnSelectedDevice())
            return;

        try
        {
            var result = await _helperClient.ExecuteAsync(new UsbRestartDeviceCommand
            {
                DeviceInstanceId = SelectedUsbNode!.DeviceInstanceId
            });
            if (!result.Success)
                ExportProgressMessage = $"Restart failed: {result.Message}";
        }
        catch (HelperElevationDeclinedException)
        {
            // A declined elevation returns without refreshing. Any exception other than this one
            // escapes the method.
            ExportProgressMessage = "Restart cancelled. Elevation was declined.";
            return;
        }

        // Waits a fixed one second before re-reading the tree, so the refresh happens after the
        // restart rather than at once.
        await Task.Delay(1000);
        await RefreshUsbTreeAsync();
    }

    [RelayCommand(CanExecute = nameof(CanActOnSelectedDevice))]
    private async Task ResetPortAsync()
    {
        if (!CanActOnSelectedDevice())
            return;

        try
        {
            var result = await _helperClient.ExecuteAsync(new UsbResetPortCommand
            {
                DeviceInstanceId = SelectedUsbNode!.DeviceInstanceId
            });
            if (!result.Success)
                ExportProgressMessage = $"Reset failed: {result.Message}";
        }
        catch (HelperElevationDeclinedException)
        {
            ExportProgressMessage = "Reset cancelled. Elevation was declined.";
            return;
        }

        // The reset path waits 1.5 seconds before re-reading the tree.
        await Task.Delay(1500);
        await RefreshUsbTreeAsync();
    }

    [ObservableProperty]
    private SystemInfoReport? _systemInfo;

    [ObservableProperty]
    private bool _isSystemInfoLoading;

    [RelayCommand]
    private async Task RefreshSystemInfoAsync()
    {
        IsSystemInfoLoading = true;
        try
        {
            // Collection runs on the thread pool. Exceptions are not caught here, but the loading
            // flag is still cleared.
            SystemInfo = await Task.Run(_diagnosticsService.CollectSystemInfo);
        }
        finally
        {
            IsSystemInfoLoading = false;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoDriverConflicts))]
    private DriverConflictReport? _driverConflicts;

    [ObservableProperty]
    private ComponentStatusReport? _componentStatus;

    /// <summary>
    /// False while no scan has run (null report), and true only for a report with HasConflicts
    /// false.
    /// </summary>
    public bool HasNoDriverConflicts => DriverConflicts is { HasConflicts: false };

    [ObservableProperty]
    private bool _isDiagnosticsLoading;

    [ObservableProperty]
    private string? _lastExportedBundlePath;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportBundleCommand))]
    private bool _isExporting;

    [ObservableProperty]
    private string? _exportProgressMessage;

    [RelayCommand]
    private async Task RunDiagnosticsAsync()
    {
        IsDiagnosticsLoading = true;
        try
        {
            DriverConflicts = await Task.Run(_diagnosticsService.ScanDriverConflicts);
            // A failure fetching component status is swallowed and leaves the previous
            // ComponentStatus in place.
            try { ComponentStatus = await _diagnosticsService.GetComponentStatusAsync(); } catch { }
        }
        finally
        {
            IsDiagnosticsLoading = false;
        }
    }

    /// <summary>
    /// Prevents overlapping exports; IsExporting notifies this command when it changes.
    /// </summary>
    private bool CanExportBundle() => !IsExporting;

    /// <summary>
    /// IncludeCancelCommand also generates a cancel command that signals ct.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportBundle), IncludeCancelCommand = true)]
    private async Task ExportBundleAsync(CancellationToken ct)
    {
        IsExporting = true;
        // Cleared up front so that opening the folder cannot point at an older bundle during or
        // after a failed export.
        LastExportedBundlePath = null;
        try
        {
            // Progress<T> posts its callbacks to the context it was created on, so messages reach
            // the bound property on the UI thread.
            var progress = new Progress<string>(msg => ExportProgressMessage = msg);
            // Takes a copy so that a refresh during the export does not change what is being
            // exported.
            var usbSnapshot = UsbRoots.ToList();
            LastExportedBundlePath = await _diagnosticsService.ExportDiagnosticBundleAsync(
                usbSnapshot, progress, ct);
            // Clear the inline progress message once the export has finished.
            ExportProgressMessage = null;
        }
        catch (OperationCanceledException)
        {
            ExportProgressMessage = "Export cancelled.";
        }
        catch (Exception ex)
        {
            ExportProgressMessage = $"Export failed: {ex.Message}";
        }
        finally
        {
            IsExporting = false;
        }
    }

    [RelayCommand]
    private void OpenExportFolder()
    {
        // Does nothing until an export has succeeded and its folder still exists.
        if (LastExportedBundlePath is not null &&
            Path.GetDirectoryName(LastExportedBundlePath) is { } dir &&
            Directory.Exists(dir))
        {
            _folderOpener.OpenFolder(dir);
        }
    }

    /// <summary>
    /// Matches exactly four hex digits, such as "0403", and nothing longer or shorter.
    /// </summary>
    private static readonly Regex FourHexRegex = new(
        @"^[0-9A-Fa-f]{4}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Applies the current USB tree search query by marking matched nodes and
    /// their ancestors, then bulk-expanding every relevant node. No-match
    /// branches stay collapsed so the result stays visually focused.
    /// </summary>
    private void ApplyUsbSearch(string? query)
    {
        // Whitespace-only input counts as no query; other input is trimmed before matching.
        var q = string.IsNullOrWhiteSpace(query) ? null : query.Trim();

        // Build a device-instance-ID → node lookup so ancestor walking is O(depth).
        if (_usbNodeLookupDirty)
            RebuildUsbNodeLookup();

        if (q is null)
        {
            // With no query, every node's search flags are cleared and the default collapse state
            // is restored.
            foreach (var root in FlattenUsbRoots())
            {
                root.IsSearchMatch = false;
                root.IsSearchAncestor = false;
            }
            ReapplyIxtadorCollapse();
            return;
        }

        // First pass: mark matches.
        foreach (var root in FlattenUsbRoots())
        {
            // Resetting the ancestor flag here clears leftovers from the previous query before the
            // second pass marks ancestors again.
            root.IsSearchMatch = MatchesQuery(root, q);
            root.IsSearchAncestor = false;
        }

        // Second pass: for every match, propagate IsSearchAncestor to its parent chain.
        foreach (var root in FlattenUsbRoots())
        {
            if (!root.IsSearchMatch)
                continue;

            // Passes the id lookup together with a setter and a reader for IsSearchAncestor.
            UsbTreeNodeViewModel.MarkAncestors(
                root,
                _usbNodeLookup,
                static a => a.IsSearchAncestor = true,
                static a => a.IsSearchAncestor);
        }

        // Third pass: bulk-expand every relevant node so the user sees the path.
        foreach (var root in FlattenUsbRoots())
            root.IsExpanded = root.IsSearchRelevant;
    }

    // Restores the default collapse state when the search box is emptied.
    private void ReapplyIxtadorCollapse() =>
        UsbTreeNodeViewModel.ApplyIxtadorCollapse(FlattenUsbRoots());

    /// <summary>
    /// Replaces the dictionary rather than clearing it. TryAdd keeps the first node for any id that
    /// repeats, ignoring case, and skips the rest.
    /// </summary>
    private void RebuildUsbNodeLookup()
    {
        _usbNodeLookup = new Dictionary<string, UsbTreeNodeViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (UsbTreeNodeViewModel node in FlattenUsbRoots())
            _usbNodeLookup.TryAdd(node.DeviceInstanceId, node);
        _usbNodeLookupDirty = false;
    }

    /// <summary>
    /// Yields lazily in depth-first pre-order: a root, then all of its descendants, then the next
    /// root.
    /// </summary>
    private IEnumerable<UsbTreeNodeViewModel> FlattenUsbRoots()
    {
        foreach (UsbTreeNodeViewModel root in UsbRoots)
        {
            yield return root;
            foreach (UsbTreeNodeViewModel descendant in FlattenSubtree(root))
                yield return descendant;
        }
    }

    private static IEnumerable<UsbTreeNodeViewModel> FlattenSubtree(UsbTreeNodeViewModel node)
    {
        foreach (UsbTreeNodeViewModel child in node.Children)
        {
            yield return child;
            foreach (UsbTreeNodeViewModel descendant in FlattenSubtree(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Checks fields in a fixed order and returns on the first hit, so a node matches if any one
    /// field contains the query.
    /// </summary>
    private static bool MatchesQuery(UsbTreeNodeViewModel vm, string query)
    {
        // 1. Description / product name.
        if (!string.IsNullOrEmpty(vm.DisplayName)
            && vm.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;

        // 2. Manufacturer / vendor name.
        if (!string.IsNullOrEmpty(vm.ResolvedManufacturer)
            && vm.ResolvedManufacturer.Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;

        // 3. VID/PID hex — plain "0403" or prefixed "VID_0403" / "PID_6001".
        if (FourHexRegex.IsMatch(query) ||
            query.StartsWith("VID_", StringComparison.OrdinalIgnoreCase) ||
            query.StartsWith("PID_", StringComparison.OrdinalIgnoreCase))
        {
            // X4 gives four uppercase hex digits. For example, VendorId 0x0403 becomes "0403", so
            // the query "VID_04" enters this block and matches "VID_0403". A query like "04" skips
            // this block, because it is neither four hex digits nor prefixed, but it can still
            // match the other fields.
            string vidHex = vm.VendorId.ToString("X4");
            if (vidHex.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                ("VID_" + vidHex).Contains(query, StringComparison.OrdinalIgnoreCase))
                return true;
            // A prefixed query can also match the product id, for example "PID_6001" against
            // ProductId 0x6001.
            string pidHex = vm.ProductId.ToString("X4");
            if (pidHex.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                ("PID_" + pidHex).Contains(query, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // 4. USB port address (e.g. "1-2-1").
        if (!string.IsNullOrEmpty(vm.PortAddress)
            && vm.PortAddress.Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;

        // 5. Device class.
        if (!string.IsNullOrEmpty(vm.DeviceClass)
            && vm.DeviceClass.Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
