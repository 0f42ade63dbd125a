namespace SimOs.ViewModels;

public enum DisplayPreviewView
{
    Dashboard,
    DashboardPreview = Dashboard,
    IdleScreen
}
