using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Designer.Services;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// What the chrome reads to host any designer modality: a title, insertable palette groups, and the
/// back transition. The 2D composition editor (ICompositionEditor) refines this.
/// </summary>
public interface IDesignerEditorContext
{
    /// <summary>
    /// Title, palette groups and back state are all the chrome needs to host any modality.
    /// </summary>
    string Title { get; }
    IReadOnlyList<EditorPaletteGroup> PaletteGroups { get; }
    bool CanGoBack { get; }
}
