namespace SimOs.Content.Led.Sharing;

/// <summary>
/// Complexity limits on a shared LED payload's rule document.
/// </summary>
public static class LedComplexityLimits
{
    /// <summary>
    /// Per-payload caps on the LED rule document; the condition node and depth caps equal the
    /// dashboard ones.
    /// </summary>
    public const int MaxRules = 512;
    public const int MaxConditionNodes = 4096;
    public const int MaxConditionDepth = 32;

    public const int MaxSections = 64;

    public const int MaxNameLength = 128;
    public const int MaxKeyLength = 64;
    public const int MaxEffectItems = 16384;

    /// <summary>
    /// A matrix effect is at most 16 rows by 8 columns, 128 cells.
    /// </summary>
    public const int MaxMatrixRows = 16;
    public const int MaxMatrixCols = 8;
}
