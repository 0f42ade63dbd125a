/*
 * Holds fixed upper bounds on the size and nesting of a shared dashboard's designer models:
 * element counts, grid and effect sizes, name and text lengths, and the viewport side range. Being
 * const, these numbers are compiled into every place that reads them.
 */
namespace SimOs.Content.Dashboard.Sharing;

/// <summary>
/// Complexity limits on a shared dashboard's designer models.
/// </summary>
public static class DashboardShareLimits
{
    public const int MaxScreens = 16;
    public const int MaxLayersPerScreen = 16;
    public const int MaxPods = 256;
    public const int MaxComponents = 512;
    /// <summary>
    /// 16_777_216 equals 16 × 1024 × 1024.
    /// </summary>
    public const int MaxExpandedTemplateLength = 16_777_216;
    public const int MaxComponentDepth = 16;
    public const int MaxRules = 2048;
    public const int MaxConditionNodes = 4096;
    public const int MaxConditionDepth = 32;
    public const int MaxTriggers = 512;
    public const int MaxColorways = 16;
    public const int MaxPopups = 64;
    public const int MaxOverlays = 64;

    public const int MaxGridColumns = 64;
    public const int MaxGridRows = 64;
    public const int MaxGridPadding = 100;
    public const int MaxEffectBlur = 64;

    public const int MaxNameLength = 128;
    public const int MaxIdLength = 64;

    public const int MaxTextLength = 4096;

    public const int MaxSvgPathLength = 8192;

    /// <summary>Accepted range for a viewport side.</summary>
    public const int MinViewportSide = 64;
    public const int MaxViewportSide = 4096;
}
