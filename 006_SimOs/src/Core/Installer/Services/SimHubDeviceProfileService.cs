/*
 * For each distinct wheel type reported by the device manager, the code finds SimHub through the
 * registry, reads the device instance index, and rewrites the LED section of each matching
 * instance's settings file and of the device-type default file so that it holds the packaged ATSR
 * profile and points the target games at it. Preview and apply share ProcessAsync and compute the
 * same outcomes, but only apply writes. A write keeps a backup and replaces the target directly,
 * or goes through the elevated helper when the target directory is not writable. Failures while
 * handling the payload, the default file and each instance become Failed results, while
 * cancellation propagates.
 */
using System.IO;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// Switches the LED profile of SimHub device instances and device defaults to the packaged ATSR profile.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ISimHubDeviceProfileService))]
public class SimHubDeviceProfileService : ISimHubDeviceProfileService
{
    /// <summary>
    /// Key under HKEY_CURRENT_USER that GetSimHubInstallDirectory reads the install path from.
    /// </summary>
    private const string SimHubRegistryPath = @"SOFTWARE\SimHub";
    private const string SimHubInstallDirectoryValue = "InstallDirectory";
    private const string PluginsDataDirectoryName = "PluginsData";
    private const string CommonDirectoryName = "Common";
    private const string DevicesDirectoryName = "Devices";
    private const string DeviceDefaultsDirectoryName = "DevicesDefaults";
    private const string IndexFileName = "index.json";
    private const string SettingsFileName = "settings.json";
    private const string BuiltInProfilesDirectoryName = "DevicesBuiltInProfiles";
    /// <summary>
    /// Appended to the full target path, so settings.json is backed up as
    /// settings.json.ixtador-backup; each write overwrites it, so only the version just before the
    /// latest write survives.
    /// </summary>
    private const string BackupSuffix = ".ixtador-backup";
    private const string LedsProfileExtension = ".ledsprofile";
    private const string DeviceDefaultExtension = ".shdevice";
    private const string TempFileExtension = ".json";
    private const string ProgressLabel = "SimHub Profile";

    /// <summary>
    /// Seed lookup order: the S2 folder is checked before S1, and the first file that parses as a
    /// JSON object wins.
    /// </summary>
    private static readonly string[] SeedProfileGenerations = ["S2", "S1"];

    /// <summary>
    /// Written documents are compact, so any indentation in the original SimHub file is not kept.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = false };
    /// <summary>
    /// Case-insensitive so that index keys such as "instances" or "Instances" both bind to the
    /// private index classes below.
    /// </summary>
    private static readonly JsonSerializerOptions IndexReadOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ILoggerAdapter<SimHubDeviceProfileService> _logger;
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly IAtsrDeviceProfilePayloadSource _payloadSource;
    private readonly HelperProcessClient _helperClient;

    public SimHubDeviceProfileService(
        ILoggerAdapter<SimHubDeviceProfileService> logger,
        IDeviceManagerService deviceManagerService,
        IAtsrDeviceProfilePayloadSource payloadSource,
        HelperProcessClient helperClient)
    {
        _logger = logger;
        _deviceManagerService = deviceManagerService;
        _payloadSource = payloadSource;
        _helperClient = helperClient;
    }

    /// <summary>
    /// Runs the full comparison and merge in memory, but never writes and never reports progress;
    /// the outcomes describe what ApplyAsync would do.
    /// </summary>
    public Task<IReadOnlyList<SimHubDeviceProfileResult>> PreviewAsync(CancellationToken cancellationToken = default)
    {
        return ProcessAsync(applyChanges: false, progress: null, cancellationToken: cancellationToken);
    }

