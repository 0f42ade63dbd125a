namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Starting size of the designer's pod composition preview (level 2) before a pod is opened, in
/// pixels and in cells of the screen grid (level 0).
/// </summary>
public static class PodSizes
{
    public const int Level2DefaultWidth = 400;
    public const int Level2DefaultHeight = 240;
    public const int Level2DefaultWidthInLevel0Cells = 2;
    public const int Level2DefaultHeightInLevel0Cells = 2;
}
