/*
 * Edits the look of one UltraLink segment as a kind choice plus, for solid, flash and pulse looks,
 * an effect editor. Load fills the kind and editor from a stored appearance while the _loading
 * flag mutes the kind and editor handlers. Picking a kind afterwards swaps in a default effect,
 * and edits in the editor rebuild the stored appearance. Each accepted change raises Changed, and
 * Value hands out a copy of the current appearance. Dispose detaches the current editor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led.Effects;
using SimOs.Resources.Strings;
using SimOs.ViewModels.Led.Effects;

namespace SimOs.ViewModels.Led
{
    using Color = SimOs.Models.Data.Commands.Led.RgbColor;
    public sealed record UltraLinkAppearanceChoice(UltraLinkAppearanceKind Kind, string Label);

    public sealed partial class UltraLinkSegmentEditorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The order here is the order offered to the user; each entry maps a kind to its localized
        /// label.
        /// </summary>
        public IReadOnlyList<UltraLinkAppearanceChoice> Choices { get; } =
        [
            new(UltraLinkAppearanceKind.Unavailable,
                DeviceUltraLinkStrings.Lighting_UnavailableEffect),
            new(UltraLinkAppearanceKind.Solid, DeviceUltraLinkStrings.Lighting_Solid),
            new(UltraLinkAppearanceKind.Flash, DeviceUltraLinkStrings.Lighting_Flash),
            new(UltraLinkAppearanceKind.Pulse, DeviceUltraLinkStrings.Lighting_Pulse),
            new(UltraLinkAppearanceKind.Transparent,
                DeviceUltraLinkStrings.Lighting_Transparent),
            new(UltraLinkAppearanceKind.Black, DeviceUltraLinkStrings.Lighting_Black)
        ];

        private bool _loading;
        private UltraLinkSegmentAppearance _value;

        [ObservableProperty]
        public partial UltraLinkAppearanceKind SelectedKind { get; set; }

        [ObservableProperty]
        public partial IEffectEditorViewModel? EffectEditor { get; private set; }
        public bool IsUnavailable => SelectedKind == UltraLinkAppearanceKind.Unavailable;
        public bool IsFlash => SelectedKind == UltraLinkAppearanceKind.Flash;
        /// <summary>
        /// Returns a fresh copy so callers cannot alter the held appearance.
        /// </summary>
        public UltraLinkSegmentAppearance? Value => _value?.CopyPayload();
        public event EventHandler? Changed;

        public void Load(UltraLinkSegmentAppearance? value)
        {
            _loading = true;
            try
            {
                _value = value?.CopyPayload();
                ILedEffect? effect = null;
                var supported = value?.TryGetSupportedEffect(out effect) == true;
                // Transparent wins over any effect; a solid effect whose red, green and blue are
                // all zero shows as Black, and anything the switch does not match falls to
                // Unavailable.
                SelectedKind = value?.Transparent == true
                    ? UltraLinkAppearanceKind.Transparent
                    : effect switch
                    {
                        SolidColorEffect solid when solid.Color.R == 0 &&
                            solid.Color.G == 0 && solid.Color.B == 0 =>
                            UltraLinkAppearanceKind.Black,
                        SolidColorEffect => UltraLinkAppearanceKind.Solid,
                        FlashEffect => UltraLinkAppearanceKind.Flash,
                        PulseEffect => UltraLinkAppearanceKind.Pulse,
                        _ => UltraLinkAppearanceKind.Unavailable
                    };
                // When the effect is not supported, no editor is shown.
                ReplaceEditor(supported ? effect : null);
            }
            finally { _loading = false; }
        }

        partial void OnSelectedKindChanged(UltraLinkAppearanceKind value)
        {
            OnPropertyChanged(nameof(IsUnavailable));
            OnPropertyChanged(nameof(IsFlash));
            // Kind changes made by Load or by OnEffectChanged stop here, so they neither reset the
            // editor nor raise Changed.
            if (_loading) return;
            // Choosing Unavailable stores nothing new: it reloads the held appearance, which
            // restores the kind matching it, and Changed is not raised.
            if (value == UltraLinkAppearanceKind.Unavailable)
            {
                Load(_value);
                return;
            }
            // Each other kind starts from a fixed default; for example Flash gives a 500 ms flash
            // between color 0,160,255 and black, while Transparent maps to no effect and so to the
            // transparent value.
            ILedEffect? effect = value switch
            {
                UltraLinkAppearanceKind.Solid =>
                    new SolidColorEffect { Color = new Color(0, 160, 255) },
                UltraLinkAppearanceKind.Black =>
                    new SolidColorEffect { Color = new Color(0, 0, 0) },
                UltraLinkAppearanceKind.Flash => new FlashEffect
                {
                    OnColor = new Color(0, 160, 255),
                    OffColor = new Color(0, 0, 0),
                    PeriodMs = 500
                },
                UltraLinkAppearanceKind.Pulse => new PulseEffect
                {
                    BaseColor = new Color(0, 0, 0),
                    PeakColor = new Color(0, 160, 255),
                    PeriodMs = 1000
                },
                _ => null
            };
            ReplaceEditor(effect);
            _value = effect is null
                ? UltraLinkSegmentAppearance.TransparentValue
                : UltraLinkSegmentAppearance.FromEffect(effect);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void ReplaceEditor(ILedEffect? effect)
        {
            // The old editor is unhooked first so its later edits cannot overwrite the new value.
            if (EffectEditor is not null) EffectEditor.Changed -= OnEffectChanged;
            IEffectEditorViewModel? editor = effect is null ? null :
                effect switch
                {
                    SolidColorEffect => new SolidColorEffectEditorViewModel(),
                    FlashEffect => new FlashEffectEditorViewModel(),
                    PulseEffect => new PulseEffectEditorViewModel(),
                    _ => null
                };
            if (editor is not null)
            {
                editor.LoadEffect(effect);
                editor.Changed += OnEffectChanged;
            }
            EffectEditor = editor;
        }

        private void OnEffectChanged(object? sender, EventArgs e)
        {
            if (_loading || EffectEditor is null) return;
            var effect = EffectEditor.BuildEffect();
            // A flash or pulse with a zero or negative period is not stored and raises no Changed,
            // so the last valid value stays.
            if (effect is FlashEffect { PeriodMs: <= 0 } ||
                effect is PulseEffect { PeriodMs: <= 0 })
                return;
            _value = UltraLinkSegmentAppearance.FromEffect(effect);
            if (effect is SolidColorEffect solid)
            {
                // A solid color edit can move between Solid and Black; the flag stops
                // OnSelectedKindChanged from swapping in a default editor, so setting the color to
                // 0,0,0 switches the kind to Black but keeps the same editor.
                _loading = true;
                SelectedKind = solid.Color.R == 0 && solid.Color.G == 0 && solid.Color.B == 0
                    ? UltraLinkAppearanceKind.Black
                    : UltraLinkAppearanceKind.Solid;
                _loading = false;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Passing null unhooks the current editor and clears it.
        /// </summary>
        public void Dispose() => ReplaceEditor(null);
    }
}
