/*
 * Decides which per-item library actions apply to a payload and carries them out: showing a file
 * in its folder, publishing an LED profile to the catalog, and deleting a profile after
 * confirmation. Every dependency is optional, so each Can method checks that its services were
 * supplied, and each action method checks again before acting, returning early or with Kept when
 * something is missing. Publishing and its check both use MapsFor to resolve the map data for the
 * profile's wheel key. Payloads are either a LibraryCandidate, which carries its own source path,
 * or a LibraryItem wrapping an LedProfile.
 */
using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Thumbnails;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Visualizer.Services;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Services.Catalog;
using SimOs.Services.Library;
using SimOs.Services.Sharing;
using SimOs.Values;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.ViewModels.Library
{
    public class LibraryItemActions
    {
        private readonly IProfileManager? _profiles;
        private readonly IFolderOpener? _folderOpener;
        private readonly ICatalogPublishPrompt? _publishPrompt;
        private readonly LedMapRegistry? _ledMaps;
        private readonly RegionMapRegistry? _regionMaps;
        private readonly ApplicationCore? _applicationCore;
        private readonly TimeProvider _timeProvider;
        private readonly IConfirmationDialogService? _confirmations;
        private readonly ILedImportRoute? _importRoute;
        private readonly ILedProfileInUseRefresher? _inUseRefresher;

        /// <summary>
        /// Callers pass only the services they have. Without a TimeProvider the system clock is
        /// used, and that clock stamps exported packages.
        /// </summary>
        public LibraryItemActions(
            IProfileManager? profiles = null,
            IFolderOpener? folderOpener = null,
            ICatalogPublishPrompt? publishPrompt = null,
            LedMapRegistry? ledMaps = null,
            RegionMapRegistry? regionMaps = null,
            ApplicationCore? applicationCore = null,
            TimeProvider? timeProvider = null,
            IConfirmationDialogService? confirmations = null,
            ILedImportRoute? importRoute = null,
            ILedProfileInUseRefresher? inUseRefresher = null)
        {
            _confirmations = confirmations;
            _importRoute = importRoute;
            _inUseRefresher = inUseRefresher;

            _profiles = profiles;
            _folderOpener = folderOpener;
            _publishPrompt = publishPrompt;
            _ledMaps = ledMaps;
            _regionMaps = regionMaps;
            _applicationCore = applicationCore;
            _timeProvider = timeProvider ?? TimeProvider.System;
        }

        /// <summary>
        /// A candidate only needs the folder opener because its path is on the object. A saved
        /// profile also needs the profile manager to look up its file path. Any other payload gives
        /// false.
        /// </summary>
        public virtual bool CanShowFile(object payload)
            => _folderOpener != null && payload switch
            {
                LibraryCandidate => true,
                LibraryItem { Model: LedProfile } => _profiles != null,
                _ => false,
            };

        public virtual async Task ShowFileAsync(object payload)
        {
            if (_folderOpener == null)
            {
                return;
            }

            // The when guard keeps the profile branch from running without a profile manager. Such
            // an item falls through to null.
            string? path = payload switch
            {
                LibraryCandidate candidate => candidate.SourcePath,
                LibraryItem { Model: LedProfile profile } when _profiles != null => await _profiles.GetProfileFilePathAsync(profile.Id),
                _ => null,
            };

            // A null path, such as one from an unsupported payload, shows nothing.
            if (path != null)
            {
                _folderOpener.ShowFileInFolder(path);
            }
        }

        /// <summary>
        /// A profile whose wheel key is empty or has no known LED map cannot be published.
        /// </summary>
        public virtual bool CanPublish(object payload)
        {
            if (_publishPrompt is null)
                return false;

            return payload is LibraryItem { Model: LedProfile profile }
                && MapsFor(profile.WheelKey) != null;
        }

        public virtual async Task PublishAsync(object payload)
        {
            if (_publishPrompt is null)
                return;
            if (payload is not LibraryItem { Model: LedProfile profile })
                return;

            PublishMaps? maps = MapsFor(profile.WheelKey);
            if (maps is null)
                return;

            // With no ApplicationCore, the label is built from a null version.
            string exportedBy = ShareExportedBy.Label(_applicationCore?.Version);

            // The package and thumbnail are passed as callbacks, so the prompt builds them later
            // with the license and renderer it supplies. The export time is read when the package
            // is built, not when the prompt opens.
            CatalogPublishContent content = new(
                Kind: CatalogKind.LedProfile,
                LocalKey: CatalogPublishedItems.ProfileKey(profile.Id),
                Name: profile.Name,
                Origin: CatalogOrigin.Read(profile.ExtensionData),
                BuildPackage: license => LedProfileShare.Export(
                    profile, maps.Descriptor, exportedBy, _timeProvider.GetUtcNow(), license),
                RenderThumbnail: renderer => renderer.RenderPng(profile, maps.Map, maps.RegionMap));

            await _publishPrompt.ShowAsync(content, CancellationToken.None);
        }

        public virtual bool CanDelete(object payload)
            => _confirmations != null
                && _profiles is { IsSafeMode: false }
                && payload is LibraryItem { Model: LedProfile };

        public virtual async Task<LibraryDeleteResult> DeleteAsync(object payload)
        {
            // Checked again here because this method may be called without a prior CanDelete. That
            // check is also what makes the null-forgiving uses of _confirmations and _profiles
            // below hold.
            if (!CanDelete(payload))
                return LibraryDeleteResult.Kept;

            // Repeats the type test so that profile is bound for the steps below.
            if (payload is not LibraryItem { Model: LedProfile profile })
                return LibraryDeleteResult.Kept;

            // If any open import route has unsaved edits to this profile, deletion stops before
            // the user is asked. This returns UnsavedEdits so the caller can report it. With no
            // route, this check is skipped.
            if (_importRoute?.AnyHasUnsavedChanges(profile.Id) == true)
                return LibraryDeleteResult.UnsavedEdits;

            bool confirmed = await _confirmations!.ConfirmDestructiveAsync(
                DeviceLedStrings.Dialog_DeleteProfile_Title,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    DeviceLedStrings.Dialog_DeleteProfile_Message, profile.Name));

            // A declined dialog and a manager that reports failure both end as Kept.
            if (!confirmed)
                return LibraryDeleteResult.Kept;

            if (!await _profiles!.DeleteProfileAsync(profile.Id))
                return LibraryDeleteResult.Kept;

            // The in-use state for the deleted id is refreshed only after a successful delete, and
            // only when a refresher was supplied.
            _inUseRefresher?.Refresh(profile.Id);
            return LibraryDeleteResult.Deleted;
        }

        /// <summary>
        /// Returns null at the first missing step: an empty key, no LED map registry or no map for
        /// the key, or no descriptor.
        /// </summary>
        private PublishMaps? MapsFor(string? wheelKey)
        {
            if (string.IsNullOrEmpty(wheelKey)
                || _ledMaps?.TryGetLedMap(wheelKey) is not { } map)
            {
                return null;
            }

            LedMapDescriptor? descriptor = LedMapDescriptorFactory.Create(map, wheelKey);
            if (descriptor is null)
            {
                return null;
            }

            // Wheels are matched case-insensitively on their LED map key. If no wheel matches, or
            // it has no wheel type, the region map is null but the result is still returned, so
            // publishing goes ahead without a region map.
            Wheel? wheel = Constants.WheelVersions.FirstOrDefault(w =>
                string.Equals(w.LedMapKey, wheelKey, StringComparison.OrdinalIgnoreCase));

            DeviceRegionMap? regionMap = wheel?.WheelType is WheelType type
                ? _regionMaps?.GetMapForWheelType(type)
                : null;

            return new PublishMaps(map, descriptor, regionMap);
        }
    }
}
