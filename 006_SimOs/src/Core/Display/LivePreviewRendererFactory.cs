/*
 * Builds a dashboard render service for a live preview of the given size. Each call creates its
 * own property feed and flag indicator manager and hands that same pair to every presenter,
 * compositor and snapshot builder it makes, so all of them read one data source. When isolation is
 * not switched off and a worker host was injected, the in-process presenter is wrapped in a worker
 * service together with a second presenter that uses a fixed layout. Either way, the service must
 * initialize for preview; if it fails, it is disposed and null is returned.
 */
using Microsoft.Extensions.Logging;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Devices.Core;
using SimOs.Core.Display.RenderWorker;
using SimOs.Core.Installer.Services;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Models.Enums;
using SimOs.Services.Sharing;
using System;
using System.Windows;
using System.Windows.Threading;

namespace SimOs.Core.Display;

/// <summary>
/// Preview factory: composites in-process and, when a worker host is available,
/// presents through a STA worker host like the producer path (render-only worker,
/// Skia scene from main), so dashboards are composited off the UI thread.
/// </summary>
[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(ILivePreviewRendererFactory))]
public sealed class LivePreviewRendererFactory : ILivePreviewRendererFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly SkiaPodRendererRegistry _podRegistry;
    private readonly IDashboardManager? _dashboardManager;
    private readonly ICarProfileResolver? _carProfiles;
    /// <summary>
    /// Optional. When it is not injected, Create always returns the in-process presenter.
    /// </summary>
    private readonly IRenderWorkerHost? _workerHost;
    private readonly ApplicationCore? _applicationCore;
    private readonly IDashboardTrust? _trust;

    public LivePreviewRendererFactory(
        ILoggerFactory loggerFactory,
        SkiaPodRendererRegistry podRegistry,
        IDashboardManager? dashboardManager = null,
        ICarProfileResolver? carProfiles = null,
        IRenderWorkerHost? workerHost = null,
        ApplicationCore? applicationCore = null,
        IDashboardTrust? trust = null)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _podRegistry = podRegistry ?? throw new ArgumentNullException(nameof(podRegistry));
        _dashboardManager = dashboardManager;
        // Without an injected resolver, the shared car profile loader is used.
        _carProfiles = carProfiles ?? LovelyCarDataProfileLoader.Shared;
        _workerHost = workerHost;
        _applicationCore = applicationCore;
        _trust = trust;
    }

    public IDashboardRenderService Create(int width, int height)
    {
        // One feed and one indicator manager per preview. Both presenters share them, so they see
        // the same values.
        var feed = new DeviceDashboardPropertyFeed();
        var indicators = new FlagIndicatorManager();
        var presenter = new SkiaDashboardRenderService(
            new LoggerAdapter<SkiaDashboardRenderService>(_loggerFactory),
            new SkiaDashboardLayerCompositor(
                _podRegistry,
                flagManager: indicators,
                popupManager: null,
                overlayManager: null,
                carProfiles: _carProfiles,
                propertyFeed: feed),
            _dashboardManager,
            deviceFeed: feed,
            previewFlags: indicators,
            trust: _trust);
        // Starts as the in-process presenter and is replaced only on the worker path. A missing
        // application core or configuration counts as isolation on, because null compared with
        // false is not false.
        IDashboardRenderService service = presenter;

        // Render off the calling (UI) thread — unless the user opted out.
        if (_applicationCore?.AppConfiguration?.IsolateDashboardRendering != false &&
            _workerHost is { } host)
        {
            // A second presenter pinned to the built-in fallback layout, given to the worker
            // service alongside the main presenter.
            var workerPresenter = new SkiaDashboardRenderService(
                new LoggerAdapter<SkiaDashboardRenderService>(_loggerFactory),
                new SkiaDashboardLayerCompositor(
                    _podRegistry,
                    flagManager: indicators,
                    popupManager: null,
                    overlayManager: null,
                    carProfiles: _carProfiles,
                    propertyFeed: feed),
                _dashboardManager,
                deviceFeed: feed,
                previewFlags: indicators,
                trust: _trust)
            {
                FixedLayout = BuiltInDashboardLayouts.Fallback,
            };
            // Combines both presenters and the host with scene and device snapshot builders over
            // the same indicators and feed. It also takes the system clock and the current
            // application dispatcher, which is null when no WPF application is current.
            var worker = new WorkerDashboardRenderService(
                new LoggerAdapter<WorkerDashboardRenderService>(_loggerFactory),
                presenter,
                workerPresenter,
                host,
                _dashboardManager,
                new SceneSnapshotBuilder(
                    popups: null,
                    overlays: null,
                    flags: indicators),
                new DeviceSnapshotBuilder(feed),
                _carProfiles,
                TimeProvider.System,
                Application.Current?.Dispatcher);
            service = worker;
        }

        if (service.InitializeForPreview(width, height))
        {
            return service;
        }

        // On failed initialization the service is disposed here, so callers get null and must
        // handle it rather than receive an uninitialized service.
        service.Dispose();
        return null;
    }
}
