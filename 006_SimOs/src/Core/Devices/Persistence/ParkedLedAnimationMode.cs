/*
 * Names the two LED animation choices: Breathing or Off.
 */
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Core.Devices.Persistence;

public enum ParkedLedAnimationMode
{
    Breathing,
    Off,
}
