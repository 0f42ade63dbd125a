namespace SimOs.ViewModels;

public enum TroubleshooterProblem
{
    NotWorking,
    SetUpSimOs,
    SetUpSimHub
}
