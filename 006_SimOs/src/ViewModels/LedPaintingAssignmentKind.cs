namespace SimOs.ViewModels;

public enum LedPaintingAssignmentKind
{
    Transparent,
    Black,
    CustomColor,
    EffectColor
}
