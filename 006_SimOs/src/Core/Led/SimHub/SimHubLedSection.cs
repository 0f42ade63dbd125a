/*
 * Declares the two SimHub LED sections, Buttons and Extra.
 */
namespace SimOs.Core.Led.SimHub;

public enum SimHubLedSection
{
    Buttons,
    Extra
}
