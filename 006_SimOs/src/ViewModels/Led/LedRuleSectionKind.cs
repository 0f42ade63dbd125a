namespace SimOs.ViewModels.Led;

/// <summary>What a section of the rules panel holds.</summary>
public enum LedRuleSectionKind
{
    Sidebar,
    User,
    Ungrouped,
}
