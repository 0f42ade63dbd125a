/*
 * Drives a device's LED editor page: a basic panel for quick colours and alerts, and an advanced
 * designer with rules, per-LED painting, idle and palette tabs, all backed by
 * DeviceLedSubPageViewModel, which the page also serves as its own DataContext. Page visibility
 * and the host window's minimised state are folded into one preview-hidden flag for the view
 * model. While navigated to, the page registers with the exit coordinator, and profile switches,
 * exit and navigation all go through the view model's leave confirmation. Named elements are
 * looked up on every access, from realized templates or the right panel's logical tree, instead of
 * being held in fields. Help contexts and rule-card requests are routed into the per-LED tab,
 * falling back to the rules tab, and each tab switch saves and restores a per-tab scroll offset.
 */
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Controls.Designer.Commands;
using SimOs.Core.Content;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Views.Controls.Led;
using SimOs.ViewModels;
using SimOs.ViewModels.Led;
using SimOs.ViewModels.Led.Effects;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using ContentDialog = Wpf.Ui.Controls.ContentDialog;
using ContentDialogResult = Wpf.Ui.Controls.ContentDialogResult;
using Grid = System.Windows.Controls.Grid;
using ItemsControl = System.Windows.Controls.ItemsControl;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using TabControl = System.Windows.Controls.TabControl;
using TextBlock = System.Windows.Controls.TextBlock;
using Button = Wpf.Ui.Controls.Button;
using NumberBox = Wpf.Ui.Controls.NumberBox;

namespace SimOs.Views.Pages.Device;

[ServiceRegistration(Lifetime.Scoped)]
public partial class DeviceLedSubPage : SimOsPage, Wpf.Ui.Abstractions.Controls.INavigableView<DeviceLedSubPageViewModel>, Wpf.Ui.Abstractions.Controls.INavigationParameterAware, Wpf.Ui.Abstractions.Controls.INavigationAware, IExitParticipant
{
    /// <summary>
    /// Optional; when null, the navigation handlers skip registration and unregistration with exit
    /// handling.
    /// </summary>
    private readonly ApplicationExitCoordinator? _exitCoordinator;
    /// <summary>
    /// Re-entrancy guard for OnAdvancedProfileSelectionChanged: true while a profile change waits
    /// for confirmation, so the handler's own revert of the selector and any other selection change
    /// during the await do not open a second prompt.
    /// </summary>
    private bool _selectingProfile;
    /// <summary>
    /// Tab that RestoreAdvancedTabScroll last treated as current, compared by reference; seeded
    /// when the advanced panel is realized so that the first switch knows which offset to save.
    /// </summary>
    private TabItem? _activeAdvancedTab;
    /// <summary>
    /// Offsets are stored relative to the page's own start inside whichever viewer scrolls (see
    /// ResolveWorkspaceScrollContext) and are floored at 0.
    /// </summary>
    private double _rulesScrollOffset;
    private double _paintingScrollOffset;

    /// <summary>
    /// Swatches for the basic panel, reached by binding because the page is its own DataContext;
    /// each pairs a fixed RGB value with a string resource key, and a click hands the item to
    /// BasicSolidColorEditor.PickQuickColor.
    /// </summary>
    public IReadOnlyList<ColorEditorQuickColor> BasicQuickColors { get; } =
    [
        new(Color.FromRgb(255, 255, 255), "DeviceLedStrings.Basic_Swatch_White"),
        new(Color.FromRgb(255, 0, 0), "DeviceLedStrings.Basic_Swatch_Red"),
        new(Color.FromRgb(255, 122, 0), "DeviceLedStrings.Basic_Swatch_Amber"),
        new(Color.FromRgb(255, 196, 0), "DeviceLedStrings.Basic_Swatch_Yellow"),
        new(Color.FromRgb(0, 200, 50), "DeviceLedStrings.Basic_Swatch_Green"),
        new(Color.FromRgb(0, 160, 160), "DeviceLedStrings.Basic_Swatch_Teal"),
        new(Color.FromRgb(0, 100, 255), "DeviceLedStrings.Basic_Swatch_Blue"),
        new(Color.FromRgb(122, 40, 255), "DeviceLedStrings.Basic_Swatch_Violet"),
        new(Color.FromRgb(255, 0, 160), "DeviceLedStrings.Basic_Swatch_Magenta"),
    ];

    public DeviceLedSubPage(DeviceLedSubPageViewModel viewModel, ApplicationExitCoordinator? exitCoordinator = null)
    {
        ViewModel = viewModel;
        _exitCoordinator = exitCoordinator;
        // DataContext is set before InitializeComponent, so XAML bindings resolve against the page
        // (ViewModel.…, BasicQuickColors) as they are created.
        DataContext = this;

        InitializeComponent();
        // Added at page level so the routed event from any LedRuleCard inside the page reaches
        // OnEditLedsRequested.
        AddHandler(LedRuleCard.EditLedsRequestedEvent, new RoutedEventHandler(OnEditLedsRequested));
        // The advanced content is realized later; its name registration and tab wiring wait for
        // this event.
        AdvancedPanelContent.Realized += OnAdvancedPanelContentRealized;
        Loaded += OnPageLoaded;
        Unloaded += OnPageUnloaded;
        IsVisibleChanged += OnPageVisibilityChanged;
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        Window? window = Window.GetWindow(this);
        if (window != null)
        {
            // Detaching first keeps exactly one subscription when Loaded fires more than once for
            // the same window.
            window.StateChanged -= OnHostWindowStateChanged;
            window.StateChanged += OnHostWindowStateChanged;
        }

        // Brings the preview state in line with the window's current state as soon as the page
        // enters a window.
        UpdatePreviewHidden();
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaches from whatever window the page is still attached to as it unloads.
        Window? window = Window.GetWindow(this);
        if (window != null)
            window.StateChanged -= OnHostWindowStateChanged;
    }

