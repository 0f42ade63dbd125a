/*
 * A WPF editor block for one simple condition, made of a property picker, an operator list,
 * numeric or string threshold inputs, a percent/fraction toggle and a live status line. When
 * Condition, PropertyRegistry or MeasurementPreferences change, SyncFromModel pushes model values
 * into the child controls while _isSyncingFromModel is set, so the change handlers don't write
 * those values back. User edits go through the handlers, which convert shown numbers to stored
 * ones before writing to Condition. A ticker created on Loaded and disposed on Unloaded
 * re-evaluates the condition through the lookups on each tick. Remove and wrap-in-NOT requests
 * bubble up as routed events for an ancestor to handle.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Editor;
using SimOs.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using PropertyMetadata = SimOs.Core.Dashboard.Data.PropertyMetadata;

namespace SimOs.Controls.Designer
{
    public partial class SimpleConditionBlock : UserControl
    {
        /// <summary>
        /// Any new Condition value triggers a full resync of the child controls. A null value
        /// leaves the controls showing whatever they showed before.
        /// </summary>
        public static readonly DependencyProperty ConditionProperty =
            DependencyProperty.Register(nameof(Condition), typeof(EditableSimpleCondition),
                typeof(SimpleConditionBlock), new System.Windows.PropertyMetadata(null, OnConditionChanged));

        /// <summary>
        /// Metadata from this registry decides numeric versus string inputs, the unit label and the
        /// notation toggle. A change resyncs only when a Condition is already set.
        /// </summary>
        public static readonly DependencyProperty PropertyRegistryProperty =
            DependencyProperty.Register(nameof(PropertyRegistry), typeof(PropertyRegistry),
                typeof(SimpleConditionBlock), new System.Windows.PropertyMetadata(null, OnPropertyRegistryChanged));

        /// <summary>
        /// Has no change callback because it is read on every status tick. A null lookup is treated
        /// as one that returns null for every property name.
        /// </summary>
        public static readonly DependencyProperty NumericLookupProperty =
            DependencyProperty.Register(nameof(NumericLookup), typeof(Func<string, double?>),
                typeof(SimpleConditionBlock), new System.Windows.PropertyMetadata(null));

        public static readonly DependencyProperty StringLookupProperty =
            DependencyProperty.Register(nameof(StringLookup), typeof(Func<string, string?>),
                typeof(SimpleConditionBlock), new System.Windows.PropertyMetadata(null));

        /// <summary>
        /// Drives unit conversion of shown thresholds, so a change resyncs the controls and values
        /// are redisplayed in the new units.
        /// </summary>
        public static readonly DependencyProperty MeasurementPreferencesProperty =
            DependencyProperty.Register(nameof(MeasurementPreferences), typeof(MeasurementPreferences),
                typeof(SimpleConditionBlock), new System.Windows.PropertyMetadata(default(MeasurementPreferences),
                    OnMeasurementPreferencesChanged));

        /// <summary>
        /// Written by EvaluateLiveStatus with SetCurrentValue, which keeps any binding on this
        /// property in place.
        /// </summary>
        public static readonly DependencyProperty IsConditionMetProperty =
            DependencyProperty.Register(nameof(IsConditionMet), typeof(bool),
                typeof(SimpleConditionBlock), new System.Windows.PropertyMetadata(false));

        public static readonly DependencyProperty LiveStatusTextProperty =
            DependencyProperty.Register(nameof(LiveStatusText), typeof(string),
                typeof(SimpleConditionBlock), new System.Windows.PropertyMetadata(string.Empty));

        /// <summary>
        /// Both request events bubble with this block as the source, so one handler on a container
        /// can serve many blocks.
        /// </summary>
        public static readonly RoutedEvent RemoveRequestedEvent =
            EventManager.RegisterRoutedEvent("RemoveRequested", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SimpleConditionBlock));

        public static readonly RoutedEvent WrapInNotRequestedEvent =
            EventManager.RegisterRoutedEvent("WrapInNotRequested", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(SimpleConditionBlock));

        /// <summary>
        /// True while code is writing into the child controls. Every user-edit handler returns
        /// early while it is set, so programmatic updates never loop back into the model.
        /// </summary>
        private bool _isSyncingFromModel;
        private LiveStatusTicker? _statusTimer;

        public SimpleConditionBlock()
        {
            InitializeComponent();
            // Loaded can fire more than once, so StartStatusTimer disposes any earlier ticker
            // before creating a new one.
            Loaded += (_, _) => StartStatusTimer();
            Unloaded += (_, _) => StopStatusTimer();
        }

        public EditableSimpleCondition? Condition
        {
            get => (EditableSimpleCondition?)GetValue(ConditionProperty);
            set => SetValue(ConditionProperty, value);
        }

        public PropertyRegistry? PropertyRegistry
        {
            get => (PropertyRegistry?)GetValue(PropertyRegistryProperty);
            set => SetValue(PropertyRegistryProperty, value);
        }

        public Func<string, double?>? NumericLookup
        {
            get => (Func<string, double?>?)GetValue(NumericLookupProperty);
            set => SetValue(NumericLookupProperty, value);
        }

        public Func<string, string?>? StringLookup
        {
            get => (Func<string, string?>?)GetValue(StringLookupProperty);
            set => SetValue(StringLookupProperty, value);
        }

        public MeasurementPreferences MeasurementPreferences
        {
            get => (MeasurementPreferences)GetValue(MeasurementPreferencesProperty);
            set => SetValue(MeasurementPreferencesProperty, value);
        }

        public bool IsConditionMet
        {
            get => (bool)GetValue(IsConditionMetProperty);
            set => SetValue(IsConditionMetProperty, value);
        }

        public string LiveStatusText
        {
            get => (string)GetValue(LiveStatusTextProperty);
            set => SetValue(LiveStatusTextProperty, value);
        }

        public event RoutedEventHandler RemoveRequested
        {
            add => AddHandler(RemoveRequestedEvent, value);
            remove => RemoveHandler(RemoveRequestedEvent, value);
        }

        public event RoutedEventHandler WrapInNotRequested
        {
            add => AddHandler(WrapInNotRequestedEvent, value);
            remove => RemoveHandler(WrapInNotRequestedEvent, value);
        }

        private static void OnConditionChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is SimpleConditionBlock control)
                control.SyncFromModel();
        }

        /// <summary>
        /// Rebuilds every input from the current Condition. A property with no metadata is treated
        /// as numeric.
        /// </summary>
        private void SyncFromModel()
        {
            var condition = Condition;
            if (condition == null)
                return;

            _isSyncingFromModel = true;
            try
            {
                // Because the guard flag is set, OnPropertySelected ignores this change and does
                // not clear the thresholds.
                PropertyPicker.SetCurrentValue(PropertyPickerControl.SelectedPropertyNameProperty, condition.Property);
                var meta = PropertyRegistry?.GetMetadata(condition.Property);
                var isNumeric = meta?.IsNumeric ?? true;

                // The operator list must be filled before selection, because the selected item has
                // to be among the ComboBox items.
                PopulateOperators(isNumeric);
                SelectOperator(condition.Operator);
                UpdateInputVisibility(isNumeric, condition.Operator);
                // The unit label is set before ShowThresholds, because a unit returned by the
                // display conversion there replaces the text set here.
                UpdateUnitLabel(meta);

                ShowThresholds(meta, condition);
                UpdateNotationToggle(meta, isNumeric, condition.Operator);

                StringThresholdBox.SetCurrentValue(System.Windows.Controls.TextBox.TextProperty,
                    condition.StringThreshold ?? string.Empty);
            }
            finally
            {
                _isSyncingFromModel = false;
            }
        }

        /// <summary>
        /// Handles a user-picked property. The old metadata is read before Condition.Property is
        /// overwritten, so the old and new dimensions can be compared when deciding which
        /// thresholds to keep.
        /// </summary>
        private void OnPropertySelected(object sender, RoutedEventArgs e)
        {
            if (_isSyncingFromModel || Condition == null)
                return;

            var previousMeta = PropertyRegistry?.GetMetadata(Condition.Property);
            var selectedProperty = PropertyPicker.SelectedPropertyName;
            Condition.Property = selectedProperty ?? string.Empty;
            var meta = PropertyRegistry?.GetMetadata(selectedProperty ?? string.Empty);
            var isNumeric = meta?.IsNumeric ?? true;
            PopulateOperators(isNumeric);

            // If the current operator is not offered for the new value type, the condition falls
            // back to the first operator in the list.
            var validOps = OperatorHelper.GetOperatorsForType(isNumeric);
            if (!validOps.Contains(Condition.Operator))
                Condition.Operator = validOps[0];

            // Switching between two numeric properties of the same dimension keeps the numeric
            // thresholds. Any other switch drops values that no longer apply.
            ClearInactiveThreshold(isNumeric, previousMeta?.Dimension, meta?.Dimension);
            // A percent/fraction choice only makes sense for notation-stored properties, so it is
            // dropped when the new property has none.
            if (meta?.StoredNotation == null)
                Condition.NumericThresholdNotation = null;
            SelectOperator(Condition.Operator);
            UpdateInputVisibility(isNumeric, Condition.Operator);
            UpdateUnitLabel(meta);
            ShowThresholds(meta, Condition);
            UpdateNotationToggle(meta, isNumeric, Condition.Operator);
        }

        /// <summary>
        /// The guard flag is saved and restored instead of reset to false, because this also runs
        /// inside SyncFromModel. When called with the flag already true, it is still true on exit.
        /// </summary>
        private void ShowThresholds(PropertyMetadata? meta, EditableSimpleCondition condition)
        {
            var wasSyncing = _isSyncingFromModel;
            _isSyncingFromModel = true;
            try
            {
                (var start, var unit) = ToShownThreshold(meta, condition.NumericThreshold);
                // Only the unit-conversion path returns a unit. On the notation path the unit is
                // null, so the label keeps what UpdateUnitLabel set.
                if (unit != null)
                {
                    UnitLabel.SetCurrentValue(System.Windows.Controls.TextBlock.TextProperty, unit);
                    UnitLabel.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Visible);
                }
                NumericThresholdBox.SetCurrentValue(NumberBox.ValueProperty, start);
                // The end value is converted on its own, and its unit is discarded because the
                // start value already provided the label text.
                NumericThresholdEndBox.SetCurrentValue(NumberBox.ValueProperty,
                    ToShownThreshold(meta, condition.NumericThresholdEnd).Value);
                StringThresholdBox.SetCurrentValue(System.Windows.Controls.TextBox.TextProperty,
                    condition.StringThreshold ?? string.Empty);
            }
            finally
            {
                _isSyncingFromModel = wasSyncing;
            }
        }

        /// <summary>
        /// Converts a stored threshold to the form shown in the boxes. Properties without a stored
        /// notation go through measurement-unit conversion. Notation-stored properties convert
        /// between the stored notation and the one shown, and a null stored value stays null.
        /// </summary>
        private (double? Value, string? Unit) ToShownThreshold(PropertyMetadata? meta, double? stored)
        {
            if (meta?.StoredNotation == null)
                return RuleThresholdDisplay.ToDisplay(meta, stored, MeasurementPreferences);

            return (stored is { } value
                ? ThresholdNotations.ToShown(meta, value, ShownNotation(meta))
                : null, null);
        }

        /// <summary>
        /// The condition's own notation choice wins, so a property stored as a fraction is shown as
        /// a fraction until the user picks percent.
        /// </summary>
        private ThresholdNotation? ShownNotation(PropertyMetadata? meta)
        {
            return Condition?.NumericThresholdNotation
                ?? meta?.StoredNotation;
        }

        /// <summary>
        /// Shared by both notation options, with the sender deciding which was picked. Only the
        /// shown notation changes: the stored number stays as it is and is redisplayed in the
        /// chosen form.
        /// </summary>
        private void OnNotationChecked(object sender, RoutedEventArgs e)
        {
            if (_isSyncingFromModel || Condition == null)
                return;
            var meta = PropertyRegistry?.GetMetadata(Condition.Property);
            if (meta?.StoredNotation == null)
                return;
            Condition.NumericThresholdNotation = ReferenceEquals(sender, PercentNotationOption)
                ? ThresholdNotation.Percent : ThresholdNotation.Fraction;
            ShowThresholds(meta, Condition);
        }

        /// <summary>
        /// A numeric property clears the string threshold, and also the numeric ones when the
        /// dimension changes. A string property clears both numeric thresholds. Two null dimensions
        /// count as equal, so the numbers are kept.
        /// </summary>
        private void ClearInactiveThreshold(
            bool isNumeric,
            MeasurementDimension? previousDimension,
            MeasurementDimension? newDimension)
        {
            if (Condition == null)
                return;

            if (isNumeric)
            {
                Condition.StringThreshold = null;
                if (previousDimension != newDimension)
                {
                    Condition.NumericThreshold = null;
                    Condition.NumericThresholdEnd = null;
                }
            }
            else
            {
                Condition.NumericThreshold = null;
                Condition.NumericThresholdEnd = null;
            }
        }

        private static void OnPropertyRegistryChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is SimpleConditionBlock control && control.Condition != null)
                control.SyncFromModel();
        }

        private static void OnMeasurementPreferencesChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is SimpleConditionBlock control && control.Condition != null)
                control.SyncFromModel();
        }

        /// <summary>
        /// Changing the operator only changes which inputs are visible. Values in boxes that become
        /// hidden stay on the condition.
        /// </summary>
        private void OnOperatorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSyncingFromModel || Condition == null)
                return;
            if (OperatorCombo.SelectedItem is not ComparisonOp op)
                return;
            Condition.Operator = op;
            var meta = PropertyRegistry?.GetMetadata(Condition.Property);
            var isNumeric = meta?.IsNumeric ?? true;
            UpdateInputVisibility(isNumeric, op);
            UpdateNotationToggle(meta, isNumeric, op);
        }

        /// <summary>
        /// The box holds the shown value, so it is converted back to the stored form before being
        /// written to the model.
        /// </summary>
        private void OnNumericThresholdChanged(object sender, NumberBoxValueChangedEventArgs e)
        {
            if (_isSyncingFromModel || Condition == null)
                return;
            var meta = PropertyRegistry?.GetMetadata(Condition.Property);
            Condition.NumericThreshold = ToStoredThreshold(meta, e.NewValue);
        }

        private void OnNumericThresholdEndChanged(object sender, NumberBoxValueChangedEventArgs e)
        {
            if (_isSyncingFromModel || Condition == null)
                return;
            var meta = PropertyRegistry?.GetMetadata(Condition.Property);
            Condition.NumericThresholdEnd = ToStoredThreshold(meta, e.NewValue);
        }

        /// <summary>
        /// On the notation path this also records the notation currently shown on the condition, so
        /// the stored number and the recorded notation always match. Condition is not null here
        /// because both callers check it first.
        /// </summary>
        private double? ToStoredThreshold(PropertyMetadata? meta, double? shown)
        {
            if (meta?.StoredNotation == null)
                return RuleThresholdDisplay.ToCanonical(meta, shown, MeasurementPreferences);
            var notation = ShownNotation(meta);
            Condition!.NumericThresholdNotation = notation;
            return shown is { } value
                ? ThresholdNotations.ToStored(meta, value, notation) : null;
        }

        /// <summary>
        /// The raw text is stored as typed, so clearing the box stores an empty string, not null.
        /// </summary>
        private void OnStringThresholdChanged(object sender, TextChangedEventArgs e)
        {
            if (_isSyncingFromModel || Condition == null)
                return;
            Condition.StringThreshold = StringThresholdBox.Text;
        }

        private void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(RemoveRequestedEvent, this));
        }

        private void OnWrapInNotClick(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(WrapInNotRequestedEvent, this));
        }

        /// <summary>
        /// Replacing ItemsSource resets the selection, which is why callers then call
        /// SelectOperator.
        /// </summary>
        private void PopulateOperators(bool isNumeric)
        {
            var operators = OperatorHelper.GetOperatorsForType(isNumeric);
            OperatorCombo.SetCurrentValue(ItemsControl.ItemsSourceProperty, operators);
        }

        private void SelectOperator(ComparisonOp op)
        {
            OperatorCombo.SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, op);
        }

        /// <summary>
        /// IsNull hides every input. Between also shows the end box and its label. For example, a
        /// numeric property with Between shows the start box, the label and the end box, and
        /// collapses the string box.
        /// </summary>
        private void UpdateInputVisibility(bool isNumeric, ComparisonOp op)
        {
            var isNullCheck = op == ComparisonOp.IsNull;
            var isBetween = op == ComparisonOp.Between;

            NumericThresholdBox.SetCurrentValue(UIElement.VisibilityProperty,
                isNumeric && !isNullCheck ? Visibility.Visible : Visibility.Collapsed);
            BetweenLabel.SetCurrentValue(UIElement.VisibilityProperty,
                isNumeric && isBetween ? Visibility.Visible : Visibility.Collapsed);
            NumericThresholdEndBox.SetCurrentValue(UIElement.VisibilityProperty,
                isNumeric && isBetween ? Visibility.Visible : Visibility.Collapsed);
            StringThresholdBox.SetCurrentValue(UIElement.VisibilityProperty,
                !isNumeric && !isNullCheck ? Visibility.Visible : Visibility.Collapsed);
        }

        private void UpdateNotationToggle(PropertyMetadata? meta, bool isNumeric, ComparisonOp op)
        {
            // The percent/fraction toggle shows only for numeric properties stored as a notation,
            // and only while the operator takes a threshold.
            var show = isNumeric && meta?.StoredNotation != null && op != ComparisonOp.IsNull;
            NotationToggle.SetCurrentValue(UIElement.VisibilityProperty, show ? Visibility.Visible : Visibility.Collapsed);
            if (!show)
                return;
            // The flag is raised so that setting IsChecked here does not run OnNotationChecked and
            // write a notation back to the condition.
            var wasSyncing = _isSyncingFromModel;
            _isSyncingFromModel = true;
            try
            {
                var usesPercent = ShownNotation(meta) == ThresholdNotation.Percent;
                PercentNotationOption.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, usesPercent);
                FractionNotationOption.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, !usesPercent);
            }
            finally
            {
                _isSyncingFromModel = wasSyncing;
            }
        }

        /// <summary>
        /// A null or empty unit from the helper collapses the label instead of showing blank text.
        /// </summary>
        private void UpdateUnitLabel(PropertyMetadata? meta)
        {
            var unit = RuleThresholdUnitLabel.For(meta, MeasurementPreferences);
            if (unit is { Length: > 0 })
            {
                UnitLabel.SetCurrentValue(System.Windows.Controls.TextBlock.TextProperty, unit);
                UnitLabel.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Visible);
            }
            else
            {
                UnitLabel.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            }
        }

        private void StartStatusTimer()
        {
            _statusTimer?.Dispose();
            // Built from this element's time provider and dispatcher, and calls EvaluateLiveStatus
            // on each tick.
            _statusTimer = new LiveStatusTicker(
                LiveStatusClock.GetTimeProvider(this), Dispatcher, EvaluateLiveStatus);
        }

        private void StopStatusTimer()
        {
            _statusTimer?.Dispose();
            _statusTimer = null;
        }

        /// <summary>
        /// Each dependency property is read once into a local, so the whole tick works on one
        /// consistent snapshot. A missing condition or empty property blanks the status and reports
        /// the condition as not met.
        /// </summary>
        private void EvaluateLiveStatus()
        {
            var condition = Condition;
            var numericLookup = NumericLookup;
            var stringLookup = StringLookup;
            if (condition == null || string.IsNullOrEmpty(condition.Property))
            {
                SetCurrentValue(LiveStatusTextProperty, string.Empty);
                SetCurrentValue(IsConditionMetProperty, false);
                return;
            }

            try
            {
                // The editable condition is turned into a domain expression first. Missing lookups
                // are replaced by functions that return null, so evaluation still runs when no
                // live data is wired up.
                var expr = condition.ToDomain();
                var getNum = numericLookup ?? (_ => null);
                var getStr = stringLookup ?? (_ => null);
                var met = ConditionEvaluator.Evaluate(expr, getNum, getStr);
                SetCurrentValue(IsConditionMetProperty, met);

                // The current value is looked up again only for display, and a numeric value wins
                // over a string one. For example, a numeric 12.345 gives "Currently: 12.3.
                // Condition met", using one decimal in the current culture.
                var numVal = numericLookup?.Invoke(condition.Property);
                var strVal = stringLookup?.Invoke(condition.Property);
                var currentDisplay = (numVal.HasValue,
                    strVal) switch
                {
                    (true, _) => numVal!.Value.ToString("F1"),
                    (false, not null) => strVal,
                    _ => "unknown"
                };

                var text = "Currently: " + currentDisplay + ". Condition " + (met ? "met" : "not met");
                SetCurrentValue(LiveStatusTextProperty, text);
            }
            catch
            {
                // Any exception from conversion or evaluation, such as one from a half-edited
                // condition, blanks the status and reports not met.
                SetCurrentValue(LiveStatusTextProperty, string.Empty);
                SetCurrentValue(IsConditionMetProperty, false);
            }
        }
    }
}
