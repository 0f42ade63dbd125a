namespace SimOs.ViewModels;

public enum TroubleshooterStage
{
    Pick,
    Setup,
    Checking,
    Results
}