    private void OnPageVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UpdatePreviewHidden();
    }

    private void OnHostWindowStateChanged(object? sender, EventArgs e)
    {
        UpdatePreviewHidden();
    }

    private void UpdatePreviewHidden()
    {
        // Hidden when the page is not visible or its window is minimised; with no window the ?.
        // yields null, the comparison is false, and visibility alone decides.
        ViewModel.SetPreviewHidden(!IsVisible || Window.GetWindow(this)?.WindowState == WindowState.Minimized);
    }

    public DeviceLedSubPageViewModel ViewModel { get; }

    /// <summary>
    /// Each basic-panel accessor searches the realized template of BasicPanelContent on every read,
    /// so a value is only as current as that content.
    /// </summary>
    internal Card QuickSetupCard => BasicPanelContent.FindTemplateElement<Card>("QuickSetupCard");
    internal Grid BasicSolidColorPanel => BasicPanelContent.FindTemplateElement<Grid>("BasicSolidColorPanel");
    internal ItemsControl BasicQuickColorList => BasicPanelContent.FindTemplateElement<ItemsControl>("BasicQuickColorList");
    internal System.Windows.Controls.Primitives.ToggleButton BasicCustomColorButton => BasicPanelContent.FindTemplateElement<System.Windows.Controls.Primitives.ToggleButton>("BasicCustomColorButton");
    internal Border BasicCustomColorSwatch => BasicPanelContent.FindTemplateElement<Border>("BasicCustomColorSwatch");
    internal System.Windows.Controls.Primitives.Popup BasicCustomColorPopup => BasicPanelContent.FindTemplateElement<System.Windows.Controls.Primitives.Popup>("BasicCustomColorPopup");
    internal LedSelectedColorCard BasicSelectedColorCard => BasicPanelContent.FindTemplateElement<LedSelectedColorCard>("BasicSelectedColorCard");
    internal SimOs.Controls.ColorEditor BasicSolidColorEditor => BasicPanelContent.FindTemplateElement<SimOs.Controls.ColorEditor>("BasicSolidColorEditor");
    internal ComboBox BasicColourwaySelector => BasicPanelContent.FindTemplateElement<ComboBox>("BasicColourwaySelector");
    internal Card ParkedCard => BasicPanelContent.FindTemplateElement<Card>("ParkedCard");
    /// <summary>
    /// Returns the Card inside the idle-animation control rather than the control itself.
    /// </summary>
    internal Card FirmwareIdleCard => BasicPanelContent.FindTemplateElement<SimOs.Controls.FirmwareIdleAnimationCard>("BasicFirmwareIdle").Card;
    internal StackPanel EssentialAlertsCard => BasicPanelContent.FindTemplateElement<StackPanel>("EssentialAlertsCard");
    internal Border UnavailableAlertsNotice => BasicPanelContent.FindTemplateElement<Border>("UnavailableAlertsNotice");
    internal TextBlock UnavailableAlertsNoticeText => BasicPanelContent.FindTemplateElement<TextBlock>("UnavailableAlertsNoticeText");
    internal ResponsiveGrid EssentialAlertsPanel => BasicPanelContent.FindTemplateElement<ResponsiveGrid>("EssentialAlertsPanel");
    internal CardControl SpotterAlertCard => BasicPanelContent.FindTemplateElement<CardControl>("SpotterAlertCard");
    internal CardControl PitLimiterAlertCard => BasicPanelContent.FindTemplateElement<CardControl>("PitLimiterAlertCard");
    internal CardControl AbsAlertCard => BasicPanelContent.FindTemplateElement<CardControl>("AbsAlertCard");
    internal CardControl FlagsAlertCard => BasicPanelContent.FindTemplateElement<CardControl>("FlagsAlertCard");

    // The advanced tree resides in the right panel, outside the page's logical tree.
    // XName-based FindName therefore cannot reach it; traverse the panel's dedicated
    // logical tree by x:Name. Resolve at the moment of use: density changes and
    // deferred content realization replace the sidebar and its LED rows wholesale,
    // so a captured reference goes stale silently.
    internal LedSidebar AdvancedSidebar =>
        FindRightPanelSidebar(AdvancedDesignerShell.RightPanelContent)
        ?? throw new InvalidOperationException("The right panel has no LED sidebar.");
    /// <summary>
    /// Right-panel elements are matched by Name, which NameRightPanelElements copies from Tag after
    /// realization; a missing element throws rather than returning null.
    /// </summary>
    internal ComboBox AdvancedProfileSelector => FindRightPanelElement<ComboBox>("AdvancedProfileSelector");
    internal DropDownButton ProfileActionsButton => FindRightPanelElement<DropDownButton>("ProfileActionsButton");
    internal TextBlock ProfileShortIdText => FindRightPanelElement<TextBlock>("ProfileShortIdText");
    internal Button CopyProfileIdButton => FindRightPanelElement<Button>("CopyProfileIdButton");
    internal TabItem RulesTab => AdvancedPanelContent.FindTemplateElement<TabItem>("RulesTab");
    internal TabItem PerLedTab => AdvancedPanelContent.FindTemplateElement<TabItem>("PerLedTab");
    /// <summary>
    /// Both painting tabs belong to the painting control, so reading them requires PerLedContent to
    /// be realized first.
    /// </summary>
    public TabItem PaintingListTab => RulePaintingControl.ListTab;
    public TabItem PaintingSpatialTab => RulePaintingControl.SpatialTab;
    private SimOs.Controls.DeferredContentHost PerLedContent => AdvancedPanelContent.FindTemplateElement<SimOs.Controls.DeferredContentHost>("PerLedContent");
    internal TabItem IdleTab => AdvancedPanelContent.FindTemplateElement<TabItem>("IdleTab");
    internal DesignerShell AdvancedDesignerShell => AdvancedPanelContent.FindTemplateElement<DesignerShell>("AdvancedDesignerShell");
    internal LedRulesWorkspace RulesWorkspaceControl => AdvancedPanelContent.FindTemplateElement<LedRulesWorkspace>("RulesWorkspaceControl");
    internal ComboBox PaintingOwnerSelector => PerLedContent.FindTemplateElement<ComboBox>("PaintingOwnerSelector");
    internal TextBlock PaintingDisabledRuleCue => PerLedContent.FindTemplateElement<TextBlock>("PaintingDisabledRuleCue");
    internal ComboBox PaintingPresentationSelector => PerLedContent.FindTemplateElement<ComboBox>("PaintingPresentationSelector");
    internal LedRulePaintingControl RulePaintingControl => PerLedContent.FindTemplateElement<LedRulePaintingControl>("RulePaintingControl");
    internal TabItem PalettesTab => AdvancedPanelContent.FindTemplateElement<TabItem>("PalettesTab");
    internal TabControl AdvancedTabs => AdvancedPanelContent.FindTemplateElement<TabControl>("AdvancedTabs");
    internal InfoBar NoProfileSelectedInfoBar => AdvancedPanelContent.FindTemplateElement<InfoBar>("NoProfileSelectedInfoBar");
    internal TextBlock NoProfileSelectedPlaceholder => FindRightPanelElement<TextBlock>("NoProfileSelectedPlaceholder");

    private void OnAdvancedPanelContentRealized(object? sender, EventArgs e)
    {
        // x:Name on template-child roots does not surface their inner elements through
        // FindName; carry the stable reference names in Tag and register them here.
        AdvancedDesignerShell.Name = "AdvancedDesignerShell";
        NameRightPanelElements(AdvancedDesignerShell.RightPanelContent);
        // Measures the sidebar once the shell is laid out; the handler removes itself on first
        // run.
        AdvancedDesignerShell.Loaded += OnAdvancedDesignerShellLoaded;
        // Each realization of the per-LED content gives the new painting control its Name again.
        PerLedContent.Realized += (_, _) => RulePaintingControl.Name = "RulePaintingControl";
        AdvancedTabs.SelectionChanged += OnAdvancedTabsSelectionChanged;
        // If the template comes up with the per-LED tab selected while painting is unavailable,
        // the rules tab is selected instead.
        EnsurePaintingAvailability();
        // Seeds scroll tracking, so the first tab switch records the offset of the tab that was
        // shown at the start.
        _activeAdvancedTab = AdvancedTabs.SelectedItem as TabItem;
    }

    /// <summary>
    /// Depth-first walk of the logical tree that gives every element a string Tag as its Name
    /// unless it already has one, so an explicit name wins; children that are not DependencyObjects
    /// end the descent.
    /// </summary>
    private static void NameRightPanelElements(object? node)
    {
        if (node is FrameworkElement element && element.Tag is string reference && string.IsNullOrEmpty(element.Name))
            element.Name = reference;
        if (node is DependencyObject dependency)
        {
            foreach (object? child in LogicalTreeHelper.GetChildren(dependency))
                NameRightPanelElements(child);
        }
    }

    /// <summary>
    /// Depth-first, preorder: returns the first LedSidebar met in logical-tree order, or null when
    /// there is none.
    /// </summary>
    private static LedSidebar? FindRightPanelSidebar(object? node)
    {
        if (node is LedSidebar sidebar)
            return sidebar;
        if (node is DependencyObject dependency)
        {
            foreach (object? child in LogicalTreeHelper.GetChildren(dependency))
            {
                if (FindRightPanelSidebar(child) is { } found)
                    return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Needs both the type and an exact, case-sensitive Name match; if two elements share a name,
    /// the one reached first in preorder is returned.
    /// </summary>
    private static T? FindRightPanelElement<T>(object? node, string name) where T : class
    {
        if (node is T element && node is FrameworkElement fe && fe.Name == name)
            return element;
        if (node is DependencyObject dependency)
        {
            foreach (object? child in LogicalTreeHelper.GetChildren(dependency))
            {
                if (FindRightPanelElement<T>(child, name) is { } found)
                    return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Throwing form used by the accessors, so a renamed or missing element fails loudly at the
    /// point of use.
    /// </summary>
    private T FindRightPanelElement<T>(string name) where T : class =>
        FindRightPanelElement<T>(AdvancedDesignerShell.RightPanelContent, name)
        ?? throw new InvalidOperationException($"The right panel has no {typeof(T).Name} named '{name}'.");

    private void OnAdvancedDesignerShellLoaded(object sender, RoutedEventArgs e)
    {
        // Fires once per resources realization (close and reopen of the template):
        // previously counted corrections never replay against a fresh measure.
        AdvancedDesignerShell.Loaded -= OnAdvancedDesignerShellLoaded;

        LedSidebar? sidebar = FindRightPanelSidebar(AdvancedDesignerShell.RightPanelContent);
        if (sidebar == null)
            return;

        // The shell measures its right panel against the base panel's fixed height. When the
        // sidebar needs the height the wrapping list demands, however large, the shell grows to
        // the measured remainder: content and window interiors stay in agreement, and the lists
        // keep their configured row counts.
        double shortfall = sidebar.MeasureAdditionalHeightNeeded(AdvancedDesignerShell.RightPanelWidth);
        if (shortfall > 0)
            AdvancedDesignerShell.Height += shortfall;
    }

    private void OnAdvancedSidebarWidthCommitted(object? sender, double width)
    {
        // Stores the committed width in the sidebar view model.
        ViewModel.Sidebar.SidebarWidth = width;
    }

    /// <summary>
    /// Exit handling and in-app navigation both defer to the same ConfirmLeaveAsync decision in the
    /// view model.
    /// </summary>
    bool IExitParticipant.HasUnsavedChanges => ViewModel.HasUnsavedChanges;

    Task<bool> IExitParticipant.ConfirmExitAsync() => ViewModel.ConfirmLeaveAsync();

    public Task<bool> CanNavigateAwayAsync() => ViewModel.ConfirmLeaveAsync();

    private async void OnAdvancedProfileSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while a confirmation is pending, including this handler's own
        // revert, and changes made while the view model updates the saved record.
        if (_selectingProfile || ViewModel.IsUpdatingSavedRecord)
            return;

        // Only a real switch to a different LedProfile goes on; reselecting the current profile
        // does nothing.
        if (sender is not ComboBox selector || selector.SelectedItem is not LedProfile next || next == ViewModel.SelectedProfile)
            return;

        _selectingProfile = true;
        try
        {
            // On approval the view model takes the new profile and recomputes the recovery offer
            // for it; on refusal the selector shows the old profile again.
            if (await ViewModel.ConfirmLeaveAsync())
            {
                ViewModel.SelectedProfile = next;
                ViewModel.RefreshRecoveryOffer();
            }
            else
            {
                // SetCurrentValue puts back the displayed item without replacing the selector's
                // binding, and _selectingProfile blocks the change event this raises.
                selector.SetCurrentValue(Selector.SelectedItemProperty, ViewModel.SelectedProfile);
            }
        }
        finally
        {
            // Cleared in finally so that a failed confirmation does not leave every later
            // selection ignored.
            _selectingProfile = false;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Redo shortcuts are not passed on while a text input has focus.
        if (!e.Handled && TextInputFocusHelper.IsTextInputFocused() &&
            (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y ||
             Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.Z))
        {
            // For example, Ctrl+Y inside a TextBox is marked handled here during the preview
            // phase.
            e.Handled = true;
        }

        // Only PageUp and PageDown that are still unhandled go further; a swallowed redo key stops
        // here too.
        if (e.Handled || e.Key is not (Key.PageUp or Key.PageDown))
            return;

        // PageUp/PageDown belong to the control being edited: sliders, combo boxes,
        // NumberBox and TextBox handle their own page steps and caret jumps.
        if (e.OriginalSource is not DependencyObject source || IsKeyboardInputControl(source))
            return;

        // Picks the nearest viewer that can still move in the key's direction, so PageDown in an
        // inner list that is already at its bottom scrolls an outer viewer instead.
        ScrollViewer? viewer = FindScrollableAncestor(source, e.Key == Key.PageUp);
        if (viewer == null)
            return;

        // Marked handled only when some viewer actually scrolls; otherwise the key continues on
        // its normal route.
        e.Handled = true;
        if (e.Key == Key.PageDown)
            viewer.PageDown();
        else
            viewer.PageUp();
    }

    /// <summary>
    /// Walks up through visual or logical parents and accepts a ScrollViewer whose vertical bar is
    /// not Disabled and which has room to move: an offset above 0 for upward, below
    /// ScrollableHeight for downward.
    /// </summary>
    private ScrollViewer? FindScrollableAncestor(DependencyObject source, bool upward)
    {
        for (DependencyObject? current = source; current != null; current = GetParent(current))
        {
            if (current is ScrollViewer { VerticalScrollBarVisibility: not ScrollBarVisibility.Disabled } viewer &&
                (upward ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight))
            {
                return viewer;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks ancestors up to the first SimOsPage, so input controls that sit outside the page
    /// never claim the key.
    /// </summary>
    private static bool IsKeyboardInputControl(DependencyObject source)
    {
        for (DependencyObject? current = source; current != null; current = GetParent(current))
        {
            if (current is Slider or ComboBox or NumberBox or System.Windows.Controls.TextBox)
                return true;
            if (current is SimOsPage)
                break;
        }

        return false;
    }

    /// <summary>
    /// Visuals use the visual tree; other nodes, such as content elements inside text, fall back to
    /// their logical parent.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject element)
        => element is System.Windows.Media.Visual
            ? System.Windows.Media.VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    /// <summary>
    /// Return without a parameter: the view model resumes on its current device, and tab and
    /// recovery state are checked again.
    /// </summary>
    public Task OnNavigatedToAsync()
    {
        _exitCoordinator?.Register(this);
        ViewModel.ResumeForNavigation();
        EnsurePaintingAvailability();
        ViewModel.RefreshRecoveryOffer();
        return Task.CompletedTask;
    }

    public async Task OnNavigatedToAsync(object parameter)
    {
        _exitCoordinator?.Register(this);
        DeviceViewModel? device = parameter as DeviceViewModel;
        ViewModel.ResumeForNavigation();
        // A parameter that is not a DeviceViewModel leaves the view model's device set to null.
        ViewModel.DeviceViewModel = device ?? null!;

        // Initialization finishes before the painting and recovery checks run, so both see the
        // loaded state.
        await ViewModel.InitializeAsync();
        EnsurePaintingAvailability();
        ViewModel.RefreshRecoveryOffer();
    }

    public Task OnNavigatedFromAsync()
    {
        // Unregisters before suspending, so exit handling no longer consults this page once it is
        // gone.
        _exitCoordinator?.Unregister(this);
        ViewModel.SuspendForNavigation();
        return Task.CompletedTask;
    }

    private void OnOpenAdvancedClick(object sender, RoutedEventArgs e)
    {
        // Leaves express mode, which is the switch from the basic panel to the advanced editor.
        ViewModel.IsExpressMode = false;
    }

    private void OnBasicQuickColorClick(object sender, RoutedEventArgs e)
    {
        // The clicked swatch's DataContext is one of the BasicQuickColors items.
        if (sender is FrameworkElement element && element.DataContext is ColorEditorQuickColor color)
            BasicSolidColorEditor.PickQuickColor(color);
    }

    private void OnApplyPaletteClick(object sender, RoutedEventArgs e)
    {
        // The palette card is taken from the button's DataContext.
        if (sender is FrameworkElement { DataContext: LedPaletteCardViewModel card })
            ViewModel.ApplyPalette(card);
    }

    /// <summary>
    /// The card's menu items sit in a context menu, whose card is its placement target's data.
    /// </summary>
    private static LedPaletteCardViewModel? PaletteCardOf(object sender) => sender switch
    {
        MenuItem { Parent: System.Windows.Controls.ContextMenu { PlacementTarget: FrameworkElement { DataContext: LedPaletteCardViewModel card } } } => card,
        FrameworkElement { DataContext: LedPaletteCardViewModel card } => card,
        _ => null,
    };

    /// <summary>
    /// The view model creates the blank palette; this handler only starts the call.
    /// </summary>
    private async void OnNewPaletteClick(object sender, RoutedEventArgs e) => await ViewModel.PaletteManager.CreateBlankAsync();

    /// <summary>
    /// Opening and cancelling an edit act on the card itself; both do nothing when no card can be
    /// found.
    /// </summary>
    private void OnEditPaletteClick(object sender, RoutedEventArgs e) => PaletteCardOf(sender)?.OpenEditor();

    private void OnCancelPaletteEditClick(object sender, RoutedEventArgs e) => PaletteCardOf(sender)?.Cancel();

    private async void OnSavePaletteClick(object sender, RoutedEventArgs e)
    {
        // Saving goes through the palette manager, with the card passed in.
        if (PaletteCardOf(sender) is { } card)
            await ViewModel.PaletteManager.SavePaletteAsync(card);
    }

    private async void OnDeletePaletteClick(object sender, RoutedEventArgs e)
    {
        // Only cards reporting CanDelete are passed on for deletion.
        if (PaletteCardOf(sender) is { CanDelete: true } card)
            await ViewModel.PaletteManager.DeletePaletteAsync(card);
    }

    private void OnPaletteColorCommitted(object? sender, ColorCommittedEventArgs e)
    {
        // The slot is found by its position in the list, so of two slots holding the same colour
        // only the one whose picker was used changes.
        if (sender is not DependencyObject picker
            || ItemsControl.ContainerFromElement(null!, picker) is not { } slot
            || ItemsControl.ItemsControlFromItemContainer(slot) is not { DataContext: LedPaletteCardViewModel card } slots)
            return;
        // IndexFromContainer returns -1 for a container the control did not generate, and then
        // nothing changes. For example, with slots [red, red, blue], committing the second picker
        // replaces index 1 only.
        int index = slots.ItemContainerGenerator.IndexFromContainer(slot);
        if (index >= 0)
            card.EditedColors[index] = e.NewColor;
    }

    /// <summary>
    /// Start and end notifications bracket a basic colour edit in the view model.
    /// </summary>
    private void OnBasicColorEditStarted(object sender, EventArgs e) => ViewModel.BeginBasicColorEdit();

    private void OnBasicColorEditEnded(object sender, EventArgs e) => ViewModel.EndBasicColorEdit();

    /// <summary>
    /// Restore, postpone and discard each act on the recovery currently offered by the view model.
    /// </summary>
    private async void OnRestoreRecoveryClick(object sender, RoutedEventArgs e) => await ViewModel.RestoreFromRecoveryAsync();

    private void OnPostponeRecoveryClick(object sender, RoutedEventArgs e) => ViewModel.PostponeRecovery();

    private void OnDiscardRecoveryClick(object sender, RoutedEventArgs e) => ViewModel.DiscardOfferedRecovery();

    /// <summary>
    /// Returns false when painting is unavailable or the view model refuses the rule as painting
    /// owner; either way the tab check runs again so that the per-LED tab is not left showing.
    /// </summary>
    public bool OpenPaintingForRule(string ruleId)
    {
        if (!LedRulePaintingAvailability.IsAvailable || !ViewModel.SelectPaintingOwner(ruleId))
        {
            EnsurePaintingAvailability();
            return false;
        }

        // Selecting the tab goes through OnAdvancedTabsSelectionChanged, which makes sure an owner
        // is set and restores the tab's scroll position.
        PerLedTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
        return true;
    }

    /// <summary>
    /// Completes synchronously and reports whether the requested spot was fully reached; partial
    /// moves, such as switching to the rules tab, still happen on false.
    /// </summary>
    public Task<bool> OpenHelpContextAsync(ContentLedEditorContext context)
    {
        // Fails on unavailable painting, a malformed context or a different device.
        if (!IsValidHelpContext(context))
        {
            EnsurePaintingAvailability();
            return Task.FromResult(false);
        }

        // When the wrong profile is loaded, focus moves to the profile selector and the rules tab
        // is shown so the user can switch, but nothing is opened.
        if (context.ProfileId != null && !HasRequestedProfile(context))
        {
            AdvancedProfileSelector.Focus();
            RulesTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
            return Task.FromResult(false);
        }

        // A Basic mode context with no owner (the mode itself) is fully opened.
        if (ViewModel.IsExpressMode
            && context.Section == ContentLedEditorSection.Workspace
            && context.RuleId == null
            && context.PresentationId == null)
        {
            // In the basic panel the mode itself is the destination, so nothing more is needed.
            return Task.FromResult(true);
        }

        // A rule that is missing or unavailable, or a presentation that does not match, sends the
        // user to the rules tab and reports failure.
        if (!TryResolveHelpOwner(context, out LedRuleEditorViewModel? owner))
        {
            RulesTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
            return Task.FromResult(false);
        }

        // A successful resolve with no owner means the workspace itself was requested, which the
        // rules tab satisfies.
        if (owner is null)
        {
            RulesTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
            return Task.FromResult(true);
        }

        // The view model can still refuse the owner, for example if it changes after resolution.
        if (!ViewModel.SelectPaintingOwner(owner.RuleId))
        {
            RulesTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
            return Task.FromResult(false);
        }

        PerLedTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
        if (context.PresentationId != null)
        {
            // The setter may decline the id; reading it back with a case-insensitive compare tells
            // whether it took, and on failure the per-LED tab stays selected.
            ViewModel.SelectedPaintingPresentationId = context.PresentationId;
            if (!string.Equals(ViewModel.SelectedPaintingPresentationId, context.PresentationId, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Same checks as OpenHelpContextAsync but with no tab, focus or selection changes.
    /// </summary>
    internal bool CanOpenHelpContext(ContentLedEditorContext context) =>
        IsValidHelpContext(context) && TryResolveHelpOwner(context, out _);

    /// <summary>
    /// All three must hold: painting is available, the context passes route validation, and its
    /// device id matches the current device's exactly.
    /// </summary>
    private bool IsValidHelpContext(ContentLedEditorContext context) =>
        LedRulePaintingAvailability.IsAvailable
        && ContentNavigationRoute.IsValidEditorContext(context)
        && string.Equals(ViewModel.DeviceViewModel?.DeviceId, context.DeviceId, StringComparison.Ordinal);

    /// <summary>
    /// A context without a profile id matches any state; otherwise the selected profile's Id,
    /// formatted with "D", must equal it ignoring case.
    /// </summary>
    private bool HasRequestedProfile(ContentLedEditorContext context) =>
        context.ProfileId == null
        || (ViewModel.SelectedProfile is not null
            && string.Equals(ViewModel.SelectedProfile.Id.ToString("D"), context.ProfileId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Three outcomes: true with a null owner for the workspace itself, true with an owner for a
    /// paintable rule, and false when the profile, rule or presentation does not match.
    /// </summary>
    private bool TryResolveHelpOwner(ContentLedEditorContext context, out LedRuleEditorViewModel? owner)
    {
        owner = null;
        if (!HasRequestedProfile(context))
            return false;

        // Here a whitespace-only id counts as absent, while OpenHelpContextAsync's express-mode
        // shortcut tests for null only.
        if (context.Section == ContentLedEditorSection.Workspace
            && string.IsNullOrWhiteSpace(context.RuleId)
            && string.IsNullOrWhiteSpace(context.PresentationId))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(context.RuleId))
            return false;

        // The rule id is matched ordinally, and the first editor with that id is used.
        owner = ViewModel.RulesWorkspace.RuleEditors
            .FirstOrDefault(editor => string.Equals(editor.RuleId, context.RuleId, StringComparison.Ordinal));
        if (owner == null || ViewModel.RulesWorkspace.GetOwnerAvailability(owner.RuleId) != LedOwnerAvailability.Available)
            return false;

        if (context.PresentationId != null)
        {
            // A presentation id is only valid for a flag colour-map editor whose PresentationIds
            // contain it, compared ignoring case.
            return owner.ActiveEditor is FlagColorMapEffectEditorViewModel flags
                && flags.PresentationIds.Contains(context.PresentationId, StringComparer.OrdinalIgnoreCase);
        }

        return true;
    }

    private void OnEditLedsRequested(object sender, RoutedEventArgs e)
    {
        // Only requests raised by a LedRuleCard bound to a rule editor are handled, and they are
        // marked handled whether or not painting opens.
        if (e.OriginalSource is LedRuleCard card
            && card.DataContext is LedRuleEditorViewModel editor)
        {
            OpenPaintingForRule(editor.RuleId);
            e.Handled = true;
        }
    }

    private void OnPaintingOwnerSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox selector || selector.SelectedItem is not LedPaintingOwnerChoice choice)
            return;

        // When the view model refuses the chosen owner, the selector is put back to the view
        // model's current choice.
        if (!ViewModel.SelectPaintingOwner(choice.Editor.RuleId))
            selector.SetCurrentValue(Selector.SelectedItemProperty, ViewModel.SelectedPaintingOwnerChoice);
    }

    private void OnViewPaintingRulesClick(object sender, RoutedEventArgs e)
    {
        RulesTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
    }

    private void OnAdvancedTabsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Switching tabs remaps the page's scroll position: keep each tab at the spot
        // it was left at when the page scrolls as one piece.
        if (ReferenceEquals(e.OriginalSource, AdvancedTabs))
        {
            EnsurePaintingAvailability();
            // Entering the per-LED tab with painting available makes sure some rule owns the
            // painting.
            if (LedRulePaintingAvailability.IsAvailable && PerLedTab.IsSelected)
                ViewModel.EnsurePaintingOwnerSelected();
            RestoreAdvancedTabScroll();
        }
    }

    private void RestoreAdvancedTabScroll()
    {
        TabItem? selected = AdvancedTabs.SelectedItem as TabItem;
        // No onward change — including an EnsurePaintingAvailability redirect back
        // to the tab already shown, which lands here as the same item.
        if (selected is null || ReferenceEquals(selected, _activeAdvancedTab))
            return;

        (ScrollViewer host, double shared) = ResolveWorkspaceScrollContext();

        // Offset within the page's own content. For example, an outer viewer at 700 with the page
        // starting 300 into its content gives shared 300 and leaving 400.
        double leaving = Math.Max(0, host.VerticalOffset - shared);
        // Only the rules and per-LED tabs keep offsets; leaving any other tab stores nothing.
        if (ReferenceEquals(_activeAdvancedTab, RulesTab))
            _rulesScrollOffset = leaving;
        else if (ReferenceEquals(_activeAdvancedTab, PerLedTab))
            _paintingScrollOffset = leaving;
        _activeAdvancedTab = selected;

        // Any tab other than per-LED, including idle and palettes, restores the rules offset.
        double targetOffset = ReferenceEquals(selected, PerLedTab) ? _paintingScrollOffset : _rulesScrollOffset;

        // Deferred to Loaded priority so the new tab is laid out first; skipped if the selection
        // changed in the meantime, and the context is resolved again because the new content can
        // change which viewer scrolls.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (!ReferenceEquals(AdvancedTabs.SelectedItem, selected))
                return;
            (ScrollViewer innerHost, double innerShared) = ResolveWorkspaceScrollContext();
            // Clamped to [0, ScrollableHeight]; continuing the example, a shared value of 300 plus
            // a stored 400 asks for 700.
            innerHost.ScrollToVerticalOffset(Math.Clamp(innerShared + targetOffset, 0, innerHost.ScrollableHeight));
        }));
    }

    /// <summary>
    /// Prefers the page's own workspace viewer when it can scroll, with no shared part; otherwise
    /// the nearest ancestor viewer that can scroll, with shared set to the page's top within that
    /// viewer's content. Falls back to the page's own viewer.
    /// </summary>
    private (ScrollViewer Host, double Shared) ResolveWorkspaceScrollContext()
    {
        if (LedWorkspaceScrollViewer.ScrollableHeight > 0)
            return (LedWorkspaceScrollViewer, 0);

        for (DependencyObject? current = GetParent(this); current != null; current = GetParent(current))
        {
            if (current is ScrollViewer candidate && candidate.ScrollableHeight > 0)
            {
                double sharedOffset = candidate.VerticalOffset +
                    TransformToAncestor(candidate).Transform(new Point(0, 0)).Y;
                return (candidate, sharedOffset);
            }
        }

        return (LedWorkspaceScrollViewer, 0);
    }
    private void EnsurePaintingAvailability()
    {
        // Checks realization first, since the tab accessors search the advanced template.
        if (AdvancedPanelContent.IsRealized && !LedRulePaintingAvailability.IsAvailable && PerLedTab.IsSelected)
            RulesTab.SetCurrentValue(TabItem.IsSelectedProperty, true);
    }

    private void OnImportSimHubProfilesMenuClick(object sender, RoutedEventArgs e)
    {
        // Safe mode is checked here before the command; duplicate, save-as-copy and export only
        // check CanExecute.
        if (ViewModel.RefuseProfileWriteInSafeMode())
            return;

        // Command handlers run only when CanExecute allows, with a null parameter.
        if (ViewModel.ImportSimHubProfilesCommand.CanExecute(null))
            ViewModel.ImportSimHubProfilesCommand.Execute(null);
    }

    private void OnDuplicateProfileMenuClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.DuplicateProfileCommand.CanExecute(null))
            ViewModel.DuplicateProfileCommand.Execute(null);
    }

    private void OnSaveAsCopyMenuClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SaveAsCopyCommand.CanExecute(null))
            ViewModel.SaveAsCopyCommand.Execute(null);
    }

    private void OnExportProfileMenuClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.ExportProfileCommand.CanExecute(null))
            ViewModel.ExportProfileCommand.Execute(null);
    }

    private void OnImportProfileMenuClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.RefuseProfileWriteInSafeMode())
            return;

        if (ViewModel.ImportProfileCommand.CanExecute(null))
            ViewModel.ImportProfileCommand.Execute(null);
    }

    private void OnDeleteProfileMenuClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.RefuseProfileWriteInSafeMode())
            return;

        if (ViewModel.DeleteProfileCommand.CanExecute(null))
            ViewModel.DeleteProfileCommand.Execute(null);
    }

    private void OnProfileActionsMenuOpened(object sender, RoutedEventArgs e)
    {
        // Refreshes availability each time the menu opens, so item states follow the current
        // state.
        ViewModel.RefreshCatalogAvailabilityCommand.Execute(null);
    }

    private async void OnCreateProfileMenuClick(object sender, RoutedEventArgs e)
    {
        // Creating a profile persists it; read-only mode must not write at all.
        if (ViewModel.RefuseProfileWriteInSafeMode())
            return;

        string? name = await PromptForTextAsync(
            DeviceLedStrings.Dialog_NewProfile_Title,
            DeviceLedStrings.Dialog_NewProfile_Message,
            DeviceLedStrings.Dialog_NewProfile_DefaultValue,
            DeviceLedStrings.Dialog_NewProfile_PrimaryButton);
        // Cancel, a missing dialog service and blank input all end here without creating anything.
        if (string.IsNullOrWhiteSpace(name))
            return;

        // The commands take their input from NewProfileName rather than from a parameter, so the
        // trimmed name is set first.
        ViewModel.NewProfileName = name.Trim();
        if (ViewModel.CreateProfileCommand.CanExecute(null))
            ViewModel.CreateProfileCommand.Execute(null);
    }

    private async void OnRenameProfileMenuClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedProfile == null)
            return;

        string currentName = ViewModel.SelectedProfile.Name;
        string? name = await PromptForTextAsync(
            DeviceLedStrings.Dialog_RenameProfile_Title,
            string.Format(DeviceLedStrings.Dialog_RenameProfile_Message, currentName),
            currentName,
            CommonStrings.Rename);
        // The comparison with the current name is case-sensitive, so a change of letter case alone
        // still renames.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == currentName)
            return;

        ViewModel.NewProfileName = name.Trim();
        if (ViewModel.RenameProfileCommand.CanExecute(null))
            ViewModel.RenameProfileCommand.Execute(null);
    }

    private static async Task<string?> PromptForTextAsync(
        string title,
        string message,
        string defaultValue,
        string primaryButtonText)
    {
        var dialogService = App.GetService<Wpf.Ui.IContentDialogService>();
        // With no dialog service the prompt returns null, just as it does on cancel.
        if (dialogService == null)
            return null;

        var input = new System.Windows.Controls.TextBox
        {
            Text = defaultValue,
            MinWidth = 320,
        };
        // The default text starts selected, so typing replaces it.
        input.SelectAll();

        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 8) });
        content.Children.Add(input);

        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = CommonStrings.Cancel,
            DefaultButton = ContentDialogButton.Primary,
        };

        // Focus is requested once the box loads inside the dialog, not before.
        input.Loaded += (_, _) => input.Focus();

        var dialogResult = await dialogService.ShowAsync(dialog, CancellationToken.None);
        // Returns the text untrimmed, only when the primary button closed the dialog; callers trim
        // it.
        return dialogResult == ContentDialogResult.Primary ? input.Text : null;
    }
}
