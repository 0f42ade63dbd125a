using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core;
using SimOs.Core.Display;
using SimOs.Core.Troubleshooting;
using SimOs.Core.WheelCheck;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using Wpf.Ui;

namespace SimOs.ViewModels;

/// <summary>
/// The Troubleshooter page. Moves between picking a wheel, checking it and
/// showing the results off the one <see cref="Stage"/> value. Runs and
/// applies through <see cref="ISetupTroubleshooter"/>, which reports
/// findings through an <see cref="IProgress{T}"/>.
/// </summary>
public partial class TroubleshooterViewModel : ViewModelBase
{
    private readonly ISetupTroubleshooter _troubleshooter;

    // Optional: a fix that is another page is opened through it.
    private readonly INavigationService? _navigationService;

    // Runs the light test on the results stage. Optional, so the page can
    // be built without it.
    private readonly IWheelCheckService? _wheelCheckService;

    // The LED owner the last run checked against, and that its fixes write to.
    private LedOwner _runTarget;

    // Which wheel the last run looked at — not whatever is selected now.
    // Switching the dropdown does not run checks on the new wheel, so Fix
    // would otherwise write to an adapter other than the one whose
    // findings are still on screen. The fix is for the adapter the user
    // was told about.
    private Guid _runWheelId;

    // The open LED owner question, answered by the Answer commands.
    private LedOwnerQuestion? _question;

    // Completed when the page is left or opened with another request, so
    // whoever opened it can carry on.
    private TaskCompletionSource? _left;

    public ObservableCollection<ISetupWheel> Wheels { get; } = new();
    public ObservableCollection<SetupFindingViewModel> Findings { get; } = new();

    /// <summary>
    /// Both services may be null. Fix that opens another page and the light test then quietly do
    /// nothing.
    /// </summary>
    public TroubleshooterViewModel(ISetupTroubleshooter troubleshooter, INavigationService? navigationService = null, IWheelCheckService? wheelCheckService = null)
    {
        _troubleshooter = troubleshooter;
        _navigationService = navigationService;
        _wheelCheckService = wheelCheckService;
    }

    /// <summary>
    /// Which stage the page is at. Raises every property that reads off it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPicking))]
    [NotifyPropertyChangedFor(nameof(IsChecking))]
    [NotifyPropertyChangedFor(nameof(IsShowingResults))]
    [NotifyPropertyChangedFor(nameof(ShowNoWheel))]
    [NotifyPropertyChangedFor(nameof(ShowPickCard))]
    [NotifyPropertyChangedFor(nameof(ShowRunPanel))]
    [NotifyPropertyChangedFor(nameof(IsAsking))]
    [NotifyPropertyChangedFor(nameof(PageTitle))]
    [NotifyPropertyChangedFor(nameof(PageDescription))]
    [NotifyPropertyChangedFor(nameof(ShowWheelCheck))]
    private TroubleshooterStage _stage;

    /// <summary>
    /// What the user picked: one of the <see cref="TroubleshooterProblem"/>
    /// values, read and set by the three radio properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTargetChoice))]
    [NotifyPropertyChangedFor(nameof(IsNotWorking))]
    [NotifyPropertyChangedFor(nameof(IsSetUpSimHub))]
    [NotifyPropertyChangedFor(nameof(IsSetUpSimOs))]
    private TroubleshooterProblem _problem = TroubleshooterProblem.NotWorking;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    [NotifyPropertyChangedFor(nameof(ShowTargetChoice))]
    private ISetupWheel? _selectedWheel;

    /// <summary>
    /// Where a wheel in auto mode should have its LEDs driven from, as
    /// chosen on the picker.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTargetSimOs))]
    [NotifyPropertyChangedFor(nameof(IsTargetSimHub))]
    private LedOwner _autoTarget;

    /// <summary>
    /// True only while this page applies fixes. It blocks Run again so a fresh run cannot clear
    /// rows mid-fix.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FixAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(FixCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunAgainCommand))]
    private bool _isFixing;

    // Any setup run, including one this page did not start. It disables
    // Fix/Fix all, so the results can say why the buttons are off instead
    // of leaving them to look broken.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FixAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(FixCommand))]
    private bool _isSetupRunning;

    [ObservableProperty]
    public partial string ResultsHeader { get; private set; } = string.Empty;

    /// <summary>
    /// The light test started from the results. Null until
    /// <see cref="TestLightsCommand"/> starts one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWheelCheck))]
    public partial WheelCheckViewModel? WheelCheck { get; private set; }

