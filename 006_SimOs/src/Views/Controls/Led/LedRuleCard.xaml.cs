/*
 * Code-behind for a WPF card that shows one LED rule. Two private dependency properties are bound
 * to the rule editor view model in the DataContext: expanding the rule builds the card body on
 * first use, and condition editing or a narrow row switches the body to compact margins. Clicks on
 * the header and buttons either change the view model directly or raise bubbling routed events
 * (duplicate, delete, edit LEDs) for an ancestor to handle. The move-to-section button builds a
 * context menu from the workspace view model, which is found by walking up the element trees.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.Core.Led;
using SimOs.Resources.Strings;
using SimOs.ViewModels.Led;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace SimOs.Views.Controls.Led;

public partial class LedRuleCard : UserControl
{
    /// <summary>
    /// Row widths above 0 and up to this value count as narrow. For example, at 700 both body
    /// columns become 12 wide; at 900 with no condition editing they are 62 and 16.
    /// </summary>
    private const double NarrowRowWidth = 820;
    private const double BodyIndent = 62;
    private const double BodyTrail = 16;
    private const double CompactBodyInset = 12;

    public static readonly RoutedEvent DuplicateRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(DuplicateRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LedRuleCard));

    public static readonly RoutedEvent DeleteRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(DeleteRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LedRuleCard));

    public static readonly RoutedEvent EditLedsRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(EditLedsRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(LedRuleCard));

    /// <summary>
    /// Private and set only through the binding in the constructor, so the view model's IsExpanded
    /// drives the change callback. The FallbackValue keeps it false when the DataContext is not a
    /// rule editor.
    /// </summary>
    private static readonly DependencyProperty IsRuleExpandedProperty =
        DependencyProperty.Register(
            "IsRuleExpanded",
            typeof(bool),
            typeof(LedRuleCard),
            new PropertyMetadata(false, OnIsRuleExpandedChanged));

    private static readonly DependencyProperty IsShowingConditionProperty =
        DependencyProperty.Register(
            "IsShowingCondition",
            typeof(bool),
            typeof(LedRuleCard),
            new PropertyMetadata(false, OnIsShowingConditionChanged));

    public LedRuleCard()
    {
        InitializeComponent();
        // The binding has no explicit source, so it resolves against the card's DataContext and
        // follows it when the DataContext changes.
        SetBinding(IsRuleExpandedProperty, new System.Windows.Data.Binding(nameof(LedRuleEditorViewModel.IsExpanded))
        {
            FallbackValue = false
        });
        SetBinding(IsShowingConditionProperty, new System.Windows.Data.Binding(nameof(LedRuleEditorViewModel.IsConditionEditing))
        {
            FallbackValue = false
        });
    }

    public event RoutedEventHandler DuplicateRequested
    {
        add => AddHandler(DuplicateRequestedEvent, value);
        remove => RemoveHandler(DuplicateRequestedEvent, value);
    }

    public event RoutedEventHandler DeleteRequested
    {
        add => AddHandler(DeleteRequestedEvent, value);
        remove => RemoveHandler(DeleteRequestedEvent, value);
    }

    public event RoutedEventHandler EditLedsRequested
    {
        add => AddHandler(EditLedsRequestedEvent, value);
        remove => RemoveHandler(EditLedsRequestedEvent, value);
    }

    /// <summary>
    /// Stays null until the rule is first expanded, because the body is created lazily.
    /// </summary>
    internal LedRuleCardBody? Body => BodyHost.Child as LedRuleCardBody;

    /// <summary>
    /// Holds the most recently built move menu; each click on the move button replaces it with a
    /// new one.
    /// </summary>
    internal ContextMenu? MoveToSectionMenu { get; private set; }

    /// <summary>
    /// Both the global painting availability and the editor's own permission must hold. Otherwise
    /// the request is silently dropped and no event is raised.
    /// </summary>
    internal void RequestEditLeds()
    {
        if (!LedRulePaintingAvailability.IsAvailable)
        {
            return;
        }

        if (DataContext is LedRuleEditorViewModel editor && editor.CanOpenIndividualLeds)
        {
            RaiseEvent(new RoutedEventArgs(EditLedsRequestedEvent, this));
        }
    }

    internal LedRulesWorkspaceViewModel? FindWorkspace()
    {
        DependencyObject? current = this;
        while (current is not null)
        {
            if (current is FrameworkElement element &&
                element.DataContext is LedRulesWorkspaceViewModel workspace)
            {
                return workspace;
            }

            // When an element has no visual parent, the walk continues through its logical parent
            // so it can still reach an ancestor whose DataContext is the workspace.
            current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    private static void OnIsRuleExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The body is built only when the rule expands and no body exists yet. Collapsing leaves
        // the body in place, and a later expansion reuses it.
        if (e.NewValue is true &&
            d is LedRuleCard card &&
            card.BodyHost is { Child: null })
        {
            card.BodyHost.Child = new LedRuleCardBody(card);
        }
    }

    private static void OnIsShowingConditionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LedRuleCard card)
        {
            card.UpdateBodyInsets();
        }
    }

    private void UpdateBodyInsets()
    {
        // An ActualWidth of 0 means no layout has happened yet, so it is not treated as narrow.
        var inset = (bool)GetValue(IsShowingConditionProperty) || RowChrome.ActualWidth is > 0 and <= NarrowRowWidth
            ? CompactBodyInset
            : BodyIndent;

        BodyIndentColumn.SetCurrentValue(ColumnDefinition.WidthProperty, new GridLength(inset));
        // The trail column follows the indent choice: compact gives 12 to both columns, otherwise
        // the trail column gets 16.
        BodyTrailColumn.SetCurrentValue(ColumnDefinition.WidthProperty, new GridLength(inset == CompactBodyInset ? CompactBodyInset : BodyTrail));
    }

    private void OnRowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBodyInsets();
    }

    private void OnHeaderClick(object sender, MouseButtonEventArgs e)
    {
        // Sidebar rules never toggle from the header. Clicks that land on a button inside the
        // header are left for that button's own handler.
        if (DataContext is not LedRuleEditorViewModel editor ||
            editor.IsSidebarRule ||
            IsInsideControl(e.OriginalSource as DependencyObject))
        {
            return;
        }

        editor.IsExpanded = !editor.IsExpanded;
        // Marking the event handled stops the toggle click from bubbling further up the tree.
        e.Handled = true;
    }

    private bool IsInsideControl(DependencyObject? source)
    {
        DependencyObject? current = source;
        // The walk stops at RowHeader, so only buttons between the click source and the header
        // count. A null source returns false straight away.
        while (current is not null && current != RowHeader)
        {
            if (current is ButtonBase)
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    private void OnDuplicateClick(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(DuplicateRequestedEvent, this));
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(DeleteRequestedEvent, this));
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LedRuleEditorViewModel editor)
        {
            editor.ResetToDefault();
        }
    }

    private void OnCollapseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LedRuleEditorViewModel editor)
        {
            editor.IsExpanded = !editor.IsExpanded;
        }
    }

    private void OnMoveToSectionClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LedRuleEditorViewModel editor ||
            FindWorkspace() is not { } workspace)
        {
            return;
        }

        // Used only to check-mark the section that already holds this rule, compared by reference.
        var currentSection = workspace.SectionOf(editor);
        var menu = new ContextMenu
        {
            PlacementTarget = MoveToSectionButton,
            Placement = PlacementMode.Bottom,
        };

        foreach (var section in workspace.MoveTargetSections)
        {
            var item = new MenuItem
            {
                Header = section.Name,
                IsCheckable = false,
                IsChecked = ReferenceEquals(section, currentSection),
            };
            // Each handler captures its own section, because the foreach variable is a fresh
            // variable on every iteration.
            item.Click += (_, _) => workspace.MoveRuleToSection(editor, section);
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());

        var newSectionItem = new MenuItem
        {
            Header = LedWorkspaceStrings.RuleBody_NewSection_MenuItem,
            Icon = new SymbolIcon { Symbol = SymbolRegular.Add20 },
        };
        newSectionItem.Click += (_, _) => workspace.MoveRuleToNewSection(editor);
        menu.Items.Add(newSectionItem);

        // The menu is stored before it opens, so other code in the assembly can reach the menu
        // that is showing.
        MoveToSectionMenu = menu;
        menu.IsOpen = true;
    }
}
