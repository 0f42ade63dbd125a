using System;
using SimOs.Controls.Designer.Snap;

namespace SimOs.Controls.Designer.Services
{
    /// <summary>
    /// Aggregates the designer services, including the <see cref="ISnapEngine"/>.
    /// </summary>
    public sealed class DesignerServices : IDesignerServices, IDisposable
    {
        /// <summary>
        /// Only the coordinate service may be null; the other services are stored as given.
        /// </summary>
        public DesignerServices(
            IDesignerCoordinateService? coordinates,
            IDesignerSelectionService selection,
            IDesignerHistoryService history,
            IDesignerViewportService viewport,
            IDesignerGuideManager guideManager,
            ISnapEngine snapEngine)
        {
            Coordinates = coordinates;
            Selection = selection;
            History = history;
            Viewport = viewport;
            GuideManager = guideManager;
            SnapEngine = snapEngine;
        }

        public IDesignerCoordinateService? Coordinates { get; }

        public IDesignerSelectionService Selection { get; }

        public IDesignerHistoryService History { get; private set; }

        /// <summary>
        /// Swaps the history service in-place. The caller is responsible for ensuring
        /// no batch is in progress on the outgoing service and for disposing the outgoing one.
        /// Returns the outgoing service so the caller can dispose it.
        /// </summary>
        /// <param name="newHistory">The history service to install.</param>
        /// <returns>The previously installed service.</returns>
        public IDesignerHistoryService SwapHistory(IDesignerHistoryService newHistory)
        {
            ArgumentNullException.ThrowIfNull(newHistory);
            IDesignerHistoryService old = History;
            History = newHistory;
            return old;
        }

        public IDesignerViewportService Viewport { get; }

        public IDesignerGuideManager GuideManager { get; }

        public ISnapEngine SnapEngine { get; }

        /// <summary>
        /// Disposes only the services that implement IDisposable. History and SnapEngine are never
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            (Coordinates as IDisposable)?.Dispose();
            (Selection as IDisposable)?.Dispose();
            (Viewport as IDisposable)?.Dispose();
            // History is typically shared — owner disposes.
        }
    }
}
