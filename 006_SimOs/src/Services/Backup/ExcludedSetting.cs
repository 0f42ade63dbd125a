namespace SimOs.Services.Backup;

/// <summary>A settings field the import preview mentions although it is not part of the roaming contract, so restore leaves it alone.</summary>
public sealed record ExcludedSetting(string Name, SettingClass Class);
