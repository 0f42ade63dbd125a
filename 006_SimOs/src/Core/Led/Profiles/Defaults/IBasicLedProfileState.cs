/*
 * Declares basic LED profile state: an enabled switch, its settings and an optional cached
 * profile.
 */
namespace SimOs.Core.Led.Profiles.Defaults;

public interface IBasicLedProfileState
{
    bool IsBasicLedProfileEnabled { get; set; }
    BasicLedProfileSettings BasicLedProfileSettings { get; set; }
    LedProfile? CachedBasicLedProfile { get; set; }
}
