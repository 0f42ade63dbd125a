namespace SimOs.ViewModels;

public enum UltraLinkEncoderView
{
    Dial,
    List
}
