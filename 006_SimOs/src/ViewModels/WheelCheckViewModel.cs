/*
 * Runs a wheel check wizard on top of a run object that the service creates. Start probes LED
 * access and either asks whether to close the process that holds the LEDs or calls Begin. Begin
 * creates a WheelCheckRun, subscribes to its step changes and starts RunCoreAsync. RunCoreAsync
 * awaits the run, saves its record, fills Results and sets Phase to Done. While `_run` is set, the
 * Pass, Fail and Skip commands send verdicts to it, and step changes update the step texts and
 * progress. On the Input step, the input tester's count is mirrored here and passes the step once
 * every countable control is latched.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices.Core;
using SimOs.Core.WheelCheck;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// The wheel check wizard: holds the wizard's state and commands. The run itself is created and
/// driven by <see cref="IWheelCheckService"/>.
/// </summary>
public sealed partial class WheelCheckViewModel : ObservableObject, IDisposable
{
    private readonly IWheelCheckService _service;
    private readonly Func<InputTestAdvancedViewModel> _inputTester;
    /// <summary>
    /// Optional callback; when it is null, ShowSimHubOwns stays false and UseSimOs does nothing.
    /// </summary>
    private readonly Action? _openLedSource;

    /// <summary>
    /// Replaced for each run in Begin; Cancel and Dispose act on whichever source is current.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Set in Begin and cleared in RunCoreAsync's finally block, so verdict commands and
    /// frame-interval changes are no-ops whenever no run is active.
    /// </summary>
    private WheelCheckRun? _run;

    // The Input tester being watched while the Input step is open.
    private InputTestAdvancedViewModel? _watchedTester;

    public WheelCheckViewModel(
        IWheelCheckService service,
        IUsbDeviceAdapter adapter,
        WheelCheckAudience audience,
        Func<InputTestAdvancedViewModel> inputTester,
        Action? openLedSource = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        Audience = audience;
        _inputTester = inputTester ?? throw new ArgumentNullException(nameof(inputTester));
        _openLedSource = openLedSource;

        // Only sets the flag here; Start probes again before each run.
        SimHubOwnsLeds = _service.ProbeLedAccess(adapter) == WheelCheckLedAccess.SimHubOwns;
    }

    public IUsbDeviceAdapter Adapter { get; }
    public WheelCheckAudience Audience { get; }

    /// <summary>One row per step of the last finished run.</summary>
    public ObservableCollection<WheelCheckResultRow> Results { get; } = new();

    /// <summary>
    /// Each Phase change also raises change notifications for the four Is* flags derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(IsAskingSimHub), nameof(IsRunning), nameof(IsDone))]
    public partial WheelCheckPhase Phase { get; private set; }

    public bool IsReady => Phase == WheelCheckPhase.Ready;
    public bool IsAskingSimHub => Phase == WheelCheckPhase.AskSimHub;
    public bool IsRunning => Phase == WheelCheckPhase.Running;
    public bool IsDone => Phase == WheelCheckPhase.Done;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSimHubOwns))]
    public partial bool SimHubOwnsLeds { get; private set; }

    /// <summary>Offered only to an external audience, and only when there is an LED source to switch to.</summary>
    public bool ShowSimHubOwns => SimHubOwnsLeds && Audience == WheelCheckAudience.NewUser && _openLedSource is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInputStep), nameof(IsTouchStep), nameof(CanAnswer))]
    public partial WheelCheckStepKind? CurrentKind { get; private set; }

    public bool IsInputStep => CurrentKind == WheelCheckStepKind.Input;
    public bool IsTouchStep => CurrentKind == WheelCheckStepKind.Touch;

    /// <summary>Pass/Fail are meaningless for Touch, which only waits for a tap.</summary>
    public bool CanAnswer => CurrentKind is not null and not WheelCheckStepKind.Touch;

    [ObservableProperty] public partial string StepTitle { get; private set; } = string.Empty;
    [ObservableProperty] public partial string StepQuestion { get; private set; } = string.Empty;
    [ObservableProperty] public partial string StepProgress { get; private set; } = string.Empty;

    /// <summary>“14/16 inputs” while the Input step is open; empty otherwise.</summary>
    [ObservableProperty] public partial string InputCountText { get; private set; } = string.Empty;

    [ObservableProperty] public partial string ResultTitle { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QcResultText))]
    public partial WheelCheckRunResult? Result { get; private set; }

    /// <summary>The run's score, in words — or nothing while it has none yet.</summary>
    public string QcResultText => Result switch
    {
        WheelCheckRunResult.Pass => WheelCheckStrings.Qc_Pass,
        WheelCheckRunResult.Fail => WheelCheckStrings.Qc_Fail,
        WheelCheckRunResult.Incomplete => WheelCheckStrings.Qc_Incomplete,
        _ => string.Empty,
    };

    /// <summary>Frame interval in milliseconds; also applied to a run in progress.</summary>
    [ObservableProperty]
    public partial int FrameIntervalMs { get; set; } = (int)WheelCheckRun.DefaultFrameInterval.TotalMilliseconds;

    /// <summary>
    /// Before a run, Begin reads FrameIntervalMs; during a run, this handler pushes the new value
    /// to it, so setting 50 makes run.FrameInterval 50 ms.
    /// </summary>
    partial void OnFrameIntervalMsChanged(int value)
    {
        // Read once so the null check and the assignment use the same run even if RunCoreAsync
        // clears `_run` in between.
        var run = _run;
        if (run is not null)
            run.FrameInterval = TimeSpan.FromMilliseconds(value);
    }

    public WheelCheckRecord? LastRecord { get; private set; }
    public string? LastRecordPath { get; private set; }

    /// <summary>Completes with the finished run, its Result and recording saved.</summary>
    internal Task RunTask { get; private set; }

    /// <summary>
    /// Only signals the token; the run ends when RunAsync observes it, and RunCoreAsync's finally
    /// block does the cleanup.
    /// </summary>
    public void Cancel() => _runCancellation?.Cancel();

    /// <summary>
    /// Cancels and disposes the token source and unhooks the tester; the run's event handler is
    /// removed by RunCoreAsync once RunAsync returns.
    /// </summary>
    public void Dispose()
    {
        Cancel();
        _runCancellation?.Dispose();
        _runCancellation = null;
        WatchTester(null);
    }

    [RelayCommand]
    private void Start()
    {
        // Prevents a second run while one is active or the question is pending; from Ready or
        // Done, Start begins a fresh run.
        if (Phase is WheelCheckPhase.Running or WheelCheckPhase.AskSimHub)
            return;

        // Probed again at start: the screen may have been up while SimHub launched.
        var access = _service.ProbeLedAccess(Adapter);
        SimHubOwnsLeds = access == WheelCheckLedAccess.SimHubOwns;

        // Only SimHubRunning pauses to ask; SimHubOwns begins at once and just sets the flag
        // behind ShowSimHubOwns.
        if (access == WheelCheckLedAccess.SimHubRunning)
        {
            Phase = WheelCheckPhase.AskSimHub;
            return;
        }

        Begin(closeSimHub: false);
    }

    [RelayCommand]
    private void CloseSimHub()
    {
        // The phase guard keeps a late invocation from starting a run after the question has been
        // answered.
        if (Phase == WheelCheckPhase.AskSimHub)
            Begin(closeSimHub: true);
    }

    [RelayCommand]
    private void KeepSimHub()
    {
        if (Phase == WheelCheckPhase.AskSimHub)
            Begin(closeSimHub: false);
    }

    /// <summary>
    /// The null-conditional call makes Pass a no-op when no run is active.
    /// </summary>
    [RelayCommand]
    private void Pass() => _run?.Answer(WheelCheckVerdict.Pass);

    [RelayCommand]
    private void Fail()
    {
        // Taken once so the null check and the Answer call see the same run.
        var run = _run;
        if (run is null)
            return;

        // On the Input step, a Fail records the count and the controls that were never pressed.
        if (IsInputStep && _watchedTester is { } tester)
        {
            // Passes the current count text and the names of controls never pressed, so the record
            // shows what was missing.
            run.Answer(WheelCheckVerdict.Fail, InputCountText,
                tester.GetUnpressedControlNames());
        }
        else
        {
            run.Answer(WheelCheckVerdict.Fail);
        }
    }

    [RelayCommand]
    private void Skip() => _run?.Answer(WheelCheckVerdict.Skipped);

    /// <summary>
    /// Stopping works through cancellation; RunCoreAsync then handles the end of the run.
    /// </summary>
    [RelayCommand]
    private void Stop() => Cancel();

    [RelayCommand]
    private void UseSimOs()
    {
        _openLedSource?.Invoke();
    }

    // --- Checklist text -------------------------------------------------------------

    private static string TitleOf(WheelCheckStepKind kind) => kind switch
    {
        WheelCheckStepKind.Firmware => WheelCheckStrings.Step_Firmware,
        WheelCheckStepKind.WarningLeds => WheelCheckStrings.Step_Warning,
        WheelCheckStepKind.LedGroups => WheelCheckStrings.Step_Groups,
        WheelCheckStepKind.Colors => WheelCheckStrings.Step_Colors,
        WheelCheckStepKind.Red => WheelCheckStrings.Step_Red,
        WheelCheckStepKind.Green => WheelCheckStrings.Step_Green,
        WheelCheckStepKind.Blue => WheelCheckStrings.Step_Blue,
        WheelCheckStepKind.White => WheelCheckStrings.Step_White,
        WheelCheckStepKind.Screen => WheelCheckStrings.Step_Screen,
        WheelCheckStepKind.Touch => WheelCheckStrings.Step_Touch,
        WheelCheckStepKind.Input => WheelCheckStrings.Step_Input,
        _ => string.Empty,
    };

    /// <summary>
    /// Firmware, Touch and Input fall to the default and get no question text.
    /// </summary>
    private static string QuestionOf(WheelCheckStepKind kind) => kind switch
    {
        WheelCheckStepKind.WarningLeds or WheelCheckStepKind.LedGroups => WheelCheckStrings.Ask_Sequence,
        WheelCheckStepKind.Colors => WheelCheckStrings.Ask_Colors,
        WheelCheckStepKind.Red or WheelCheckStepKind.Green or WheelCheckStepKind.Blue or WheelCheckStepKind.White => WheelCheckStrings.Ask_Led,
        WheelCheckStepKind.Screen => WheelCheckStrings.Ask_Screen,
        _ => string.Empty,
    };

    /// <summary>
    /// Every LED-related kind falls to the default hint.
    /// </summary>
    private static string NextStepOf(WheelCheckStepKind kind) => kind switch
    {
        WheelCheckStepKind.Firmware => WheelCheckStrings.Next_Firmware,
        WheelCheckStepKind.Screen or WheelCheckStepKind.Touch => WheelCheckStrings.Next_Screen,
        WheelCheckStepKind.Input => WheelCheckStrings.Next_Input,
        _ => WheelCheckStrings.Next_Led,
    };

    /// <summary>
    /// Any verdict other than Pass or Fail is shown with the Skipped text.
    /// </summary>
    private static string VerdictTextOf(WheelCheckVerdict verdict) => verdict switch
    {
        WheelCheckVerdict.Pass => WheelCheckStrings.Verdict_Pass,
        WheelCheckVerdict.Fail => WheelCheckStrings.Verdict_Fail,
        _ => WheelCheckStrings.Verdict_Skipped,
    };

    // --- Run ------------------------------------------------------------------------

    private void Begin(bool closeSimHub)
    {
        // The previous source is disposed here; Start's guard means its run is no longer Running.
        _runCancellation?.Dispose();
        _runCancellation = new CancellationTokenSource();

        // Clearing old rows and Result blanks the previous outcome, including QcResultText, while
        // the new run is active.
        Results.Clear();
        Result = null;

        var run = _service.CreateRun(
            Adapter,
            Audience,
            closeSimHub: closeSimHub,
            frameInterval: TimeSpan.FromMilliseconds(FrameIntervalMs));
        _run = run;
        // Subscribed before the run starts so the first step change is not missed.
        run.CurrentStepChanged += OnCurrentStepChanged;

        // Set before RunCoreAsync is called, because that method can reach Phase = Done
        // synchronously if the run finishes without yielding; the reverse order would overwrite
        // Done with Running.
        Phase = WheelCheckPhase.Running;
        RunTask = RunCoreAsync(run, _runCancellation.Token);
    }

    private async Task RunCoreAsync(WheelCheckRun run, CancellationToken cancellationToken)
    {
        WheelCheckRecord record;
        try
        {
            // If RunAsync throws, the finally block still cleans up and the exception ends RunTask
            // before the save and the Done phase.
            record = await run.RunAsync(cancellationToken);
        }
        finally
        {
            // Unhooking, dropping the tester and clearing CurrentKind and `_run` make CanAnswer
            // false and turn every verdict command into a no-op.
            run.CurrentStepChanged -= OnCurrentStepChanged;
            WatchTester(null);
            CurrentKind = null;
            _run = null;
        }

        LastRecord = record;

        try
        {
            // Uses CancellationToken.None so a cancelled run's record is still saved.
            LastRecordPath = await _service.Records.SaveAsync(record, CancellationToken.None);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // IO and access errors only leave the path empty; any other exception propagates out
            // of RunTask.
            LastRecordPath = null;
        }

        foreach (var step in run.Steps)
        {
            // One row per step; the next-step hint is filled only for failed steps.
            Results.Add(new WheelCheckResultRow(
                TitleOf(step.Kind),
                VerdictTextOf(step.Verdict),
                step.Verdict,
                step.Verdict == WheelCheckVerdict.Fail ? NextStepOf(step.Kind) : string.Empty));
        }

        // For example, two failed steps format Result_Fail with 2, while none gives Result_Pass.
        var failed = run.Steps.Count(step => step.Verdict == WheelCheckVerdict.Fail);
        ResultTitle = failed == 0
            ? WheelCheckStrings.Result_Pass
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                WheelCheckStrings.Result_Fail, failed);
        Result = record.Result;

        // Set last so the view switches to Done only after Results, ResultTitle and Result are
        // filled.
        Phase = WheelCheckPhase.Done;
    }

    private void OnCurrentStepChanged(object? sender, EventArgs e)
    {
        // Ignores events from any run other than the current one, such as one already replaced or
        // finished.
        if (sender is not WheelCheckRun run || run != _run)
            return;

        var current = run.CurrentStep;
        StepTitle = current is null ? string.Empty : TitleOf(current.Kind);
        StepQuestion = current is null ? string.Empty : QuestionOf(current.Kind);

        // Progress counts every step except the Firmware step.
        var total = run.Steps.Count(candidate =>
            candidate.Kind != WheelCheckStepKind.Firmware);
        var index = current is null
            ? 0
            : run.Steps
                .Where(candidate => candidate.Kind != WheelCheckStepKind.Firmware)
                .ToList()
                .IndexOf(current) + 1;

        StepProgress = current is null
            ? string.Empty
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                WheelCheckStrings.Step_Progress, index, total);

        // On the Input step the tester is reset and watched, so the count starts at zero.
        if (current?.Kind == WheelCheckStepKind.Input
            && _inputTester() is { } tester)
        {
            // Reset before watching, so the count text that WatchTester reads already starts from
            // zero.
            tester.ResetAll();
            WatchTester(tester);
        }
        else
        {
            WatchTester(null);
        }

        // Set last so IsInputStep and CanAnswer change only after the texts and the tester wiring
        // are ready.
        CurrentKind = current?.Kind;
    }

    /// <summary>One wire from the tester to this screen, however many times the Input step opens.</summary>
    private void WatchTester(InputTestAdvancedViewModel? tester)
    {
        // Returns early for the same tester, so it never gets a second subscription.
        if (ReferenceEquals(_watchedTester, tester))
            return;

        if (_watchedTester is not null)
            _watchedTester.PropertyChanged -= OnTesterPropertyChanged;

        _watchedTester = tester;
        // Read immediately so the count is not stale until the tester's next change.
        InputCountText = tester?.TotalCountText ?? string.Empty;

        if (tester is not null)
            tester.PropertyChanged += OnTesterPropertyChanged;
    }

    /// <summary>
    /// The tally drives the count — and all of a device's controls being latched passes the
    /// Input step.
    /// </summary>
    private void OnTesterPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Events from a tester no longer being watched are ignored.
        if (sender is not InputTestAdvancedViewModel tester || tester != _watchedTester)
            return;

        InputCountText = tester.TotalCountText;

        // Passes only when the tally changes and every countable control is latched, for example
        // 16 of 16. A device with no countable controls never passes on its own.
        if (e.PropertyName == nameof(InputTestAdvancedViewModel.TotalCountText)
            && tester.CountableCount > 0
            && tester.LatchedCount == tester.CountableCount)
        {
            // `_run` may already be null if the run ended before the event arrived.
            _run?.Answer(WheelCheckVerdict.Pass);
        }
    }
}
