namespace SimOs.ViewModels.Led.Effects;

using SimOs.Core.Led.Effects;

/// <summary>An editor for one kind of LED effect, as shown for a rule's "then" part.</summary>
public interface IEffectEditorViewModel
  {
    /// <summary>Raised on every edit, so the preview re-renders.</summary>
    event EventHandler? Changed;

    ILedEffect BuildEffect();

    void LoadEffect( ILedEffect effect );
  }
