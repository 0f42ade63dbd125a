/*
 * Lets XAML mark input controls as validated fields and ancestor elements as validation scopes,
 * and gives scopes a live error count. Each field's Validation.HasError is mirrored by a one-way
 * binding into a private attached property. That property's change callback refreshes the field's
 * tooltip and, for Wpf.Ui text boxes, its state icon, then adds the field to or removes it from
 * the nearest scope's list, which publishes a count, a flag and summary text. Opt-in properties
 * add commit paths: Enter commits and Escape reverts a binding, and a NumberBox can commit on
 * command shortcuts, on focus leaving its focus scope, or while typing. Binding validation rules
 * are also run by hand, both to mark unparseable number text invalid and to clear an error as soon
 * as the typed text passes. A scope must have IsScope set before its fields turn invalid, because
 * a scope with no list records nothing.
 */
namespace SimOs.Controls.Validation;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// All state lives in attached properties on the elements themselves; the only static fields are
/// property identifiers and keys.
/// </summary>
public static class AtlasValidation
{
    /// <summary>
    /// Setting true mirrors HasError and hooks the focus, key-up and text handlers; setting false
    /// unhooks them. The callback runs only on an actual change, so setting true twice does not
    /// subscribe twice.
    /// </summary>
    public static readonly DependencyProperty IsAtlasFieldProperty =
        DependencyProperty.RegisterAttached(
            "IsAtlasField",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false, OnIsAtlasFieldChanged));

    /// <summary>
    /// Every setter ignores a null element, and every getter returns false, zero or an empty string
    /// for one.
    /// </summary>
    public static void SetIsAtlasField(DependencyObject element, bool value)
    {
        element?.SetValue(IsAtlasFieldProperty, value);
    }

    public static bool GetIsAtlasField(DependencyObject element)
    {
        // The 'is true' pattern treats a null or non-bool value as false.
        return element?.GetValue(IsAtlasFieldProperty) is true;
    }

    /// <summary>
    /// When true, adds a KeyDown handler that also sees handled events, so Enter and Escape are
    /// acted on even after the control has handled them.
    /// </summary>
    public static readonly DependencyProperty CommitsOnEnterProperty =
        DependencyProperty.RegisterAttached(
            "CommitsOnEnter",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false, OnCommitsOnEnterChanged));

    public static void SetCommitsOnEnter(DependencyObject element, bool value)
    {
        element?.SetValue(CommitsOnEnterProperty, value);
    }

    public static bool GetCommitsOnEnter(DependencyObject element)
    {
        return element?.GetValue(CommitsOnEnterProperty) is true;
    }

    /// <summary>
    /// Has an effect only on a Wpf.Ui NumberBox; on any other element the change is ignored.
    /// </summary>
    public static readonly DependencyProperty CommitsOnShortcutProperty =
        DependencyProperty.RegisterAttached(
            "CommitsOnShortcut",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false, OnCommitsOnShortcutChanged));

    public static void SetCommitsOnShortcut(DependencyObject element, bool value)
    {
        element?.SetValue(CommitsOnShortcutProperty, value);
    }

    public static bool GetCommitsOnShortcut(DependencyObject element)
    {
        return element?.GetValue(CommitsOnShortcutProperty) is true;
    }

    /// <summary>
    /// Has an effect only on a Wpf.Ui NumberBox, where it pushes finished numbers into Value during
    /// typing.
    /// </summary>
    public static readonly DependencyProperty CommitsWhileTypingProperty =
        DependencyProperty.RegisterAttached(
            "CommitsWhileTyping",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false, OnCommitsWhileTypingChanged));

    public static void SetCommitsWhileTyping(DependencyObject element, bool value)
    {
        element?.SetValue(CommitsWhileTypingProperty, value);
    }

    public static bool GetCommitsWhileTyping(DependencyObject element)
    {
        return element?.GetValue(CommitsWhileTypingProperty) is true;
    }

    /// <summary>
    /// A change re-runs the field refresh, but only on elements that are atlas fields. The advisory
    /// message is shown only while the field has no validation error.
    /// </summary>
    public static readonly DependencyProperty IsAdvisoryProperty =
        DependencyProperty.RegisterAttached(
            "IsAdvisory",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false, OnFieldStateChanged));

    public static void SetIsAdvisory(DependencyObject element, bool value)
    {
        element?.SetValue(IsAdvisoryProperty, value);
    }

    public static bool GetIsAdvisory(DependencyObject element)
    {
        return element?.GetValue(IsAdvisoryProperty) is true;
    }

    /// <summary>
    /// With the default empty message an advisory field gets neither a tooltip nor an icon.
    /// </summary>
    public static readonly DependencyProperty AdvisoryMessageProperty =
        DependencyProperty.RegisterAttached(
            "AdvisoryMessage",
            typeof(string),
            typeof(AtlasValidation),
            new PropertyMetadata(string.Empty, OnFieldStateChanged));

    public static void SetAdvisoryMessage(DependencyObject element, string value)
    {
        element?.SetValue(AdvisoryMessageProperty, value);
    }

    public static string GetAdvisoryMessage(DependencyObject element)
    {
        return element?.GetValue(AdvisoryMessageProperty) as string ?? string.Empty;
    }

    /// <summary>
    /// True gives the element a fresh field list; false drops the list and publishes zero, which
    /// resets the count, flag and summary.
    /// </summary>
    public static readonly DependencyProperty IsScopeProperty =
        DependencyProperty.RegisterAttached(
            "IsScope",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false, OnIsScopeChanged));

    public static void SetIsScope(DependencyObject element, bool value)
    {
        element?.SetValue(IsScopeProperty, value);
    }

    public static bool GetIsScope(DependencyObject element)
    {
        return element?.GetValue(IsScopeProperty) is true;
    }

    /// <summary>
    /// Read-only to callers; only Publish writes it, through the key.
    /// </summary>
    private static readonly DependencyPropertyKey ErrorCountPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "ErrorCount",
            typeof(int),
            typeof(AtlasValidation),
            new PropertyMetadata(0));

    public static readonly DependencyProperty ErrorCountProperty = ErrorCountPropertyKey.DependencyProperty;

    /// <summary>
    /// Returns 0 for a null element or a missing value.
    /// </summary>
    public static int GetErrorCount(DependencyObject element)
    {
        return element?.GetValue(ErrorCountProperty) is int count ? count : 0;
    }

    private static readonly DependencyPropertyKey HasErrorsPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "HasErrors",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasErrorsProperty = HasErrorsPropertyKey.DependencyProperty;

    public static bool GetHasErrors(DependencyObject element)
    {
        return element?.GetValue(HasErrorsProperty) is true;
    }

    /// <summary>
    /// Empty when there are no errors, otherwise a localized sentence from Summarize.
    /// </summary>
    private static readonly DependencyPropertyKey ErrorSummaryPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "ErrorSummary",
            typeof(string),
            typeof(AtlasValidation),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ErrorSummaryProperty = ErrorSummaryPropertyKey.DependencyProperty;

    public static string GetErrorSummary(DependencyObject element)
    {
        return element?.GetValue(ErrorSummaryProperty) as string ?? string.Empty;
    }

    /// <summary>
    /// Works on any UIElement: releasing the left mouse button on it focuses the first invalid
    /// field of the nearest scope above it.
    /// </summary>
    public static readonly DependencyProperty FocusesScopeOnClickProperty =
        DependencyProperty.RegisterAttached(
            "FocusesScopeOnClick",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false, OnFocusesScopeOnClickChanged));

    public static void SetFocusesScopeOnClick(DependencyObject element, bool value)
    {
        element?.SetValue(FocusesScopeOnClickProperty, value);
    }

    public static bool GetFocusesScopeOnClick(DependencyObject element)
    {
        return element?.GetValue(FocusesScopeOnClickProperty) is true;
    }

    /// <summary>
    /// Fields are listed in the order they first became invalid, so the earliest one is focused.
    /// Does nothing when the element is not a scope or the list is empty.
    /// </summary>
    public static void FocusFirstInvalidField(DependencyObject scope)
    {
        if (scope?.GetValue(ScopeFieldsProperty) is not List<FrameworkElement> fields || fields.Count == 0)
        {
            return;
        }

        var field = fields[0];
        // The field becomes the focused element of its own focus scope; if it has none, nothing is
        // set.
        var focusScope = FocusManager.GetFocusScope(field);
        if (focusScope is not null)
        {
            FocusManager.SetFocusedElement(focusScope, field);
        }
    }

    /// <summary>
    /// Private mirror of Validation.HasError, bound on the field itself. Its change callback is the
    /// single trigger for the tooltip, icon and scope bookkeeping.
    /// </summary>
    private static readonly DependencyProperty FieldHasErrorProperty =
        DependencyProperty.RegisterAttached(
            "FieldHasError",
            typeof(bool),
            typeof(AtlasValidation),
            new PropertyMetadata(false, OnFieldHasErrorChanged));

    /// <summary>
    /// The list is stored on the scope element and exists only while IsScope is true.
    /// </summary>
    private static readonly DependencyProperty ScopeFieldsProperty =
        DependencyProperty.RegisterAttached(
            "ScopeFields",
            typeof(List<FrameworkElement>),
            typeof(AtlasValidation));

    /// <summary>
    /// The scope that counted this field, kept so that the field can still be removed from it after
    /// leaving the tree.
    /// </summary>
    private static readonly DependencyProperty RecordedScopeProperty =
        DependencyProperty.RegisterAttached(
            "RecordedScope",
            typeof(FrameworkElement),
            typeof(AtlasValidation));

    /// <summary>
    /// A tooltip created by this class. Tooltips the author set are never replaced or removed.
    /// </summary>
    private static readonly DependencyProperty OwnedToolTipProperty =
        DependencyProperty.RegisterAttached(
            "OwnedToolTip",
            typeof(ToolTip),
            typeof(AtlasValidation));

    /// <summary>
    /// The icon the text box had before a state icon replaced it; it is restored once the field is
    /// no longer flagged.
    /// </summary>
    private static readonly DependencyProperty AuthoredIconProperty =
        DependencyProperty.RegisterAttached(
            "AuthoredIcon",
            typeof(object),
            typeof(AtlasValidation));

    /// <summary>
    /// A non-null value means a state icon is currently installed.
    /// </summary>
    private static readonly DependencyProperty StateIconProperty =
        DependencyProperty.RegisterAttached(
            "StateIcon",
            typeof(object),
            typeof(AtlasValidation));

    private static void OnIsAtlasFieldChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not FrameworkElement field)
        {
            return;
        }

        if (Equals(e.NewValue, true))
        {
            // The path "(0)" refers to the attached Validation.HasError property; the binding is
            // one-way because that property is read-only.
            BindingOperations.SetBinding(
                field,
                FieldHasErrorProperty,
                new Binding
                {
                    Source = field,
                    Path = new PropertyPath("(0)", Validation.HasErrorProperty),
                    Mode = BindingMode.OneWay,
                });

            field.GotKeyboardFocus += OnFieldGotKeyboardFocus;
            field.LostFocus += OnFieldLostFocus;
            // Handled events are included so that Enter's key-up still arrives when the control
            // has already handled the key.
            field.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnFieldKeyUp), handledEventsToo: true);
            if (field is TextBoxBase authoredTextBox)
            {
                authoredTextBox.TextChanged += OnFieldTextChanged;
            }

            // The binding raises a change only when HasError differs from the default false, so
            // this call picks up an advisory message already in place.
            UpdateFieldState(field);
        }
        else
        {
            // Clearing the binding returns the mirror to false; if it was true, its callback runs
            // and removes the field from its scope.
            BindingOperations.ClearBinding(field, FieldHasErrorProperty);
            field.GotKeyboardFocus -= OnFieldGotKeyboardFocus;
            field.LostFocus -= OnFieldLostFocus;
            // A fresh delegate removes the earlier one because delegates compare by target and
            // method.
            field.RemoveHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnFieldKeyUp));
            if (field is TextBoxBase abandonedTextBox)
            {
                abandonedTextBox.TextChanged -= OnFieldTextChanged;
            }
        }
    }

    private static void OnCommitsOnEnterChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not FrameworkElement field)
        {
            return;
        }

        if (Equals(e.NewValue, true))
        {
            field.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), handledEventsToo: true);
        }
        else
        {
            // Removing a handler that was never added does nothing.
            field.RemoveHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnFieldKeyDown));
        }
    }

    private static void OnCommitsOnShortcutChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not Wpf.Ui.Controls.NumberBox numberBox)
        {
            return;
        }

        // Removing before adding keeps repeated true settings from stacking handlers.
        numberBox.KeyDown -= OnNumberFieldKeyDown;
        numberBox.LostKeyboardFocus -= OnNumberFieldLostKeyboardFocus;
        if (Equals(e.NewValue, true))
        {
            numberBox.KeyDown += OnNumberFieldKeyDown;
            numberBox.LostKeyboardFocus += OnNumberFieldLostKeyboardFocus;
        }
    }

    private static void OnCommitsWhileTypingChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not Wpf.Ui.Controls.NumberBox numberBox)
        {
            return;
        }

        numberBox.TextChanged -= OnNumberFieldTextChanged;
        if (Equals(e.NewValue, true))
        {
            numberBox.TextChanged += OnNumberFieldTextChanged;
        }
    }

    /// <summary>
    /// Pushes a value mid-typing only when the text is complete: it parses, lies within
    /// Minimum..Maximum, differs from the current Value, and formats back to exactly the typed
    /// text. An entry the formatter would render differently is left alone.
    /// </summary>
    private static void OnNumberFieldTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not Wpf.Ui.Controls.NumberBox box || box.NumberFormatter is null)
        {
            return;
        }

        var text = box.Text.Trim();
        // If the formatter does not implement INumberParser, parsed stays null and nothing is
        // pushed.
        var parsed = (box.NumberFormatter as Wpf.Ui.Controls.INumberParser)?.ParseDouble(text);
        if (!parsed.HasValue
            || parsed.Value < box.Minimum
            || parsed.Value > box.Maximum
            || Equals(box.Value, parsed.Value)
            || box.NumberFormatter.FormatDouble(parsed.Value) != text)
        {
            return;
        }

        // The binding's rules are checked by hand before setting Value, so typing never produces a
        // validation error; any rejecting rule leaves Value unchanged.
        var expression = BindingOperations.GetBindingExpression(box, Wpf.Ui.Controls.NumberBox.ValueProperty);
        var rules = expression?.ParentBinding.ValidationRules;
        if (rules is not null)
        {
            foreach (var rule in rules)
            {
                if (!rule.Validate(parsed.Value, System.Globalization.CultureInfo.CurrentCulture, expression!).IsValid)
                {
                    return;
                }
            }
        }

        // SetCurrentValue keeps any binding on Value in place.
        box.SetCurrentValue(Wpf.Ui.Controls.NumberBox.ValueProperty, parsed.Value);
    }

    private static void OnFieldHasErrorChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not FrameworkElement field)
        {
            return;
        }

        UpdateFieldState(field);
        // The visual state is refreshed first, then the field is counted in or out of its scope.
        RecordInScope(field, invalid: Equals(e.NewValue, true));
    }

    private static void OnFieldStateChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is FrameworkElement field && GetIsAtlasField(field))
        {
            UpdateFieldState(field);
        }
    }

    /// <summary>
    /// Reopens the owned tooltip when an invalid field regains focus, since losing focus closed it.
    /// </summary>
    private static void OnFieldGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is FrameworkElement field
            && Validation.GetHasError(field)
            && field.GetValue(OwnedToolTipProperty) is ToolTip tip)
        {
            tip.SetCurrentValue(ToolTip.IsOpenProperty, true);
        }
    }

    private static void UpdateFieldState(FrameworkElement field)
    {
        var invalid = Validation.GetHasError(field);

        // The first error message wins. Without an error, the advisory message is used only when
        // IsAdvisory is set; otherwise there is no message.
        var message = invalid ? FirstErrorMessage(field)
                              : GetIsAdvisory(field) ? GetAdvisoryMessage(field)
                                                     : null;

        // A field is flagged only when there is a non-empty message, so an error with empty
        // content gets no icon.
        UpdateStateIcon(field, invalid, flagged: !string.IsNullOrEmpty(message));

        if (string.IsNullOrEmpty(message))
        {
            // Only a tooltip this class created is closed and detached; a tooltip the author set
            // is left in place.
            if (field.GetValue(OwnedToolTipProperty) is ToolTip stamped)
            {
                stamped.SetCurrentValue(ToolTip.IsOpenProperty, false);
                field.SetCurrentValue(FrameworkElement.ToolTipProperty, null);
                field.SetValue(OwnedToolTipProperty, null);
            }

            return;
        }

        // An existing owned tooltip is reused and only its text changes.
        if (field.GetValue(OwnedToolTipProperty) is ToolTip owned)
        {
            owned.SetCurrentValue(ContentControl.ContentProperty, message);

            return;
        }

        // The author's own tooltip takes priority, so the message is not shown in a tooltip; the
        // icon has already been updated above.
        if (field.ToolTip is not null)
        {
            return;
        }

        // PlacementTarget lets the tooltip be opened by code and still appear at the field.
        var tip = new ToolTip { PlacementTarget = field };
        field.SetValue(OwnedToolTipProperty, tip);
        field.SetCurrentValue(FrameworkElement.ToolTipProperty, tip);

        tip.SetCurrentValue(ContentControl.ContentProperty, message);
    }

    /// <summary>
    /// Applies only to a Wpf.Ui TextBox. When the field is unflagged it restores the saved icon;
    /// when flagged it installs an error or info symbol.
    /// </summary>
    private static void UpdateStateIcon(FrameworkElement field, bool invalid, bool flagged)
    {
        if (field as Wpf.Ui.Controls.TextBox is not { } textBox)
        {
            return;
        }

        var iconStamped = field.GetValue(StateIconProperty) is not null;

        if (!flagged)
        {
            if (iconStamped)
            {
                textBox.SetCurrentValue(Wpf.Ui.Controls.TextBox.IconProperty, field.GetValue(AuthoredIconProperty));
                field.ClearValue(StateIconProperty);
                field.ClearValue(AuthoredIconProperty);
            }

            return;
        }

        // The authored icon is saved only the first time, so switching between error and advisory
        // never saves the state icon as the authored one.
        if (!iconStamped)
        {
            field.SetValue(AuthoredIconProperty, textBox.Icon);
        }

        // A new icon is built on every call: an error circle when invalid, an info symbol when the
        // field is only advisory.
        var icon = new Wpf.Ui.Controls.SymbolIcon
        {
            Symbol = invalid ? Wpf.Ui.Controls.SymbolRegular.ErrorCircle16 : Wpf.Ui.Controls.SymbolRegular.Info16,
            FontSize = 14,
        };

        // The brush is looked up by resource key; if no brush is found, the icon keeps its default
        // foreground.
        if (field.TryFindResource(invalid ? "AtlasFieldErrorTextBrush" : "AtlasFieldWarningTextBrush") is Brush ink)
        {
            icon.SetCurrentValue(Wpf.Ui.Controls.IconElement.ForegroundProperty, ink);
        }

        field.SetValue(StateIconProperty, icon);
        textBox.SetCurrentValue(Wpf.Ui.Controls.TextBox.IconProperty, icon);
    }

    /// <summary>
    /// On leaving the field, unparseable number text is marked invalid and any open tooltip is
    /// closed.
    /// </summary>
    private static void OnFieldLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement field)
        {
            return;
        }

        JudgeUnreadableNumber(field);
        CloseToolTip(field);
    }

    /// <summary>
    /// Enter pushes the typed text to the source and Escape discards it; both skip NumberBox, which
    /// commits through its own paths.
    /// </summary>
    private static void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement field)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                CommitBinding(field);
                break;

            case Key.Escape:
                RevertBinding(field);
                break;
        }
    }

    /// <summary>
    /// After Enter, a NumberBox whose text does not parse is marked invalid.
    /// </summary>
    private static void OnFieldKeyUp(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement field)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            JudgeUnreadableNumber(field);
        }
    }

    /// <summary>
    /// Commits the typed number when the key is an ancestor's command shortcut. The box sees
    /// KeyDown before its ancestors do, so the bound value is current when the command runs.
    /// </summary>
    private static void OnNumberFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is Wpf.Ui.Controls.NumberBox box && IsCommandGesture(box, e))
        {
            CommitNumberEntry(box);
        }
    }

    /// <summary>
    /// Commits only when focus moves into a different focus scope, such as a menu or toolbar. A
    /// null new focus does not commit.
    /// </summary>
    private static void OnNumberFieldLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is Wpf.Ui.Controls.NumberBox box
            && e.NewFocus is System.Windows.DependencyObject target
            && System.Windows.Input.FocusManager.GetFocusScope(target) != System.Windows.Input.FocusManager.GetFocusScope(box))
        {
            CommitNumberEntry(box);
        }
    }

    /// <summary>
    /// Alt combinations arrive as Key.System, with the real key in SystemKey. Only F1–F24 or keys
    /// held with Ctrl or Alt can count: plain 'S' returns false at once, while Ctrl+S walks the
    /// ancestors.
    /// </summary>
    private static bool IsCommandGesture(FrameworkElement field, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (!(key >= Key.F1 && key <= Key.F24) && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) is 0)
        {
            return false;
        }

        DependencyObject? node = field;
        // Starts at the parent, so the field's own bindings are not checked. Each step prefers the
        // visual parent and falls back to the logical parent when there is none.
        while ((node = System.Windows.Media.VisualTreeHelper.GetParent(node) ?? System.Windows.LogicalTreeHelper.GetParent(node)) is not null)
        {
            if (node is UIElement element)
            {
                foreach (InputBinding input in element.InputBindings)
                {
                    if (input.Gesture is KeyGesture && input.Gesture.Matches(field, e))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Empty text clears Value to null, and unparseable text is marked invalid instead of being
    /// set. Otherwise the parsed number is set, with no range check.
    /// </summary>
    private static void CommitNumberEntry(Wpf.Ui.Controls.NumberBox box)
    {
        var text = box.Text.Trim();
        if (text.Length == 0)
        {
            box.SetCurrentValue(Wpf.Ui.Controls.NumberBox.ValueProperty, null);
            return;
        }

        var parsed = (box.NumberFormatter as Wpf.Ui.Controls.INumberParser)?.ParseDouble(text);
        if (!parsed.HasValue)
        {
            JudgeUnreadableNumber(box);
            return;
        }

        box.SetCurrentValue(Wpf.Ui.Controls.NumberBox.ValueProperty, parsed.Value);
    }

    /// <summary>
    /// The early-clear check runs only while the field currently has an error.
    /// </summary>
    private static void OnFieldTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is FrameworkElement field && Validation.GetHasError(field))
        {
            ClearErrorOnceTheEntryReads(field);
        }
    }

    private static void CommitBinding(FrameworkElement field)
    {
        if (field is Wpf.Ui.Controls.NumberBox)
        {
            return;
        }

        // Does nothing for an unbound field or an unsupported control type.
        ResolveExpression(field)?.UpdateSource();
    }

    private static void RevertBinding(FrameworkElement field)
    {
        if (field is Wpf.Ui.Controls.NumberBox)
        {
            return;
        }

        var expression = ResolveExpression(field);
        if (expression is null)
        {
            return;
        }

        // Errors are cleared first, then the source value is reloaded, which discards the typed
        // text.
        Validation.ClearInvalid(expression);
        expression.UpdateTarget();
    }

    /// <summary>
    /// Runs the binding's rules against the current text and clears the error only if every rule
    /// accepts it. A NumberBox passes its rules a double parsed in the current culture, and other
    /// fields pass the raw string.
    /// </summary>
    private static void ClearErrorOnceTheEntryReads(FrameworkElement field)
    {
        var expression = ResolveExpression(field);
        var rules = expression?.ParentBinding.ValidationRules;
        if (rules is null || rules.Count == 0)
        {
            return;
        }

        var text = ProposedEntry(field);
        if (field is Wpf.Ui.Controls.NumberBox
            && !double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out _))
        {
            return;
        }

        object proposed = field is Wpf.Ui.Controls.NumberBox && double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var number) ? number : text;
        foreach (var rule in rules)
        {
            if (!rule.Validate(proposed, System.Globalization.CultureInfo.CurrentCulture, expression!).IsValid)
            {
                return;
            }
        }

        Validation.ClearInvalid(expression!);
    }

    /// <summary>
    /// Applies only to a NumberBox whose Value binding has rules. Empty or parseable text is left
    /// alone; for text like "12abc" the raw string goes to each rule, and the first rule that
    /// rejects it marks the binding invalid.
    /// </summary>
    private static void JudgeUnreadableNumber(FrameworkElement field)
    {
        if (field as Wpf.Ui.Controls.NumberBox is not { } box)
        {
            return;
        }

        var expression = System.Windows.Data.BindingOperations.GetBindingExpression(box, Wpf.Ui.Controls.NumberBox.ValueProperty);
        var rules = expression?.ParentBinding.ValidationRules;
        if (rules is null || rules.Count == 0)
        {
            return;
        }

        var text = box.Text.Trim();
        if (text.Length == 0
            || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out _))
        {
            return;
        }

        foreach (var rule in rules)
        {
            var result = rule.Validate(text, System.Globalization.CultureInfo.CurrentCulture, expression!);
            if (!result.IsValid)
            {
                // Marking the binding invalid sets HasError, which flows through the mirror into
                // the tooltip, icon and scope count.
                Validation.MarkInvalid(expression!, new ValidationError(rule, expression!, result.ErrorContent, null));
                return;
            }
        }
    }

    /// <summary>
    /// NumberBox is tested first so that its Value binding is used. A ComboBox resolves its Text
    /// binding, not a selection binding.
    /// </summary>
    private static System.Windows.Data.BindingExpression? ResolveExpression(FrameworkElement field)
    {
        if (field is Wpf.Ui.Controls.NumberBox box)
        {
            return System.Windows.Data.BindingOperations.GetBindingExpression(box, Wpf.Ui.Controls.NumberBox.ValueProperty);
        }

        if (field is TextBox textBox)
        {
            return System.Windows.Data.BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
        }

        if (field is ComboBox comboBox)
        {
            return System.Windows.Data.BindingOperations.GetBindingExpression(comboBox, ComboBox.TextProperty);
        }

        return null;
    }

    /// <summary>
    /// Any control that is neither a TextBox nor a ComboBox yields an empty string.
    /// </summary>
    private static string ProposedEntry(FrameworkElement field)
    {
        return field switch
        {
            TextBox textBox => textBox.Text,
            ComboBox comboBox => comboBox.Text,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Closes the tooltip but keeps it attached, so regaining focus can reopen it.
    /// </summary>
    private static void CloseToolTip(FrameworkElement field)
    {
        if (field.GetValue(OwnedToolTipProperty) is ToolTip tip)
        {
            tip.SetCurrentValue(ToolTip.IsOpenProperty, false);
        }
    }

    /// <summary>
    /// Returns only the first error's content as text, or null when there are no errors or the
    /// content is null.
    /// </summary>
    private static string? FirstErrorMessage(FrameworkElement field)
    {
        foreach (ValidationError error in Validation.GetErrors(field))
        {
            return error.ErrorContent?.ToString();
        }

        return null;
    }

    private static void OnIsScopeChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not FrameworkElement scope)
        {
            return;
        }

        if (Equals(e.NewValue, true))
        {
            scope.SetValue(ScopeFieldsProperty, new List<FrameworkElement>());
        }
        else
        {
            scope.SetValue(ScopeFieldsProperty, null);
            Publish(scope, 0);
        }
    }

    /// <summary>
    /// Going invalid looks up the nearest scope afresh; going valid prefers the scope recorded
    /// earlier. For example, two invalid fields give a count of 2; when one clears, the count
    /// becomes 1 and the summary switches to the singular text.
    /// </summary>
    private static void RecordInScope(FrameworkElement field, bool invalid)
    {
        // A field going valid reports to the scope that counted it, even if it has left the tree.
        var scope = (invalid ? null : field.GetValue(RecordedScopeProperty) as FrameworkElement) ?? FindScope(field);
        // No scope, or a scope without a list, means nothing is recorded or published.
        if (scope?.GetValue(ScopeFieldsProperty) is not List<FrameworkElement> fields)
        {
            return;
        }

        if (invalid)
        {
            // The Contains check stops a field from being counted twice.
            if (!fields.Contains(field))
            {
                fields.Add(field);
            }

            field.SetValue(RecordedScopeProperty, scope);
        }
        else
        {
            fields.Remove(field);
            field.ClearValue(RecordedScopeProperty);
        }

        Publish(scope!, fields.Count);
    }

    private static void OnFocusesScopeOnClickChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not UIElement pill)
        {
            return;
        }

        if (Equals(e.NewValue, true))
        {
            // Left-button release is used, and the handler works on any UIElement.
            pill.MouseLeftButtonUp += OnScopePillClicked;
        }
        else
        {
            pill.MouseLeftButtonUp -= OnScopePillClicked;
        }
    }

    private static void OnScopePillClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement pill)
        {
            return;
        }

        var scope = FindScope(pill);
        if (scope is null)
        {
            return;
        }

        FocusFirstInvalidField(scope);
        // Marking the event handled stops it from bubbling, but only once a scope was found.
        e.Handled = true;
    }

    /// <summary>
    /// The element itself can be its own scope. The walk prefers visual parents and falls back to
    /// logical ones, and returns null when it reaches the root.
    /// </summary>
    private static FrameworkElement? FindScope(FrameworkElement field)
    {
        DependencyObject? node = field;
        while (node is not null)
        {
            if (node is FrameworkElement element && GetIsScope(element))
            {
                return element;
            }

            node = System.Windows.Media.VisualTreeHelper.GetParent(node) ?? System.Windows.LogicalTreeHelper.GetParent(node);
        }

        return null;
    }

    /// <summary>
    /// Writes through the private keys, which is the only way the three read-only properties
    /// change.
    /// </summary>
    private static void Publish(FrameworkElement scope, int count)
    {
        scope.SetValue(ErrorCountPropertyKey, count);
        scope.SetValue(HasErrorsPropertyKey, count > 0);
        scope.SetValue(ErrorSummaryPropertyKey, Summarize(count));
    }

    /// <summary>
    /// Zero or less gives an empty string and 1 gives the singular resource. Any other count, such
    /// as 3, is formatted into the plural resource using the current culture.
    /// </summary>
    private static string Summarize(int count)
    {
        return count switch
        {
            <= 0 => string.Empty,
            1 => SimOs.Resources.Strings.ValidationStrings.Scope_OneInvalidField,
            _ => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SimOs.Resources.Strings.ValidationStrings.Scope_InvalidFieldsFormat,
                count),
        };
    }
}
