/*
 * Lists kinds of device regions, including LED variants of buttons and encoders.
 */
namespace SimOs.Core.Visualizer.Models;

public enum RegionType
{
    Button,
    Led,
    Encoder,
    EncoderButton,
    RotarySwitch,
    ClutchPaddle,
    ShiftPaddle,
    LedButton,
    LedEncoder,
    LedEncoderRing
}
