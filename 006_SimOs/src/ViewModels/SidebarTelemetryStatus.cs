namespace SimOs.ViewModels;

public enum SidebarTelemetryStatus
{
    Off,
    Idle,
    Waiting,
    Connected,
    Error
}
