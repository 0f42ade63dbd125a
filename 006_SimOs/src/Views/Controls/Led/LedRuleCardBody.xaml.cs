using System;
using System.Windows;
using System.Windows.Controls;
using SimOs.ViewModels.Led;

namespace SimOs.Views.Controls.Led;

/// <summary>
/// Detail body of one rule: a colours/effect sidebar beside the behaviour column.
/// Owns the show-when entry on the condition sentence, the layout breakpoint, and
/// the per-LED/lights targeting drill-in.
/// </summary>
public partial class LedRuleCardBody : System.Windows.Controls.UserControl
{
    // Below this body width (the card body — not the Settings column) the rule page
    // drops to a single column: everything stacks full width, and the show-when
    // sentence wraps onto a second line.
    const double NarrowBodyWidth = 784;
    const double FieldGap = 20;
    static readonly Thickness StackedFieldMargin = new(0, 16, 0, 0);

    readonly LedRuleCard _owner;
    LedRulesWorkspaceViewModel? _ruleNameEditWorkspace;

    public LedRuleCardBody()
        : this(null)
    {
    }

    internal LedRuleCardBody(LedRuleCard? owner)
    {
        _owner = owner;
        InitializeComponent();
        AddHandler(SimOs.Views.Controls.LedEffects.GradientStopListEditor.EditStartedEvent, OnStopEditStarted);
        AddHandler(SimOs.Views.Controls.LedEffects.GradientStopListEditor.EditEndedEvent, OnStopEditEnded);
        // Collapsing the card unloads this body; release the workspace's edit batch
        // then, in case the Name box still had keyboard focus.
        Unloaded += OnBodyUnloaded;
    }

    void OnBodySizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero width (not yet measured or collapsed) keeps the wide layout; exactly 784 already
        // counts as narrow.
        var narrow = e.NewSize.Width > 0 && e.NewSize.Width <= NarrowBodyWidth;
        TopFieldsGap.SetCurrentValue(ColumnDefinition.WidthProperty,
            narrow ? new GridLength(0) : new GridLength(FieldGap));
        TopFieldsRight.SetCurrentValue(ColumnDefinition.WidthProperty,
            narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star));
        // Narrow moves the Show field under Name in row 1 and collapses the gap and right columns
        // to zero, so the first column takes the full width.
        ShowField.SetCurrentValue(Grid.ColumnProperty, narrow ? 0 : 2);
        ShowField.SetCurrentValue(Grid.RowProperty, narrow ? 1 : 0);
        ShowField.SetCurrentValue(FrameworkElement.MarginProperty,
            narrow ? StackedFieldMargin : new Thickness(0));
        // The advanced settings row follows the same breakpoint, so both sections switch layout
        // together.
        AdvancedLayout.SetCurrentValue(LedEffects.RuleSettingsRow.IsNarrowLayoutProperty, narrow);
    }

    void OnEditConditionClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LedRuleEditorViewModel rule)
        {
            rule.ShowConditionCommand.Execute(null);
        }
    }

    void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LedRuleEditorViewModel rule)
        {
            rule.ShowDetailsCommand.Execute(null);
        }
    }

    /// <summary>
    /// Gradient stop drags bubble up as routed events; each start opens one undo batch that the
    /// matching end closes.
    /// </summary>
    void OnStopEditStarted(object sender, RoutedEventArgs e)
    {
        _owner?.FindWorkspace()?.BeginRuleEdit();
    }

    void OnStopEditEnded(object sender, RoutedEventArgs e)
    {
        _owner?.FindWorkspace()?.EndRuleEdit();
    }

    void OnCustomColorEditStarted(object? sender, EventArgs e)
    {
        _owner?.FindWorkspace()?.BeginRuleEdit();
    }

    void OnCustomColorEditEnded(object? sender, EventArgs e)
    {
        _owner?.FindWorkspace()?.EndRuleEdit();
    }

    void OnRuleNameFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool focused && focused)
        {
            // Only the first focus-in opens a batch; the workspace is kept so the matching
            // EndRuleEdit goes to the same workspace even if FindWorkspace later resolves
            // differently or to null.
            if (_ruleNameEditWorkspace is null && _owner?.FindWorkspace() is { } workspace)
            {
                _ruleNameEditWorkspace = workspace;
                workspace.BeginRuleEdit();
            }
        }
        else
        {
            EndRuleNameEdit();
        }
    }

    void OnBodyUnloaded(object? sender, RoutedEventArgs e)
    {
        EndRuleNameEdit();
    }

    void EndRuleNameEdit()
    {
        // Clear the field before ending so a focus loss followed by Unloaded ends the batch once,
        // not twice.
        var workspace = _ruleNameEditWorkspace;
        _ruleNameEditWorkspace = null;
        workspace?.EndRuleEdit();
    }

    void OnEditLedsClick(object sender, RoutedEventArgs e)
    {
        _owner?.RequestEditLeds();
    }

    void OnUseWheelSelectionClick(object sender, RoutedEventArgs e)
    {
        // Needs both a rule and a workspace; with either missing the click does nothing.
        if (DataContext is LedRuleEditorViewModel rule && _owner?.FindWorkspace() is { } workspace)
        {
            workspace.UseWheelSelection(rule);
        }
    }
}
