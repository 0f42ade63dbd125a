namespace SimOs.ViewModels;

public enum UltraLinkButtonAllocationPolicy
{
    Compact,
    Stable
}
