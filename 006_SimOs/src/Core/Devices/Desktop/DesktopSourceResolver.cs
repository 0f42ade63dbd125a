/*
 * Turns one raw wheel input frame into the list of active desktop source numbers. Resolve fills a
 * 196-entry flag array in layers: native buttons from the logical-button bitmap, then push-encoder
 * held bits, then funky-switch hat directions. Last, when an UltraLink is enabled and reported,
 * rotation buttons move from their native slots to per-mode UltraLink slots. Later layers
 * overwrite earlier ones, so the step order matters, and the set flags come back as sources in
 * ascending order.
 */
using System;
using System.Collections.Generic;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Desktop;

/// <summary>Derives the active desktop sources from a raw wheel input frame.</summary>
public sealed class DesktopSourceResolver
{
    private const int NativeSourceCount = 64;
    private const int FunkyFirstSource = 64;
    private const int FunkySourceCount = 3;
    /// <summary>
    /// Source layout is 0-63 native buttons, then 64-75 for three funky switches with four
    /// directions each, then 76-195 for five encoders with 24 sources each (12 modes times two
    /// directions); 76 + 5 * 24 = 196, the array size.
    /// </summary>
    private const int UltraLinkFirstSource = 76;
    private const int UltraLinkActionsPerSlot = 24;
    private const int UltraLinkEncoderCount = 5;
    private const int LogicalButtonCount = 128;
    private const int HeldMaskBits = 8;

    /// <summary>
    /// Maps a hat value 1-4 to a direction offset within a funky switch's four sources; index 0 is
    /// never read, since only 1-4 pass the check. Example: hat 2 on funky index 1 sets 64 + 4 + 3 =
    /// 71.
    /// </summary>
    private static readonly int[] HatDirections = [-1, 0, 3, 2, 1];

    private readonly IReadOnlyList<int> _pushEncoderButtons;
    private readonly int _nativeButtonCount;

    public DesktopSourceResolver(IReadOnlyList<int> pushEncoderButtons, int nativeButtonCount)
    {
        ArgumentNullException.ThrowIfNull(pushEncoderButtons);
        _pushEncoderButtons = pushEncoderButtons;
        // Counts above 64 are clamped, so the native loop never writes into the funky range.
        _nativeButtonCount = Math.Clamp(nativeButtonCount, 0, NativeSourceCount);
    }

    public IReadOnlyList<DesktopSource> Resolve(RawInputFrame frame, UltralinkConfig? config, UltralinkStatus? status)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var active = new bool[196];
        for (int source = 1; source <= _nativeButtonCount; source++)
            active[source - 1] = IsButtonSet(frame, source);
        for (int slot = 0; slot < _pushEncoderButtons.Count && slot < HeldMaskBits; slot++)
        {
            var push = _pushEncoderButtons[slot];
            // The held mask overrides whatever the bitmap said for the push button; slot n reads
            // bit n, so only the first eight push encoders are covered.
            if (push > 0 && push <= NativeSourceCount)
                active[push - 1] = (frame.PushEncoderHeldMask & (1 << slot)) != 0;
        }
        for (int index = 0; index < FunkySourceCount && index < frame.Hats.Count; index++)
        {
            byte hat = frame.Hats[index];
            if (hat is >= 1 and <= 4)
                active[FunkyFirstSource + (index * 4) + HatDirections[hat]] = true;
        }

        // UltraLink remapping runs last because it needs the native rotation buttons already
        // marked active.
        if (config is not null && config.MasterEnabled && status is not null)
            ResolveUltraLinkRotations(active, config, status);

        var resolved = new List<DesktopSource>();
        for (int source = 0; source < active.Length; source++)
        {
            if (active[source])
                resolved.Add(new DesktopSource(source));
        }

        return resolved;
    }

    private static void MoveToUltraLinkSource(bool[] active, int nativeButton, int ultraLinkSource)
    {
        // Buttons outside 1-64, or not currently pressed, are left as they are.
        if (nativeButton is < 1 or > NativeSourceCount || !active[nativeButton - 1])
            return;

        // The scheduled encoder owns this button's press edge. Removing it prevents the
        // generic observed-source path from also sending the former native key.
        active[nativeButton - 1] = false;
        active[ultraLinkSource] = true;
    }

    private static bool IsButtonSet(RawInputFrame frame, int number)
    {
        if (number is < 1 or > LogicalButtonCount)
            return false;

        int bitNumber = number - 1;
        // Buttons are packed least significant bit first, eight per byte: button 10 is bit 9,
        // which is byte 1 with mask 0x02. If the frame has too few bytes, the button reads as not
        // pressed.
        return bitNumber / 8 < frame.LogicalButtons.Count
            && (frame.LogicalButtons[bitNumber / 8] & (1 << (bitNumber % 8))) != 0;
    }

    private void ResolveUltraLinkRotations(bool[] active, UltralinkConfig config, UltralinkStatus status)
    {
        int encoderCount = Math.Min(_pushEncoderButtons.Count, status.Encoders.Count);
        for (int logical = 0; logical < Math.Min(encoderCount, UltraLinkEncoderCount); logical++)
        {
            var encoder = status.Encoders[logical];
            int mode = encoder.CurrentMode;
            int push = _pushEncoderButtons[logical];
            // An encoder is remapped only when it is enabled, not inverted, has a push button, and
            // its current mode lies in 1..ModeCount capped at 12, which keeps the target inside
            // its 24-source block.
            if (encoder.IsEnabled && !config.IsInverted(logical) && push > 0
                && mode >= 1 && mode <= Math.Min((int)encoder.ModeCount, 12))
            {
                int firstSource = UltraLinkFirstSource + (logical * UltraLinkActionsPerSlot)
                    + ((mode - 1) * 2);

                // The two rotation buttons sit directly after the push button. Example: encoder 1,
                // mode 3 and push 10 give firstSource 76 + 24 + 4 = 104, so button 11 moves to 105
                // and button 12 to 104.
                MoveToUltraLinkSource(active, push + 1, firstSource + 1);
                MoveToUltraLinkSource(active, push + 2, firstSource);
            }
        }
    }
}
