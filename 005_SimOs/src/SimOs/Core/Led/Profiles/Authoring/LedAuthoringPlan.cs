/*
 * Defines the choices a LED authoring plan makes: coverage, colour assignment, rule layering,
 * authoring mode, spread and transfer scope, plus the names given to generated variants.
 */
using SimOs.Core.Led;

namespace SimOs.Core.Led.Profiles.Authoring;

public enum LedCoverageIntent
{
    Include,
    Exclude,
}

public enum LedColorAssignmentKind
{
    EffectColor,
    Color,
    Transparent,
    Black,
}

public enum LedRuleLayeringMode
{
    Replace,
    Mix,
}

public enum LedAuthoringMode
{
    Automatic,
    Custom,
}

public enum SpreadMode
{
    Even,
    WeightedToTop,
    DwellBased,
}

public enum LedAssignmentTransferScope
{
    AllPhases,
    ThisPhase,
}

/// <summary>
/// Each variant name is a string that matches its constant's name, such as Peak holding "Peak".
/// </summary>
public static class LedGeneratedVariants
{
    public const string Transparent = "Transparent";
    public const string Base = "Base";
    public const string Peak = "Peak";
    public const string A = "A";
    public const string B = "B";
}
