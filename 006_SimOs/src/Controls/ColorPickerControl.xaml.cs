/*
 * Wraps a color editor in a popup opened from a swatch toggle and keeps the editor and
 * SelectedColor in step. Two change handlers copy a color from one side to the other and share the
 * _isSyncing flag, so a copy is not echoed back. Only changes coming from the editor raise
 * ColorChanged, while a value set from outside just updates the editor, brush and accessible
 * label. Opening the popup snapshots the color, and closing it compares against that snapshot to
 * decide on ColorCommitted. While a stay-open popup is showing, presses, wheel turns, deactivation
 * or moves of the owning window close it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.Resources.Strings;

namespace SimOs.Controls;

public partial class ColorPickerControl
{
    /// <summary>
    /// Bubbles on each change reported by the editor, so it can fire many times per popup session;
    /// setting SelectedColor from outside does not raise it.
    /// </summary>
    public static readonly RoutedEvent ColorChangedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(ColorChanged),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(ColorPickerControl));

    /// <summary>
    /// Two-way by default, so a binding on SelectedColor receives the editor's changes; the
    /// callback pushes outside values into the editor.
    /// </summary>
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color),
            typeof(ColorPickerControl),
            new FrameworkPropertyMetadata(
                Colors.White,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedColorChanged));

    /// <summary>
    /// The default brush is one instance shared by every picker, which is why OnLoaded replaces it
    /// with a brush built from the current color.
    /// </summary>
    public static readonly DependencyProperty SelectedColorBrushProperty =
        DependencyProperty.Register(
            nameof(SelectedColorBrush),
            typeof(SolidColorBrush),
            typeof(ColorPickerControl),
            new PropertyMetadata(new SolidColorBrush(Colors.White)));

    /// <summary>
    /// Inheritable attached flag, false by default, so setting it on an ancestor carries the value
    /// down to its descendants.
    /// </summary>
    public static readonly DependencyProperty LetsDismissingPressThroughProperty =
        DependencyProperty.RegisterAttached(
            "LetsDismissingPressThrough",
            typeof(bool),
            typeof(ColorPickerControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// True while one sync handler is copying a color, so the handler for the other direction
    /// returns instead of copying it back.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// Color at the moment the popup opened; ColorPopup_Closed compares against it to decide
    /// whether anything was committed.
    /// </summary>
    private Color _editStartColor;
    /// <summary>
    /// Window whose input and state events are hooked while the popup is open; null whenever no
    /// hooks are attached.
    /// </summary>
    private Window? _dismissWindow;

    public ColorPickerControl()
    {
        InitializeComponent();
        Editor.ColorChanged += OnEditorColorChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public event RoutedEventHandler ColorChanged
    {
        add => AddHandler(ColorChangedEvent, value);
        remove => RemoveHandler(ColorChangedEvent, value);
    }

    // Raised once when the popup closes having changed the color: OldColor is
    // the value snapshotted when the popup opened, NewColor == SelectedColor.
    // Popups closed without a change raise nothing.
    public event EventHandler<ColorCommittedEventArgs>? ColorCommitted;

    public event EventHandler? ColorEditStarted;
    public event EventHandler? ColorEditEnded;

    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public SolidColorBrush SelectedColorBrush
    {
        get => (SolidColorBrush)GetValue(SelectedColorBrushProperty);
        private set => SetValue(SelectedColorBrushProperty, value);
    }

    public static bool GetLetsDismissingPressThrough(DependencyObject element)
    {
        return (bool)element.GetValue(LetsDismissingPressThroughProperty);
    }

    public static void SetLetsDismissingPressThrough(DependencyObject element, bool value)
    {
        element.SetValue(LetsDismissingPressThroughProperty, value);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // The swatch's accessible name includes this name, so the label is rebuilt whenever it
        // changes.
        if (e.Property == AutomationProperties.NameProperty)
        {
            RefreshAutomationLabel();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A color still at its default never triggers OnSelectedColorChanged, which would
        // otherwise leave the shared default brush in place.
        SetCurrentValue(SelectedColorBrushProperty, new SolidColorBrush(SelectedColor));
        RefreshAutomationLabel();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Hooks exist only while an open popup is tracked; closing and detaching here stops the
        // window holding handlers of a control that left the tree. A second detach finds
        // _dismissWindow null and does nothing.
        if (_dismissWindow is not null)
        {
            ColorPopup.SetCurrentValue(Popup.IsOpenProperty, false);
            DetachDismissWindow();
        }
    }

    /// <summary>
    /// For example, a picker named "Fill" holding opaque red gets the swatch name "Fill #FFFF0000",
    /// while an unnamed one fills the ColorPicker_SwatchNameFormat resource instead.
    /// </summary>
    internal void RefreshAutomationLabel()
    {
        var colorText = FormatColor(SelectedColor);
        var name = AutomationProperties.GetName(this);
        var swatchName = string.IsNullOrWhiteSpace(name)
            ? string.Format(CultureInfo.CurrentCulture, CommonStrings.ColorPicker_SwatchNameFormat, colorText)
            : name + " " + colorText;

        AutomationProperties.SetName(SwatchToggle, swatchName);
        AutomationProperties.SetHelpText(
            SwatchToggle,
            string.Format(CultureInfo.CurrentCulture, CommonStrings.ColorPicker_SwatchHelpFormat, colorText));
        AutomationProperties.SetItemStatus(SwatchToggle, colorText);
    }

    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The flag is set while OnEditorColorChanged writes SelectedColor; returning then stops
        // the value going straight back into the editor.
        if (d is not ColorPickerControl picker || picker._isSyncing)
        {
            return;
        }

        picker._isSyncing = true;
        try
        {
            var color = (Color)e.NewValue;
            // SetCurrentValue leaves any binding on the editor's color in place instead of
            // replacing it with a local value.
            picker.Editor.SetCurrentValue(ColorEditor.ColorProperty, color);
            picker.SetCurrentValue(SelectedColorBrushProperty, new SolidColorBrush(color));
            picker.RefreshAutomationLabel();
        }
        finally
        {
            picker._isSyncing = false;
        }
    }

    /// <summary>
    /// Because OnSelectedColorChanged returns early while the flag is set, the brush and label must
    /// be updated here before ColorChanged is raised.
    /// </summary>
    private void OnEditorColorChanged(object? sender, EventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        _isSyncing = true;
        try
        {
            SetCurrentValue(SelectedColorProperty, Editor.Color);
            SetCurrentValue(SelectedColorBrushProperty, new SolidColorBrush(Editor.Color));
            RefreshAutomationLabel();
            RaiseEvent(new RoutedEventArgs(ColorChangedEvent, this));
        }
        finally
        {
            _isSyncing = false;
        }
    }

    private void ColorPopup_Opened(object? sender, EventArgs e)
    {
        // Taken before anything else so ColorPopup_Closed can tell whether this session changed
        // the color.
        _editStartColor = SelectedColor;

        // Re-sync the editor from the committed value, so a popup re-opened
        // starts from the committed color.
        Editor.SetCurrentValue(ColorEditor.ColorProperty, SelectedColor);
        AttachDismissWindow();
        ColorEditStarted?.Invoke(this, EventArgs.Empty);
    }

    private void ColorPopup_Closed(object? sender, EventArgs e)
    {
        DetachDismissWindow();

        // Changing the color and then returning to the starting value raises no commit;
        // ColorEditEnded below is raised on every close either way.
        if (SelectedColor != _editStartColor)
        {
            ColorCommitted?.Invoke(this, new ColorCommittedEventArgs(_editStartColor, SelectedColor));
        }

        ColorEditEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Visuals climb the visual tree and other elements, such as text content, climb the logical
    /// tree. A null source or one that is not a DependencyObject gives false.
    /// </summary>
    private static bool IsWithin(object? source, DependencyObject ancestor)
    {
        for (var current = source as DependencyObject; current is not null;)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }

            current = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    private void AttachDismissWindow()
    {
        // With StaysOpen false the popup closes on outside clicks by itself, so hooks are added
        // only when it stays open, and never for a control outside a Window.
        if (!ColorPopup.StaysOpen || Window.GetWindow(this) is not { } window)
        {
            return;
        }

        // Clears any hooks left from an earlier opening, so reopening never subscribes twice.
        DetachDismissWindow();
        _dismissWindow = window;
        // The true argument makes the handler run even for presses another element already marked
        // handled.
        window.AddHandler(PreviewMouseDownEvent, (MouseButtonEventHandler)OnWindowPreviewPointer, true);
        window.AddHandler(PreviewMouseWheelEvent, (MouseWheelEventHandler)OnWindowPreviewPointer, true);
        window.Deactivated += OnDismissWindowChanged;
        window.LocationChanged += OnDismissWindowChanged;
    }

    private void DetachDismissWindow()
    {
        if (_dismissWindow is not { } window)
        {
            return;
        }

        _dismissWindow = null;
        window.RemoveHandler(PreviewMouseDownEvent, (MouseButtonEventHandler)OnWindowPreviewPointer);
        window.RemoveHandler(PreviewMouseWheelEvent, (MouseWheelEventHandler)OnWindowPreviewPointer);
        window.Deactivated -= OnDismissWindowChanged;
        window.LocationChanged -= OnDismissWindowChanged;
    }

    private void OnWindowPreviewPointer(object sender, MouseEventArgs e)
    {
        // A press landing inside the popup or on the swatch toggle owns its own
        // act; any other press or wheel on the owning window dismisses.
        if (!IsWithin(e.OriginalSource, ColorPopup.Child) && !IsWithin(e.OriginalSource, SwatchToggle))
        {
            ColorPopup.SetCurrentValue(Popup.IsOpenProperty, false);
        }
    }

    /// <summary>
    /// A popup does not follow its window, so a move or deactivation closes it instead of leaving
    /// it stranded.
    /// </summary>
    private void OnDismissWindowChanged(object? sender, EventArgs e)
    {
        ColorPopup.SetCurrentValue(Popup.IsOpenProperty, false);
    }

    /// <summary>
    /// Two uppercase hex digits per channel, alpha first: A=255, R=51, G=102, B=153 gives
    /// "#FF336699".
    /// </summary>
    private static string FormatColor(Color color)
    {
        return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
