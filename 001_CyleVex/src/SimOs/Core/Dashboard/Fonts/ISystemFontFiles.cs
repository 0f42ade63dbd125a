namespace SimOs.Core.Dashboard.Fonts;

/// <summary>
/// Platform seam for host font files. `Resolve` maps one family to its faces;
/// `Read` returns null when a face's file cannot be read.
/// </summary>
internal interface ISystemFontFiles
{
    /// <summary>
    /// Returns the faces of one family; an unknown family may give an empty array.
    /// </summary>
    ResolvedSystemFace[] Resolve(string family);

    byte[]? Read(ResolvedSystemFace face);
}
