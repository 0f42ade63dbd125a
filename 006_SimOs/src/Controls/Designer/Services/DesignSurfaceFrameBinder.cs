/*
 * Connects the designer surface's drag and resize events to a DesignFrameCoordinator, and writes
 * the frames it produces back onto the surface's elements. While a gesture is in progress, each
 * delta reports the moving items' normalized rectangles as transient geometry, keyed by frame
 * element id. When a gesture completes, the binder wraps the caller's DragCompleted or
 * ResizeCompleted callback in the coordinator's Commit; when one is cancelled, it clears the
 * transient geometry. Whenever the coordinator raises FrameProduced, each registered item whose id
 * has canvas bounds in the snapshot takes its size and Canvas position from those bounds. All
 * handlers are attached in the constructor and detached in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Controls.Designer.Services
{
    public sealed class DesignSurfaceFrameBinder : IDisposable
    {
        private readonly VisualDesignerControl _surface;
        private readonly DesignFrameCoordinator _coordinator;
        private bool _disposed;

        /// <summary>
        /// Both arguments are required. Subscription happens here, so the binder starts reacting at
        /// once and keeps the surface and coordinator referencing it until Dispose.
        /// </summary>
        public DesignSurfaceFrameBinder(
            VisualDesignerControl surface,
            DesignFrameCoordinator coordinator)
        {
            _surface = surface ?? throw new ArgumentNullException(nameof(surface));
            _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));

            _surface.ItemDragDelta += OnItemDragDelta;
            _surface.ItemDragCompleted += OnItemDragCompleted;
            _surface.ItemDragCancelled += OnItemDragCancelled;
            _surface.ItemResizeDelta += OnItemResizeDelta;
            _surface.ItemResizeCompleted += OnItemResizeCompleted;
            _surface.ItemResizeCancelled += OnItemResizeCancelled;
            _coordinator.FrameProduced += OnFrameProduced;
        }

        /// <summary>
        /// Pod id passed to <see cref="DesignerItemElementIds.FromDesignerItem"/> when
        /// mapping designer items to frame element ids.
        /// </summary>
        public string? OwnerPodId { get; set; }

        /// <summary>
        /// Invoked inside <see cref="DesignFrameCoordinator.Commit"/> with the items that
        /// completed a drag.
        /// </summary>
        public Action<IReadOnlyList<IDesignerItem>>? DragCompleted { get; set; }

        /// <summary>
        /// Invoked inside Commit with the event args of the finished resize. When it is unset,
        /// Commit still runs, but with a callback that does nothing.
        /// </summary>
        public Action<DesignerItemResizeEventArgs>? ResizeCompleted { get; set; }

        /// <summary>
        /// A non-resizable item becomes a zero-size rect at its NormalizedX/NormalizedY. A
        /// resizable one takes its left and top from DesignerItemGeometry rather than from those
        /// properties, plus its normalized width and height. For example, a resizable item 0.2 wide
        /// and 0.1 tall gives (Left, Top, 0.2, 0.1).
        /// </summary>
        public static NormalizedRect ToNormalizedRect(IDesignerItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            if (item is not IResizableDesignerItem resizable)
            {
                return new NormalizedRect(item.NormalizedX, item.NormalizedY, 0, 0);
            }

            return new NormalizedRect(
                DesignerItemGeometry.Left(item),
                DesignerItemGeometry.Top(item),
                resizable.NormalizedWidth,
                resizable.NormalizedHeight);
        }

        /// <summary>
        /// The flag makes repeated calls harmless. All seven subscriptions are removed so neither
        /// source keeps calling into this binder.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _surface.ItemDragDelta -= OnItemDragDelta;
            _surface.ItemDragCompleted -= OnItemDragCompleted;
            _surface.ItemDragCancelled -= OnItemDragCancelled;
            _surface.ItemResizeDelta -= OnItemResizeDelta;
            _surface.ItemResizeCompleted -= OnItemResizeCompleted;
            _surface.ItemResizeCancelled -= OnItemResizeCancelled;
            _coordinator.FrameProduced -= OnFrameProduced;
        }

        private void OnItemDragDelta(object? sender, DesignerItemDragEventArgs e)
        {
            TrackTransient(e.Items);
        }

        private void OnItemDragCompleted(object? sender, DesignerItemDragEventArgs e)
        {
            // The item list from the completion event is captured here and handed to DragCompleted
            // only when Commit runs the callback.
            IReadOnlyList<IDesignerItem> items = e.Items;
            _coordinator.Commit(() =>
            {
                // The callback applies the model changes while the coordinator commits.
                DragCompleted?.Invoke(items);
            });
        }

        private void OnItemDragCancelled(object? sender, DesignerItemDragEventArgs e)
        {
            // ClearTransientGeometry takes no ids, so the call is not limited to the items named
            // in the event.
            _coordinator.ClearTransientGeometry();
        }

        private void OnItemResizeDelta(object? sender, DesignerItemResizeEventArgs e)
        {
            // A resize carries a single item, wrapped in an array so it can share the same path as
            // multi-item drags.
            TrackTransient(new[] { e.Item });
        }

        private void OnItemResizeCompleted(object? sender, DesignerItemResizeEventArgs e)
        {
            _coordinator.Commit(() => ResizeCompleted?.Invoke(e));
        }

        private void OnItemResizeCancelled(object? sender, DesignerItemResizeEventArgs e)
        {
            _coordinator.ClearTransientGeometry();
        }

        /// <summary>
        /// Items whose element id resolves to null are skipped. Each remaining item produces one
        /// SetTransientGeometry call, in list order.
        /// </summary>
        private void TrackTransient(IReadOnlyList<IDesignerItem> items)
        {
            foreach (var item in items)
            {
                string? id = DesignerItemElementIds.FromDesignerItem(item, OwnerPodId);
                if (id == null) continue;
                _coordinator.SetTransientGeometry(id, ToNormalizedRect(item));
            }
        }

        /// <summary>
        /// Only items registered with the surface are touched. An element whose id is null, or
        /// absent from the snapshot, keeps its current size and position.
        /// </summary>
        private void OnFrameProduced(object? sender, DesignFrameSnapshot snapshot)
        {
            foreach (var (item, element) in _surface.GetRegisteredItems())
            {
                string? id = DesignerItemElementIds.FromDesignerItem(item, OwnerPodId);
                if (id == null) continue;
                // The type pattern both unwraps the result and skips it when it holds no Rect.
                if (snapshot.GetCanvasBounds(id) is not Rect bounds) continue;
                element.Width = bounds.Width;
                element.Height = bounds.Height;
                Canvas.SetLeft(element, bounds.X);
                Canvas.SetTop(element, bounds.Y);
            }
        }
    }
}
