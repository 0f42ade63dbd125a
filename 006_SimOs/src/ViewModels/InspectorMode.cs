namespace SimOs.ViewModels;

public enum InspectorMode
{
    Properties,
    Structure,
    Widget,
    Pod,
    Overlay,
    Popup
}
