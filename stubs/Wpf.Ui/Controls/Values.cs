// Stand-in for WPF-UI: the enums and delegates the app uses.
namespace Wpf.Ui.Controls;

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

public enum ControlAppearance
{
    Primary,
    Secondary,
    Info,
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
    Mica,
}

public enum NavigationCacheMode
{
    Disabled,
    Enabled,
}
