namespace SimOs.Core.Dashboard.Editor;


/// <summary>
/// Represents one generic palette authoring choice exposed by the dashboard editor shell.
/// </summary>
public sealed record EditorPaletteItem(
    string Id,
    string DisplayName,
    string Description,
    string DragFormat);
