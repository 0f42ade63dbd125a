/*
 * Declares rendering one effect into a color buffer and a touched-flag array, returning blend
 * info.
 */
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects.Rendering;

public interface ILedEffectRenderer
{
    BlendInfo Render(ILedEffect effect, EffectRenderContext context, RgbColor[] buffer, bool[] touched);
}
