using System;
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using SimOs.Core.Led.Effects;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led.Effects;

/// <summary>
/// ViewModel for the PerLedColors effect editor.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public partial class PerLedColorsEffectEditorViewModel : ObservableObject, IEffectEditorViewModel
{
    /// <summary>
    /// Colours can only be set by LoadEffect. There is no per-slot editing, so BuildEffect saves
    /// the loaded list unchanged.
    /// </summary>
    private IReadOnlyList<RgbColor> _colors = Array.Empty<RgbColor>();

    /// <summary>
    /// Gets the available anchor options.
    /// </summary>
    public IReadOnlyList<LedAnchorOption> AvailableAnchors { get; } =
    [
        new LedAnchorOption(LedAnchor.Start, LedEffectEditorStrings.PerLedColors_Anchor_Start),
        new LedAnchorOption(LedAnchor.End, LedEffectEditorStrings.PerLedColors_Anchor_End),
    ];

    /// <summary>
    /// Gets or sets the anchor for LED ordering.
    /// </summary>
    [ObservableProperty]
    private LedAnchor _anchor = LedAnchor.Start;

    /// <summary>
    /// Gets or sets the offset from the selected anchor.
    /// </summary>
    [ObservableProperty]
    private int _offset;

    /// <summary>
    /// Gets or sets the optional flash period in milliseconds.
    /// </summary>
    [ObservableProperty]
    private int? _flashPeriodMs;

    /// <summary>
    /// Gets the number of colors in the effect.
    /// </summary>
    public int SlotCount => _colors.Count;

    /// <summary>
    /// Gets the slot count display.
    /// </summary>
    public string SlotCountDisplay => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        LedEffectEditorStrings.PerLedColors_SlotCount,
        SlotCount);

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public ILedEffect BuildEffect()
    {
        // The loaded list is passed through as is, so the effect keeps the loaded order and count.
        return new PerLedColorsEffect
        {
            Colors = _colors,
            Anchor = Anchor,
            Offset = Offset,
            FlashPeriodMs = FlashPeriodMs,
        };
    }

    /// <inheritdoc/>
    public void LoadEffect(ILedEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // A non-PerLedColorsEffect throws InvalidCastException here.
        var perLedEffect = (PerLedColorsEffect)effect;
        // The plain field raises nothing, so SlotCount and SlotCountDisplay are raised by hand
        // below.
        _colors = perLedEffect.Colors;
        Anchor = perLedEffect.Anchor;
        Offset = perLedEffect.Offset;
        FlashPeriodMs = perLedEffect.FlashPeriodMs;
        OnPropertyChanged(nameof(SlotCount));
        OnPropertyChanged(nameof(SlotCountDisplay));
        // Changed is raised explicitly because a load that only changes colours triggers none of
        // the property handlers.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnAnchorChanged(LedAnchor value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnOffsetChanged(int value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnFlashPeriodMsChanged(int? value) => Changed?.Invoke(this, EventArgs.Empty);
}
