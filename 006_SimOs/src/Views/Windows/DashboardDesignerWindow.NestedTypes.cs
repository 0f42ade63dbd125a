/*
 * Builds the pieces the dashboard designer window plugs into its context menu and command system.
 * Two IContextMenuContributor types each report a fixed Order and add entries depending on the
 * click. The order contributor adds a stacking submenu when items are selected, and the add
 * contributor adds component and pod submenus when the click hit empty canvas. Their menu items
 * only invoke delegates supplied by the window, so the real work stays in the window.
 * DashboardDesignerCommand wraps an id, label, category, gesture and delegates as an
 * IDesignerCommand.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Extensions.Configuration;
using SimOs.Content;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Display.Preview;
using SimOs.Models;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace SimOs.Views.Windows;

public partial class DashboardDesignerWindow : IExitParticipant
{
    private static readonly Lock _lock = new();
    private static readonly TelemetryData SampleCanvasTelemetry = SampleRaceState.Create();
    private static readonly string UserDashboardsFolder = DashboardsFolder.ForCurrentUser();
    private sealed class ZOrderMenuContributor(Action bringToFront, Action bringForward, Action sendBackward, Action sendToBack) : IContextMenuContributor
    {
        public int Order => 400;

        public void Contribute(ContextMenuContext context, IList<object> items)
        {
            // With nothing selected there is nothing to reorder, so the whole Order submenu is
            // left out rather than shown disabled.
            if (context.SelectedItems.Count == 0)
            {
                return;
            }

            var order = new MenuItem { Header = "_Order" };
            AddItem(order, "Bring to _Front", bringToFront);
            // InputGestureText only displays the shortcut beside the header; it does not bind the
            // key, so the shortcut must be wired separately.
            AddItem(order, "Bring For_ward", bringForward, "Ctrl+]");
            AddItem(order, "Send Bac_kward", sendBackward, "Ctrl+[");
            AddItem(order, "Send to _Back", sendToBack);
            items.Add(order);
        }

        private static void AddItem(MenuItem parent, string header, Action action, string? gesture = null)
        {
            var item = new MenuItem { Header = header };
            if (gesture is not null)
            {
                item.InputGestureText = gesture;
            }

            // Each click calls the supplied delegate; sender and event arguments are discarded.
            item.Click += (_, _) => action();
            parent.Items.Add(item);
        }
    }

    private sealed class AddItemMenuContributor(
        VisualDesignerControl surface,
        DashboardDesignerViewModel viewModel,
        Action<PodPaletteItem> addPod) : IContextMenuContributor
    {
        public int Order => 800;

        public void Contribute(ContextMenuContext context, IList<object> items)
        {
            // Right-clicking an existing item suppresses both add submenus; they appear only on
            // empty canvas.
            if (context.HitItem is not null)
            {
                return;
            }

            var addComponent = new MenuItem { Header = "Add _Component" };
            string[] componentTypes =
            [
                "Text",
                "Bar",
                "Trace",
                "Icon",
                "Separator",
                "Button",
                "Slider",
                "Gauge",
                "RadialBar",
                "Shape",
                "Image",
                "ProgressRing",
                "StackedText",
                "Container",
            ];

            foreach (var type in componentTypes)
            {
                // Each click handler keeps its own type name, so "Gauge" arms the tool with
                // "Gauge" and not with the last entry.
                var capturedType = type;
                var item = new MenuItem { Header = type };
                item.Click += (_, _) =>
                {
                    // Clicking adds nothing itself: it switches the surface to rectangle drawing
                    // and stores the chosen type name in DrawingContext for the surface to use.
                    surface.DrawingTool = DesignerDrawingTool.Rectangle;
                    surface.DrawingContext = capturedType;
                };
                addComponent.Items.Add(item);
            }

            items.Add(addComponent);

            // The pod submenu is added only when the view model is not at level 2.
            if (!viewModel.IsLevel2)
            {
                items.Add(BuildAddPodMenu("Add _Pod", viewModel, addPod));
            }
        }
    }

    private sealed class DashboardDesignerCommand(
        string id,
        string label,
        string category,
        KeyGesture? gesture,
        Action execute,
        Func<bool>? canExecute = null) : IDesignerCommand
    {
        public string Id { get; } = id;

        public string Label { get; } = label;

        public string Category { get; } = category;

        public KeyGesture? DefaultGesture { get; } = gesture;

        /// <summary>
        /// Without a canExecute delegate the command is always executable; neither method reads the
        /// context argument.
        /// </summary>
        public bool CanExecute(DesignerCommandContext context) =>
            canExecute?.Invoke() ?? true;

        public void Execute(DesignerCommandContext context) => execute();
    }

    private enum ZIndexOperation
    {
        BringToFront,
        BringForward,
        SendBackward,
        SendToBack,
    }
}
