/*
 * Declares LED preview input states; the default value is Available, the first member.
 */
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Presets;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Engine;

public enum LedPreviewInputState
{
    Available,
    Unavailable,
    Stale,
    MissingContext
}
