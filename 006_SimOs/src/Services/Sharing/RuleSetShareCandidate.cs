namespace SimOs.Services.Sharing;

/// <summary>One rule the user may share, as the dialog lists it.</summary>
public sealed record RuleSetShareCandidate(string RuleId, string RuleName, string SectionName);