    /// <summary>
    /// A test is shown only on the results stage.
    /// </summary>
    public bool ShowWheelCheck => WheelCheck is not null && IsShowingResults;

    /// <summary>
    /// Whether the last findings hold any problem.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FixAllCommand))]
    public partial bool HasProblems { get; private set; }

    public bool IsPicking => Stage == TroubleshooterStage.Pick;
    public bool IsChecking => Stage == TroubleshooterStage.Checking;
    public bool IsShowingResults => Stage == TroubleshooterStage.Results;

    /// <summary>
    /// Whether the wheel dropdown is shown at all. Read by the XAML:
    /// a lone option is not a choice.
    /// </summary>
    public bool ShowWheelPicker => Wheels.Count > 1;

    /// <summary>
    /// No eligible wheel. Read by the XAML.
    /// </summary>
    public bool HasNoWheel => Wheels.Count == 0;

    public bool ShowNoWheel => IsPicking && HasNoWheel;
    public bool ShowPickCard => IsPicking && !HasNoWheel;

    /// <summary>
    /// Shown while checks run or a question is open.
    /// </summary>
    public bool ShowRunPanel => Stage is TroubleshooterStage.Checking or TroubleshooterStage.Setup;

    /// <summary>
    /// Whether the page is standing in for an adapter question. Read by
    /// the XAML's header.
    /// </summary>
    public bool IsAsking => Stage == TroubleshooterStage.Setup;

    /// <summary>
    /// The header's title: the page's own, or while asking, the new
    /// wheel's or onboarding's.
    /// </summary>
    public string PageTitle => !IsAsking ? TroubleshooterStrings.Page_Title
        : _question?.WheelName is { } name
            ? string.Format(CultureInfo.CurrentCulture, TroubleshooterStrings.NewWheel_TitleFormat, name)
            : InstallerStrings.Onboarding_Title;

    /// <summary>
    /// The lede under the title, chosen the same way as the title.
    /// </summary>
    public string PageDescription => !IsAsking ? TroubleshooterStrings.Page_Description
        : _question?.WheelName is null ? TroubleshooterStrings.Onboarding_PageDescription
        : TroubleshooterStrings.NewWheel_PageDescription;

    /// <summary>
    /// Whether there is a target question to put to the user: only when
    /// nothing works and the wheel's LED source is left on auto.
    /// </summary>
    public bool ShowTargetChoice =>
        Problem == TroubleshooterProblem.NotWorking && SelectedWheel?.LedSourceMode == LedSourceMode.Auto;

    /// <summary>
    /// The radio options for <see cref="Problem"/>.
    /// </summary>
    public bool IsNotWorking
    {
        get => Problem == TroubleshooterProblem.NotWorking;
        set => SetProblem(value, TroubleshooterProblem.NotWorking);
    }

    public bool IsSetUpSimHub
    {
        get => Problem == TroubleshooterProblem.SetUpSimHub;
        set => SetProblem(value, TroubleshooterProblem.SetUpSimHub);
    }

    public bool IsSetUpSimOs
    {
        get => Problem == TroubleshooterProblem.SetUpSimOs;
        set => SetProblem(value, TroubleshooterProblem.SetUpSimOs);
    }

    /// <summary>
    /// The radio options for <see cref="AutoTarget"/>.
    /// </summary>
    public bool IsTargetSimOs
    {
        get => AutoTarget == LedOwner.SimOs;
        // Setting false is ignored: a radio being unticked must not clear the owner the other
        // radio just set.
        set { if (value) AutoTarget = LedOwner.SimOs; }
    }

    public bool IsTargetSimHub
    {
        get => AutoTarget == LedOwner.SimHub;
        set { if (value) AutoTarget = LedOwner.SimHub; }
    }

    public string BusyText => TroubleshooterStrings.Busy_Status;

    public Task OpenAsync() => OpenAsync(null);

