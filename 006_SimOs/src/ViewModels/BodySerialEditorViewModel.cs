using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// ViewModel for the dashboard's gated Wheel Body Serial editor.
/// </summary>
public sealed partial class BodySerialEditorViewModel : ObservableObject
{
    /// <summary>
    /// Fixed at construction, so availability changes only through the adapter: attaching one, or
    /// its connection or firmware changing.
    /// </summary>
    private readonly bool _isManufacturingMode;
    private SimOsUsbDeviceAdapter? _adapter;
    private string _wheelValue = string.Empty;

    /// <summary>
    /// Initializes the editor with the dashboard's manufacturing-mode gate.
    /// </summary>
    /// <param name="isManufacturingMode">Whether manufacturing mode is active.</param>
    public BodySerialEditorViewModel(bool isManufacturingMode)
    {
        _isManufacturingMode = isManufacturingMode;
    }

    /// <summary>
    /// Whether the editor is shown at all: manufacturing mode AND a
    /// connection that reports supporting the command.
    /// </summary>
    public bool IsAvailable => _isManufacturingMode && _adapter?.SupportsBodySerial == true;

    /// <summary>
    /// The editor input.
    /// </summary>
    [ObservableProperty]
    public partial string Text { get; set; } = string.Empty;

    /// <summary>
    /// Live status/result line.
    /// </summary>
    [ObservableProperty]
    public partial string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// Whether <see cref="StatusText"/> is an error.
    /// </summary>
    [ObservableProperty]
    public partial bool StatusIsError { get; set; }

    /// <summary>
    /// True while a set command is in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Points the editor at the adapter whose body serial it edits.
    /// </summary>
    /// <param name="adapter">The device adapter.</param>
    public void Attach(SimOsUsbDeviceAdapter adapter)
    {
        // Unhook the previous adapter first, or it would keep pushing serial changes into an
        // editor that now belongs to another wheel.
        if (_adapter is not null)
        {
            _adapter.PropertyChanged -= OnAdapterPropertyChanged;
        }

        _adapter = adapter;
        // A null adapter or an unknown serial leaves the input empty, and the editor unavailable.
        _wheelValue = _adapter?.BodySerial ?? string.Empty;
        // Text and the last-known wheel value start equal, so later wheel updates are followed
        // until the user types.
        Text = _wheelValue;
        StatusText = string.Empty;
        StatusIsError = false;

        if (_adapter is not null)
        {
            _adapter.PropertyChanged += OnAdapterPropertyChanged;
        }

        // Attaching can flip IsAvailable, so the view and SaveCommand are told to re-evaluate.
        RaiseAvailability();
    }

    /// <summary>
    /// Sends the edited body serial to the wheel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Re-checks the gate at run time, since the adapter can disconnect between CanExecute and
        // execution.
        if (!IsAvailable || _adapter is not { } adapter)
            return;

        // Reject before transmitting if the text cannot be encoded.
        if (!WheelBodySerial.TryEncode(Text, out _))
        {
            Report(DeviceGeneralStrings.BodySerial_Invalid, isError: true);
            return;
        }

        // Disables SaveCommand for the whole round trip, so a second send cannot overlap the
        // first.
        IsBusy = true;

        try
        {
            var result = await adapter.SetBodySerialAsync(Text);

            if (result.Success)
            {
                // Adopt the wheel's echo as the new last-known value.
                var echoed = adapter.BodySerial ?? string.Empty;
                // Updating the last-known value together with Text keeps them equal, so later
                // wheel changes still flow into the input.
                _wheelValue = echoed;
                Text = echoed;
                Report(string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.BodySerial_Saved, echoed), isError: false);
            }
            else
            {
                // On refusal the typed text is kept, so the user can correct it and retry.
                Report(string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.BodySerial_Refused, result.Message), isError: true);
            }
        }
        finally
        {
            // In finally so an exception from the send cannot leave the command disabled for good.
            IsBusy = false;
        }
    }

    private bool CanSave() => IsAvailable && !IsBusy;

    private void Report(string text, bool isError)
    {
        StatusText = text;
        StatusIsError = isError;
    }

    private void OnAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.BodySerial))
        {
            var wheel = _adapter?.BodySerial ?? string.Empty;

            // Follow wheel changes while the input still shows the previous
            // value (never typed, or already saved). An edit in progress is
            // never overwritten.
            if (string.Equals(Text, _wheelValue, StringComparison.Ordinal))
            {
                Text = wheel;
            }

            // Always updated, even when an edit is in progress, so the comparison above tracks the
            // wheel's latest value.
            _wheelValue = wheel;
        }
        else if (e.PropertyName is nameof(SimOsUsbDeviceAdapter.FirmwareVersion) or nameof(SimOsUsbDeviceAdapter.IsConnected))
        {
            // These change whether the adapter supports the command or is reachable, which
            // IsAvailable depends on.
            RaiseAvailability();
        }
    }

    private void RaiseAvailability()
    {
        OnPropertyChanged(nameof(IsAvailable));
        SaveCommand.NotifyCanExecuteChanged();
    }
}
