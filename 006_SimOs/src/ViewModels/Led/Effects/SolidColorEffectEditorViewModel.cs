namespace SimOs.ViewModels.Led.Effects;

using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;

using SimOs.Core.Led.Effects;


/// <summary>
/// Edits a <see cref="SolidColorEffect" /> through a colour picker bound to its <see
/// cref="SolidColorEffect.Color" />.
/// </summary>
[ServiceRegistration]
public partial class SolidColorEffectEditorViewModel : ObservableObject, IEffectEditorViewModel
  {
    /// <summary>Raised whenever <see cref="Color" /> changes, so the preview re-renders without a committed save.</summary>
    public event EventHandler? Changed;

    /// <summary>The solid colour to fill every LED with, picked from the editor's colour picker.</summary>
    [ObservableProperty]
    public partial Color Color { get; set; } = Colors.White;

    /// <summary>
    /// Changed fires only on an actual colour change, since the generated setter skips assigning an
    /// equal value.
    /// </summary>
    partial void OnColorChanged( Color value ) => this.Changed?.Invoke( this, EventArgs.Empty );

    /// <summary>Builds the solid-colour effect from <see cref="Color" />'s RGB channels, alpha excluded.</summary>
    public ILedEffect BuildEffect() => new SolidColorEffect { Color = new( this.Color.R, this.Color.G, this.Color.B ) };

    /// <summary>Loads an effect back into the editor, restoring <see cref="Color" /> from its RGB (alpha reset to 255).</summary>
    public void LoadEffect( ILedEffect effect )
      {
      ArgumentNullException.ThrowIfNull( effect );
      // Any other effect type is ignored and the current colour is kept, unlike the rev-bar
      // editor, which casts and throws on a wrong type.
      if (effect is SolidColorEffect solid)
        {
        // FromRgb sets alpha to 255, so a reload always gives an opaque colour whatever alpha the
        // picker last had.
        this.Color = Color.FromRgb( solid.Color.R, solid.Color.G, solid.Color.B );
        }
      }
  }