    public Task<IReadOnlyList<SimHubDeviceProfileResult>> ApplyAsync(IProgress<ProgressReport>? progress = null, CancellationToken cancellationToken = default)
    {
        return ProcessAsync(applyChanges: true, progress: progress, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Reads the SimHub install directory from the current user's registry.
    /// </summary>
    protected virtual string? GetSimHubInstallDirectory()
    {
        // The "as string" cast yields null when the value is absent or not a string, and
        // ProcessWheelTypeAsync then reports SimHubNotInstalled.
        return RegistryHelper.GetValue(Microsoft.Win32.RegistryHive.CurrentUser, SimHubRegistryPath, SimHubInstallDirectoryValue) as string;
    }

    /// <summary>
    /// Probes whether the directory can be written by creating a temporary file in it.
    /// </summary>
    protected virtual bool IsDirectoryWritable(string directory)
    {
        // A missing directory counts as not writable, which sends WriteDocumentAsync down the
        // helper path.
        if (!Directory.Exists(directory))
        {
            return false;
        }

        // Random hidden file name; with FileMode.CreateNew an existing file of that name is never
        // overwritten, because the open fails with IOException and the directory is then reported
        // as not writable.
        string probePath = Path.Combine(directory, "." + Guid.CreateVersion7().ToString("N") + ".ixtador-probe");

        try
        {
            using FileStream stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // Only these three exception types mean "not writable"; any other exception propagates
            // to the caller.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Copies a file to a privileged location through the elevated helper.
    /// </summary>
    protected virtual async Task<bool> CopyViaHelperAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        // Only the helper's success flag is used; no error detail from the helper reaches the
        // result.
        HelperOutcome outcome = await _helperClient.ExecuteAsync(new CopyFileCommand(sourcePath, targetPath), cancellationToken: cancellationToken).ConfigureAwait(false);

        return outcome.Success;
    }

    private async Task<IReadOnlyList<SimHubDeviceProfileResult>> ProcessAsync(bool applyChanges, IProgress<ProgressReport>? progress, CancellationToken cancellationToken)
    {
        // Devices without a wheel type are ignored, and Distinct makes two wheels of the same type
        // be processed once.
        List<WheelType> connectedWheelTypes = _deviceManagerService.Devices.Where(d => d.WheelType != null).Select(d => d.WheelType!.Value).Distinct().ToList();
        List<SimHubDeviceProfileResult> results = [];

        // With no connected wheels the registry is never read and an empty list is returned.
        if (connectedWheelTypes.Count == 0)
        {
            return results;
        }

        // Read once and passed to every wheel type even when null, so each wheel type gets its own
        // SimHubNotInstalled result.
        string? simHubDirectory = GetSimHubInstallDirectory();
        int processed = 0;

        foreach (WheelType wheelType in connectedWheelTypes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            processed++;
            // Progress is reported before each wheel type is handled, e.g. with three types it
            // reports 1/3, 2/3 and 3/3.
            progress?.Report(new ProgressReport(processed, connectedWheelTypes.Count, ProgressLabel, $"Checking {wheelType}...", false, true));

            results.AddRange(await ProcessWheelTypeAsync(wheelType, simHubDirectory, applyChanges, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    private async Task<IReadOnlyList<SimHubDeviceProfileResult>> ProcessWheelTypeAsync(WheelType wheelType, string? simHubDirectory, bool applyChanges, CancellationToken cancellationToken)
    {
        // Both lookups must succeed; after this check deviceTypeName is non-null, which is why
        // later calls use the null-forgiving operator.
        if (!SimHubWheelDeviceMap.TryGetDeviceGuid(wheelType, out Guid deviceGuid) || !SimHubWheelDeviceMap.TryGetDeviceTypeName(wheelType, out string? deviceTypeName))
        {
            return [new SimHubDeviceProfileResult(wheelType, null, SimHubDeviceProfileOutcome.UnmappedWheelType, "No known SimHub device type for this wheel.", InstanceId: null)];
        }

        // The mapping check comes first, so an unmapped wheel reports UnmappedWheelType even when
        // SimHub is absent.
        if (string.IsNullOrEmpty(simHubDirectory) || !Directory.Exists(simHubDirectory))
        {
            return [new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.SimHubNotInstalled, "SimHub is not installed.", InstanceId: null)];
        }

        string devicesDirectory = Path.Combine(simHubDirectory, PluginsDataDirectoryName, CommonDirectoryName, DevicesDirectoryName);
        string indexPath = Path.Combine(devicesDirectory, IndexFileName);

        // The index is expected at <install>\PluginsData\Common\Devices\index.json.
        if (!File.Exists(indexPath))
        {
            return [new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.StoreNotFound, "SimHub device instance index was not found: " + indexPath, InstanceId: null)];
        }

        List<string> matchingInstanceIds;

        try
        {
            // Only JSON and format errors are caught here; an IOException while reading the index
            // propagates out of the whole run.
            matchingInstanceIds = await ReadMatchingInstanceIdsAsync(indexPath, deviceTypeName!, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            _logger.LogError("Could not read the SimHub device instance index {Path}: {Error}", indexPath, ex.Message);
            return [new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.Failed, "The SimHub device instance index could not be read.", InstanceId: null)];
        }

        AtsrDeviceProfilePayload? payload = _payloadSource.TryGetLatestPayload(deviceGuid);

        // Without a payload the device default is never touched, and a missing instance is
        // reported ahead of the missing payload.
        if (payload == null)
        {
            if (matchingInstanceIds.Count == 0)
            {
                return [BuildNoInstanceResult(wheelType, deviceGuid, deviceTypeName!)];
            }

            return [new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.SkippedNoPayload, "No ATSR profile has been packaged for this device yet.", InstanceId: null)];
        }

        JsonObject payloadTemplate;

        try
        {
            string payloadJson = await File.ReadAllTextAsync(payload.ProfileFilePath, cancellationToken).ConfigureAwait(false);
            // A payload that is blank or not a JSON object becomes a FormatException, which the
            // catch below turns into a Failed result carrying its message.
            payloadTemplate = TryParseDocument(payloadJson) ?? throw new FormatException("The packaged ATSR profile is not a valid SimHub profile document.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError("Failed to read the packaged ATSR profile for {WheelType}: {Error}", wheelType, ex.Message);
            return [new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.Failed, ex.Message, InstanceId: null)];
        }

        SimHubDeviceProfileResult? defaultResult;

        try
        {
            // The default file is handled before the instances and returns null when it does not
            // exist; its failure is captured so that the instances are still processed.
            defaultResult = await ApplyToDeviceDefaultAsync(wheelType, deviceGuid, simHubDirectory!, payloadTemplate, payload, applyChanges, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError("Failed to update the SimHub device default for {WheelType}: {Error}", wheelType, ex.Message);
            defaultResult = new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.Failed, "The SimHub device default could not be updated: " + ex.Message, InstanceId: null);
        }

        if (matchingInstanceIds.Count == 0)
        {
            // With no instances, the default result is reported whatever its outcome, followed by
            // the NoSimHubInstance result.
            List<SimHubDeviceProfileResult> onlyDefaultResults = [];

            if (defaultResult != null)
            {
                onlyDefaultResults.Add(defaultResult);
            }

            onlyDefaultResults.Add(BuildNoInstanceResult(wheelType, deviceGuid, deviceTypeName!));
            return onlyDefaultResults;
        }

        List<SimHubDeviceProfileResult> results = [];

        foreach (string instanceId in matchingInstanceIds)
        {
            // Cancellation is checked between instances; a failure on one instance does not stop
            // the others.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                results.Add(await ApplyToInstanceAsync(wheelType, deviceGuid, instanceId, simHubDirectory!, devicesDirectory, payloadTemplate, payload, applyChanges, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError("Failed to switch the SimHub device profile for {WheelType} instance {InstanceId}: {Error}", wheelType, instanceId, ex.Message);
                results.Add(new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.Failed, ex.Message, instanceId));
            }
        }

        // When instances exist, the default result is reported only if it failed; a successful
        // default update stays silent.
        if (defaultResult != null && defaultResult.Outcome == SimHubDeviceProfileOutcome.Failed)
        {
            results.Add(defaultResult);
        }

        return results;
    }

    private static SimHubDeviceProfileResult BuildNoInstanceResult(WheelType wheelType, Guid deviceGuid, string deviceTypeName)
    {
        return new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.NoSimHubInstance, "No SimHub device instance of type " + deviceTypeName + " exists yet. Create the device in SimHub first.", InstanceId: null);
    }

    /// <summary>
    /// Switches the LED profile in the SimHub default file of the device type, if that file exists.
    /// </summary>
    private async Task<SimHubDeviceProfileResult?> ApplyToDeviceDefaultAsync(WheelType wheelType, Guid deviceGuid, string simHubDirectory, JsonObject payloadTemplate, AtsrDeviceProfilePayload payload, bool applyChanges, CancellationToken cancellationToken)
    {
        // The default file is <install>\DevicesDefaults\{DEVICE-GUID}.shdevice, with the device
        // GUID in upper-case "D" format.
        string defaultPath = Path.Combine(simHubDirectory, DeviceDefaultsDirectoryName, deviceGuid.ToString("D").ToUpperInvariant() + DeviceDefaultExtension);

        if (!File.Exists(defaultPath))
        {
            return null;
        }

        // preserveTargetFileNameForHelper is true so that a helper copy stages the file under its
        // own .shdevice name.
        return await ApplyToDocumentAsync(wheelType, deviceGuid, defaultPath, simHubDirectory, payloadTemplate, payload, applyChanges, cancellationToken, instanceId: null, preserveTargetFileNameForHelper: true).ConfigureAwait(false);
    }

    private async Task<SimHubDeviceProfileResult> ApplyToInstanceAsync(WheelType wheelType, Guid deviceGuid, string instanceId, string simHubDirectory, string devicesDirectory, JsonObject payloadTemplate, AtsrDeviceProfilePayload payload, bool applyChanges, CancellationToken cancellationToken)
    {
        // Instance settings live at Devices\<instanceId>\settings.json under the devices
        // directory.
        string settingsPath = Path.Combine(devicesDirectory, instanceId, SettingsFileName);

        if (!File.Exists(settingsPath))
        {
            return new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.Failed, "The SimHub instance settings file was not found: " + settingsPath, instanceId);
        }

        return await ApplyToDocumentAsync(wheelType, deviceGuid, settingsPath, simHubDirectory, payloadTemplate, payload, applyChanges, cancellationToken, instanceId, preserveTargetFileNameForHelper: false).ConfigureAwait(false);
    }

