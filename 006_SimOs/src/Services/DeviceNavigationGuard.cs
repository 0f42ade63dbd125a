/*
 * Guards navigation of a NavigationView around a unified Device page, so that leaving it is
 * confirmed, a read-only help detour keeps its draft, and returning from help replays the Device
 * target. OnNavigating handles every Navigating event. Where work is needed it cancels the event,
 * does that work after awaits or a Background dispatch, and then calls ResumeNavigation or a
 * content fallback with _resumingNavigation set, so the event that call raises passes straight
 * through. A revision counter and reference checks on the current content and retained page make
 * stale async work give up. Section returns and retained-draft returns each run one at a time and
 * keep only the latest queued request.
 */
using System.Windows.Threading;
using SimOs.Core.Content;
using SimOs.Views.Pages;
using SimOs.Views.Pages.Device;
using Wpf.Ui.Controls;

namespace SimOs.Services;

internal sealed class DeviceNavigationGuard
{
    /// <summary>
    /// Checked on entry and again after each await, so no cancelled navigation is resumed once
    /// shutdown has begun.
    /// </summary>
    private readonly Func<bool> _isShutdownStarted;
    /// <summary>
    /// OnNavigating is async void, so its exceptions are passed here rather than left to reach the
    /// dispatcher.
    /// </summary>
    private readonly Action<Exception> _reportFailure;
    /// <summary>
    /// Navigation cancelled while a confirmation is open; a later request during the same
    /// confirmation overwrites it, so only the newest one is resumed.
    /// </summary>
    private NavigatingCancelEventArgs? _pendingNavigation;
    /// <summary>
    /// Device page kept alive while help content is shown; cleared when navigation lands on that
    /// page again or when a confirmed navigation leaves for non-help content.
    /// </summary>
    private UnifiedDevicePage? _retainedDevicePage;
    /// <summary>
    /// True for the whole confirmation, during which every other navigation is cancelled and stored
    /// as pending instead of opening a second prompt.
    /// </summary>
    private bool _confirmingNavigation;
    /// <summary>
    /// Set around every resume or fallback call, so the Navigating event that call raises is not
    /// guarded a second time.
    /// </summary>
    private bool _resumingNavigation;
    /// <summary>
    /// Incremented by each guarded navigation. Async work captures the value and stops when it has
    /// changed: a retained return captured at 5 gives up once a click elsewhere makes it 6.
    /// </summary>
    private int _navigationRevision;
    /// <summary>
    /// Section returns run one at a time; while one runs, a new request only replaces
    /// _queuedSectionReturn.
    /// </summary>
    private bool _sectionReturnInProgress;
    private DevicePageNavigationTarget? _queuedSectionReturn;
    /// <summary>
    /// Same one-at-a-time rule for retained-draft returns; the queued event keeps the revision it
    /// arrived with.
    /// </summary>
    private bool _retainedReturnInProgress;
    private NavigatingCancelEventArgs? _queuedRetainedReturn;
    private int _queuedRetainedReturnRevision;

    public DeviceNavigationGuard(
        NavigationView navigation,
        Func<bool> isShutdownStarted,
        Action<Exception> reportFailure)
    {
        _isShutdownStarted = isShutdownStarted;
        _reportFailure = reportFailure;
        navigation.Navigating += OnNavigating;
        navigation.Navigated += (_, args) =>
        {
            // Arriving back on the retained page ends the help detour.
            if (ReferenceEquals(args.Page, _retainedDevicePage))
                _retainedDevicePage = null;
        };
    }

