namespace SimOs.Services.Sharing;

/// <summary>
/// Where an imported package came from, such as "file" or "catalog".
/// </summary>
public sealed record ShareImportOrigin(string Source);
