namespace SimOs.Core.Led.Effects;

/// <summary>
/// Marker for the effect records a rule can apply; LedEffectJsonConverter writes the concrete type
/// as the "$effect" tag.
/// </summary>
public interface ILedEffect;
