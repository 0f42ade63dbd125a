namespace SimOs.ViewModels;

public enum CatalogPublishState
{
    Idle,
    SignInRequired,
    HandleRequired,
    Validating,
    Blocked,
    Published,
    Rejected,
    Failed
}
