/*
 * Declares the problems a SimHub shdevice import can report, with None as the default value.
 */
namespace SimOs.Core.Led.Profiles.Importing;

public enum SimHubShdeviceImportProblem
{
    None,
    Unreadable,
    WrongWheel,
    NoProfiles
}
