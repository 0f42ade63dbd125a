/*
 * Hosts an editable condition tree whose root is the Condition dependency property, which binds
 * two-way by default. Button clicks and requests bubbling up from child blocks reshape the tree.
 * Adding turns a single condition into an AND group, and the NOT action toggles a wrapper.
 * Removing or unwrapping acts either on the root or, through FindGroupOf and ReplaceChild, on the
 * group that holds the sender's child. While the root is a group, its Conditions collection is
 * watched so that a group left with one child or none collapses. Each root change refreshes which
 * panels show, and edits notify listeners through the bubbling ConditionChanged routed event.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Editor;
using SimOs.Models;
using System.Windows;
using System.Windows.Controls;
using PropertyMetadata = System.Windows.PropertyMetadata;

namespace SimOs.Controls.Designer;

public partial class ConditionBuilderControl : UserControl {
    /// <summary>
    /// The control writes this only through SetCurrentValue, so an existing binding stays in place.
    /// Each change runs OnConditionChanged, which moves the children subscription to the new root
    /// and refreshes visibility.
    /// </summary>
    public static readonly DependencyProperty ConditionProperty =
        DependencyProperty.Register(nameof(Condition), typeof(EditableConditionExpression), typeof(ConditionBuilderControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnConditionChanged));

    public static readonly DependencyProperty PropertyRegistryProperty =
        DependencyProperty.Register(nameof(PropertyRegistry), typeof(PropertyRegistry), typeof(ConditionBuilderControl), new PropertyMetadata(null));

    public static readonly DependencyProperty NumericLookupProperty =
        DependencyProperty.Register(nameof(NumericLookup), typeof(Func<string, double?>), typeof(ConditionBuilderControl), new PropertyMetadata(null));

    public static readonly DependencyProperty StringLookupProperty =
        DependencyProperty.Register(nameof(StringLookup), typeof(Func<string, string>), typeof(ConditionBuilderControl), new PropertyMetadata(null));

    public static readonly DependencyProperty MeasurementPreferencesProperty =
        DependencyProperty.Register(nameof(MeasurementPreferences), typeof(MeasurementPreferences), typeof(ConditionBuilderControl), new PropertyMetadata(default(MeasurementPreferences)));

    public static readonly RoutedEvent ConditionChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(ConditionChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ConditionBuilderControl));

    public ConditionBuilderControl() {
        InitializeComponent();
        // Visibility of the add-first button and the single-condition toolbar depends on
        // IsEnabled, so it is recomputed when that changes. The direct call below sets the initial
        // state, when Condition is still null.
        IsEnabledChanged += (_, _) => UpdateVisualState();
        UpdateVisualState();
    }

    public EditableConditionExpression? Condition {
        get => (EditableConditionExpression?)GetValue(ConditionProperty);
        set => SetValue(ConditionProperty, value);
    }

    public PropertyRegistry? PropertyRegistry {
        get => (PropertyRegistry?)GetValue(PropertyRegistryProperty);
        set => SetValue(PropertyRegistryProperty, value);
    }

    public Func<string, double?>? NumericLookup {
        get => (Func<string, double?>?)GetValue(NumericLookupProperty);
        set => SetValue(NumericLookupProperty, value);
    }

    public Func<string, string>? StringLookup {
        get => (Func<string, string>?)GetValue(StringLookupProperty);
        set => SetValue(StringLookupProperty, value);
    }

    public MeasurementPreferences MeasurementPreferences {
        get => (MeasurementPreferences)GetValue(MeasurementPreferencesProperty);
        set => SetValue(MeasurementPreferencesProperty, value);
    }

    public event RoutedEventHandler ConditionChanged {
        add => AddHandler(ConditionChangedEvent, value);
        remove => RemoveHandler(ConditionChangedEvent, value);
    }

    private static void OnConditionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is ConditionBuilderControl control) {
            control.UpdateVisualState();

            // Only a compound root is watched, so edits inside its Conditions collection reach
            // OnCompoundChildrenChanged. The old root's handler is removed so that a replaced
            // group no longer drives this control.
            if (e.NewValue is EditableCompoundCondition newCompound) {
                newCompound.Conditions.CollectionChanged += control.OnCompoundChildrenChanged;
            }

            if (e.OldValue is EditableCompoundCondition oldCompound) {
                oldCompound.Conditions.CollectionChanged -= control.OnCompoundChildrenChanged;
            }
        }
    }

    private void OnCompoundChildrenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
        // When a compound node shrinks to one child, auto-collapse it to avoid leaving
        // a single-item redundant group.
        if (Condition is EditableCompoundCondition compound) {
            int count = compound.Conditions.Count;

            // With no children left, the root becomes null and the empty state shows.
            if (count == 0) {
                SetCurrentValue(ConditionProperty, null);
                RaiseConditionChanged();
                return;
            }

            // With one child left, that child becomes the root. For example, AND[A, B] with B
            // removed becomes A. The handler is detached before the swap so the old group stops
            // notifying this control.
            if (count == 1) {
                EditableConditionExpression singleChild = compound.Conditions[0];
                compound.Conditions.CollectionChanged -= OnCompoundChildrenChanged;
                SetCurrentValue(ConditionProperty, singleChild);

                RaiseConditionChanged();
                return;
            }
        }

        // Any other change, such as a third child being added, keeps the group and only notifies
        // listeners.
        RaiseConditionChanged();
    }

    private void UpdateVisualState() {
        bool hasCondition = Condition != null;

        // Exactly one of the condition presenter and the empty-state panel is visible. The
        // add-first button depends only on IsEnabled, not on whether a condition exists.
        ConditionPresenter.SetCurrentValue(VisibilityProperty, hasCondition ? Visibility.Visible : Visibility.Collapsed);
        EmptyState.SetCurrentValue(VisibilityProperty, hasCondition ? Visibility.Collapsed : Visibility.Visible);
        AddFirstConditionButton.SetCurrentValue(VisibilityProperty, IsEnabled ? Visibility.Visible : Visibility.Collapsed);

        // Shown only when the control is enabled and the root is a plain simple condition, not a
        // group or a NOT.
        Visibility toolbarVisibility = IsEnabled && Condition is EditableSimpleCondition
            ? Visibility.Visible
            : Visibility.Collapsed;
        SingleConditionToolbar.SetCurrentValue(VisibilityProperty, toolbarVisibility);
    }

    private void OnAddFirstConditionClick(object sender, RoutedEventArgs e) {
        SetCurrentValue(ConditionProperty, new EditableSimpleCondition());
        RaiseConditionChanged();
    }

    private void OnAddAndConditionClick(object sender, RoutedEventArgs e) {
        AddCondition();
    }

    private void OnWrapInNotClick(object sender, RoutedEventArgs e) {
        WrapInNot();
    }

    private void OnRootRemoveRequested(object sender, RoutedEventArgs e) {
        // If this was the only condition, clear it
        SetCurrentValue(ConditionProperty, null);
        RaiseConditionChanged();
        // Marking the bubbling request handled stops ancestors from acting on it again.
        e.Handled = true;
    }

    private void OnRootUnwrapRequested(object sender, RoutedEventArgs e) {
        // Only a NOT block that has an inner condition unwraps. An empty NOT stays as it is, but
        // the request is still marked handled.
        if (sender is NotConditionBlock { Condition: EditableNotCondition notCondition } && notCondition.Inner != null) {
            SetCurrentValue(ConditionProperty, notCondition.Inner);
            RaiseConditionChanged();
        }
        e.Handled = true;
    }

    private void OnRootWrapInNotRequested(object sender, RoutedEventArgs e) {
        WrapInNot();
        e.Handled = true;
    }

    /// <summary>
    /// The group's add: the top group goes through AddCondition, a nested group gets a blank child
    /// of its own.
    /// </summary>
    private void OnAddToGroupClick(object sender, RoutedEventArgs e) {
        // A sender whose DataContext is not a group, or is the root group itself, falls back to
        // AddCondition.
        if (sender is FrameworkElement { DataContext: EditableCompoundCondition group } && group != Condition) {
            group.Conditions.Add(new EditableSimpleCondition());
            RaiseConditionChanged();
        } else {
            AddCondition();
        }
    }

    /// <summary>
    /// Takes only the sender's child out of its group, not the whole condition.
    /// </summary>
    private void OnChildRemoveRequested(object sender, RoutedEventArgs e) {
        // If the child is not found inside any group, for example because it is the root itself,
        // nothing is removed.
        if (sender is FrameworkElement { DataContext: EditableConditionExpression child } && FindGroupOf(Condition, child) is { } group) {
            ReplaceChild(group, child, null);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Toggles negation of the sender's child in its group, as WrapInNot does for the whole
    /// condition: a NOT with an inner condition is replaced by it, anything else is wrapped.
    /// </summary>
    private void OnChildWrapInNotRequested(object sender, RoutedEventArgs e) {
        if (sender is FrameworkElement { DataContext: EditableConditionExpression child } && FindGroupOf(Condition, child) is { } group) {
            // For a NOT with no inner condition the replacement is null. The check below then
            // leaves the child in place instead of letting ReplaceChild remove it.
            var replacement = child is EditableNotCondition notChild ? notChild.Inner : new EditableNotCondition { Inner = child };
            if (replacement != null) {
                ReplaceChild(group, child, replacement);
            }
        }
        e.Handled = true;
    }

    private void OnChildUnwrapRequested(object sender, RoutedEventArgs e) {
        // The pattern needs a non-null Inner, so an empty NOT child is left alone.
        if (sender is NotConditionBlock { Condition: { Inner: { } inner } notCondition } && FindGroupOf(Condition, notCondition) is { } group) {
            ReplaceChild(group, notCondition, inner);
        }
        e.Handled = true;
    }

    /// <summary>
    /// The group that directly holds child, searched through nested groups and NOT blocks.
    /// </summary>
    private static EditableCompoundCondition? FindGroupOf(EditableConditionExpression? node, EditableConditionExpression child) => node switch {
        EditableCompoundCondition group when group.Conditions.Contains(child) => group,
        EditableCompoundCondition group => group.Conditions.Select(c => FindGroupOf(c, child)).FirstOrDefault(g => g != null),
        EditableNotCondition notCondition => FindGroupOf(notCondition.Inner, child),
        _ => null,
    };

    /// <summary>
    /// Replaces child in group, or removes it when replacement is null. The top group's changes
    /// raise ConditionChanged through OnCompoundChildrenChanged (which may collapse the group), so
    /// only a nested group's change raises it here. A nested group in a group collapses the same
    /// way: with no children left it leaves its parent, with one it is replaced by that child.
    /// </summary>
    private void ReplaceChild(EditableCompoundCondition group, EditableConditionExpression child, EditableConditionExpression? replacement) {
        // This is computed before the edit because removing a child from the root can collapse it
        // through OnCompoundChildrenChanged, which changes Condition.
        bool nested = group != Condition;
        if (replacement == null) {
            group.Conditions.Remove(child);
        } else {
            group.Conditions[group.Conditions.IndexOf(child)] = replacement;
        }
        // Example: root AND[A, OR[B, C]] with B removed leaves OR[C]. Its parent is the root, so
        // the recursive call replaces OR with C, giving AND[A, C], and the root's
        // CollectionChanged raises the event. An emptied group gets a null replacement from
        // FirstOrDefault and is removed from its parent.
        if (nested && group.Conditions.Count < 2 && FindGroupOf(Condition, group) is { } parent) {
            ReplaceChild(parent, group, group.Conditions.FirstOrDefault());
        } else if (nested) {
            // A nested group's collection is not watched, so this is the only notification for a
            // change that leaves it with two or more children.
            RaiseConditionChanged();
        }
    }

    public void AddCondition() {
        if (Condition == null) {
            SetCurrentValue(ConditionProperty, new EditableSimpleCondition());
        } else if (Condition is EditableSimpleCondition simple) {
            var compound = new EditableCompoundCondition { Logic = LogicOp.And };
            compound.Conditions.Add(simple);
            compound.Conditions.Add(new EditableSimpleCondition());
            SetCurrentValue(ConditionProperty, compound);
        } else if (Condition is EditableCompoundCondition compound) {
            // Adding to the root group also fires OnCompoundChildrenChanged, which raises the
            // event too.
            compound.Conditions.Add(new EditableSimpleCondition());
        }
        RaiseConditionChanged();
    }

    public void WrapInNot() {
        // Acts as a toggle: a NOT root is replaced by its inner condition. An empty NOT is left
        // unchanged and raises no event.
        if (Condition is EditableNotCondition notCondition) {
            // Unwrap
            if (notCondition.Inner != null) {
                SetCurrentValue(ConditionProperty, notCondition.Inner);
                RaiseConditionChanged();
            }
        } else if (Condition is not EditableNotCondition) {
            // With no condition yet, a blank simple condition is wrapped so the NOT has something
            // to negate.
            EditableConditionExpression inner = Condition ?? new EditableSimpleCondition();
            var wrapped = new EditableNotCondition { Inner = inner };
            SetCurrentValue(ConditionProperty, wrapped);
            RaiseConditionChanged();
        }
    }

    private void RaiseConditionChanged() {
        // The event's source is this control, so listeners see the builder rather than the child
        // block that made the request.
        RaiseEvent(new RoutedEventArgs(ConditionChangedEvent, this));
    }
}
