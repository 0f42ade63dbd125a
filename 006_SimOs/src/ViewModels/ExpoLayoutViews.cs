using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.ViewModels;

/// <summary>
/// One entry in the Expo app's layout rotation. The include flag says whether
/// the entry takes part in the rotation.
/// </summary>
public sealed partial class ExpoLayoutRotationEntry : ObservableObject
{
    public ExpoLayoutRotationEntry(string id, string name, bool isInRotation)
    {
        Id = id;
        Name = name;
        IsInRotation = isInRotation;
    }

    public string Id { get; }

    public string Name { get; }

    [ObservableProperty]
    public partial bool IsInRotation { get; set; }

    /// <summary>
    /// The entry's position label; empty unless set.
    /// </summary>
    [ObservableProperty]
    public partial string PositionText { get; set; } = string.Empty;
}

/// <summary>
/// One LED configuration profile menu entry, with the button swatch
/// pre-shaded into brushes for the arrow button to paint without a converter.
/// </summary>
public sealed class ExpoLedProfileOption
{
    /// <summary>The button swatch renders this many stacked bars.</summary>
    public const int SwatchBarCount = 3;

    public ExpoLedProfileOption(Guid id, string name, IReadOnlyList<RgbColor> swatch)
    {
        ArgumentNullException.ThrowIfNull(swatch);
        Id = id;
        Name = name ?? throw new ArgumentNullException(nameof(name));
        HasSwatch = swatch.Count > 0;
        // With no key colors all three bar brushes stay null, and HasSwatch tells the view to skip
        // the swatch.
        if (!HasSwatch)
        {
            return;
        }

        FirstBar = BrushFor(swatch, 0);
        SecondBar = BrushFor(swatch, 1);
        ThirdBar = BrushFor(swatch, 2);
    }

    public Guid Id { get; }

    public string Name { get; }

    /// <summary>False when the profile has no key colors.</summary>
    public bool HasSwatch { get; }

    public System.Windows.Media.Brush? FirstBar { get; }

    public System.Windows.Media.Brush? SecondBar { get; }

    public System.Windows.Media.Brush? ThirdBar { get; }

    public override string ToString() => Name;

