using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Led.Effects;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;
using SimOs.Shared;

namespace SimOs.ViewModels.Led.Effects;

public sealed record LedAnchorOption(LedAnchor Value, string Label);

public partial class RpmThresholdEntry : ObservableObject
{
    public RpmThresholdEntry(int number, int value)
    {
        Number = number;
        Value = value;
    }

    public int Number { get; }
    /// <summary>
    /// Uses the current UI culture, so the label follows the user's locale, for example "3"
    /// formatted into the threshold label.
    /// </summary>
    public string NumberLabel => string.Format(CultureInfo.CurrentCulture, LedEffectEditorStrings.RpmBar_ThresholdItem_Label, Number);
    [ObservableProperty]
    public partial int Value { get; set; }
}

[ServiceRegistration(Lifetime.Transient)]
public partial class PulseEffectEditorViewModel : ObservableObject, IEffectEditorViewModel
{
    [ObservableProperty] public partial System.Windows.Media.Color BaseColor { get; set; } = System.Windows.Media.Colors.Black;
    [ObservableProperty] public partial System.Windows.Media.Color PeakColor { get; set; } = System.Windows.Media.Colors.White;
    [ObservableProperty] public partial int PeriodMs { get; set; } = 1000;
    [ObservableProperty] public partial PulseCurve Curve { get; set; } = PulseCurve.Sine;
    public IReadOnlyList<PulseCurve> AvailableCurves { get; } = Enum.GetValues<PulseCurve>().ToArray();

    public event EventHandler? Changed;

    public ILedEffect BuildEffect()
    {
        var baseColor = BaseColor;
        var peakColor = PeakColor;
        // Alpha is dropped here: RgbColor holds only R, G and B, so a translucent colour
        // round-trips as opaque.
        return new PulseEffect
        {
            BaseColor = new RgbColor(baseColor.R, baseColor.G, baseColor.B),
            PeakColor = new RgbColor(peakColor.R, peakColor.G, peakColor.B),
            PeriodMs = PeriodMs,
            Curve = Curve,
        };
    }

    public void LoadEffect(ILedEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);

        // The cast throws InvalidCastException if the effect is not a PulseEffect, so callers must
        // pass only effects this editor built or one of the same type.
        var pulse = (PulseEffect)effect;

        // Each assignment raises Changed only when the value actually differs, so loading can
        // raise it up to four times, once per property.
        BaseColor = System.Windows.Media.Color.FromRgb(pulse.BaseColor.R, pulse.BaseColor.G, pulse.BaseColor.B);
        PeakColor = System.Windows.Media.Color.FromRgb(pulse.PeakColor.R, pulse.PeakColor.G, pulse.PeakColor.B);
        PeriodMs = pulse.PeriodMs;
        Curve = pulse.Curve;
    }

    /// <summary>
    /// Every edited property raises Changed so listeners can rebuild the effect.
    /// </summary>
    partial void OnBaseColorChanged(Color value) => Changed?.Invoke(this, EventArgs.Empty);
    partial void OnPeakColorChanged(Color value) => Changed?.Invoke(this, EventArgs.Empty);
    partial void OnPeriodMsChanged(int value) => Changed?.Invoke(this, EventArgs.Empty);
    partial void OnCurveChanged(PulseCurve value) => Changed?.Invoke(this, EventArgs.Empty);
}
