namespace SimOs.Core.Led.Profiles.Persistence;

/// <summary>
/// A profile JSON that the migration could not parse, copied aside verbatim.
/// </summary>
/// <param name="OriginalPath">Where the unparseable file lived.</param>
/// <param name="CopyPath">Where it was copied.</param>
public sealed record ProfileStoreUnparseableCopy(string OriginalPath, string CopyPath);

/// <summary>
/// Where a profile id's copies diverged: one copy was kept and another set aside for
/// manual review rather than deleted.
/// </summary>
/// <param name="KeptPath">The copy the store now holds.</param>
/// <param name="SetAsidePath">Where the diverged copy was retained.</param>
public sealed record ProfileStoreDivergentCopy(string KeptPath, string SetAsidePath);
