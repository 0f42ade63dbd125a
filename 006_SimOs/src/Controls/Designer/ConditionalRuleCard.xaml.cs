/*
 * Code-behind for a designer card that edits one conditional rule. It shows summaries of the rule
 * and lets the user edit its threshold in display units. Assigning Rule moves the card's
 * PropertyChanged and ErrorsChanged subscriptions to the new rule, recomputes the operators
 * allowed for the rule's property, and re-raises every bound summary. Threshold values go through
 * ToShownThreshold and ToStoredThreshold. Percentage properties use a percent/fraction notation
 * that the rule can override, and other properties use the measurement preferences. A re-entrancy
 * flag keeps the UI's own updates to the notation toggle from being written back to the rule.
 * Errors on the rule's thresholds are reported under the card's display property names.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Models;

namespace SimOs.Controls.Designer
{
    public partial class ConditionalRuleCard : UserControl, INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// Changing this moves event subscriptions from the old rule to the new one in
        /// OnRuleChanged.
        /// </summary>
        public static readonly DependencyProperty RuleProperty =
            DependencyProperty.Register(
                nameof(Rule),
                typeof(EditableConditionalRule),
                typeof(ConditionalRuleCard),
                new System.Windows.PropertyMetadata(null, OnRuleChanged));

        /// <summary>
        /// The registry supplies the metadata that decides numeric versus string operators and the
        /// percentage notation, so a new registry recomputes both.
        /// </summary>
        public static readonly DependencyProperty PropertyRegistryProperty =
            DependencyProperty.Register(
                nameof(PropertyRegistry),
                typeof(PropertyRegistry),
                typeof(ConditionalRuleCard),
                new System.Windows.PropertyMetadata(null, OnPropertyRegistryChanged));

        /// <summary>
        /// Preferences only affect how magnitude thresholds are converted and labelled, so a change
        /// refreshes the threshold fields alone.
        /// </summary>
        public static readonly DependencyProperty MeasurementPreferencesProperty =
            DependencyProperty.Register(
                nameof(MeasurementPreferences),
                typeof(MeasurementPreferences),
                typeof(ConditionalRuleCard),
                new System.Windows.PropertyMetadata(default(MeasurementPreferences), OnMeasurementPreferencesChanged));

        /// <summary>
        /// Toggled by a header click, so the card can be collapsed without removing its rule.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(
                nameof(IsExpanded),
                typeof(bool),
                typeof(ConditionalRuleCard),
                new System.Windows.PropertyMetadata(false));

        /// <summary>
        /// The card never removes itself; it bubbles this event so a containing element can drop
        /// the rule.
        /// </summary>
        public static readonly RoutedEvent RemoveRequestedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(RemoveRequested),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(ConditionalRuleCard));

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised with the card's display property names, not the rule's, so bindings on the
        /// threshold fields pick the errors up.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        private static void OnPropertyRegistryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ConditionalRuleCard card)
            {
                card.PopulateOperators();
                card.NotifyThresholdDisplay();
            }
        }

        private static void OnMeasurementPreferencesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ConditionalRuleCard card)
            {
                card.NotifyThresholdDisplay();
            }
        }

        public PropertyRegistry PropertyRegistry
        {
            get => (PropertyRegistry)GetValue(PropertyRegistryProperty);
            set => SetValue(PropertyRegistryProperty, value);
        }

        public MeasurementPreferences MeasurementPreferences
        {
            get => (MeasurementPreferences)GetValue(MeasurementPreferencesProperty);
            set => SetValue(MeasurementPreferencesProperty, value);
        }

        /// <summary>
        /// Starts as the numeric list until PopulateOperators runs; the private setter is paired
        /// with a manual PropertyChanged there.
        /// </summary>
        public IReadOnlyList<ComparisonOp> AvailableOperators { get; private set; } =
            ConditionalRuleEngine.SupportedNumericOperators;

        private static readonly IReadOnlyList<string> AvailableStyleProperties =
            ConditionalRuleEngine.SupportedTargetStyleProperties;

        /// <summary>
        /// When true, notation-toggle selection changes came from syncing the UI
        /// to the rule -- not from user clicks -- and must not be written back
        /// to the rule.
        /// </summary>
        private bool _syncingNotation;

        public ConditionalRuleCard()
        {
            InitializeComponent();

            // Operators are recomputed again once loaded, so the list matches whatever Rule and
            // PropertyRegistry hold by then.
            Loaded += (_, _) => PopulateOperators();
        }

        public EditableConditionalRule? Rule
        {
            get => (EditableConditionalRule?)GetValue(RuleProperty);
            set => SetValue(RuleProperty, value);
        }

        /// <summary>
        /// Reports whether the currently bound rule has validation errors.
        /// </summary>
        public bool HasErrors => Rule?.HasErrors ?? false;

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public event RoutedEventHandler RemoveRequested
        {
            add => AddHandler(RemoveRequestedEvent, value);
            remove => RemoveHandler(RemoveRequestedEvent, value);
        }

        public IReadOnlyList<string> StyleProperties => AvailableStyleProperties;

        public string ConditionSummary => BuildConditionSummary();

        public string TargetSummary => BuildTargetSummary();

        /// <summary>
        /// A new brush is built on each read; anything other than a parsable '#' color gives
        /// Transparent.
        /// </summary>
        public Brush TargetColorBrush
        {
            get
            {
                var color = TryParseTargetColor();
                return color is not null ? new SolidColorBrush(color.Value) : Brushes.Transparent;
            }
        }

        public string ActiveStatusText
        {
            get
            {
                // A missing rule counts as priority 0, and any priority of 0 or below is inactive;
                // priority 3 reads "Active (priority 3)".
                var priority = Rule?.Priority ?? 0;
                return priority <= 0 ? "Inactive (priority 0)" : $"Active (priority {priority})";
            }
        }

        private SimOs.Core.Dashboard.Data.PropertyMetadata? CurrentPropertyMetadata
        {
            get
            {
                // Null is returned when there is no rule, no property key or no registry. Callers
                // then treat the property as numeric and as having no percentage notation.
                var key = Rule?.Property;
                if (string.IsNullOrEmpty(key))
                {
                    return null;
                }

                return PropertyRegistry?.GetMetadata(key);
            }
        }

        /// <summary>Threshold in its shown notation and unit, for binding.</summary>
        public double? ThresholdDisplayValue
        {
            get => ToShownThreshold(Rule?.NumericThreshold);
            set
            {
                if (Rule is null)
                {
                    return;
                }

                // The conversion may also pin the shown notation on the rule. Input typed while no
                // rule is bound is dropped.
                Rule.NumericThreshold = ToStoredThreshold(value);
            }
        }

        public double? ThresholdEndDisplayValue
        {
            get => ToShownThreshold(Rule?.NumericThresholdEnd);
            set
            {
                if (Rule is null)
                {
                    return;
                }

                Rule.NumericThresholdEnd = ToStoredThreshold(value);
            }
        }

        public string? ThresholdUnitLabel
        {
            get
            {
                // A percentage property has no magnitude suffix -- the toggle
                // itself names the unit. Only magnitude properties show one.
                if (CurrentPropertyMetadata?.StoredNotation is not null)
                {
                    return null;
                }

                // Magnitude properties take their suffix from the metadata and the configured
                // measurement preferences.
                return RuleThresholdUnitLabel.For(CurrentPropertyMetadata, MeasurementPreferences);
            }
        }

        /// <summary>
        /// The notation the threshold fields currently show, falling back to the
        /// property's catalog default until the rule overrides it through the
        /// notation toggle.
        /// </summary>
        private ThresholdNotation? ShownNotation
        {
            get => Rule?.NumericThresholdNotation ?? CurrentPropertyMetadata?.StoredNotation;
        }

        /// <summary>
        /// Two paths: percentage properties convert the stored value into the notation currently
        /// shown, and a null stays null. Every other property is converted by RuleThresholdDisplay
        /// using the measurement preferences.
        /// </summary>
        private double? ToShownThreshold(double? stored)
        {
            var metadata = CurrentPropertyMetadata;
            if (metadata?.StoredNotation is not null)
            {
                return stored is double value
                    ? ThresholdNotations.ToShown(metadata, value, ShownNotation)
                    : null;
            }

            return RuleThresholdDisplay.ToDisplay(metadata, stored, MeasurementPreferences).DisplayThreshold;
        }

        private double? ToStoredThreshold(double? shown)
        {
            var metadata = CurrentPropertyMetadata;
            if (metadata?.StoredNotation is not null)
            {
                // Pin the shown notation on the rule so the stored threshold
                // keeps its meaning.
                var notation = ShownNotation;
                // Safe to dereference only because both threshold setters return early when Rule
                // is null, and they are the only callers.
                Rule!.NumericThresholdNotation = notation;
                return shown is double value
                    ? ThresholdNotations.ToStored(metadata, value, notation)
                    : null;
            }

            // Magnitude property: the card shows the instance's configured unit.
            return RuleThresholdDisplay.ToCanonical(metadata, shown, MeasurementPreferences);
        }

        /// <summary>
        /// Only the two threshold display properties map to rule errors. Every other name gets an
        /// empty list, so other bindings on the card show no errors.
        /// </summary>
        public IEnumerable GetErrors(string? propertyName)
        {
            return propertyName switch
            {
                nameof(ThresholdDisplayValue) => RuleErrors(nameof(EditableConditionalRule.NumericThreshold)),
                nameof(ThresholdEndDisplayValue) => RuleErrors(nameof(EditableConditionalRule.NumericThresholdEnd)),
                _ => Array.Empty<object>()
            };
        }

        private IEnumerable RuleErrors(string rulePropertyName)
        {
            return Rule is null
                ? Array.Empty<object>()
                : Rule.GetErrors(rulePropertyName);
        }

        private void OnRuleErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
        {
            // The card resolves threshold errors through its own display-space
            // properties, so forward the rule's errors to the matching one.
            var cardProperty = e.PropertyName switch
            {
                nameof(EditableConditionalRule.NumericThreshold) => nameof(ThresholdDisplayValue),
                nameof(EditableConditionalRule.NumericThresholdEnd) => nameof(ThresholdEndDisplayValue),
                _ => null
            };

            // Rule errors on any other property have no display counterpart on the card and are
            // not forwarded.
            if (cardProperty is not null)
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(cardProperty));
            }
        }

        /// <summary>
        /// Runs whenever the registry, the preferences, the notation or any rule property changes,
        /// so the fields and the toggle re-display together.
        /// </summary>
        private void NotifyThresholdDisplay()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThresholdDisplayValue)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThresholdEndDisplayValue)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThresholdUnitLabel)));
            SyncNotationToggle();
        }

        /// <summary>
        /// Shows the percent/fraction toggle only for percentage-valued
        /// properties, selecting the notation the rule currently uses.
        /// </summary>
        private void SyncNotationToggle()
        {
            // The toggle needs both a stored notation and a numeric property.
            var isPercentage = CurrentPropertyMetadata is { StoredNotation: not null } metadata
                               && metadata.IsNumeric;

            // SetCurrentValue changes the visibility without replacing any binding or local value
            // set on the toggle.
            NotationToggle.SetCurrentValue(VisibilityProperty, isPercentage ? Visibility.Visible : Visibility.Collapsed);
            if (!isPercentage)
            {
                return;
            }

            // The flag makes OnNotationChecked ignore the Checked events these writes can raise.
            // The finally block clears it even if a write throws.
            _syncingNotation = true;
            try
            {
                // With no notation from either the rule or the catalog, the fraction option is the
                // one checked.
                var usesPercent = ShownNotation == ThresholdNotation.Percent;
                PercentNotationOption.SetCurrentValue(ToggleButton.IsCheckedProperty, usesPercent);
                FractionNotationOption.SetCurrentValue(ToggleButton.IsCheckedProperty, !usesPercent);
            }
            finally
            {
                _syncingNotation = false;
            }
        }

        private void OnNotationChecked(object sender, RoutedEventArgs e)
        {
            // Ignores toggles caused by syncing, toggles with no rule bound, and toggles on a
            // property without a percentage notation.
            if (_syncingNotation || Rule is null || CurrentPropertyMetadata?.StoredNotation is null)
            {
                return;
            }

            // Compared by reference, so any sender other than the percent option selects fraction.
            Rule.NumericThresholdNotation = sender == PercentNotationOption
                ? ThresholdNotation.Percent
                : ThresholdNotation.Fraction;

            // Only the notation changes; the stored threshold stays as it was and is re-displayed
            // in the new notation.
            NotifyThresholdDisplay();
        }

        private void OnHeaderClick(object sender, MouseButtonEventArgs e)
        {
            SetCurrentValue(IsExpandedProperty, !IsExpanded);
            // Marking the click handled stops it bubbling to outer elements.
            e.Handled = true;
        }

        private void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(RemoveRequestedEvent, this));
        }

        private static void OnRuleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ConditionalRuleCard card)
            {
                return;
            }

            // Detaching first stops a replaced rule from still refreshing or raising errors on
            // this card.
            if (e.OldValue is EditableConditionalRule oldRule)
            {
                oldRule.PropertyChanged -= card.OnRulePropertyChanged;
                oldRule.ErrorsChanged -= card.OnRuleErrorsChanged;
            }

            if (e.NewValue is EditableConditionalRule newRule)
            {
                newRule.PropertyChanged += card.OnRulePropertyChanged;
                newRule.ErrorsChanged += card.OnRuleErrorsChanged;
            }

            // Operators are fixed before the summaries are raised, so an operator that was reset
            // is already in place when the summaries are read.
            card.PopulateOperators();
            card.NotifyAllSummaries();
        }

        private void OnRulePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change of the rule's property can change the operator set or make a notation
            // override invalid.
            if (e.PropertyName == nameof(EditableConditionalRule.Property))
            {
                PopulateOperators();
                // A property without a percentage notation cannot keep the
                // rule's notation override, so drop it before the threshold
                // re-displays.
                if (CurrentPropertyMetadata?.StoredNotation is null
                    && Rule?.NumericThresholdNotation is not null)
                {
                    Rule.NumericThresholdNotation = null;
                }
            }
            // Every rule change, whichever property it touched, refreshes all summaries and the
            // threshold fields.
            NotifyAllSummaries();
        }

        private void NotifyAllSummaries()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConditionSummary)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetSummary)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasTargetColor"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetColorBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveStatusText)));
            NotifyThresholdDisplay();
        }

        private void PopulateOperators()
        {
            // With no metadata the property is assumed numeric.
            var isNumeric = CurrentPropertyMetadata?.IsNumeric ?? true;

            AvailableOperators = isNumeric
                ? ConditionalRuleEngine.SupportedNumericOperators
                : ConditionalRuleEngine.SupportedStringOperators;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableOperators)));

            var currentRule = Rule;
            // An operator outside the new list is reset to the first one. For example, switching
            // to a non-numeric property replaces a numeric comparison with the first string
            // operator. This relies on each list having at least one entry.
            if (currentRule is not null && !AvailableOperators.Contains(currentRule.Operator))
            {
                currentRule.Operator = AvailableOperators[0];
            }
        }

        /// <summary>
        /// For property "Car.Speed" and stored threshold 120 this gives "When Speed", the
        /// operator's display name, then "120". The number is the stored value formatted with "G",
        /// not the converted display value.
        /// </summary>
        private string BuildConditionSummary()
        {
            var rule = Rule;
            if (rule is null)
            {
                return "No rule";
            }

            var propertyName = string.IsNullOrEmpty(rule.Property) ? "?" : ShortenProperty(rule.Property);
            var operatorName = OperatorHelper.GetDisplayName(rule.Operator);

            string thresholdText;
            switch (rule.Operator)
            {
                // These operators take no threshold, so nothing follows the operator name.
                case ComparisonOp.IsTrue:
                case ComparisonOp.IsFalse:
                case ComparisonOp.IsNull:
                case ComparisonOp.IsNotNull:
                    return $"When {propertyName} {operatorName}";
                case ComparisonOp.Contains:
                case ComparisonOp.StartsWith:
                case ComparisonOp.EndsWith:
                    // A missing string threshold shows as "?" inside the quotes.
                    var stringValue = rule.StringThreshold ?? "?";
                    return $"When {propertyName} {operatorName} \"{stringValue}\"";
                default:
                    thresholdText = rule.NumericThreshold.HasValue
                        ? rule.NumericThreshold.Value.ToString("G")
                        : "?";
                    return $"When {propertyName} {operatorName} {thresholdText}";
            }
        }

        private string BuildTargetSummary()
        {
            var rule = Rule;
            if (rule is null)
            {
                return string.Empty;
            }

            var property = string.IsNullOrEmpty(rule.TargetStyleProperty) ? "?" : rule.TargetStyleProperty;
            var value = string.IsNullOrEmpty(rule.TargetValue) ? "?" : rule.TargetValue;
            // An empty style property or value shows as "?" on its side of the arrow.
            return $"{property} → {value}";
        }

        private Color? TryParseTargetColor()
        {
            var colorString = Rule?.TargetValue;
            if (string.IsNullOrEmpty(colorString))
            {
                return null;
            }

            try
            {
                // Only strings starting with '#' are parsed. Named colors and malformed hex
                // strings both end at the null below, since a FormatException is swallowed.
                if (colorString.StartsWith('#') &&
                    ColorConverter.ConvertFromString(colorString) is Color color)
                {
                    return color;
                }
            }
            catch (FormatException)
            {
            }

            return null;
        }

        private static string ShortenProperty(string property)
        {
            // "Vehicle.Speed" becomes "Speed". A name with a trailing dot, such as "Vehicle.", or
            // with no dot at all, is returned whole.
            var dotIndex = property.LastIndexOf('.');
            return dotIndex >= 0 && dotIndex < property.Length - 1
                ? property[(dotIndex + 1)..]
                : property;
        }
    }
}
