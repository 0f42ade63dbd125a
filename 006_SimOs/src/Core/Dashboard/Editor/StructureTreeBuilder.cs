/*
 * Turns an editable dashboard layout into a tree of observable StructureItem nodes for the
 * editor's structure view. BuildLevel1 returns one dashboard root whose children are, in order:
 * screens (each holding its layers, and each layer its pods), an add-screen action, root pods,
 * freeform components, and Overlays, Popups and Alerts sections that each end with their own add
 * action. CreatePodItem and CreateComponentItem build pod and component nodes for both levels, and
 * BuildLevel2 returns a flat component list. Names, icons and lock state are copied when the tree
 * is built, and nothing here keeps them in sync with the models afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Components;
using SimOs.Controls.Designer;
using System.Collections.ObjectModel;

namespace SimOs.Core.Dashboard.Editor;

public partial class StructureItem : ObservableObject
{
    [ObservableProperty] private string id = string.Empty;
    [ObservableProperty] private string displayName = string.Empty;
    [ObservableProperty] private string typeIcon = string.Empty;
    [ObservableProperty] private string typeLabel = string.Empty;
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isLocked;
    /// <summary>
    /// Nodes start expanded unless an initializer says otherwise, so pods, components, popups and
    /// action items are expanded too.
    /// </summary>
    [ObservableProperty] private bool isExpanded = true;
    [ObservableProperty] private bool isPod;
    [ObservableProperty] private bool isFreeform;
    [ObservableProperty] private bool isRoot;
    [ObservableProperty] private string symbolIcon = string.Empty;
    [ObservableProperty] private bool isSection;
    [ObservableProperty] private bool isFilteredOut;
    [ObservableProperty] private bool isAddAction;
    [ObservableProperty] private bool isOverlay;
    [ObservableProperty] private bool isPopup;

    public ObservableCollection<StructureItem> Children { get; } = new();
    /// <summary>
    /// Only pod and component nodes get a DesignerItem; dashboard, screen, layer, section, action,
    /// overlay and popup nodes leave it null.
    /// </summary>
    public IDesignerItem? DesignerItem { get; init; }

    // Non-observable navigation references
    public EditablePodPlacement? Pod { get; init; }
    /// <summary>
    /// The builder sets only one of these references per node: Layer on layer nodes, Pod on pods,
    /// Component on components, OverlayDefinition on overlays, and PopupDefinition on popups and
    /// alerts.
    /// </summary>
    public EditableScreenLayer? Layer { get; init; }
    public EditableComponentDefinition? Component { get; init; }
    public EditableOverlayDefinition? OverlayDefinition { get; init; }
    public EditablePopupDefinition? PopupDefinition { get; init; }

    // Delegates to the overlay or popup definition for ghost visibility binding
    public bool IsGhostVisible
    {
        // The overlay is checked before the popup, and a node with neither reports true, so
        // screens, pods and sections read as visible.
        get => OverlayDefinition?.IsGhostVisible ?? PopupDefinition?.IsGhostVisible ?? true;
        set
        {
            // On a node with neither definition the assignment is dropped and no change
            // notification is raised.
            if (OverlayDefinition is not null)
            {
                OverlayDefinition.IsGhostVisible = value;
                // The value lives on the definition rather than in a generated field, so the
                // notification has to be raised by hand for bindings to refresh.
                OnPropertyChanged(nameof(IsGhostVisible));
            }
            else if (PopupDefinition is not null)
            {
                PopupDefinition.IsGhostVisible = value;
                OnPropertyChanged(nameof(IsGhostVisible));
            }
        }
    }
}

public static class StructureTreeBuilder
{
    /// <summary>
    /// Always returns a collection holding exactly one root node. Pods, FreeformComponents,
    /// Overlays and Popups are enumerated without a null check, so they must not be null; only
    /// Screens may be null or empty.
    /// </summary>
    public static ObservableCollection<StructureItem> BuildLevel1(EditableDashboardLayout layout)
    {
        var roots = new ObservableCollection<StructureItem>();
        var dashboardItem = new StructureItem
        {
            Id = layout.Id,
            DisplayName = layout.Name,
            TypeIcon = "D",
            SymbolIcon = "Board20",
            TypeLabel = "Dashboard",
            IsRoot = true,
            IsExpanded = true
        };

        // Add screens
        if (layout.Screens is not null && layout.Screens.Count > 0)
        {
            // When there are no screens, the dashboard's first child is the add-screen action.
            foreach (var screen in layout.Screens)
            {
                var screenItem = new StructureItem
                {
                    Id = screen.Id,
                    DisplayName = screen.Name,
                    TypeIcon = "S",
                    SymbolIcon = "Desktop20",
                    TypeLabel = "Screen",
                    IsExpanded = true
                };

                // Layers are enumerated directly, so each screen's Layers must not be null.
                foreach (var layer in screen.Layers)
                {
                    var layerItem = new StructureItem
                    {
                        Id = layer.Id,
                        DisplayName = layer.Name,
                        TypeIcon = "L",
                        SymbolIcon = "Layer20",
                        TypeLabel = "Layer",
                        IsExpanded = true,
                        Layer = layer
                    };

                    // Layer order and pod order follow the model collections, and the add-layer
                    // action is appended after them.
                    foreach (var pod in layer.Pods)
                    {
                        layerItem.Children.Add(CreatePodItem(pod));
                    }

                    screenItem.Children.Add(layerItem);
                }

                // Add "+ Add Layer" action item at end of screen children
                screenItem.Children.Add(new StructureItem
                {
                    Id = $"add-layer-{screen.Id}",
                    DisplayName = "+ Add Layer",
                    TypeIcon = "+",
                    SymbolIcon = "Add24",
                    TypeLabel = "Action",
                    IsAddAction = true
                });

                // Each add-layer action's Id is built from its screen's Id, so screen "s1" gives
                // "add-layer-s1" and the actions stay distinct across screens.
                dashboardItem.Children.Add(screenItem);
            }
        }

        // Add "+ Add Screen" action item at end of dashboard children
        dashboardItem.Children.Add(new StructureItem
        {
            Id = "add-screen",
            DisplayName = "+ Add Screen",
            TypeIcon = "+",
            SymbolIcon = "Add24",
            TypeLabel = "Action",
            IsAddAction = true
        });

        // Add root-level pods (no screen iteration — these are direct children of dashboard)
        foreach (var pod in layout.Pods)
        {
            // Root pods are added after the add-screen action, so that action is not the last
            // child of the dashboard.
            dashboardItem.Children.Add(CreatePodItem(pod));
        }

        // Add freeform components
        foreach (var comp in layout.FreeformComponents)
        {
            // Freeform components are flagged IsFreeform so they can be told apart from components
            // nested in pods.
            dashboardItem.Children.Add(CreateComponentItem(comp, isFreeform: true));
        }

        // Add "Overlays" section
        var overlaysSection = new StructureItem
        {
            Id = "overlays-section",
            DisplayName = "Overlays",
            TypeIcon = "OV",
            SymbolIcon = "Layer20",
            TypeLabel = "Overlays",
            IsSection = true,
            IsExpanded = true
        };

        // Overlays keep model order, and the section is built even when the list is empty, in
        // which case it holds only its add action.
        foreach (var overlay in layout.Overlays)
        {
            overlaysSection.Children.Add(new StructureItem
            {
                Id = overlay.Id,
                DisplayName = overlay.Name,
                TypeIcon = "O",
                SymbolIcon = "SlideLayout24",
                TypeLabel = "Overlay",
                IsOverlay = true,
                OverlayDefinition = overlay
            });
        }

        overlaysSection.Children.Add(new StructureItem
        {
            Id = "add-overlay",
            DisplayName = "+ Add Overlay",
            TypeIcon = "+",
            SymbolIcon = "Add24",
            TypeLabel = "Action",
            IsAddAction = true
        });

        dashboardItem.Children.Add(overlaysSection);

        // Add "Popups" section (popups only — alert banners live in the "Alerts" section)
        var popupsSection = new StructureItem
        {
            Id = "popups-section",
            DisplayName = "Popups",
            TypeIcon = "PP",
            SymbolIcon = "AlertBadge24",
            TypeLabel = "Popups",
            IsSection = true,
            IsExpanded = true
        };

        // Popups are split by IsAlertBanner, so each popup goes to exactly one section: with three
        // popups of which one is a banner, two go here and one goes under Alerts.
        foreach (var popup in layout.Popups.Where(p => !p.IsAlertBanner))
        {
            popupsSection.Children.Add(new StructureItem
            {
                Id = popup.Id,
                DisplayName = popup.Name,
                TypeIcon = "P",
                SymbolIcon = "AlertBadge24",
                TypeLabel = "Popup",
                IsPopup = true,
                PopupDefinition = popup
            });
        }

        popupsSection.Children.Add(new StructureItem
        {
            Id = "add-popup",
            DisplayName = "+ Add Popup",
            TypeIcon = "+",
            SymbolIcon = "Add24",
            TypeLabel = "Action",
            IsAddAction = true
        });

        dashboardItem.Children.Add(popupsSection);

        // Add "Alerts" section (alert banners only)
        var alertsSection = new StructureItem
        {
            Id = "alerts-section",
            DisplayName = "Alerts",
            TypeIcon = "AL",
            SymbolIcon = "Warning24",
            TypeLabel = "Alerts",
            IsSection = true,
            IsExpanded = true
        };

        // Alert nodes are flagged IsPopup and carry PopupDefinition just like popup nodes; only
        // their section, labels and icons differ.
        foreach (var alert in layout.Popups.Where(p => p.IsAlertBanner))
        {
            alertsSection.Children.Add(new StructureItem
            {
                Id = alert.Id,
                DisplayName = alert.Name,
                TypeIcon = "A",
                SymbolIcon = "Warning24",
                TypeLabel = "Alert",
                IsPopup = true,
                PopupDefinition = alert
            });
        }

        alertsSection.Children.Add(new StructureItem
        {
            Id = "add-alert",
            DisplayName = "+ Add Alert",
            TypeIcon = "+",
            SymbolIcon = "Add24",
            TypeLabel = "Action",
            IsAddAction = true
        });

        dashboardItem.Children.Add(alertsSection);

        // The sections are appended in a fixed order: overlays, then popups, then alerts.
        roots.Add(dashboardItem);
        return roots;
    }

    /// <summary>
    /// A pod node uses PodId as its Id and DisplayLabel as its name, and its component children are
    /// always marked not freeform.
    /// </summary>
    private static StructureItem CreatePodItem(EditablePodPlacement pod)
    {
        var podItem = new StructureItem
        {
            Id = pod.PodId,
            DisplayName = pod.DisplayLabel,
            TypeIcon = "P",
            SymbolIcon = "GridKanban20",
            TypeLabel = "Pod",
            IsPod = true,
            IsLocked = pod.IsLocked,
            Pod = pod,
            DesignerItem = pod
        };

        // A null or empty component list gives a pod node with no children.
        if (pod.Components is not null && pod.Components.Count > 0)
        {
            foreach (var comp in pod.Components)
            {
                podItem.Children.Add(CreateComponentItem(comp, isFreeform: false));
            }
        }

        return podItem;
    }

    /// <summary>
    /// Unlike BuildLevel1 this returns no root and no add action, only one node per component in
    /// input order.
    /// </summary>
    public static ObservableCollection<StructureItem> BuildLevel2(ObservableCollection<EditableComponentDefinition> components)
    {
        var items = new ObservableCollection<StructureItem>();
        foreach (var comp in components)
        {
            items.Add(CreateComponentItem(comp, isFreeform: false));
        }
        return items;
    }

    private static StructureItem CreateComponentItem(EditableComponentDefinition comp, bool isFreeform)
    {
        // TypeLabel is the enum member's name, so a Gauge component shows the label "Gauge".
        return new StructureItem
        {
            Id = comp.ComponentId,
            DisplayName = GetComponentDisplayName(comp),
            TypeIcon = GetComponentTypeIcon(comp.Type),
            SymbolIcon = GetComponentSymbolIcon(comp.Type),
            TypeLabel = comp.Type.ToString(),
            IsFreeform = isFreeform,
            IsLocked = comp.IsLocked,
            Component = comp,
            DesignerItem = comp
        };
    }

    /// <summary>
    /// StaticText wins over DataBinding, and the type name is the last fallback. For example,
    /// StaticText "" and DataBinding "speed" give "speed", and both empty on a Slider gives
    /// "Slider".
    /// </summary>
    private static string GetComponentDisplayName(EditableComponentDefinition comp)
    {
        if (!string.IsNullOrEmpty(comp.StaticText))
        {
            return comp.StaticText;
        }

        if (!string.IsNullOrEmpty(comp.DataBinding))
        {
            return comp.DataBinding;
        }

        return comp.Type.ToString();
    }

    /// <summary>
    /// Several types share one icon: Gauge and Bar give "G", Container gives "I". Unlisted
    /// types give "?".
    /// </summary>
    private static string GetComponentTypeIcon(ComponentType type)
    {
        // The fallback keeps any unmapped type from throwing and shows it as "?".
        return type switch
        {
            ComponentType.Text => "T",
            ComponentType.StackedText => "ST",
            ComponentType.Gauge or ComponentType.Bar => "G",
            ComponentType.ProgressRing => "PR",
            ComponentType.Container => "I",
            ComponentType.Image => "Im",
            ComponentType.Separator => "/",
            ComponentType.Button => "Bt",
            ComponentType.Slider => "Sl",
            _ => "?"
        };
    }

    /// <summary>
    /// Text and StackedText share a symbol, unlike their type icons; unlisted types fall back to
    /// "Question24".
    /// </summary>
    private static string GetComponentSymbolIcon(ComponentType type)
    {
        // Gauge and Bar share one symbol here just as they share a type icon.
        return type switch
        {
            ComponentType.Text or ComponentType.StackedText => "TextT24",
            ComponentType.Gauge or ComponentType.Bar => "Gauge24",
            ComponentType.ProgressRing => "ArrowSync24",
            ComponentType.Container => "Shape24",
            ComponentType.Image => "Image24",
            ComponentType.Separator => "LineHorizontal120",
            ComponentType.Button => "CursorClick24",
            ComponentType.Slider => "Options24",
            _ => "Question24"
        };
    }
}