    /// <summary>
    /// Opens the page: from the sidebar, having cleared an earlier run,
    /// or from another page, carrying a request.
    /// </summary>
    public async Task OpenAsync(TroubleshooterRequest? request)
    {
        RefreshWheels();

        if (request is null)
        {
            // A run, a question or a fix in progress is left as it is;
            // otherwise the page goes back to the picker.
            if (Stage is not (TroubleshooterStage.Checking or TroubleshooterStage.Setup) && !IsFixing)
            {
                // A run, a question or a fix stays on its stage. Anything else, such as the
                // results, is reset to the picker.
                Stage = TroubleshooterStage.Pick;
            }
            return;
        }

        // An earlier request is let go before this one is taken.
        CompleteLeft();
        _left = request.Left;
        // Falls back to the current selection when the requested adapter is not eligible.
        // _runWheelId below still takes the requested id, so checks and fixes aim at the request's
        // adapter even if the dropdown shows another.
        SelectedWheel = Wheels.FirstOrDefault(w => w.Id == request.AdapterId) ?? SelectedWheel;
        _runWheelId = request.AdapterId;
        _runTarget = request.Target;

        // Findings handed over are shown as they are rather than checked
        // again.
        if (request.Findings is { } findings)
        {
            // Handed-over findings go straight to Results with no checks run. The target and wheel
            // still come from the request, so Fix applies to them.
            ShowFindings(findings);
        }
        else
        {
            await RunChecksAsync();
        }
    }

