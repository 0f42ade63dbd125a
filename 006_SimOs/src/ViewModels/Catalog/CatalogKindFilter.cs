namespace SimOs.ViewModels.Catalog;

public enum CatalogKindFilter
{
    All,
    Profiles,
    RuleSets
}
