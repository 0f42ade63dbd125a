/*
 * Backs the About page: it formats the version label on the first navigation, runs an app-update
 * check through the component update service, and opens the licenses page. Clicks on the version
 * label feed two separate tap counters, chosen by the modifier keys held. Plain clicks lead to a
 * random snackbar phrase, while Ctrl+Shift clicks toggle manufacturing mode and offer a restart.
 * Both counters use the same two-second gap limit and read time from an injectable TimeProvider.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using Wpf.Ui;
using Wpf.Ui.Controls;
using SimOs.Core;
using SimOs.Core.Installer;
using SimOs.Models.Interfaces;
using SimOs.Services;
using SimOs.Resources.Strings;
using SimOs.Views.Pages;

namespace SimOs.ViewModels;

/// <summary>
/// ViewModel for the About page.
/// </summary>
public partial class AboutViewModel : ViewModelBase
{
    private const int ManufacturingTapsRequired = 5;
    private const int VersionTapsRequired = 7;
    /// <summary>
    /// Longest allowed gap between two taps, used by both counters. A longer pause starts either
    /// sequence over.
    /// </summary>
    private static readonly TimeSpan VersionTapWindow = TimeSpan.FromSeconds(2);
    private readonly ApplicationCore _applicationCore;
    private readonly IComponentUpdateService _componentUpdateService;
    private readonly INavigationService _navigationService;
    private readonly IThreadContextAwareSnackbarService _snackbarService;
    private readonly ManufacturingModeSetting _manufacturingMode;
    private readonly Func<bool> _restart;
    private readonly TimeProvider _timeProvider;
    private bool _isInitialized;
    private DateTime _lastManufacturingTapTime;
    private DateTime _lastVersionTapTime;
    private int _manufacturingTapCount;
    private int _versionTapCount;

    /// <summary>
    /// Read from policy unless set at construction. When true, CanCheckForUpdates stays false for
    /// the life of the instance, because nothing raises CanExecuteChanged for this property.
    /// </summary>
    public bool IsSelfUpdateManagedByPolicy { get; init; } = SelfUpdatePolicy.IsSelfUpdateDisabled;

    public AboutViewModel(
        ApplicationCore applicationCore,
        INavigationService navigationService,
        IComponentUpdateService componentUpdateService,
        IThreadContextAwareSnackbarService snackbarService,
        ManufacturingModeSetting manufacturingMode = null,
        Func<bool> restart = null,
        TimeProvider timeProvider = null)
    {
        _manufacturingMode = manufacturingMode ?? new ManufacturingModeSetting(null, null);
        // The default restart is bound to the supplied core. The bool it returns is thrown away
        // when the snackbar action calls it.
        _restart = restart ?? applicationCore.RestartNormally;
        _timeProvider = timeProvider ?? TimeProvider.System;

        ApplicationCore = applicationCore;
        _navigationService = navigationService;
        _componentUpdateService = componentUpdateService;
        _snackbarService = snackbarService;
    }

    /// <summary>
    /// Gets the application core instance.
    /// </summary>
    public ApplicationCore ApplicationCore { get => _applicationCore; private init => SetProperty(ref _applicationCore, value); }

    public string AppVersion { get; private set => SetProperty(ref field, value); }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    public partial bool IsCheckingForUpdates { get; set; }

    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        // Returns before setting IsCheckingForUpdates, so a run already in progress gives no
        // snackbar and no change to the command state.
        if (_componentUpdateService.IsRunning)
        {
            return;
        }

        IsCheckingForUpdates = true;

        try
        {
            bool success = await _componentUpdateService.RunBlockingAsync(InstallerComponentFlags.AppUpdate);
            // Only a successful run is reported here. A false result shows nothing.
            if (success)
            {
                _snackbarService.Show(
                    AboutStrings.About_Identity_UpdateCheckCompleteTitle,
                    AboutStrings.About_Identity_UpdateCheckCompleteMessage,
                    ControlAppearance.Success,
                    null,
                    TimeSpan.FromSeconds(4));
            }
        }
        finally
        {
            // Resetting in finally makes the command usable again even if the update run throws.
            // The NotifyCanExecuteChangedFor attribute above passes the change on to the button.
            IsCheckingForUpdates = false;
        }
    }

    private bool CanCheckForUpdates() => !IsCheckingForUpdates && !IsSelfUpdateManagedByPolicy;

    [RelayCommand]
    private void NavigateToLicenses()
    {
        _navigationService.Navigate(typeof(OpenSourceLicensesPage));
    }

    public void RegisterVersionClick(ModifierKeys modifiers)
    {
        // Exact match: Ctrl+Alt+Shift does not count as Ctrl+Shift and falls through to a version
        // tap.
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            RegisterManufacturingTap();
            return;
        }

        RegisterVersionTap();
    }

    public void RegisterVersionTap()
    {
        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;

        // The gap is measured from the previous tap, not from the first one. For example, taps at
        // 0 s, 1.5 s and 3.0 s all count. A next tap at 5.1 s (a 2.1 s gap) resets the count to 0,
        // so it becomes tap 1. A gap of exactly 2 s still counts because the test is strict.
        if (_versionTapCount > 0 && now - _lastVersionTapTime > VersionTapWindow)
        {
            _versionTapCount = 0;
        }

        _versionTapCount++;
        _lastVersionTapTime = now;

        // Only the seventh tap in a row fires. The count then goes back to zero, so another full
        // seven taps are needed.
        if (_versionTapCount != VersionTapsRequired)
        {
            return;
        }

        _versionTapCount = 0;
        ShowVersionTapEasterEgg();
    }

    public void RegisterManufacturingTap()
    {
        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;

        // Works like the version counter but needs five taps, and its count and timestamp are kept
        // separately.
        if (_manufacturingTapCount > 0 && now - _lastManufacturingTapTime > VersionTapWindow)
        {
            _manufacturingTapCount = 0;
        }

        _manufacturingTapCount++;
        _lastManufacturingTapTime = now;

        if (_manufacturingTapCount != ManufacturingTapsRequired)
        {
            return;
        }

        _manufacturingTapCount = 0;
        // Toggle returns the new state, and that state picks the On or Off message.
        bool isManufacturingModeEnabled = _manufacturingMode.Toggle();
        // The snackbar stays for ten seconds and its action runs the restart delegate. Declining
        // leaves the toggled setting as it is, without a restart.
        _snackbarService.ShowWithAction(
            AboutStrings.About_Manufacturing_SnackbarTitle,
            isManufacturingModeEnabled
                ? AboutStrings.About_Manufacturing_On
                : AboutStrings.About_Manufacturing_Off,
            ControlAppearance.Info,
            AboutStrings.About_Manufacturing_Restart,
            () => _ = _restart(),
            TimeSpan.FromSeconds(10));
    }

    private void ShowVersionTapEasterEgg()
    {
        string[] phrases = GetVersionTapPhrases();
        // Next(16) gives an index from 0 to 15, so each phrase is equally likely.
        string phrase = phrases[Random.Shared.Next(phrases.Length)];
        _snackbarService.Show(
            AboutStrings.About_Easter_SnackbarTitle,
            phrase,
            ControlAppearance.Success,
            null,
            TimeSpan.FromSeconds(4));
    }

    private static string[] GetVersionTapPhrases()
    {
        return
        [
            AboutStrings.About_Easter_Phrase01,
            AboutStrings.About_Easter_Phrase02,
            AboutStrings.About_Easter_Phrase03,
            AboutStrings.About_Easter_Phrase04,
            AboutStrings.About_Easter_Phrase05,
            AboutStrings.About_Easter_Phrase06,
            AboutStrings.About_Easter_Phrase07,
            AboutStrings.About_Easter_Phrase08,
            AboutStrings.About_Easter_Phrase09,
            AboutStrings.About_Easter_Phrase10,
            AboutStrings.About_Easter_Phrase11,
            AboutStrings.About_Easter_Phrase12,
            AboutStrings.About_Easter_Phrase13,
            AboutStrings.About_Easter_Phrase14,
            AboutStrings.About_Easter_Phrase15,
            AboutStrings.About_Easter_Phrase16,
        ];
    }

    /// <summary>
    /// Initializes the About page.
    /// </summary>
    public override Task OnNavigatedToAsync()
    {
        // The guard formats the version only on the first navigation. Later visits return at once
        // with no work done.
        if (!_isInitialized)
        {
            InitializeViewModel();
        }
        return Task.CompletedTask;
    }

    private void InitializeViewModel()
    {
        // Uses the current culture at first navigation. A later culture change is not reflected,
        // because this runs only once.
        AppVersion = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            AboutStrings.About_Identity_VersionLabelFormat,
            ApplicationCore.Version);
        _isInitialized = true;
    }
}
