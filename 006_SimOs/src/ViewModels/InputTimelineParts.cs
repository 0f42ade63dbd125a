namespace SimOs.ViewModels;

[Flags]
public enum InputTimelineParts
{
    None = 0,
    Series = 1,
    Hall = 2,
    Lanes = 4,
    All = Series | Hall | Lanes
}
