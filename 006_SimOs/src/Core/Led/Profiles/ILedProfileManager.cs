/*
 * Declares the LED profile contracts. A profile mode is either Basic or Advanced. A selector lists
 * profiles for an LED map key, lists colorways, and applies a mode, optional profile and optional
 * colorway to a target. The target adds an id, a selected profile id and a refresh to the basic
 * profile state. A profile manager covers safe mode, lookup, listing, sync, upload, download,
 * saving, deleting, file paths and defaults, and the file also lists save statuses.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Importing;
using SimOs.Core.Led.Profiles.Persistence;

namespace SimOs.Core.Led.Profiles;

public enum LedProfileMode
{
	Basic,
	Advanced
}

public interface IDeviceLedProfileSelector
{
	IReadOnlyList<LedProfile> ListProfiles(string ledMapKey);
	IReadOnlyList<LedPalette> ListColorways();
	Task ApplyAsync(
		ILedProfileTarget target,
		LedProfileMode mode,
		Guid? profileId,
		Guid? colorwayId = null,
		CancellationToken cancellationToken = default);
}

public interface ILedProfileTarget : IBasicLedProfileState
{
	Guid Id { get; }
	Guid? SelectedLedProfileId { get; set; }
	void RefreshLedProfile();
}

public interface IProfileManager
{
    bool IsSafeMode { get; }
    Task InitializeAsync();
    bool AddProfile(LedProfile profile);
    LedProfile? GetProfile(string name);
    LedProfile? GetProfileById(Guid id);
    IEnumerable<LedProfile> ListLocalProfiles();
    IEnumerable<LedProfile> ListProfilesForWheel(string wheelKey);
    Task SyncProfilesAsync();
    Task<bool> UploadProfileAsync(string name);
    Task<bool> DownloadProfileAsync(string profileId);
    Task SaveProfileAsync(LedProfile profile);
    /// <summary>
    /// Unlike SaveProfileAsync, takes a nullable expected revision and returns a result object
    /// instead of a bare Task.
    /// </summary>
    Task<ProfileSaveResult> SaveProfileWithResultAsync(LedProfile profile, string? expectedRevision);
    Task<bool> DeleteProfileAsync(Guid id);
    Task<string?> GetProfileFilePathAsync(Guid id);
    LedProfile? GetDefaultProfile(string wheelKey);
}

public enum ProfileSaveStatus
{
    Saved,
    Rejected,
    Conflict,
    SafeMode
}