    /// <summary>
    /// Puts an LED owner question on the page.
    /// </summary>
    public void Ask(LedOwnerQuestion question)
    {
        // Setting the stage alone would not refresh the title when a second question replaces one
        // already open.
        var previous = _question;
        _question = question;
        Stage = TroubleshooterStage.Setup;

        // The question can change while the stage stays Setup.
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageDescription));

        // A replaced question is answered as "later", so its caller does not wait forever.
        if (!ReferenceEquals(previous, question))
        {
            previous?.Answer.TrySetResult(null);
        }
    }

    /// <summary>
    /// The page going away: stops an embedded light test and lets whoever
    /// opened the page carry on.
    /// </summary>
    public void Leave()
    {
        ReplaceWheelCheck(null);
        CompleteLeft();
    }

    /// <summary>
    /// The LED owner the checks and fixes are for: the picked problem, else
    /// the wheel's forced mode, else <see cref="AutoTarget"/>.
    /// </summary>
    internal LedOwner ResolveTarget()
    {
        // The problem radio wins, then the wheel's forced mode, then AutoTarget. For example,
        // SetUpSimHub gives SimHub even on a wheel forced to SimOs. NotWorking on an auto wheel
        // gives AutoTarget.
        return Problem switch
        {
            TroubleshooterProblem.SetUpSimHub => LedOwner.SimHub,
            TroubleshooterProblem.SetUpSimOs => LedOwner.SimOs,
            _ => SelectedWheel?.LedSourceMode switch
            {
                LedSourceMode.ForceSimHub => LedOwner.SimHub,
                LedSourceMode.ForceSimOs => LedOwner.SimOs,
                _ => AutoTarget,
            },
        };
    }

    private void OnOwnershipChanged(object? sender, EventArgs e)
    {
        // Ownership can change on any thread; the binding is raised on the
        // UI thread.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            // The handler re-enters itself on the UI thread. With no Application or dispatcher, it
            // runs inline on the calling thread.
            UiThreadPost.Run(dispatcher, () => OnOwnershipChanged(sender, e));
            return;
        }

        OnPropertyChanged(nameof(ShowTargetChoice));
    }

    private bool CanRun() => SelectedWheel is not null;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task RunAsync()
    {
        // The wheel and target are fixed here, at run time. Changing the dropdown or radios
        // afterwards does not move Fix or Run again off the wheel and owner these findings came
        // from.
        _runWheelId = SelectedWheel!.Id;
        _runTarget = ResolveTarget();
        return RunChecksAsync();
    }

    private bool CanRunAgain() => !IsFixing;

    [RelayCommand(CanExecute = nameof(CanRunAgain))]
    private Task RunAgainAsync() => RunChecksAsync();

    [RelayCommand]
    private void AnswerSimOs() => Answer(LedOwner.SimOs);

    [RelayCommand]
    private void AnswerSimHub() => Answer(LedOwner.SimHub);

    [RelayCommand]
    private void AnswerLater() => Answer(null);

    [RelayCommand]
    private void Back()
    {
        // Going back stops any light test so it does not keep running behind the picker.
        ReplaceWheelCheck(null);
        RefreshWheels();
        Stage = TroubleshooterStage.Pick;
    }

    /// <summary>
    /// Rows without a fix never enable Fix. A null row also leaves the button off.
    /// </summary>
    private bool CanFix(SetupFindingViewModel? row) =>
        !IsFixing && !IsSetupRunning && row?.Finding.Fix is not null;

    [RelayCommand(CanExecute = nameof(CanFix))]
    private async Task FixAsync(SetupFindingViewModel? row)
    {
        // A NavigateFix opens the page the finding is about instead of
        // fixing here.
        if (row?.Finding.Fix is NavigateFix navigate)
        {
            // With no navigation service, the button does nothing.
            _navigationService?.Navigate(navigate.PageType, navigate.Parameter);
            return;
        }

        if (row is not null)
        {
            await ApplyAsync([row.Finding]);
        }
    }

    /// <summary>
    /// Checked against the findings as they are now, so Fix all turns off once nothing selectable
    /// is left.
    /// </summary>
    private bool CanFixAll() => !IsFixing && !IsSetupRunning && FixAllSelection().Count > 0;

    [RelayCommand(CanExecute = nameof(CanFixAll))]
    private Task FixAllAsync() => ApplyAsync(FixAllSelection());

    /// <summary>
    /// Replaces the wheel check so it reads what the results are about.
    /// Refused while a test is running: a second test would send the same
    /// commands to the same device.
    /// </summary>
    [RelayCommand]
    private void TestLights()
    {
        // Also does nothing when no light-test service was given.
        if ((WheelCheck is { IsRunning: true }) || _wheelCheckService is not { } service)
        {
            return;
        }

        // By the wheel itself, not the picker's selection: the test must
        // be run on the adapter the findings are about.
        if (_troubleshooter.GetEligibleWheels().FirstOrDefault(w => w.Id == _runWheelId)
            is not { } wheel)
        {
            // The run's wheel is no longer eligible, so no test is started.
            return;
        }

        var check = new WheelCheckViewModel(service, wheel.Adapter, WheelCheckAudience.NewUser, () => null, null);
        ReplaceWheelCheck(check);
        check.StartCommand.Execute(null);
    }

    private void ReplaceWheelCheck(WheelCheckViewModel? check)
    {
        if (WheelCheck is { } previous)
        {
            previous.PropertyChanged -= OnWheelCheckPropertyChanged;
            // The replaced test is unhooked before it is disposed, so anything it raises while
            // shutting down does not reach this page.
            previous.Dispose();
        }

        WheelCheck = check;

        if (check is not null)
        {
            check.PropertyChanged += OnWheelCheckPropertyChanged;
        }
    }

    /// <summary>
    /// The test has finished: its outcome becomes a row at the end of the
    /// findings. A test that runs again replaces its earlier row rather
    /// than stacking a second.
    /// </summary>
    private void OnWheelCheckPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from a check that has since been replaced are ignored. Only the check currently
        // on the page may add its row, and only once IsDone turns true.
        if (e.PropertyName != nameof(WheelCheckViewModel.IsDone)
            || sender is not WheelCheckViewModel check || !check.IsDone || check != WheelCheck)
        {
            return;
        }

        var finding = check.Result switch
        {
            WheelCheckRunResult.Pass => new SetupFinding(
                SetupCheckId.WheelCheck, CheckStatus.Pass, TroubleshooterStrings.WheelCheck_Pass),
            WheelCheckRunResult.Fail => new SetupFinding(
                SetupCheckId.WheelCheck, CheckStatus.Fail, TroubleshooterStrings.WheelCheck_Fail,
                check.Results.FirstOrDefault(r => r.IsFail)?.NextStep),
            _ => new SetupFinding(
                SetupCheckId.WheelCheck, CheckStatus.CantCheck, TroubleshooterStrings.WheelCheck_Stopped),
        };

        // Earlier light-test rows are dropped first, so the list holds at most one WheelCheck
        // finding, and it always comes last.
        var findings = Findings.Select(row => row.Finding)
            .Where(f => f.Check != SetupCheckId.WheelCheck).ToList();

        findings.Add(finding);
        ShowFindings(findings);
    }

    private List<SetupFinding> FixAllSelection() => Findings
        .Select(row => row.Finding)
        // Only what can be applied here: device fixes and installer fixes
        // that are not firmware.
        .Where(f => f.Status is CheckStatus.Fail or CheckStatus.CantCheck
            && f.Fix is DeviceFix or InstallerFix { IsFirmware: false })
        .ToList();

    private async Task ApplyAsync(IReadOnlyList<SetupFinding> selected)
    {
        IsFixing = true;
        try
        {
            // FixAsync hands back the whole findings list, which replaces the rows outright rather
            // than patching the fixed ones.
            ShowFindings(await _troubleshooter.FixAsync(_runWheelId, _runTarget, selected, CancellationToken.None));
        }
        finally
        {
            IsFixing = false;
            // This is in the finally so the busy flag is read again even when the fix throws.
            // Otherwise Fix could stay disabled from a stale value.
            IsSetupRunning = _troubleshooter.IsBusy;
        }
    }

    private async Task RunChecksAsync()
    {
        // The old test and rows go before the stage changes. Progress reports then add rows to an
        // empty list, and ShowFindings replaces them with the final list once the run returns.
        ReplaceWheelCheck(null);
        Findings.Clear();
        Stage = TroubleshooterStage.Checking;

        ShowFindings(await _troubleshooter.RunAsync(
            _runWheelId, _runTarget, new FindingProgress(this), CancellationToken.None));
    }

    // Adds each finding to the list as it comes in.
    private sealed class FindingProgress(TroubleshooterViewModel owner) : IProgress<SetupFinding>
    {
        /// <summary>
        /// Rows are added in the order they are reported. ShowFindings later replaces them with the
        /// final list.
        /// </summary>
        public void Report(SetupFinding value) => owner.Findings.Add(new SetupFindingViewModel(value));
    }

    // Run order is the Findings order, so the rows do not jump.
    private void ShowFindings(IReadOnlyList<SetupFinding> findings)
    {
        Findings.Clear();

        foreach (var finding in findings)
        {
            Findings.Add(new SetupFindingViewModel(finding));
        }

        var problems = findings.Count(f => f.IsProblem);
        HasProblems = problems > 0;

        // For example, 0 problems shows the all-passed text, 1 shows the singular text, and 3
        // fills the format with 3.
        ResultsHeader = problems switch
        {
            0 => TroubleshooterStrings.Results_AllPassed,
            1 => TroubleshooterStrings.Results_ProblemOne,
            _ => string.Format(CultureInfo.CurrentCulture, TroubleshooterStrings.Results_ProblemsFormat, problems),
        };

        // Fix and Fix all stay off while the troubleshooter is busy.
        IsSetupRunning = _troubleshooter.IsBusy;
        Stage = TroubleshooterStage.Results;
        // FixAllSelection reads Findings, which raises no change for the command on its own.
        // HasProblems may not change either, for example when going from 2 problems to 3, so
        // CanExecute is raised here.
        FixAllCommand.NotifyCanExecuteChanged();
    }

    private void RefreshWheels()
    {
        // Only the id is kept, and the wheel is found again by Id in the rebuilt list. If it is
        // gone, the first wheel is chosen, or null when the list is empty.
        var selected = SelectedWheel?.Id;
        Wheels.Clear();

        foreach (var wheel in _troubleshooter.GetEligibleWheels())
        {
            Wheels.Add(wheel);
        }

        // Keep whatever was selected across opens, so coming back lands on
        // the same adapter rather than the top of the list.
        SelectedWheel = Wheels.FirstOrDefault(w => w.Id == selected) ?? Wheels.FirstOrDefault();
        // These read Wheels.Count and none of them is a generated property, so each must be raised
        // by hand after the list is rebuilt.
        OnPropertyChanged(nameof(ShowWheelPicker));
        OnPropertyChanged(nameof(HasNoWheel));
        OnPropertyChanged(nameof(ShowNoWheel));
        OnPropertyChanged(nameof(ShowPickCard));
    }

    private void Answer(LedOwner? owner)
    {
        var question = _question;
        _question = null;
        // The page goes back to the picker before the answer is handed over. A null owner means
        // the user chose to answer later.
        Stage = TroubleshooterStage.Pick;

        // Last: whoever awaits the answer must find this page in its new
        // state.
        question?.Answer.TrySetResult(owner);
    }

    private void CompleteLeft()
    {
        var left = _left;
        _left = null;

        // Last, as Answer completes its question and for the same reason.
        left?.TrySetResult();
    }

    // An "is currently" bool can only be set on: unticking it would
    // change nothing. Picking an option replaces the old one outright.
    private void SetProblem(bool value, TroubleshooterProblem problem)
    {
        if (value)
        {
            Problem = problem;
        }
    }

    partial void OnSelectedWheelChanged(ISetupWheel? oldValue, ISetupWheel? newValue)
    {
        // Follow the output ownership of whichever wheel is selected.
        if (oldValue is not null)
        {
            // The old wheel's event is unhooked so its ownership changes no longer refresh
            // ShowTargetChoice for a wheel that is not selected.
            OutputOwnershipState.For(oldValue.Adapter).Changed -= OnOwnershipChanged;
        }

        if (newValue is not null)
        {
            OutputOwnershipState.For(newValue.Adapter).Changed += OnOwnershipChanged;
        }
    }
}
