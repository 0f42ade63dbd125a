namespace SimOs.ViewModels;

public enum WheelCheckPhase
{
    Ready,
    AskSimHub,
    Running,
    Done
}
