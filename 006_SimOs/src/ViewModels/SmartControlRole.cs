namespace SimOs.ViewModels;

public enum SmartControlRole
{
    Own,
    Adjusts,
    Selects
}
