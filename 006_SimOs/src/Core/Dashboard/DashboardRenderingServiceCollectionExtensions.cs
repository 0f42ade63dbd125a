/*
 * Registers the dashboard's popup, overlay, flag indicator, pod renderer registry and render
 * worker host as singletons and returns the same collection so registrations can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace SimOs.Core.Dashboard
{
    using SimOs.Core.Dashboard.Flags;
    using SimOs.Core.Dashboard.Overlays;
    using SimOs.Core.Dashboard.Popups;
    using SimOs.Core.Dashboard.Rendering.Skia;
    using SimOs.Core.Display.RenderWorker;
    using SimOs.Core.Logging;

    public static class DashboardRenderingServiceCollectionExtensions
    {
        public static IServiceCollection AddDashboardRenderingServices(this IServiceCollection services)
        {
            services.AddSingleton<IPopupManager, PopupManager>();
            services.AddSingleton<IOverlayManager, OverlayManager>();
            services.AddSingleton<IFlagIndicatorManager, FlagIndicatorManager>();
            services.AddSingleton<SkiaPodRendererRegistry>();
            // A factory builds the host on first request, so its options come from the app base
            // directory and user documents folder and its logger wraps the container's
            // ILoggerFactory.
            services.AddSingleton<IRenderWorkerHost>(provider => new RenderWorkerHost(
                RenderWorkerHostFactory.CreateOptions(AppContext.BaseDirectory, UserDocuments.Folder),
                new LoggerAdapter<RenderWorkerHost>(provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>())));

            return services;
        }
    }
}
