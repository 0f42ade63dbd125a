using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Editor;


/// <summary>
/// Represents an expandable group of generic authoring choices shown by the editor shell.
/// </summary>
public sealed record EditorPaletteGroup(
    string Name,
  IReadOnlyList<EditorPaletteItem> Items);