    private async void OnNavigating(
        NavigationView sender,
        NavigatingCancelEventArgs args)
    {
        // Re-entrant event raised by this guard's own resume or fallback call.
        if (_resumingNavigation) return;
        var navigationRevision = ++_navigationRevision;
        // Any newer navigation drops a queued retained return; the revision check at its resume
        // also refuses it.
        _queuedRetainedReturn = null;

        if (_isShutdownStarted())
        {
            args.Cancel = true;
            return;
        }
        // The page reports a navigation caused by automatic removal; that navigation is let
        // through unguarded.
        if (sender.CurrentContent is UnifiedDevicePage automaticRemoval
            && automaticRemoval.ConsumeAutomaticRemovalNavigation())
        {
            return;
        }

        if (_confirmingNavigation)
        {
            args.Cancel = true;
            _pendingNavigation = args;
            return;
        }

        // During a help detour the current content is not a Device page, so the retained page
        // stands in for it.
        var devicePage = sender.CurrentContent as UnifiedDevicePage
            ?? _retainedDevicePage;
        if (devicePage is null) return;

        // Handles only an in-place switch to the Led or UltraLink section for the same
        // DeviceViewModel instance and the same DeviceId.
        if (ReferenceEquals(sender.CurrentContent, devicePage)
            && args.Page is UnifiedDevicePage
            && args.TargetDataContext is DevicePageNavigationTarget sectionTarget
            && sectionTarget.Section is DevicePageSection.Led or DevicePageSection.UltraLink
            && ReferenceEquals(sectionTarget.Device,
                devicePage.ViewModel.DeviceViewModel)
            && string.Equals(sectionTarget.Device.DeviceId,
                devicePage.ViewModel.DeviceViewModel?.DeviceId,
                StringComparison.Ordinal))
        {
            // Keep one owner for Device hierarchy changes. Do not release the
            // UI transport from this intermediate Navigating call: the page's
            // exact target is finalized only after the full navigation frame
            // unwinds, after which the hardware reconnects.
            args.Cancel = true;
            if (_sectionReturnInProgress)
            {
                _queuedSectionReturn = sectionTarget;
                return;
            }
            // A running section transition absorbs the request unless it asks to open UltraLink
            // lighting.
            if (devicePage.IsSectionTransitionInProgress
                && !sectionTarget.OpenUltraLinkLighting)
                return;

            _sectionReturnInProgress = true;
            // Snapshot of adapter, transport device and connection generation (0 without an
            // adapter), compared after every await to detect a reconnect or a new selection.
            var adapter = devicePage.ViewModel.DeviceAdapter;
            var transportDevice = devicePage.ViewModel.DeviceAdapter?.Device;
            var connectionGeneration =
                devicePage.ViewModel.DeviceAdapter?.ConnectionGeneration ?? 0;

            try
            {
                // Each pass clears the queue before awaiting, so a request arriving during the
                // await becomes the next pass; the loop ends when nothing new was queued.
                DevicePageNavigationTarget? next = sectionTarget;
                while (next is not null)
                {
                    var target = next;
                    _queuedSectionReturn = null;
                    await devicePage.ReturnToSectionAsync(target);

                    // The page can be replaced while its ancestors are active.
                    // Never apply an older return to a newer Device selection.
                    if (!ReferenceEquals(sender.CurrentContent, devicePage)
                        || !ReferenceEquals(devicePage.ViewModel.DeviceViewModel,
                            sectionTarget.Device)
                        || !ReferenceEquals(devicePage.ViewModel.DeviceAdapter, adapter)
                        || !ReferenceEquals(devicePage.ViewModel.DeviceAdapter?.Device,
                            transportDevice)
                        || (devicePage.ViewModel.DeviceAdapter?.ConnectionGeneration ?? 0)
                            != connectionGeneration)
                        return;

                    next = _queuedSectionReturn;
                }
            }
            catch (Exception ex)
            {
                _reportFailure(ex);
            }
            finally
            {
                // Runs on the early return too, so a stale check never leaves the flag stuck.
                _queuedSectionReturn = null;
                _sectionReturnInProgress = false;
            }
            return;
        }

        // Help is a detour. Do not seize the UI transport while the user is in
        // it; preserve the draft and replay DEVICE exactly only on that return.
        if (IsReadOnlyHelp(args.Page) &&
            devicePage.PreserveDeviceDraftForReadOnlyNavigation())
        {
            // Help was entered with the draft preserved; navigation proceeds and the page is
            // remembered for the return.
            _retainedDevicePage = devicePage;
            return;
        }

        if (ReferenceEquals(_retainedDevicePage, devicePage)
            && args.Page is UnifiedDevicePage
            && args.TargetDataContext is DeviceLedNavigationTarget ledTarget
            && !devicePage.IsValidContextualTarget(ledTarget))
        {
            // A preserved LED draft never forwards deleted or foreign
            // selections to a reconnected Device page.
            args.Cancel = true;
            // The fallback navigates synchronously, so the flag keeps that navigation from
            // re-entering this guard.
            _resumingNavigation = true;
            try { devicePage.NavigateToContentFallback(); }
            finally { _resumingNavigation = false; }
            return;
        }

        if (ReferenceEquals(_retainedDevicePage, devicePage)
            && args.Page is UnifiedDevicePage
            && args.TargetDataContext is DevicePageNavigationTarget deviceTarget
            && deviceTarget.Section == DevicePageSection.UltraLink
            && !devicePage.IsValidDeviceSectionTarget(deviceTarget))
        {
            // A preserved draft never forwards a removed or foreign Device
            // subsection to the reconnected page's ordinary restoration.
            args.Cancel = true;
            _resumingNavigation = true;
            try
            {
                devicePage.NavigateToContentFallback(
                    ContentArticleListFallbackReason.DeviceSectionUnavailable);
            }
            finally { _resumingNavigation = false; }
            return;
        }

        // Return from help to the retained page with a valid target: replayed later at Background
        // priority, after the current navigation stack unwinds.
        if (IsReturningToRetainedDraft(devicePage, args))
        {
            args.Cancel = true;
            if (_retainedReturnInProgress)
            {
                _queuedRetainedReturn = args;
                _queuedRetainedReturnRevision = navigationRevision;
                return;
            }
            _retainedReturnInProgress = true;
            var returnOrigin = sender.CurrentContent;
            var retainedPage = devicePage;

            // An LED target implies the Led section; any other DevicePageNavigationTarget supplies
            // its own section; otherwise the section is null.
            var context = (args.TargetDataContext as DeviceLedNavigationTarget)?.Context;
            var section = args.TargetDataContext is DeviceLedNavigationTarget
                ? DevicePageSection.Led
                : (args.TargetDataContext as DevicePageNavigationTarget)?.Section;
            var lightingTarget = args.TargetDataContext as DevicePageNavigationTarget;
            _ = sender.Dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    // The predicate lets the page stop mid-resume once the same staleness tests
                    // used below fail.
                    var returned = await devicePage.ResumeRetainedDraftAsync(
                        context,
                        section,
                        () => navigationRevision == _navigationRevision
                            && !_isShutdownStarted()
                            && ReferenceEquals(returnOrigin, sender.CurrentContent)
                            && ReferenceEquals(_retainedDevicePage, retainedPage),
                        lightingTarget);
                    if (navigationRevision != _navigationRevision
                        || _isShutdownStarted()
                        || !ReferenceEquals(returnOrigin, sender.CurrentContent)
                        || !ReferenceEquals(_retainedDevicePage, retainedPage))
                        return;

                    _resumingNavigation = true;
                    try
                    {
                        // Not resumed goes to the content fallback; otherwise the page is either
                        // placed directly or, when it is the target itself, the original
                        // navigation is replayed.
                        if (!returned)
                                devicePage.NavigateToContentFallback(
                                    section == DevicePageSection.UltraLink
                                    ? ContentArticleListFallbackReason.DeviceSectionUnavailable
                                    : null);
                        else if (!ReferenceEquals(args.Page, devicePage))
                            sender.ReplaceContent(devicePage, null);
                        else
                        {
                            devicePage.ExpectRetainedNavigationReplay(
                                args.TargetDataContext);
                            // ResumeNavigation returns bool?; anything but true means no replay
                            // will arrive, so the expectation is withdrawn.
                            if (args.ResumeNavigation?.Invoke() != true)
                                devicePage.CancelRetainedNavigationReplay();
                        }
                    }
                    finally { _resumingNavigation = false; }
                }
                catch (Exception ex) { devicePage.CancelRetainedNavigationReplay(); _reportFailure(ex); }
                finally
                {
                    // Releases the slot, then runs the latest queued return only if no navigation
                    // has arrived since it was queued.
                    _retainedReturnInProgress = false;
                    if (_queuedRetainedReturn is { } queued)
                    {
                        var queuedRevision = _queuedRetainedReturnRevision;
                        _queuedRetainedReturn = null;
                        _ = sender.Dispatcher.BeginInvoke(() =>
                        {
                            if (queuedRevision == _navigationRevision
                                && !_isShutdownStarted()
                                && ReferenceEquals(returnOrigin, sender.CurrentContent)
                                && ReferenceEquals(_retainedDevicePage, retainedPage))
                                queued.ResumeNavigation?.Invoke();
                        }, DispatcherPriority.Background);
                    }
                }
            }, DispatcherPriority.Background);
            return;
        }

        var origin = sender.CurrentContent;
        var deviceId = devicePage.ViewModel.DeviceViewModel?.DeviceId;
        try
        {
            // Synchronous approval with no retained page needs no cancel; the event passes
            // untouched.
            var navigation = devicePage.CanNavigateAwayAsync();
            if (navigation.IsCompletedSuccessfully && navigation.Result
                && _retainedDevicePage is null)
            {
                return;
            }

            // Defer the pending modal until the current navigation stack stops
            // unwinding; otherwise closing one detail view dismisses the next.
            args.Cancel = true;
            _pendingNavigation = args;
            _confirmingNavigation = true;
            var approved = await navigation;
            // Lets the current navigation stack finish unwinding before the pending navigation
            // resumes.
            await Dispatcher.Yield(DispatcherPriority.Background);

            // Deep detail can be removed while the confirmation is visible.
            // Never resume a queued category for a different device selection.
            if (!approved
                || _isShutdownStarted()
                || devicePage.HasUnsavedDeviceDraft
                || !ReferenceEquals(origin, sender.CurrentContent)
                || !string.Equals(deviceId,
                    devicePage.ViewModel.DeviceViewModel?.DeviceId,
                    StringComparison.Ordinal))
                return;

            // May be a later request than args, stored while the confirmation was open.
            var pending = _pendingNavigation;
            var resume = pending?.ResumeNavigation;
            if (resume is null) return;
            // A help destination keeps the draft; any other destination except a return to the
            // retained draft ends preservation first.
            if (IsReadOnlyHelp(pending!.Page))
            {
                devicePage.PreserveDeviceDraftForReadOnlyNavigation();
                _retainedDevicePage = devicePage;
            }
            else if (_retainedDevicePage is not null
                && !IsReturningToRetainedDraft(devicePage, pending))
            {
                await devicePage.CancelReadOnlyNavigationPreservationAsync();
                _retainedDevicePage = null;
            }
            _resumingNavigation = true;
            try
            {
                resume();
            }
            finally
            {
                _resumingNavigation = false;
            }
        }
        catch (Exception ex)
        {
            // A failure before Cancel was set still leaves the navigation cancelled.
            args.Cancel = true;
            _reportFailure(ex);
        }
        finally
        {
            // Resets all confirmation state on every exit path, including early returns.
            _resumingNavigation = false;
            _confirmingNavigation = false;
            _pendingNavigation = null;
        }
    }

    /// <summary>
    /// Content article and article-list pages count as read-only help detours.
    /// </summary>
    private static bool IsReadOnlyHelp(object? page) =>
        page is ContentArticlePage or ContentArticleListPage;

    /// <summary>
    /// True only for the retained page: a valid LED or UltraLink target shown on any Device page,
    /// or the page itself with no context or with a Led, UltraLink or category target whose
    /// DeviceId matches by ordinal comparison.
    /// </summary>
    private bool IsReturningToRetainedDraft(
        UnifiedDevicePage devicePage,
        NavigatingCancelEventArgs args)
    {
        if (!ReferenceEquals(_retainedDevicePage, devicePage))
            return false;
        if (args.TargetDataContext is DeviceLedNavigationTarget ledTarget
            && args.Page is UnifiedDevicePage
            && devicePage.IsValidContextualTarget(ledTarget))
            return true;
        if (args.TargetDataContext is DevicePageNavigationTarget deviceTarget
            && deviceTarget.Section == DevicePageSection.UltraLink
            && args.Page is UnifiedDevicePage
            && devicePage.IsValidDeviceSectionTarget(deviceTarget))
            return true;
        if (!ReferenceEquals(args.Page, devicePage)) return false;
        if (args.TargetDataContext is null) return true;

        var target = args.TargetDataContext switch
        {
            DeviceLedNavigationTarget leds => leds.Device,
            DevicePageNavigationTarget { Section: DevicePageSection.Led
                or DevicePageSection.UltraLink } dedicated => dedicated.Device,
            ViewModels.DeviceViewModel category => category,
            _ => null
        };
        return target is not null && string.Equals(
            target.DeviceId,
            devicePage.ViewModel.DeviceViewModel?.DeviceId,
            StringComparison.Ordinal);
    }
}
