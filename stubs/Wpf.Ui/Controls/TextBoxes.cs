// Stand-in for WPF-UI: TextBox with placeholder and icon, and NumberBox, a text box holding a number.
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(TextBox), new PropertyMetadata(null));

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}

public interface INumberFormatter
{
    string FormatDouble(double? value);
}

public interface INumberParser
{
    double? ParseDouble(string? text);
}

/// <summary>Formats with the box's decimal places in the current culture and parses back.</summary>
public sealed class ValidateNumberFormatter : INumberFormatter, INumberParser
{
    private readonly Func<int> _decimals;

    public ValidateNumberFormatter(Func<int> decimals) => _decimals = decimals;

    public string FormatDouble(double? value) =>
        value?.ToString("F" + _decimals(), CultureInfo.CurrentCulture) ?? string.Empty;

    public double? ParseDouble(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : null;
}

public delegate void NumberBoxValueChangedEvent(object sender, NumberBoxValueChangedEventArgs e);

public class NumberBoxValueChangedEventArgs : RoutedEventArgs
{
    public NumberBoxValueChangedEventArgs(double? oldValue, double? newValue, object source)
        : base(NumberBox.ValueChangedEvent, source)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    public double? OldValue { get; }
    public double? NewValue { get; }
}

/// <summary>Text box whose text is a number: the text is parsed into <see cref="Value"/> when the
/// box loses focus or Enter is pressed, clamped to the range, and written back formatted.</summary>
public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MinValue));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MaxValue));

    public static readonly DependencyProperty MaxDecimalPlacesProperty = DependencyProperty.Register(
        nameof(MaxDecimalPlaces), typeof(int), typeof(NumberBox), new PropertyMetadata(6, (d, _) => ((NumberBox)d).UpdateText()));

    public static readonly DependencyProperty NumberFormatterProperty = DependencyProperty.Register(
        nameof(NumberFormatter), typeof(INumberFormatter), typeof(NumberBox), new PropertyMetadata(null));

    public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(ValueChanged), RoutingStrategy.Bubble, typeof(NumberBoxValueChangedEvent), typeof(NumberBox));

    public NumberBox()
    {
        SetCurrentValue(NumberFormatterProperty, new ValidateNumberFormatter(() => MaxDecimalPlaces));
    }

    public event NumberBoxValueChangedEvent ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public int MaxDecimalPlaces
    {
        get => (int)GetValue(MaxDecimalPlacesProperty);
        set => SetValue(MaxDecimalPlacesProperty, value);
    }

    public INumberFormatter? NumberFormatter
    {
        get => (INumberFormatter?)GetValue(NumberFormatterProperty);
        set => SetValue(NumberFormatterProperty, value);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        CommitText();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter)
            CommitText();
    }

    private void CommitText()
    {
        var parsed = (NumberFormatter as INumberParser)?.ParseDouble(Text.Trim());
        if (parsed is { } number)
            parsed = Math.Clamp(number, Minimum, Maximum);
        SetCurrentValue(ValueProperty, parsed);
        UpdateText();
    }

    private void UpdateText()
    {
        if (NumberFormatter is { } formatter)
            SetCurrentValue(TextProperty, formatter.FormatDouble(Value));
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (NumberBox)d;
        box.UpdateText();
        box.RaiseEvent(new NumberBoxValueChangedEventArgs((double?)e.OldValue, (double?)e.NewValue, box));
    }
}
