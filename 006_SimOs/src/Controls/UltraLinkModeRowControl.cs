namespace SimOs.Controls;

using SimOs.Core.Fonts;
using SimOs.Resources.Strings;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// A single UltraLink release-mode row — the vendor UltraLink screen keeps this
/// mode per mode (design §6.6 Release Mode section, image 20; §5.2 settings). <see cref="UltraLinkModeRowAvailability"/>
/// takes priority over <see cref="HasSlot"/>/<see cref="IsSelected"/>/<see cref="IsFiring"/>: inactive releases stay visible and
/// disabled instead of masquerading as idle.
/// </summary>
public sealed class UltraLinkModeRowControl : FrameworkElement
{
    /// <summary>
    /// Every property is registered with AffectsRender, so any change triggers OnRender again; none
    /// of them affects the size measured by MeasureOverride.
    /// </summary>
    public static readonly DependencyProperty ModeNameProperty =
        DependencyProperty.Register(
            nameof(ModeName),
            typeof(string),
            typeof(UltraLinkModeRowControl),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Zero is the default for both button numbers. On the Idle, Selected and Firing paths it is
    /// drawn as-is through the format string.
    /// </summary>
    public static readonly DependencyProperty TurnRightButtonNumberProperty =
        DependencyProperty.Register(
            nameof(TurnRightButtonNumber),
            typeof(int),
            typeof(UltraLinkModeRowControl),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TurnLeftButtonNumberProperty =
        DependencyProperty.Register(
            nameof(TurnLeftButtonNumber),
            typeof(int),
            typeof(UltraLinkModeRowControl),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// HasSlot defaults to true, so a newly created row with no bindings resolves to Idle rather
    /// than Starved.
    /// </summary>
    public static readonly DependencyProperty HasSlotProperty =
        DependencyProperty.Register(
            nameof(HasSlot),
            typeof(bool),
            typeof(UltraLinkModeRowControl),
            new FrameworkPropertyMetadata(
                true,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Availability defaults to Active, so only HasSlot, IsSelected and IsFiring decide a new row's
    /// state until the hub sets it.
    /// </summary>
    public static readonly DependencyProperty AvailabilityProperty =
        DependencyProperty.Register(
            nameof(Availability),
            typeof(UltraLinkModeRowAvailability),
            typeof(UltraLinkModeRowControl),
            new FrameworkPropertyMetadata(
                UltraLinkModeRowAvailability.Active,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(
            nameof(IsSelected),
            typeof(bool),
            typeof(UltraLinkModeRowControl),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsFiringProperty =
        DependencyProperty.Register(
            nameof(IsFiring),
            typeof(bool),
            typeof(UltraLinkModeRowControl),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.AffectsRender));

    // Frozen theme-aligned swatches (row background #222429,
    // muted #B0B8C4, cyan #2B88D8, green #34D399, no-slot gold #E5A50A), shared
    // across every row instance and never re-created per render frame.
    private static readonly Brush BackgroundBrush = Brush(Color.FromRgb(0x22, 0x24, 0x29));
    /// <summary>
    /// Only the row background colour is listed in the palette note above; the remaining swatches
    /// are the literal RGB values below.
    /// </summary>
    private static readonly Brush PrimaryTextBrush = Brush(Color.FromRgb(0xF4, 0xF6, 0xF8));
    private static readonly Brush SecondaryTextBrush = Brush(Color.FromRgb(0xB0, 0xB8, 0xC4));
    private static readonly Brush SelectedBrush = Brush(Color.FromRgb(0x2B, 0x88, 0xD8));
    private static readonly Brush FiringBrush = Brush(Color.FromRgb(0x34, 0xD3, 0x99));
    private static readonly Brush NoSlotBrush = Brush(Color.FromRgb(0xE5, 0xA5, 0x0A));
    private static readonly Brush SwitchedOffBrush = Brush(Color.FromRgb(0xA3, 0xAC, 0xB8));
    private static readonly Brush NotOnWheelBrush = Brush(Color.FromRgb(0xB9, 0x7B, 0xE9));
    private static readonly Brush BadgeTextBrush = Brush(Color.FromRgb(0x10, 0x12, 0x16));

    /// <summary>How the hub decided whether this release mode can fire on the connected wheel (design §6.6 release modes; §11.4).</summary>
    public enum UltraLinkModeRowAvailability : int
    {
        Active,
        SwitchedOff,
        Starved,
        NotOnThisWheel
    }

    /// <summary>Initializes the row as active with a slot, and with no selection or firing.</summary>
    public UltraLinkModeRowControl()
    {
    }

    /// <summary>
    /// Gets or sets the release mode name shown on the primary line (for example
    /// "Norm 1" / "Norm 2" / "Norm 3"). Set by the hub from the vendor app's
    /// CurrentMode.* shared preferences.
    /// </summary>
    public string ModeName
    {
        get => (string)this.GetValue(ModeNameProperty);
        set => this.SetValue(ModeNameProperty, value);
    }

    /// <summary>
    /// Gets or sets the logical button number that fires this mode's right flank
    /// (vendor's CurrentProfile.RealTimeControlMode_*_TurnRight convention).
    /// Zero when the active profile does not carry a real-time slot for this
    /// mode.
    /// </summary>
    public int TurnRightButtonNumber
    {
        get => (int)this.GetValue(TurnRightButtonNumberProperty);
        set => this.SetValue(TurnRightButtonNumberProperty, value);
    }

    /// <summary>
    /// Gets or sets the logical button number that fires this mode's left flank
    /// (vendor's CurrentProfile.RealTimeControlMode_*_TurnLeft convention).
    /// Zero when no slot.
    /// </summary>
    public int TurnLeftButtonNumber
    {
        get => (int)this.GetValue(TurnLeftButtonNumberProperty);
        set => this.SetValue(TurnLeftButtonNumberProperty, value);
    }

    /// <summary>
    /// Gets or sets whether the active profile carries a real-time button slot
    /// for this mode. False means the row must read "No slot" rather than
    /// "Idle" — there is no button to fire, so the row is starved even when the
    /// vendor app would consider it selectable.
    /// </summary>
    public bool HasSlot
    {
        get => (bool)this.GetValue(HasSlotProperty);
        set => this.SetValue(HasSlotProperty, value);
    }

    /// <summary>
    /// Gets or sets the hub's resolved availability. Non-active overrides slot/selection
    /// semantics so switched-off and wheel-absent releases read correctly.
    /// </summary>
    public UltraLinkModeRowAvailability Availability
    {
        get => (UltraLinkModeRowAvailability)this.GetValue(AvailabilityProperty);
        set => this.SetValue(AvailabilityProperty, value);
    }

    /// <summary>
    /// Gets or sets whether the vendor app currently has this release mode
    /// selected/engaged (the hub mirrors CurrentState.IsUserModel_*_Selected).
    /// </summary>
    public bool IsSelected
    {
        get => (bool)this.GetValue(IsSelectedProperty);
        set => this.SetValue(IsSelectedProperty, value);
    }

    /// <summary>
    /// Gets or sets whether this mode's flank currently intersects the device's
    /// differentiated HID input report (design §11 input ingestion; §B.5.1
    /// differentiated-input bridge — real hardware, not a vendor mirror).
    /// </summary>
    public bool IsFiring
    {
        get => (bool)this.GetValue(IsFiringProperty);
        set => this.SetValue(IsFiringProperty, value);
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize)
    {
        // When the layout offers unbounded space, the row falls back to 360 wide and 92 high.
        // Height is capped at 92 even when more is offered, while width takes all the space given.
        var resolvedWidth = double.IsInfinity(availableSize.Width) ? 360d : availableSize.Width;
        var resolvedHeight = double.IsInfinity(availableSize.Height) ? 92d : Math.Min(92d, availableSize.Height);
        return new Size(resolvedWidth, resolvedHeight);
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var bounds = new Rect(this.RenderSize);
        // The background is painted first so that all text and badges are drawn on top of it.
        drawingContext.DrawRoundedRectangle(BackgroundBrush, null, bounds, radiusX: 6, radiusY: 6);

        // The state is resolved once per render, so every drawing decision below uses the same
        // snapshot of the four properties.
        var state = ResolveState(this.Availability, this.HasSlot, this.IsSelected, this.IsFiring);

        // Name-level copy (image 20): the release mode name on the primary
        // line; the turn flank button numbers follow on the line below.
        this.DrawText(drawingContext, this.ModeName ?? string.Empty, 16, PrimaryTextBrush, new Point(14, 8));

        // Each non-active branch shows the unassigned-numbers text instead of the real button
        // numbers, then draws its badge and reason in the state's colour and returns early.
        // Because of that, the formatted numbers line below is drawn only for Idle, Selected and
        // Firing.
        if (state == UltraLinkModeRowState.Starved)
        {
            this.DrawText(drawingContext, DeviceUltraLinkStrings.ModeRow_UnassignedButtonNumbers, 12, NoSlotBrush, new Point(14, 31));
            DrawBadge(drawingContext, DeviceUltraLinkStrings.ModeRow_Starved, NoSlotBrush, offset: 14, top: 48);
            this.DrawText(drawingContext, DeviceUltraLinkStrings.ModeRow_StarvedReason, 11, NoSlotBrush, new Point(14, 72));
            return;
        }

        // Switched off: vendor preference present but value 0/false.
        if (state == UltraLinkModeRowState.SwitchedOff)
        {
            this.DrawText(drawingContext, DeviceUltraLinkStrings.ModeRow_UnassignedButtonNumbers, 12, SwitchedOffBrush, new Point(14, 31));
            DrawBadge(drawingContext, DeviceUltraLinkStrings.ModeRow_SwitchedOff, SwitchedOffBrush, offset: 14, top: 48);
            this.DrawText(drawingContext, DeviceUltraLinkStrings.ModeRow_SwitchedOffReason, 11, SwitchedOffBrush, new Point(14, 72));
            return;
        }

        // Not on this wheel: release was never registered (tc_buttonmap_release).
        if (state == UltraLinkModeRowState.NotOnThisWheel)
        {
            this.DrawText(drawingContext, DeviceUltraLinkStrings.ModeRow_UnassignedButtonNumbers, 12, NotOnWheelBrush, new Point(14, 31));
            DrawBadge(drawingContext, DeviceUltraLinkStrings.ModeRow_NotOnThisWheel, NotOnWheelBrush, offset: 14, top: 48);
            this.DrawText(drawingContext, DeviceUltraLinkStrings.ModeRow_NotOnThisWheelReason, 11, NotOnWheelBrush, new Point(14, 72));
            return;
        }

        // The secondary line mirrors the vendor's
        // f_pluginRT1_TurnButtonRight_Text pattern ("<right> Right;  <left>
        // Left" in the desktop version) — color and a muted note carry the
        // selected/firing/idle meaning instead of glyphs.
        this.DrawText(drawingContext, string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.ModeRow_ButtonNumbersFormat, this.TurnRightButtonNumber, this.TurnLeftButtonNumber), 12, SecondaryTextBrush, new Point(14, 31));

        // An idle row gets a muted note instead of a badge and returns before the badge code; it
        // draws at 50 rather than the badge row's 49.
        if (state == UltraLinkModeRowState.Idle)
        {
            this.DrawText(drawingContext, DeviceUltraLinkStrings.ModeRow_IdleReason, 11, SecondaryTextBrush, new Point(14, 50));
            return;
        }

        var x = 14d;
        if (state is UltraLinkModeRowState.Selected or UltraLinkModeRowState.SelectedAndFiring)
        {
            // x is advanced only when the Selected badge is drawn, so a firing-only row puts its
            // Firing badge at the left margin of 14.
            x = DrawBadge(drawingContext, DeviceUltraLinkStrings.ModeRow_Selected, SelectedBrush, x, 49);
        }

        if (state is UltraLinkModeRowState.Firing or UltraLinkModeRowState.SelectedAndFiring)
        {
            // The return value is ignored because nothing is drawn after the last badge.
            DrawBadge(drawingContext, DeviceUltraLinkStrings.ModeRow_Firing, FiringBrush, x, 49);
        }
    }

    /// <summary>
    /// Maps hub-provided availability, slots, selection, and firing to a
    /// single drawing state. Availability takes priority over slots: an
    /// inactive release must not read "Idle — not firing" and look clickable;
    /// starvation still precedes the per-flank on/off classification when
    /// both apply.
    /// </summary>
    /// <param name="availability">Hub-resolved release availability.</param>
    /// <param name="hasSlot">Whether the active profile binds real-time buttons for this mode.</param>
    /// <param name="isSelected">Whether the vendor app says the mode is currently engaged.</param>
    /// <param name="isFiring">Whether a right/left flank slot intersects the device HID input report.</param>
    private static UltraLinkModeRowState ResolveState(UltraLinkModeRowAvailability availability, bool hasSlot, bool isSelected, bool isFiring)
    {
        // The order of checks sets priority: NotOnThisWheel beats SwitchedOff, which beats Starved
        // or a missing slot, which beats selection and firing. Reordering them changes which badge
        // a row with several conditions shows.
        if (availability == UltraLinkModeRowAvailability.NotOnThisWheel)
        {
            return UltraLinkModeRowState.NotOnThisWheel;
        }

        if (availability == UltraLinkModeRowAvailability.SwitchedOff)
        {
            return UltraLinkModeRowState.SwitchedOff;
        }

        // A missing slot and a Starved availability land in the same state, so HasSlot = false
        // overrides both IsSelected and IsFiring even while Availability is Active.
        if (!hasSlot || availability == UltraLinkModeRowAvailability.Starved)
        {
            return UltraLinkModeRowState.Starved;
        }

        // Selected and firing are tested together first so that a row with both shows two badges;
        // testing either flag alone first would hide the other one.
        if (isSelected && isFiring)
        {
            return UltraLinkModeRowState.SelectedAndFiring;
        }

        if (isSelected)
        {
            return UltraLinkModeRowState.Selected;
        }

        if (isFiring)
        {
            return UltraLinkModeRowState.Firing;
        }

        return UltraLinkModeRowState.Idle;
    }

    /// <summary>
    /// Draws a rounded status badge and text on the supplied drawing context and returns the x position after the
    /// badge for chaining.
    /// </summary>
    /// <param name="drawingContext">
    /// Context receiving the badge.
    /// </param>
    /// <param name="text">
    /// Badge label.
    /// </param>
    /// <param name="background">
    /// Badge fill brush.
    /// </param>
    /// <param name="offset">
    /// Left offset.
    /// </param>
    /// <param name="top">
    /// Top offset.
    /// </param>
    private double DrawBadge(
        DrawingContext drawingContext,
        string text,
        Brush background,
        double offset,
        double top)
    {
        var formattedText = this.Format(text, 11);
        // The badge is 8 px of padding on each side of the measured text width and 18 px high; the
        // corner radius of 9 (half the height) gives it pill-shaped ends.
        var bounds = new Rect(offset, top, formattedText.Width + 16, 18);
        drawingContext.DrawRoundedRectangle(background, null, bounds, 9, 9);
        drawingContext.DrawText(formattedText, new Point(offset + 8, top + 1.5));
        // The 6 px gap lets a second badge be chained after this one. For example, a badge at x 14
        // whose text is 40 px wide spans 14 to 70, so the next badge starts at 76.
        return bounds.Right + 6;
    }

    /// <summary>
    /// Formats and draws one line of row text at the supplied origin, using the shared brand typeface.
    /// </summary>
    /// <param name="drawingContext">
    /// Context receiving the text.
    /// </param>
    /// <param name="text">
    /// Text to draw.
    /// </param>
    /// <param name="size">
    /// Font size in device-independent pixels.
    /// </param>
    /// <param name="brush">
    /// Foreground brush.
    /// </param>
    /// <param name="origin">
    /// Top-left origin.
    /// </param>
    private void DrawText(
        DrawingContext drawingContext,
        string text,
        double size,
        Brush brush,
        Point origin)
    {
        var formattedText = this.Format(text, size);
        formattedText.SetForegroundBrush(brush);
        drawingContext.DrawText(formattedText, origin);
    }

    /// <summary>
    /// Creates formatted text using the shared brand typeface in semi-bold, the current culture, the control's DPI,
    /// and the standard badge text brush.
    /// </summary>
    /// <param name="text">
    /// Text to format.
    /// </param>
    /// <param name="size">
    /// Font size in device-independent pixels.
    /// </param>
    private FormattedText Format(string text, double size)
    {
        // Every piece of text is created with BadgeTextBrush as its foreground. DrawText replaces
        // that brush per line, so only badge labels keep the dark text colour.
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(AppFontFamilies.Brand, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            size,
            BadgeTextBrush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    /// <summary>
    /// Creates and freezes a solid brush from a color.
    /// </summary>
    /// <param name="color">
    /// Brush color.
    /// </param>
    /// <returns>
    /// The frozen brush.
    /// </returns>
    private static Brush Brush(Color color)
    {
        // Freezing makes the brush immutable, which lets the static instances be shared by every
        // row without per-render copies.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Internal row state used by <see cref="OnRender"/> for labeling and badge selection.</summary>
    private enum UltraLinkModeRowState
    {
        Idle,
        Selected,
        Firing,
        SelectedAndFiring,
        Starved,
        SwitchedOff,
        NotOnThisWheel
    }
}