    // The swatch cycles when the profile has fewer key colors than bars.
    private static System.Windows.Media.Brush BrushFor(IReadOnlyList<RgbColor> swatch, int bar)
    {
        // Cycling with the modulo repeats colors when fewer than three exist: two colors give bars
        // 0, 1, 0, and one color fills all three bars.
        var color = swatch[bar % swatch.Count];
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
        // A frozen brush is read-only and can be shared across threads and renders without change
        // tracking.
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// One selectable refresh rate, shared by the Expo app's LED and Display rate
/// rows. Selection routes back to the owning row.
/// </summary>
public sealed partial class ExpoRateChoice : ObservableObject
{
    private readonly Action<int> _select;

    public ExpoRateChoice(int rateHz, Action<int> select)
    {
        RateHz = rateHz;
        _select = select;
    }

    public int RateHz { get; }

    /// <summary>The numeral alone; the unit lives in the Rate label.</summary>
    public string Label => RateHz.ToString(CultureInfo.CurrentCulture);

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Select() => _select(RateHz);
}

/// <summary>
/// Per-model refresh-rate settings: the device's LED and display refresh
/// rates, normalized to the supported rates.
/// </summary>
public sealed partial class ExpoModelRateRow : ObservableObject
{
    public ExpoModelRateRow(string model, int ledRateHz, int displayRateHz, bool isConnected)
    {
        Model = model;
        IsConnected = isConnected;
        // Each choice list writes back through the property setter, so a pick goes through the
        // change handler and updates every choice's IsSelected and the note.
        LedChoices = BuildChoices(rate => LedRateHz = rate);
        DisplayChoices = BuildChoices(rate => DisplayRateHz = rate);
        // The choice lists are built before the rates are assigned, so the change handlers that
        // call Refresh always find both lists in place.
        LedRateHz = TelemetryFeedRates.Normalize(ledRateHz);
        DisplayRateHz = TelemetryFeedRates.Normalize(displayRateHz);
        // Refresh runs again here because assigning a rate that equals the field's current value
        // raises no change, so a 0 Hz rate would leave the selection and the note unset.
        Refresh();
    }

    public string Model { get; }

    public bool IsConnected { get; }

    public IReadOnlyList<ExpoRateChoice> LedChoices { get; }

    public IReadOnlyList<ExpoRateChoice> DisplayChoices { get; }

    [ObservableProperty]
    public partial int LedRateHz { get; set; }

    [ObservableProperty]
    public partial int DisplayRateHz { get; set; }

    [ObservableProperty]
    public partial string NoteText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasNonDefaultRate { get; set; }

    /// <summary>Returns both rates to the 60 Hz default.</summary>
    public void Reset()
    {
        // Each assignment raises its own change, so Refresh runs after each one; the UI briefly
        // shows a state where only the LED rate has been reset.
        LedRateHz = 60;
        DisplayRateHz = 60;
    }

    private static IReadOnlyList<ExpoRateChoice> BuildChoices(Action<int> select)
    {
        var choices = new List<ExpoRateChoice>(TelemetryFeedRates.SupportedRatesHz.Length);
        foreach (int rateHz in TelemetryFeedRates.SupportedRatesHz)
        {
            choices.Add(new ExpoRateChoice(rateHz, select));
        }

        return choices;
    }

    // Selection and the explanatory note move together.
    private void Refresh()
    {
        // Exactly one choice per list is selected only when the rate is one of the supported
        // rates, which the normalized values are meant to be.
        foreach (ExpoRateChoice choice in LedChoices)
        {
            choice.IsSelected = choice.RateHz == LedRateHz;
        }

        foreach (ExpoRateChoice choice in DisplayChoices)
        {
            choice.IsSelected = choice.RateHz == DisplayRateHz;
        }

        // Only 60 counts as default, matching Reset; any other supported rate shows in the note
        // and sets HasNonDefaultRate.
        bool ledSet = LedRateHz != 60;
        bool displaySet = DisplayRateHz != 60;
        HasNonDefaultRate = ledSet || displaySet;
        NoteText = BuildNote(ledSet, displaySet);
    }

    private string BuildNote(bool ledSet, bool displaySet)
    {
        var note = new System.Text.StringBuilder();
        // The connected note replaces the default note; the default note appears only when
        // disconnected and both rates are 60.
        if (IsConnected)
        {
            note.Append(SimOs.Resources.Strings.DevToolsStrings.ExpoConfigure_Rate_Note_Connected);
        }
        else if (!ledSet && !displaySet)
        {
            note.Append(SimOs.Resources.Strings.DevToolsStrings.ExpoConfigure_Rate_Note_Default);
        }

        // LED comes before Display, and each part after the first is preceded by the separator.
        if (ledSet)
        {
            Separate(note);
            note.Append(string.Format(CultureInfo.CurrentCulture,
                SimOs.Resources.Strings.DevToolsStrings.ExpoConfigure_Rate_Note_Led, LedRateHz));
        }

        if (displaySet)
        {
            Separate(note);
            note.Append(string.Format(CultureInfo.CurrentCulture,
                SimOs.Resources.Strings.DevToolsStrings.ExpoConfigure_Rate_Note_Display, DisplayRateHz));
        }

        return note.ToString();
    }

    private static void Separate(System.Text.StringBuilder note)
    {
        // The separator goes only between parts, so a note with a single part has none at the
        // front.
        if (note.Length > 0)
        {
            note.Append(SimOs.Resources.Strings.DevToolsStrings.ExpoConfigure_Note_Separator);
        }
    }

    partial void OnLedRateHzChanged(int value) => Refresh();

    partial void OnDisplayRateHzChanged(int value) => Refresh();
}
