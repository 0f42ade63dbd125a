namespace SimOs.ViewModels;

public enum BrabeTecBoardState
{
    Idle,
    Confirming,
    Updating,
    Done,
    Failed
}
