/*
 * Turns content link targets into page navigations. Article links open an article page or retarget
 * the one already showing. LED editor and device links are checked against the connected devices
 * and their adapters before reaching UnifiedDevicePage. The article list is the fallback in every
 * case, and its navigation target carries the reason a link could not be followed. Devices are
 * matched by ordinal DeviceId comparison against the device manager's list.
 */
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Content;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Led;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.ViewModels;
using SimOs.ViewModels.Led;
using SimOs.Views.Pages;
using SimOs.Views.Pages.Device;
using System.Windows;
using Wpf.Ui;

namespace SimOs.Services;

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IContentNavigationService))]
public sealed class ContentNavigationService(
    IDeviceManagerService deviceManagerService,
    INavigationService navigationService,
    ILoggerAdapter<ContentNavigationService> logger) : IContentNavigationService
{
    /// <summary>
    /// Returns false only for a target type it does not recognize. Every known target returns true,
    /// even when it ends on the article list instead of the requested page.
    /// </summary>
    public bool Navigate(ContentNavigationTarget target)
    {
        switch (target)
        {
            case ContentArticleNavigationTarget article:
                // When an article page that accepts navigation parameters is already showing, it
                // is handed the new article in place instead of navigating again. The returned
                // task is not awaited.
                if (navigationService.GetNavigationControl()?.CurrentContent is Wpf.Ui.Abstractions.Controls.INavigableView<ViewModels.ContentArticleViewModel> currentArticlePage
                    && currentArticlePage is Wpf.Ui.Abstractions.Controls.INavigationParameterAware parameterAware)
                    _ = parameterAware.OnNavigatedToAsync(article);
                else
                    navigationService.Navigate(typeof(ContentArticlePage), article);

                return true;

            case ContentLedEditorNavigationTarget ledEditor:
                return NavigateToLedEditor(ledEditor.Context);

            case ContentDeviceNavigationTarget device:
                return NavigateToDeviceSection(device.DeviceId, device.Section);

            case ContentArticleListNavigationTarget listing:
                NavigateToArticleList(listing.Reason);
                return true;

            default:
                return false;
        }
    }

    private bool NavigateToLedEditor(ContentLedEditorContext context)
    {
        if (!ContentNavigationRoute.IsValidEditorContext(context))
        {
            logger.LogInformation("LED editor content navigation has an invalid context.");
            NavigateToArticleList(ContentArticleListFallbackReason.ContextUnavailable);
            return true;
        }

        // This check runs after the context is validated, so a malformed link reports
        // ContextUnavailable even in a build without the editor.
        if (!LedRulePaintingAvailability.IsAvailable)
        {
            logger.LogInformation("LED editor content navigation is unavailable in this build.");
            NavigateToArticleList(ContentArticleListFallbackReason.EditorUnavailable);
            return true;
        }

        var device = deviceManagerService.Devices.FirstOrDefault(candidate =>
            string.Equals(candidate.DeviceId, context.DeviceId, StringComparison.Ordinal));
        if (device is null)
        {
            logger.LogInformation("A content link references an unavailable device: {0}", context.DeviceId);
            NavigateToArticleList(ContentArticleListFallbackReason.ContextUnavailable);
            return true;
        }

        var adapter = deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId);
        // RensaRixUsbDeviceAdapter and SimOsUsbDeviceAdapter with IsGenericDevice set count as
        // having no catalogued editor. Any other adapter, and also a null lookup result, reaches
        // the default arm and proceeds.
        var hasCataloguedLedEditor = adapter switch
        {
            RensaRixUsbDeviceAdapter => false,
            SimOsUsbDeviceAdapter { IsGenericDevice: true } => false,
            _ => true,
        };
        if (!hasCataloguedLedEditor)
        {
            logger.LogInformation("A content link references a device without a catalogued LED editor.");
            NavigateToArticleList(ContentArticleListFallbackReason.EditorUnavailable);
            return true;
        }

        // The LED target carries both the matched device and the original context through to the
        // device page.
        var navigationTarget = new DeviceLedNavigationTarget(device, context);
        navigationService.Navigate(typeof(UnifiedDevicePage), navigationTarget);
        return true;
    }

    private bool NavigateToDeviceSection(string deviceId, ContentDeviceSection section)
    {
        // Only UltraLink falls back with DeviceSectionUnavailable; other sections fall back with
        // ContextUnavailable.
        var requiresCapability = section == ContentDeviceSection.UltraLink;
        // Enum.IsDefined rejects numeric values cast into ContentDeviceSection that name no
        // member.
        if (!ContentNavigationRoute.IsValidDeviceId(deviceId)
            || !Enum.IsDefined(section))
        {
            NavigateToArticleList(requiresCapability
                ? ContentArticleListFallbackReason.DeviceSectionUnavailable
                : ContentArticleListFallbackReason.ContextUnavailable);
            return true;
        }

        var device = deviceManagerService.Devices.FirstOrDefault(candidate =>
            string.Equals(candidate.DeviceId, deviceId, StringComparison.Ordinal));
        if (device is null)
        {
            NavigateToArticleList(requiresCapability
                ? ContentArticleListFallbackReason.DeviceSectionUnavailable
                : ContentArticleListFallbackReason.ContextUnavailable);
            return true;
        }

        // Any defined section other than UltraLink and Firmware opens the General section.
        var pageSection = section switch
        {
            ContentDeviceSection.UltraLink => DevicePageSection.UltraLink,
            ContentDeviceSection.Firmware => DevicePageSection.Firmware,
            _ => DevicePageSection.General,
        };

        // Only UltraLink consults the adapter. The link is followed when the section is available
        // now or may become available, and falls back only when neither holds.
        if (requiresCapability)
        {
            var adapter = deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId);
            if (!DevicePageSectionAvailability.IsAvailable(pageSection, device, adapter)
                && !DevicePageSectionAvailability.MayBecomeAvailable(pageSection, device, adapter))
            {
                NavigateToArticleList(ContentArticleListFallbackReason.DeviceSectionUnavailable);
                return true;
            }
        }

        navigationService.Navigate(typeof(UnifiedDevicePage), new DevicePageNavigationTarget(device, pageSection));
        return true;
    }

    private void NavigateToArticleList(ContentArticleListFallbackReason reason)
    {
        // The fallback reason travels as the navigation parameter, so the list page receives why
        // the link was not followed.
        navigationService.Navigate(typeof(ContentArticleListPage), new ContentArticleListNavigationTarget(reason));
    }
}
