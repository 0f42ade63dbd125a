using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices.Analog;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// The signal card of the input test: streams (or captures) the selected analog input of one
/// transport into a sample history that the signal graph draws, and hands each recording to the
/// sample store for support bundles.
/// </summary>
public sealed partial class InputTestAnalogViewModel : ObservableObject, IDisposable
{
    private readonly IAnalogTransport _transport;
    private readonly TimeProvider _timeProvider;
    private readonly IAnalogSampleStore? _store;
    private readonly string _wheelName;
    private readonly string _serial;
    private IAnalogSampleSource? _source;
    private CancellationTokenSource? _captureRun;
    private bool _isActive;
    private bool _disposed;

    public InputTestAnalogViewModel(
        IAnalogTransport transport,
        TimeProvider timeProvider,
        IAnalogSampleStore? store,
        string wheelName,
        string? serial)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _store = store;
        _wheelName = wheelName;
        _serial = serial ?? string.Empty;
    }

    public ObservableCollection<AnalogCaptureInput> Inputs { get; } = new();

    [ObservableProperty]
    public partial AnalogCaptureInput? SelectedInput { get; set; }

    /// <summary>The samples of the selected input; replaced when another input is selected.</summary>
    [ObservableProperty]
    public partial AnalogSampleHistory? History { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial AnalogSampleSourceState State { get; private set; }

    /// <summary>The card's line for <see cref="State"/>: waiting for the trigger, reading, or failed; empty otherwise.</summary>
    public string StatusText => State switch
    {
        AnalogSampleSourceState.WaitingForTrigger => string.Format(
            CultureInfo.CurrentCulture,
            SelectedInput?.IsClutch == true ? DeviceInputTestStrings.Analog_WaitingPullFormat : DeviceInputTestStrings.Analog_WaitingPressFormat,
            SelectedInput?.Name),
        AnalogSampleSourceState.Reading => DeviceInputTestStrings.Analog_Reading,
        AnalogSampleSourceState.Failed => _source is AnalogCaptureSampleSource ? DeviceInputTestStrings.Analog_Failed : DeviceInputTestStrings.Analog_StreamFailed,
        _ => string.Empty,
    };

    public bool SupportsStream => _transport.SupportsAnalogStream;

    public bool SupportsCapture => _transport.SupportsAnalogCapture;

    public bool IsFor(IAnalogTransport transport) => ReferenceEquals(_transport, transport);

    public void SetInputs(IReadOnlyList<AnalogCaptureInput> inputs)
    {
        var selected = SelectedInput;
        Inputs.Clear();
        foreach (var input in inputs)
            Inputs.Add(input);

        SelectedInput = selected is not null && Inputs.Contains(selected) ? selected : Inputs.FirstOrDefault();
    }

    /// <summary>
    /// Streaming runs only while the page is in advanced mode.
    /// </summary>
    public async Task SetActiveAsync(bool active)
    {
        _isActive = active;
        if (active && SupportsStream)
            await RestartStreamAsync();
        else
            await StopSourceAsync();
    }

    partial void OnSelectedInputChanged(AnalogCaptureInput? value)
    {
        History = value is null ? null : new AnalogSampleHistory(value.Source);
        if (value is not null && History is { } history)
            _store?.Track(new AnalogSampleStoreEntry(_wheelName, _serial, value.Name, history));

        if (_isActive && SupportsStream)
            _ = RestartStreamAsync();
    }

    private async Task RestartStreamAsync()
    {
        await StopSourceAsync();
        if (_disposed || SelectedInput is not { } input)
            return;

        var source = Attach(new AnalogStreamSampleSource(_transport, _timeProvider));
        try
        {
            await source.StartAsync(input, CancellationToken.None);
        }
        catch (Exception)
        {
            // The source reports Failed through its state; the card shows it.
        }
    }

    /// <summary>
    /// One triggered recording of the selected input, for wheels that capture instead of stream.
    /// </summary>
    [RelayCommand]
    private async Task CaptureAsync()
    {
        if (!SupportsCapture || SelectedInput is not { } input)
            return;

        await StopSourceAsync();
        var source = Attach(new AnalogCaptureSampleSource(_transport, _timeProvider));
        using var run = new CancellationTokenSource();
        _captureRun = run;
        try
        {
            await source.StartAsync(input, run.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (AnalogTransportException)
        {
        }
        finally
        {
            _captureRun = null;
        }
    }

    [RelayCommand]
    private Task CancelCaptureAsync()
    {
        _captureRun?.Cancel();
        return StopSourceAsync();
    }

    private IAnalogSampleSource Attach(IAnalogSampleSource source)
    {
        source.SamplesReceived += OnSamplesReceived;
        source.StateChanged += OnSourceStateChanged;
        _source = source;
        return source;
    }

    private async Task StopSourceAsync()
    {
        var source = Interlocked.Exchange(ref _source, null);
        if (source is null)
            return;

        source.SamplesReceived -= OnSamplesReceived;
        source.StateChanged -= OnSourceStateChanged;
        try
        {
            await source.StopAsync();
        }
        catch (Exception)
        {
            // A wheel that went away cannot be told to stop; the source is dropped anyway.
        }

        State = AnalogSampleSourceState.Idle;
    }

    private void OnSamplesReceived(object? sender, AnalogSampleBatch batch) => History?.Append(batch);

    private void OnSourceStateChanged(object? sender, EventArgs e)
    {
        if (sender is IAnalogSampleSource source)
            RunOnUi(() => State = source.State);
    }

    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _captureRun?.Cancel();
        _ = StopSourceAsync();
    }
}
