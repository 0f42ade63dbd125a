using SimOs.Core.Led.Gradient;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led.Effects;

public sealed record GradientDirectionOption(GradientDirection Value, string DisplayName)
{
    public static IReadOnlyList<GradientDirectionOption> CreateLocalizedOptions() =>
        Enum.GetValues<GradientDirection>().Select(direction => new GradientDirectionOption(direction, direction switch
        {
            GradientDirection.LeftToRight => LedEffectEditorStrings.Gradient_Direction_LeftToRight,
            GradientDirection.RightToLeft => LedEffectEditorStrings.Gradient_Direction_RightToLeft,
            GradientDirection.TopToBottom => LedEffectEditorStrings.Gradient_Direction_TopToBottom,
            GradientDirection.BottomToTop => LedEffectEditorStrings.Gradient_Direction_BottomToTop,
            GradientDirection.DiagonalTlBr => LedEffectEditorStrings.Gradient_Direction_DiagonalTlBr,
            GradientDirection.DiagonalTrBl => LedEffectEditorStrings.Gradient_Direction_DiagonalTrBl,
            GradientDirection.DiagonalBlTr => LedEffectEditorStrings.Gradient_Direction_DiagonalBlTr,
            GradientDirection.DiagonalBrTl => LedEffectEditorStrings.Gradient_Direction_DiagonalBrTl,
            _ => LedEffectEditorStrings.Gradient_Direction_Custom,
        })).ToArray();
}
