/*
 * Carries out settings work that follows the settings handshake. A pending wheel-type correction
 * is taken once and passed on for syncing. A selected LED profile that still points at the
 * previous wheel's built-in default is moved to the corrected wheel's default. Master clutch and
 * clutch mode writes are confirmed against the wheel's reply. Built-in defaults are recognised by
 * wheel key, by a name built from the wheel type's display text and by the built-in author; the
 * manager's default profile is checked first, then the wheel's profile list.
 */
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led.Profiles;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Values;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter
{
    /// <summary>
    /// The stored selection is changed only when it equals the previous wheel's built-in default
    /// and differs from the corrected wheel's. Any other selection, an unresolvable wheel type or a
    /// missing default leaves everything untouched.
    /// </summary>
    private async Task HealSelectedLedProfileAsync(
        IDevicePersistence devicePersistence,
        IProfileManager profileManager,
        Guid settingsDeviceId,
        WheelType previousWheelType,
        WheelType correctedWheelType)
    {
        var settings = await devicePersistence
            .LoadDeviceSettingsAsync(settingsDeviceId)
            .ConfigureAwait(false);
        if (settings?.SelectedLedProfileId is not { } selectedProfileId)
            return;

        if (GetWheelFromWheelType(previousWheelType) is not { } previousWheel ||
            GetWheelFromWheelType(correctedWheelType) is not { } correctedWheel)
            return;

        var previousDefault = FindBuiltInDefaultProfile(profileManager, previousWheel);
        var correctedDefault = FindBuiltInDefaultProfile(profileManager, correctedWheel);
        if (previousDefault == null ||
            correctedDefault == null ||
            selectedProfileId != previousDefault.Id ||
            selectedProfileId == correctedDefault.Id)
        {
            return;
        }

        var correctedDefaultId = correctedDefault.Id;
        // Both the persisted settings and the live SelectedLedProfileId switch to the corrected
        // default.
        await devicePersistence
            .UpdateDeviceSettingsAsync(settingsDeviceId, stored => stored.SelectedLedProfileId = correctedDefaultId)
            .ConfigureAwait(false);

        SelectedLedProfileId = correctedDefaultId;
        Logger.LogInformation(
            "AUTO-HEAL: corrected selected LED profile from {PreviousProfileId} to {CorrectedProfileId} " +
            "after wheel type changed from {PreviousWheelType} to {CorrectedWheelType}",
            previousDefault.Id,
            correctedDefault.Id,
            previousWheelType,
            correctedWheelType);
    }

    private static LedProfile? FindBuiltInDefaultProfile(
        IProfileManager profileManager,
        SimOs.Models.Wheel wheel)
    {
        if (string.IsNullOrWhiteSpace(wheel.LedMapKey))
            return null;

        // A display text such as "X (Y)" loses its parentheses and becomes "Default (X Y)". A null
        // wheel type uses the LED map key instead, and a blank result falls back to plain
        // "Default".
        var expectedName = BuildBuiltInDefaultProfileName(wheel.LedMapKey, wheel.WheelType);
        var defaultProfile = profileManager.GetDefaultProfile(wheel.LedMapKey);
        if (defaultProfile != null &&
            IsBuiltInDefaultProfile(defaultProfile, wheel.LedMapKey, expectedName))
        {
            return defaultProfile;
        }

        // Otherwise search the profiles listed for the wheel.
        return profileManager
            .ListProfilesForWheel(wheel.LedMapKey)
            .FirstOrDefault(profile => IsBuiltInDefaultProfile(profile, wheel.LedMapKey, expectedName));
    }

    private static string BuildBuiltInDefaultProfileName(string ledMapKey, WheelType? wheelType)
    {
        var displayName = wheelType.HasValue
            ? Translate.ToDisplay(wheelType.Value)
                .Replace("(", string.Empty)
                .Replace(")", string.Empty)
                .Trim()
            : ledMapKey;

        return string.IsNullOrWhiteSpace(displayName)
            ? "Default"
            : "Default (" + displayName + ")";
    }

    private static bool IsBuiltInDefaultProfile(LedProfile profile, string wheelKey, string expectedName)
    {
        // Profiles with an empty Guid never qualify. The wheel key is compared case-insensitively,
        // while the name and author must match exactly.
        return profile.Id != Guid.Empty &&
            string.Equals(profile.WheelKey, wheelKey, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(profile.Name, expectedName, StringComparison.Ordinal) &&
            string.Equals(profile.Author, BuiltInDefaultProfileAuthor, StringComparison.Ordinal);
    }

    private async Task ApplyPendingWheelTypeCorrectionAsync()
    {
        var capturedCorrection = _pendingWheelTypeCorrection;
        if (capturedCorrection is not { } pendingCorrection)
            return;

        // Consume only the capture-time snapshot; a newer background correction may replace the field.
        _pendingWheelTypeCorrection = null;

        // The pending field is already cleared at this point, so without a persistence service the
        // correction is dropped.
        var devicePersistence = App.GetService<IDevicePersistence>();
        if (devicePersistence == null)
            return;

        var profileManager = App.GetService<IProfileManager>();
        await SyncObservedWheelTypeAsync(
            pendingCorrection.PreviousWheelType,
            pendingCorrection.CorrectedWheelType,
            devicePersistence,
            profileManager).ConfigureAwait(false);
    }
    /// <summary>
    /// Polls every 50 ms through the injected time provider, so a 2 s timeout allows about 40
    /// checks. It returns quietly on timeout, and callers must test Wheel themselves.
    /// </summary>
    private async Task WaitForWheelAsync(TimeSpan timeout)
    {
        var started = _timeProvider.GetTimestamp();
        while (!Wheel.HasValue && _timeProvider.GetElapsedTime(started) < timeout)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(50), _timeProvider).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes and confirms the wheel's stored master clutch.
    /// A failed save rereads the master clutch setting from the wheel.
    /// </summary>
    public override async Task SetMasterClutchAsync(Clutch clutch)
    {
        // Delegates to SaveMasterClutchAsync and discards its UsbCommandResult.
        await SaveMasterClutchAsync(clutch).ConfigureAwait(false);
    }

    public async Task<UsbCommandResult> SaveMasterClutchAsync(Clutch clutch)
    {
        if (Device is not { IsConnected: true })
            return UsbCommandResult.DeviceUnavailable();

        Logger.LogInformation("Writing master clutch to the wheel: {0}", clutch);

        // The command bytes go out with 141 and 140 passed as setting numbers. The reply counts as
        // confirmed only when its third byte equals the requested clutch value.
        var result = await WriteConfirmedClutchSettingAsync(
            StructHelper.GetBytes(new SimOs.Models.Data.Commands.SetMasterClutchCommand(clutch)),
            141,
            140,
            report => report.Length > 2 && report[2] == (byte)clutch).ConfigureAwait(false);

        // On failure setting 140 is reread from the wheel; MasterClutch is assigned locally only
        // after a confirmed write.
        if (!result.Success)
        {
            await RefreshWheelSettingAsync(140).ConfigureAwait(false);
            return result;
        }

        MasterClutch = clutch;
        return result;
    }

    /// <summary>
    /// Writes and confirms the persistent clutch mode.
    /// </summary>
    public override async Task SetClutchModeAsync(ClutchMode clutchMode)
    {
        await SaveClutchModeAsync(clutchMode).ConfigureAwait(false);
    }

    public async Task<UsbCommandResult> SaveClutchModeAsync(ClutchMode clutchMode)
    {
        if (Device is not { IsConnected: true })
            return UsbCommandResult.DeviceUnavailable();

        // ClutchMode.None is refused before anything is sent to the wheel.
        if (clutchMode == ClutchMode.None)
            return UsbCommandResult.Fail("Unsupported clutch mode.");

        Logger.LogInformation(
            "Writing clutch mode to persistent device storage: {0}",
            Translate.ToDisplay(clutchMode));

        var result = await WriteConfirmedClutchSettingAsync(
            StructHelper.GetBytes(new SimOs.Models.Data.Commands.SetClutchModeCommand(clutchMode)),
            132,
            133,
            report => report.Length > 2 && report[2] == (byte)clutchMode).ConfigureAwait(false);

        // A confirmed write clears ClutchModeIsRuntimeOverride. A failure only logs its message at
        // debug level and leaves that flag unchanged.
        if (!result.Success)
        {
            Logger.LogDebug(result.Message ?? string.Empty);
        }
        else
        {
            ClutchModeIsRuntimeOverride = false;
        }

        return result;
    }

    /// <summary>
    /// Writes the wheel's bite point.
    /// </summary>
    public override async Task SetBitePointAsync(double? bitePoint)
    {
        // Delegates to SaveBitePointAsync and discards its result.
        await SaveBitePointAsync(bitePoint).ConfigureAwait(false);
    }
}
