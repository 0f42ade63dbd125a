namespace SimOs.ViewModels.Catalog;

public enum CatalogViewState
{
    Loading,
    List,
    Empty,
    Unavailable,
    Closed
}
