/*
 * Lists LED profiles for a wheel map key and non-empty built-in colorway palettes, and applies a
 * chosen mode, profile and colorway to a device. ApplyAsync first records or clears a
 * startup-guard activation for a profile that resolves, then writes the choice through device
 * persistence. Only after that write completes does it copy the same values onto the live target
 * and ask it to refresh. Palette manager and startup guard are optional: without a palette manager
 * the colorway list is empty, and without a guard activation recording does nothing.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Threading;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Diagnostics;
using SimOs.Core.Led.Palettes;
using SimOs.Resources.Strings;
using SimOs.Core.Logging;
using System.Threading.Tasks;
using System.Linq;

namespace SimOs.Core.Led.Profiles
{
    [ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDeviceLedProfileSelector))]
    public sealed class DeviceLedProfileSelector : IDeviceLedProfileSelector
    {
        private readonly IProfileManager _profileManager;
        private readonly IDevicePersistence _devicePersistence;
        /// <summary>
        /// Optional dependencies; null-checked at each use rather than in the constructor.
        /// </summary>
        private readonly IPaletteManager? _paletteManager;
        private readonly StartupGuard? _startupGuard;

        public DeviceLedProfileSelector(
            IProfileManager profileManager,
            IDevicePersistence devicePersistence,
            IPaletteManager? paletteManager = null,
            StartupGuard? startupGuard = null)
        {
            _startupGuard = startupGuard;
            _profileManager = profileManager ?? throw new ArgumentNullException(nameof(profileManager));
            _devicePersistence = devicePersistence ?? throw new ArgumentNullException(nameof(devicePersistence));
            _paletteManager = paletteManager;
        }

        public IReadOnlyList<LedProfile> ListProfiles(string? ledMapKey)
        {
            // A null, empty or whitespace key returns an empty list without asking the profile
            // manager.
            if (string.IsNullOrWhiteSpace(ledMapKey))
            {
                return Array.Empty<LedProfile>();
            }

            return [.. _profileManager.ListProfilesForWheel(ledMapKey)];
        }

        public IReadOnlyList<LedPalette> ListColorways()
        {
            if (_paletteManager is null)
            {
                return Array.Empty<LedPalette>();
            }

            // Palettes with no colors are dropped. OrderByDescending on a bool puts true first, so
            // "Thermal Shift" leads and the rest sort ordinally; for example "b", "Thermal Shift",
            // "A" becomes "Thermal Shift", "A", "b".
            return [.. _paletteManager.ListByKind(PaletteKind.BuiltIn)
                .Where(palette => palette.Colors.Length > 0)
                .OrderByDescending(palette => palette.Name == "Thermal Shift")
                .ThenBy(palette => palette.Name, StringComparer.Ordinal)];
        }

        public async Task ApplyAsync(
            ILedProfileTarget target,
            LedProfileMode mode,
            Guid? profileId,
            Guid? colorwayId = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(target);

            var basic = mode == LedProfileMode.Basic;

            // An id that the profile manager cannot find skips the guard but is still persisted
            // below.
            if (profileId.HasValue)
            {
                var profile = _profileManager.GetProfileById(profileId.Value);
                if (profile is not null)
                {
                    RecordActivation(_startupGuard, _profileManager, target.Id, profile);
                }
            }

            // ExpressMode is written on every call, but the profile and palette ids are
            // overwritten only when supplied, so passing null keeps the stored value. Selecting a
            // profile also resets the cleared flag.
            await _devicePersistence.UpdateDeviceSettingsAsync(target.Id, settings =>
            {
                settings.ExpressMode = basic;

                if (profileId.HasValue)
                {
                    settings.SelectedLedProfileId = profileId.Value;
                    settings.LedProfileSelectionCleared = false;
                }

                if (colorwayId.HasValue)
                {
                    settings.BasicLedPaletteId = colorwayId.Value;
                }
            }, cancellationToken).ConfigureAwait(false);

            // The target is changed only after the persistence await returns, so an exception
            // there leaves the target as it was.
            if (profileId.HasValue)
            {
                target.SelectedLedProfileId = profileId.Value;
            }

            if (colorwayId.HasValue)
            {
                // The with expression builds a new settings record that differs only in PaletteId.
                target.BasicLedProfileSettings = target.BasicLedProfileSettings with { PaletteId = colorwayId.Value };
            }

            target.IsBasicLedProfileEnabled = basic;
            // The cached basic profile is dropped before RefreshLedProfile, since the mode and
            // palette may just have changed.
            target.CachedBasicLedProfile = null;
            target.RefreshLedProfile();
        }

        /// <summary>
        /// Uses a per-device key. A named profile that is not a shipped default records a localized
        /// activation message; an unnamed or shipped profile clears the key instead. With a null
        /// guard both branches do nothing.
        /// </summary>
        internal static void RecordActivation(StartupGuard? startupGuard, IProfileManager profileManager, Guid deviceId, LedProfile profile)
        {
            var key = StartupGuard.LedProfileKey(deviceId);
            var name = profile.Name;
            if (!string.IsNullOrEmpty(name)
                && !ShippedLedProfiles.IsShippedDefault(profileManager, profile))
            {
                startupGuard?.RecordActivation(key, string.Format(CultureInfo.CurrentCulture, ShellStrings.SafeMode_Activation_LedProfileFormat, name));
            }
            else
            {
                startupGuard?.ClearActivation(key);
            }
        }
    }
}
