// Stand-in for WPF-UI: the enums and delegates the app uses.
namespace Wpf.Ui.Controls;

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

public enum ControlAppearance
{
    Primary,
    Secondary,
    Info,
    Dark,
    Light,
    Danger,
    Success,
    Caution,
    Transparent,
}

public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}

public enum ContentDialogButton
{
    Primary,
    Secondary,
    Close,
}

public enum ContentDialogResult
{
    None,
    Primary,
    Secondary,
}

public enum WindowBackdropType
{
    None,
    Auto,
    Mica,
    Acrylic,
    Tabbed,
}

public enum NavigationCacheMode
{
    Disabled,
    Enabled,
    Required,
}

public enum MessageBoxResult
{
    None,
    Primary,
    Secondary,
}
