/*
 * Edits a flash effect as an on color, an off color and a period, converting between WPF colors
 * and FlashEffect's RGB values and dropping alpha both ways. Each property change raises Changed,
 * so listeners can call BuildEffect for a fresh effect.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Core.Led.Effects;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.ViewModels.Led.Effects;

/// <summary>
/// Editor ViewModel for <see cref="FlashEffect"/>.
/// </summary>
/// <remarks>
/// Exposes <c>OnColor</c>, <c>OffColor</c> and <c>PeriodMs</c> (flash period in milliseconds).
/// Fires <see cref="Changed"/> whenever any of them changes.
/// </remarks>
[ServiceRegistration(Lifetime.Transient)]
public partial class FlashEffectEditorViewModel : ObservableObject, IEffectEditorViewModel
{
    [ObservableProperty]
    private Color _onColor = Colors.White;

    [ObservableProperty]
    private Color _offColor = Colors.Black;

    /// <summary>
    /// Starts at 500 ms until LoadEffect replaces it.
    /// </summary>
    [ObservableProperty]
    private int _periodMs = 500;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public ILedEffect BuildEffect() => new FlashEffect
    {
        OnColor = new RgbColor(OnColor.R, OnColor.G, OnColor.B),
        OffColor = new RgbColor(OffColor.R, OffColor.G, OffColor.B),
        PeriodMs = PeriodMs
    };

    /// <inheritdoc />
    public void LoadEffect(ILedEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Any effect that is not a FlashEffect throws InvalidCastException here.
        var typed = (FlashEffect)effect;
        // Each of these assignments raises Changed only when its value actually differs, so one
        // load can raise it zero to three times.
        OnColor = Color.FromRgb(typed.OnColor.R, typed.OnColor.G, typed.OnColor.B);
        OffColor = Color.FromRgb(typed.OffColor.R, typed.OffColor.G, typed.OffColor.B);
        PeriodMs = typed.PeriodMs;
    }

    /// <summary>
    /// The generated setters call these hooks after storing the new value.
    /// </summary>
    partial void OnOnColorChanged(Color value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnOffColorChanged(Color value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnPeriodMsChanged(int value) => Changed?.Invoke(this, EventArgs.Empty);
}
