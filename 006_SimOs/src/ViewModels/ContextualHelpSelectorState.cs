namespace SimOs.ViewModels;

public enum ContextualHelpSelectorState
{
    NoDevice,
    Disconnected,
    Connected
}
