/*
 * Edits and displays a NOT condition: the bound EditableNotCondition's Inner is shown in
 * InnerPresenter, and the display is kept in step by moving a PropertyChanged subscription
 * whenever Condition is replaced. Button clicks, and requests bubbling up from a nested block,
 * either become this block's own bubbling RemoveRequested, UnwrapRequested and WrapInNotRequested
 * events or are resolved here by rewriting Inner. A LiveStatusTicker is created on Loaded and
 * disposed on Unloaded, and it drives EvaluateLiveStatus. That method evaluates the whole NOT
 * condition against the NumericLookup and StringLookup delegates and publishes the outcome through
 * IsConditionMet and LiveStatusText.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PropertyMetadata = System.Windows.PropertyMetadata;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Editor;
using Wpf.Ui.Controls;

namespace SimOs.Controls.Designer;

/// <summary>
/// A block control for NOT conditions. Renders "NOT: [inner condition]" with an Unwrap button.
/// </summary>
public partial class NotConditionBlock : UserControl
{
    /// <summary>
    /// Each change runs OnConditionChanged, which moves the PropertyChanged subscription from the
    /// old condition to the new one and refreshes the inner display.
    /// </summary>
    public static readonly DependencyProperty ConditionProperty = DependencyProperty.Register(
        nameof(Condition), typeof(EditableNotCondition), typeof(NotConditionBlock),
        new PropertyMetadata(null, OnConditionChanged));

    public static readonly DependencyProperty PropertyRegistryProperty = DependencyProperty.Register(
        nameof(PropertyRegistry), typeof(PropertyRegistry), typeof(NotConditionBlock),
        new PropertyMetadata(null));

    public static readonly DependencyProperty NumericLookupProperty = DependencyProperty.Register(
        nameof(NumericLookup), typeof(Func<string, double?>), typeof(NotConditionBlock),
        new PropertyMetadata(null));

    public static readonly DependencyProperty StringLookupProperty = DependencyProperty.Register(
        nameof(StringLookup), typeof(Func<string, string>), typeof(NotConditionBlock),
        new PropertyMetadata(null));

    public static readonly DependencyProperty MeasurementPreferencesProperty = DependencyProperty.Register(
        nameof(MeasurementPreferences), typeof(SimOs.Models.MeasurementPreferences), typeof(NotConditionBlock),
        new PropertyMetadata(default(SimOs.Models.MeasurementPreferences)));

    public static readonly DependencyProperty IsConditionMetProperty = DependencyProperty.Register(
        nameof(IsConditionMet), typeof(bool), typeof(NotConditionBlock),
        new PropertyMetadata(false));

    public static readonly DependencyProperty LiveStatusTextProperty = DependencyProperty.Register(
        nameof(LiveStatusText), typeof(string), typeof(NotConditionBlock),
        new PropertyMetadata(string.Empty));

    public static readonly RoutedEvent RemoveRequestedEvent = EventManager.RegisterRoutedEvent(
        nameof(RemoveRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotConditionBlock));

    public static readonly RoutedEvent UnwrapRequestedEvent = EventManager.RegisterRoutedEvent(
        nameof(UnwrapRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotConditionBlock));

    public static readonly RoutedEvent WrapInNotRequestedEvent = EventManager.RegisterRoutedEvent(
        nameof(WrapInNotRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotConditionBlock));

    /// <summary>
    /// Null while the block is unloaded; the block owns the ticker and disposes it on Unloaded or
    /// before creating a replacement.
    /// </summary>
    private LiveStatusTicker? _statusTimer;

    public NotConditionBlock()
    {
        this.InitializeComponent();

        // Evaluation is tied to Loaded and Unloaded, so a block taken out of the visual tree
        // disposes its ticker.
        this.Loaded += (_, _) =>
        {
            this.StartStatusTimer();
        };

        this.Unloaded += (_, _) =>
        {
            this.StopStatusTimer();
        };
    }

    #region Dependency Properties

    public EditableNotCondition? Condition
    {
        get => (EditableNotCondition?)this.GetValue(ConditionProperty);
        set => this.SetValue(ConditionProperty, value);
    }

    public PropertyRegistry? PropertyRegistry
    {
        get => (PropertyRegistry?)this.GetValue(PropertyRegistryProperty);
        set => this.SetValue(PropertyRegistryProperty, value);
    }

    public Func<string, double?>? NumericLookup
    {
        get => (Func<string, double?>?)this.GetValue(NumericLookupProperty);
        set => this.SetValue(NumericLookupProperty, value);
    }

    public Func<string, string>? StringLookup
    {
        get => (Func<string, string>?)this.GetValue(StringLookupProperty);
        set => this.SetValue(StringLookupProperty, value);
    }

    public SimOs.Models.MeasurementPreferences MeasurementPreferences
    {
        get => (SimOs.Models.MeasurementPreferences)this.GetValue(MeasurementPreferencesProperty);
        set => this.SetValue(MeasurementPreferencesProperty, value);
    }

    public bool IsConditionMet
    {
        get => (bool)this.GetValue(IsConditionMetProperty);
        set => this.SetValue(IsConditionMetProperty, value);
    }

    public string LiveStatusText
    {
        get => (string)this.GetValue(LiveStatusTextProperty);
        set => this.SetValue(LiveStatusTextProperty, value);
    }

    #endregion

    #region Routed Events

    public event RoutedEventHandler RemoveRequested
    {
        add => this.AddHandler(NotConditionBlock.RemoveRequestedEvent, value);
        remove => this.RemoveHandler(NotConditionBlock.RemoveRequestedEvent, value);
    }

    public event RoutedEventHandler UnwrapRequested
    {
        add => this.AddHandler(NotConditionBlock.UnwrapRequestedEvent, value);
        remove => this.RemoveHandler(NotConditionBlock.UnwrapRequestedEvent, value);
    }

    public event RoutedEventHandler WrapInNotRequested
    {
        add => this.AddHandler(NotConditionBlock.WrapInNotRequestedEvent, value);
        remove => this.RemoveHandler(NotConditionBlock.WrapInNotRequestedEvent, value);
    }

    #endregion

    #region Condition Change Handling

    /// <summary>
    /// Unsubscribing from the old condition keeps a replaced condition from still driving this
    /// block's presenter. Setting Condition to null only unsubscribes, and it clears the
    /// presenter's content.
    /// </summary>
    private static void OnConditionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not NotConditionBlock block)
        {
            return;
        }

        if (e.OldValue is EditableNotCondition oldCondition)
        {
            oldCondition.PropertyChanged -= block.OnConditionPropertyChanged;
        }

        if (e.NewValue is EditableNotCondition newCondition)
        {
            newCondition.PropertyChanged += block.OnConditionPropertyChanged;
        }

        block.SyncInnerPresenter();
    }

    private void OnConditionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditableNotCondition.Inner))
        {
            this.SyncInnerPresenter();
        }
    }

    private void SyncInnerPresenter()
    {
        // SetCurrentValue rather than SetValue changes the shown inner condition without replacing
        // any binding set on the presenter's Content.
        this.InnerPresenter.SetCurrentValue(ContentPresenter.ContentProperty, this.Condition?.Inner);
    }

    #endregion

    #region Event Handlers

    private void OnUnwrapClick(object sender, RoutedEventArgs e)
    {
        this.RaiseEvent(new RoutedEventArgs(NotConditionBlock.UnwrapRequestedEvent, this));
    }

    /// <summary>
    /// Removing the inner condition removes this NOT with it: the request is passed up as this
    /// block's own, and the inner condition is left in place.
    /// </summary>
    private void OnInnerRemoveRequested(object sender, RoutedEventArgs e)
    {
        this.RaiseEvent(new RoutedEventArgs(NotConditionBlock.RemoveRequestedEvent, this));
        // Marking the inner request handled stops it bubbling further, so ancestors see only this
        // block's RemoveRequested.
        e.Handled = true;
    }

    /// <summary>
    /// Collapses a nested NOT when the child's Unwrap is used. If this block is NOT(NOT(X)) and
    /// sender is the child block, Inner becomes X and this block shows NOT(X). When sender is not a
    /// NotConditionBlock, or the child's Inner is null, Condition is left unchanged, but the
    /// request is still marked handled.
    /// </summary>
    private void OnInnerUnwrapRequested(object sender, RoutedEventArgs e)
    {
        if (this.Condition is not null)
        {
            var child = sender is NotConditionBlock childBlock
                ? childBlock.Condition?.Inner
                : null;

            if (child is not null)
            {
                this.Condition.Inner = child;
            }
        }

        e.Handled = true;
    }

    private void OnWrapInNotClick(object sender, RoutedEventArgs e)
    {
        this.RaiseEvent(new RoutedEventArgs(NotConditionBlock.WrapInNotRequestedEvent, this));
    }

    /// <summary>
    /// Toggles a NOT around the inner condition. Example: with this block as NOT(A &gt; 5), the
    /// inner becomes NOT(A &gt; 5), so the whole reads NOT(NOT(A &gt; 5)). A second request
    /// collapses the inner back to A &gt; 5.
    /// </summary>
    private void OnInnerWrapInNotRequested(object sender, RoutedEventArgs e)
    {
        var inner = this.Condition?.Inner;
        // With no inner condition the method returns before setting Handled, so the request keeps
        // bubbling to ancestors.
        if (inner is null)
        {
            return;
        }

        // An inner NOT whose own Inner is null matches neither branch, so nothing changes, yet the
        // request is still marked handled below.
        if (inner is EditableNotCondition innerNot
            && innerNot.Inner is not null)
        {
            // NOT(NOT(X)) → X
            this.Condition!.Inner = innerNot.Inner;
        }
        else if (inner is not EditableNotCondition)
        {
            // Wrap in NOT: X → NOT(X)
            this.Condition!.Inner = new EditableNotCondition { Inner = inner };
        }

        e.Handled = true;
    }

    #endregion

    #region Live Status

    private void StartStatusTimer()
    {
        // Disposing any existing ticker first means a repeated Loaded replaces the earlier ticker
        // instead of leaving it alive.
        this._statusTimer?.Dispose();
        this._statusTimer = new LiveStatusTicker(
            LiveStatusClock.GetTimeProvider(this),
            this.Dispatcher,
            this.EvaluateLiveStatus);
    }

    private void StopStatusTimer()
    {
        this._statusTimer?.Dispose();
        this._statusTimer = null;
    }

    private void EvaluateLiveStatus()
    {
        // When there is nothing to evaluate, the status text and flag are reset rather than kept
        // at their last values.
        if (this.Condition is null || this.Condition.Inner is null)
        {
            this.SetCurrentValue(LiveStatusTextProperty, string.Empty);
            this.SetCurrentValue(IsConditionMetProperty, false);
            return;
        }

        try
        {
            var domainCondition = this.Condition.ToDomain();
            // Missing lookups are replaced by delegates that answer null for every name, so the
            // evaluator is never handed a null delegate.
            var numericLookup = this.NumericLookup ?? (_ => null);
            var stringLookup = this.StringLookup ?? (_ => null);

            bool result = SimOs.Core.Conditions.ConditionEvaluator.Evaluate(domainCondition, numericLookup, stringLookup);
            this.SetCurrentValue(IsConditionMetProperty, result);
            // LiveStatusText holds the literal text "true" or "false", matching IsConditionMet.
            this.SetCurrentValue(LiveStatusTextProperty, result ? "true" : "false");
        }
        catch
        {
            // A failure in conversion or evaluation is shown the same way as having no inner
            // condition.
            this.SetCurrentValue(LiveStatusTextProperty, string.Empty);
            this.SetCurrentValue(IsConditionMetProperty, false);
        }
    }

    #endregion
}
