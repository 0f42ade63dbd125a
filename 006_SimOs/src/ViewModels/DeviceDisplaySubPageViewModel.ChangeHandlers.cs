/*
 * Reacts to property changes on the Display subpage by pushing each new value to the device's
 * dashboard presenter or frame producer, recording it as an edit of the stored display settings,
 * and refreshing dependent UI state. Many handlers return early while `_isInitializing` is set or
 * in preview-only mode, so loaded values are never written back. When neither presenter nor
 * producer can be found, `DisplaySettingsUnavailable` is raised instead. Live preview runs on a
 * dispatcher timer, and the wheel preview holds a target until it is switched off. Profile changes
 * start an async switch, and a guard flag stops the selection from re-entering while it runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using SimOs.Core.Display;
using SimOs.Core.Display.Profiles;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Logging;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// Dashboard Display device subpage.
/// </summary>
public partial class DeviceDisplaySubPageViewModel : ViewModelBase
{
    private static readonly (int Width, int Height) PreviewOnlySize = (800, 480);

    partial void OnIsDisplayEnabledChanged(bool value)
    {
        // Turning the display off also stops the live preview, because `OnIsLivePreviewOnChanged`
        // refuses to keep it on while the display is disabled.
        if (!value)
            IsLivePreviewOn = false;

        NotifyWheelPreviewAvailability();
        // Wheel preview availability is refreshed in every mode, but values set during
        // initialization or in preview-only mode are neither recorded nor applied.
        if (_isInitializing || IsPreviewOnly)
            return;

        RecordEdit("output", s => s with { DisplayEnabled = value });
        ApplyAsync(async () =>
        {
            if (DeviceAdapter is not null)
                DeviceAdapter.IsDisplayEnabled = value;

            // Enabling clears the gave-up flag and restores the presenter through the adapter.
            // Disabling goes through the presenter, and marks settings unavailable if there is
            // none.
            if (value)
            {
                DisplayProcessGaveUp = false;
                if (DeviceAdapter is not null)
                    await DeviceAdapter.RestoreDashboardPresenterForSimOsAsync();
                return;
            }

            if (FindDashboardPresenter() is { } presenter)
                await presenter.SetDisplayEnabledAsync(value);
            else
                DisplaySettingsUnavailable = true;
        });
    }

    partial void OnPreviewViewChanged(DisplayPreviewView value)
    {
        NotifyWheelPreviewAvailability();
        // Only a switch to the idle-screen view does more: it stops the live preview and pushes
        // the chosen idle screen to the display.
        if (value != DisplayPreviewView.IdleScreen)
            return;

        IsLivePreviewOn = false;
        ApplyIdleScreenToDisplay();
    }

    partial void OnIsLivePreviewOnChanged(bool value)
    {
        NotifyWheelPreviewAvailability();
        // Resetting the flag re-enters this handler with false, which takes the stop path below.
        if (value && !IsDisplayEnabled)
        {
            IsLivePreviewOn = false;
            return;
        }

        if (value)
        {
            PreviewView = DisplayPreviewView.Dashboard;
            // The renderer and timer are created once and reused on later toggles; only the clock
            // restarts.
            _liveRenderer ??= CreateLiveRenderer();
            _liveClock.Restart();
            // The interval is 1000/30 ≈ 33.3 ms, so about 30 ticks per second, and each tick
            // passes the elapsed time since the restart.
            _liveTimer ??= new DispatcherTimer(
                TimeSpan.FromMilliseconds(1000.0 / 30),
                DispatcherPriority.Render,
                (_, _) => AdvanceLivePreview(_liveClock.Elapsed),
                Dispatcher.CurrentDispatcher);
            _liveTimer.Start();
            // Draws the first frame at zero time right away, without waiting for the first tick.
            AdvanceLivePreview(TimeSpan.Zero);
            return;
        }

        StopLivePreview();
        // During cleanup the static preview is not redrawn.
        if (!_isCleaningUp)
            RenderPreview();
    }

    partial void OnIsPreviewOnWheelChanged(bool value)
    {
        if (value)
        {
            // If the preview can't be shown, the flag is reset. That re-enters with false, and
            // because no target was stored, nothing is ended.
            if (!CanShowPreviewOnWheel || FindScreenPreview() is not { } target)
            {
                IsPreviewOnWheel = false;
                return;
            }

            // The target is kept so the later false transition calls `EndPreview` on the same
            // object.
            _wheelPreviewTarget = target;
            ((ILoggerAdapter)_logger)?.LogInformation("Showing the Display page preview on the {0} screen", DeviceAdapter?.Id);
            RenderPreview();
        }
        else if (_wheelPreviewTarget is { } previous)
        {
            _wheelPreviewTarget = null;
            previous.EndPreview();
            ((ILoggerAdapter)_logger)?.LogInformation("Returned the {0} screen from the Display page preview", DeviceAdapter?.Id);
        }

        ToggleWheelPreviewCommand.NotifyCanExecuteChanged();
    }

    partial void OnDisplayBrightnessChanged(int value)
    {
        if (_isInitializing || IsPreviewOnly)
            return;

        // For example, 300 becomes 255 and -5 becomes 0, so the byte cast never wraps.
        var clamped = (byte)Math.Clamp(value, 0, 255);
        // The presenter is preferred, the frame producer is the fallback, and the edit is recorded
        // in every case.
        if (FindDashboardPresenter() is { } presenter)
            presenter.SetBrightness(clamped);
        else if (DeviceAdapter?.DisplayBundle?.FrameProducer is { } producer)
            producer.SetBrightness(clamped);
        else
            DisplaySettingsUnavailable = true;

        RecordEdit("brightness", s => s with { Brightness = clamped });
    }

    partial void OnDisplayTargetFpsChanged(int value)
    {
        if (_isInitializing || IsPreviewOnly)
            return;

        RecordEdit("fps", s => s with { TargetFps = value });
        ApplyAsync(() =>
        {
            // Sends `EffectiveDisplayTargetFps`, while the recorded edit keeps the raw value.
            if (FindDashboardPresenter() is { } presenter)
                return presenter.SetTargetFpsAsync(EffectiveDisplayTargetFps);

            DisplaySettingsUnavailable = true;
            return Task.CompletedTask;
        });
    }

    partial void OnIsTouchEnabledChanged(bool value)
    {
        if (_isInitializing || IsPreviewOnly)
            return;

        if (FindDashboardPresenter() is { } presenter)
            presenter.SetTouchEnabled(value);
        else if (DeviceAdapter?.DisplayBundle?.FrameProducer is { } producer)
            producer.SetTouchEnabled(value);
        else
            DisplaySettingsUnavailable = true;

        RecordEdit("touch", s => s with { TouchEnabled = value });
    }

    /// <summary>
    /// Both performance toggles share one helper, each with its own edit key.
    /// </summary>
    partial void OnMjpegEnabledChanged(bool value) =>
        ApplyPerformanceToggleChange("mjpeg", s => s with { MjpegEnabled = value });

    partial void OnPartialUpdatesEnabledChanged(bool value) =>
        ApplyPerformanceToggleChange("partial", s => s with { PartialUpdatesEnabled = value });

    partial void OnSelectedProfileChanged(DisplayProfile? oldValue, DisplayProfile? newValue)
    {
        // Ignored while initializing, during the internal revert below, when either side is null,
        // or when the id is unchanged.
        if (_isInitializing || _isSwitchingProfile || newValue is null || oldValue is null || newValue.Id == oldValue.Id)
            return;

        // `_isSwitchingProfile` wraps the revert so that the assignment to `SelectedProfile`
        // returns at the guard above.
        if (IsSwitchingProfile)
        {
            // A switch is already running: the selection reverts to its target.
            _isSwitchingProfile = true;
            SelectedProfile = _switchTarget;
            _isSwitchingProfile = false;
            return;
        }

        IsRenamingProfile = false;
        // Any rename in progress is cancelled, and the running switch task is kept in
        // `ProfileSwitch`.
        ProfileSwitch = SwitchProfileAsync(oldValue, newValue);
    }

    partial void OnProfileRenameTextChanged(string? value)
    {
        // Live inline validation: an empty name or a clash with another profile.
        ProfileNameError = _deviceSettings is null || SelectedProfile is not { } selected ? null
            : DisplayProfileCatalog.Validate(_deviceSettings, value, selected.Id) switch
            {
                DisplayProfileNameError.Empty => DeviceDisplayStrings.Profile_NameEmpty,
                DisplayProfileNameError.Duplicate => DeviceDisplayStrings.Profile_NameDuplicate,
                _ => null
            };
    }

    partial void OnSelectedLayoutIdChanged(string? value)
    {
        // Colorways, the enable-failure flag and notifications refresh even during initialization,
        // before the early return.
        RefreshAvailableColorways(true);
        WithheldDashboardEnableFailed = false;
        NotifyWithheldDashboardChanged();
        if (_isInitializing || string.IsNullOrEmpty(value))
            return;

        ApplyLayoutSelection();
        // The edit stores the layout together with the colorway currently selected.
        RecordEdit("layout", s => s with { DashboardLayoutId = value, DashboardColorwayId = SelectedColorwayId });
    }

    partial void OnAvailableLayoutsChanged(IReadOnlyList<DashboardLayout> value)
    {
        RefreshAvailableColorways(false);
        NotifyWithheldDashboardChanged();
    }

    partial void OnSelectedColorwayIdChanged(string? value)
    {
        // Skipped while a default colorway is being set or when no layout is selected.
        if (_isInitializing || _isSettingDefaultColorway || string.IsNullOrEmpty(value) || string.IsNullOrEmpty(SelectedLayoutId))
            return;

        ApplyLayoutSelection();
        RecordEdit("colorway", s => s with { DashboardColorwayId = value });
    }

    partial void OnDisplayProcessGaveUpChanged(bool value)
    {
        // When the display process gives up, a Taken takeover falls back to None. The in-use state
        // is reported either way.
        if (value && TakeoverState == DisplayTakeoverState.Taken)
            TakeoverState = DisplayTakeoverState.None;

        Ownership?.ReportScreenInUse(IsDisplayInUse);
        NotifyScreenOwnershipChanged();
    }

    partial void OnDisplayUnavailableReasonChanged(DisplayUnavailableReason value)
    {
        Ownership?.ReportScreenInUse(IsDisplayInUse);
        NotifyScreenOwnershipChanged();
    }

    partial void OnTakeoverStateChanged(DisplayTakeoverState value) => NotifyScreenOwnershipChanged();

    partial void OnSelectedIdleScreenChanged(IdleScreenOption? value)
    {
        // Changes made while the option list is being rebuilt are ignored.
        if (_isRebuildingIdleScreenOptions || value is null)
            return;

        var selection = value.Selection;
        _idleScreenSelection = selection;
        IsRenamingIdleScreen = false;
        ApplyIdleScreenToDisplay();
        // Uses the local `selection` captured above rather than re-reading the property.
        RecordEdit("idle", s => s.WithIdle(selection));
    }
}
