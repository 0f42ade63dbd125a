/*
 * Lists the idle screen options: background kind, which screen, font weight, image fit and text
 * alignment.
 */
namespace SimOs.Core.Display.IdleScreens;

public enum IdleScreenBackgroundKind
{
    Color,
    Image,
}

public enum IdleScreenChoice
{
    BuiltIn,
    BlackScreen,
    Custom,
}

public enum IdleScreenFontWeight
{
    Regular,
    Bold,
}

public enum IdleScreenImageFit
{
    Fill,
    Fit,
    Stretch,
    Center,
}

public enum IdleScreenTextAlignment
{
    Left,
    Center,
    Right,
}
