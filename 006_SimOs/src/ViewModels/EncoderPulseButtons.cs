/*
 * Decides whether a button number is an encoder pulse: first by the active wheel's control layout,
 * then, if that finds no match, by a button map built from the armed, merged Ultralink config and
 * each encoder's mode count.
 */
using System.Linq;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Shared.Devices;
using SimOs.Core.Devices.Core;

namespace SimOs.ViewModels;

internal static class EncoderPulseButtons
{
    private const int PushEncoderPulseCount = 4;

    public static bool IsPulse(IUsbDeviceAdapter? adapter, int button)
    {
        Wheel? wheel = adapter?.Wheel;
        if (wheel is { } activeWheel)
        {
            WheelControlLayout? layout = WheelControlLayout.ForWheel(activeWheel.Id);
            if (layout is not null && IsRotaryButton(layout, button))
                return true;
        }

        // Returns false unless the adapter supplies a config that is both armed and merged plus a
        // non-null status.
        if (adapter is not IUltraLinkStateSource { UltralinkConfig: { IsArmed: true, Merged: true } config } source
            || source.UltralinkStatus is not { } status)
            return false;

        UltralinkButtonMap map = new(
            config,
            status.Encoders.Select(encoder => (int)encoder.ModeCount).ToArray());
        return map.Resolve(button).IsEncoderButton;
    }

    private static bool IsRotaryButton(WheelControlLayout layout, int button)
    {
        // A push encoder at 10 claims buttons 11 through 14, not 10 itself.
        bool isPushEncoder = layout.PushEncoders.Any(push => button > push && button <= push + PushEncoderPulseCount);
        // Thumb encoders and funky-switch rotation each claim two consecutive buttons, e.g. 5 and
        // 6.
        bool isThumbEncoder = layout.ThumbEncoders.Any(thumb => button == thumb || button == thumb + 1);
        bool isFunkySwitch = layout.FunkySwitches.Any(funky => button == funky.RotateButton || button == funky.RotateButton + 1);
        return isPushEncoder || isThumbEncoder || isFunkySwitch;
    }
}
