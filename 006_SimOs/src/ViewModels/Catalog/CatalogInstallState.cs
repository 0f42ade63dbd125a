namespace SimOs.ViewModels.Catalog;

public enum CatalogInstallState
{
    NotInstalled,
    Installed,
    UpdateAvailable
}