    private async Task<SimHubDeviceProfileResult> ApplyToDocumentAsync(WheelType wheelType, Guid deviceGuid, string targetPath, string simHubDirectory, JsonObject payloadTemplate, AtsrDeviceProfilePayload payload, bool applyChanges, CancellationToken cancellationToken, string? instanceId, bool preserveTargetFileNameForHelper)
    {
        string currentJson = await File.ReadAllTextAsync(targetPath, cancellationToken).ConfigureAwait(false);
        // A document that is blank or not a JSON object throws, and the caller records it as
        // Failed.
        JsonObject document = TryParseDocument(currentJson) ?? throw new FormatException("The SimHub settings file is not a valid JSON document.");
        JsonObject? ledsNode = SimHubLedProfileMerger.TryResolveLedsNode(document);

        if (ledsNode == null)
        {
            // Nothing is written when no LED section resolves.
            return new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.SkippedNoLedSettings, "The SimHub instance settings contain no LED settings section.", instanceId);
        }

        JsonArray profiles = SimHubLedProfileMerger.GetOrCreateProfilesArray(ledsNode);
        JsonObject? atsrProfile = SimHubLedProfileMerger.FindProfileById(profiles, payload.ProfileId);

        // All three conditions must hold: a profile with the payload's ID exists, its content
        // equals the template, and every target game already points at it.
        if (atsrProfile != null && SimHubLedProfileMerger.ProfileContentEquals(atsrProfile, payloadTemplate) && GameProfilePointersCurrent(ledsNode, payload.TargetGameKeys, payload.ProfileId))
        {
            return new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.AlreadyCurrent, "The ATSR profile is already applied.", instanceId);
        }

        Guid? previousProfileId = SimHubLedProfileMerger.TryResolveActiveProfileId(ledsNode);
        // The merge source is the currently active profile, from this document or else from the
        // built-in seed files, falling back to the existing ATSR profile; it may be null.
        JsonObject? mergeSource = (previousProfileId.HasValue ? ResolveExistingProfile(profiles, previousProfileId.Value, simHubDirectory, deviceGuid) : null) ?? atsrProfile;
        JsonObject mergedProfile = SimHubLedProfileMerger.BuildMergedProfile(payloadTemplate, mergeSource);

        // These two calls modify the parsed document in place; that modified document is what
        // WriteDocumentAsync serializes.
        SimHubLedProfileMerger.UpsertProfile(profiles, mergedProfile, payload.ProfileId);
        SimHubLedProfileMerger.SetGameProfilePointers(ledsNode, payload.TargetGameKeys, payload.ProfileId);

        // Applied only when there was neither an active profile nor an ATSR profile; e.g. an
        // instance whose active profile is a built-in seed reports Upgraded.
        SimHubDeviceProfileOutcome outcome = previousProfileId == null && atsrProfile == null ? SimHubDeviceProfileOutcome.Applied : SimHubDeviceProfileOutcome.Upgraded;
        string message = outcome == SimHubDeviceProfileOutcome.Applied ? "Applied the ATSR profile." : "Upgraded to the ATSR profile.";

        // Preview stops here with the same outcome and message, and the in-memory changes are
        // discarded.
        if (!applyChanges)
        {
            return new SimHubDeviceProfileResult(wheelType, deviceGuid, outcome, message, instanceId);
        }

        bool written = await WriteDocumentAsync(targetPath, document, preserveTargetFileNameForHelper, cancellationToken).ConfigureAwait(false);

        if (!written)
        {
            return new SimHubDeviceProfileResult(wheelType, deviceGuid, SimHubDeviceProfileOutcome.Failed, "Could not write the SimHub instance settings file.", instanceId);
        }

        return new SimHubDeviceProfileResult(wheelType, deviceGuid, outcome, message, instanceId);
    }

    private static bool GameProfilePointersCurrent(JsonObject ledsNode, IReadOnlyCollection<string> targetGameKeys, Guid profileId)
    {
        // With no target games there are no pointers to check, so they count as current.
        if (targetGameKeys.Count == 0)
        {
            return true;
        }

        // LastGameProfiles maps each game key to a profile ID string; if it is missing or is not
        // an object, the pointers are not current.
        JsonNode? lastGameProfiles = ledsNode["LastGameProfiles"];

        if (lastGameProfiles is not JsonObject gameProfiles)
        {
            return false;
        }

        string expectedProfileId = profileId.ToString("D");

        // Every key must match the "D"-format ID, ignoring case; a missing key yields null and so
        // fails the match.
        return targetGameKeys.All(key => string.Equals(gameProfiles[key]?.GetValue<string?>(), expectedProfileId, StringComparison.OrdinalIgnoreCase));
    }

    private JsonObject? ResolveExistingProfile(JsonArray profiles, Guid previousProfileId, string simHubDirectory, Guid deviceGuid)
    {
        // The document's own profiles array is searched before the built-in seed files on disk.
        JsonObject? existing = SimHubLedProfileMerger.FindProfileById(profiles, previousProfileId);

        if (existing != null)
        {
            return existing;
        }

        foreach (string generation in SeedProfileGenerations)
        {
            // For example
            // <install>\DevicesBuiltInProfiles\{DEVICE-GUID}\S2\{profile-id}.ledsprofile; the
            // device GUID is upper case, while the profile ID keeps the lower-case "D" format.
            string seedPath = Path.Combine(simHubDirectory, BuiltInProfilesDirectoryName, deviceGuid.ToString("D").ToUpperInvariant(), generation, previousProfileId.ToString("D") + LedsProfileExtension);

            if (File.Exists(seedPath))
            {
                string seedJson = File.ReadAllText(seedPath);

                // A seed that does not parse as an object falls through to the next generation
                // instead of failing.
                if (TryParseDocument(seedJson) is JsonObject seedNode)
                {
                    return seedNode;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Backs up the target and replaces it, through the elevated helper when its directory is not writable.
    /// </summary>
    private async Task<bool> WriteDocumentAsync(string targetPath, JsonObject document, bool preserveTargetFileNameForHelper, CancellationToken cancellationToken)
    {
        string serialized = document.ToJsonString(WriteOptions);
        string? targetDirectory = Path.GetDirectoryName(targetPath);

        // Direct path: the backup is copied before the atomic replace, so the previous content is
        // kept even if the write fails.
        if (IsDirectoryWritable(targetDirectory!))
        {
            File.Copy(targetPath, targetPath + BackupSuffix, overwrite: true);
            await SafeFile.WriteAllTextAtomicAsync(targetPath, serialized, cancellationToken).ConfigureAwait(false);

            return true;
        }

        string? tempDirectory = null;
        string tempPath;

        // The default file is staged in a fresh temp folder under its own name; instance files get
        // a random .json name in the temp directory.
        if (preserveTargetFileNameForHelper)
        {
            tempDirectory = Path.Combine(Path.GetTempPath(), Guid.CreateVersion7().ToString("N"));
            Directory.CreateDirectory(tempDirectory);
            tempPath = Path.Combine(tempDirectory, Path.GetFileName(targetPath));
        }
        else
        {
            tempPath = Path.Combine(Path.GetTempPath(), Guid.CreateVersion7().ToString("N") + TempFileExtension);
        }

        try
        {
            await File.WriteAllTextAsync(tempPath, serialized, cancellationToken).ConfigureAwait(false);

            // The backup copy must succeed first; if it fails, the target is left untouched and
            // false is returned.
            if (!await CopyViaHelperAsync(targetPath, targetPath + BackupSuffix, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }

            return await CopyViaHelperAsync(tempPath, targetPath, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Cleanup runs on success, failure or exception; the file is deleted before its folder
            // because the folder delete is not recursive.
            TryDeleteFile(tempPath);

            if (tempDirectory != null)
            {
                TryDeleteDirectory(tempDirectory);
            }
        }
    }

    /// <summary>
    /// Cleanup failures are logged at debug level only and never affect the write result.
    /// </summary>
    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Could not delete temporary file {Path}: {Error}", path, ex.Message);
        }
    }

    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Non-recursive, so a folder that still holds a file raises IOException, which is
                // caught and logged.
                Directory.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Could not delete temporary directory {Path}: {Error}", path, ex.Message);
        }
    }

    private static async Task<List<string>> ReadMatchingInstanceIdsAsync(string indexPath, string deviceTypeName, CancellationToken cancellationToken)
    {
        string json = await File.ReadAllTextAsync(indexPath, cancellationToken).ConfigureAwait(false);
        // A document that deserializes to null, such as the JSON literal null, raises
        // FormatException; malformed JSON raises JsonException, and the caller catches both.
        SimHubDeviceInstanceIndex index = JsonSerializer.Deserialize<SimHubDeviceInstanceIndex>(json, IndexReadOptions) ?? throw new FormatException("The SimHub device instance index is not a valid document.");

        // A missing Instances list counts as empty, type names must match exactly including case,
        // blank IDs are dropped, and duplicates are kept.
        return (index.Instances ?? [])
            .Where(instance => string.Equals(instance.DeviceTypeName, deviceTypeName, StringComparison.Ordinal))
            .Select(instance => instance.InstanceId)
            .Where(instanceId => !string.IsNullOrWhiteSpace(instanceId))
            .ToList();
    }

    private static JsonObject? TryParseDocument(string? json)
    {
        // Blank input and valid JSON whose root is not an object, such as an array, both return
        // null, as does malformed JSON.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Minimal shape of index.json: only the instance list and, in each entry, the ID and device
    /// type name are read.
    /// </summary>
    private sealed class SimHubDeviceInstanceIndex
    {
        public List<SimHubDeviceInstanceIndexEntry>? Instances
        {
            get; set;
        }
    }

    private sealed class SimHubDeviceInstanceIndexEntry
    {
        /// <summary>
        /// Defaults to empty, so an entry without an ID is filtered out rather than left null.
        /// </summary>
        public string InstanceId { get; set; } = string.Empty;

        public string DeviceTypeName { get; set; } = string.Empty;
    }
}
