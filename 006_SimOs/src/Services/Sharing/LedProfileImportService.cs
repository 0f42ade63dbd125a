using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using SimOs.Content.Sharing;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.ViewModels;
using SimOs.Values;
using Wpf.Ui.Controls;

namespace SimOs.Services.Sharing;

/// <summary>
/// The outcome of one import attempt. <paramref name="Imported"/> is the profile that was saved;
/// <paramref name="Overwrote"/> means it replaced an existing profile; <paramref name="Copied"/>
/// means it was saved as a second, independent profile instead; <paramref name="Renamed"/> means
/// the name in the file was taken and was changed to a free one. <paramref name="Message"/>
/// summarises what the user saw. <paramref name="Refused"/> means nothing was saved at all.
/// A refusal still returns a result.
/// </summary>
public sealed record LedProfileImportOutcome(
    LedProfile? Imported,
    bool Overwrote,
    bool Copied,
    bool Renamed,
    string Message)
{
    public bool Refused { get; init; }
}

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ILedProfileImportService))]
public sealed partial class LedProfileImportService : ILedProfileImportService
{
    /// <summary>
    /// The longest text this service takes from a package and shows the user. Defence in depth
    /// under Wpf.Ui's own escaping: an oversized name or comment is never even measured.
    /// </summary>
    public const int MaxDisplayedLength = 128;

    /// <summary>
    /// Map key meaning the profile is not tied to one wheel; compared case-insensitively.
    /// </summary>
    private const string AllWheelsKey = "All";

    // The package format's textual prefix on its EXPORTER field. Seen in a "from a newer
    // simOS" notice only when the version that follows it is one the reader vouches for.
    private const string ExporterPrefix = "simOS ";

    // How many " (n)" suffixes are tried before the plain suggestion is handed back unchanged.
    private const int MaxCopySuffix = 10000;

    /// <summary>
    /// Accepts two to four dot-separated numeric parts of up to nine digits, with an optional "-"
    /// or "+" suffix of up to 32 characters, for example "2.14.3-beta.1". Anything else, including
    /// whitespace, keeps the exporter text out of the notice.
    /// </summary>
    private static readonly Regex ExporterVersionRegex = new(
        @"^[0-9]{1,9}(\.[0-9]{1,9}){1,3}([-+][0-9A-Za-z.\-]{1,32})?$",
        RegexOptions.CultureInvariant);

    private static readonly TimeSpan SnackbarTimeout = TimeSpan.FromSeconds(4);

    private readonly IProfileManager _profileManager;

    private readonly LedMapRegistry _ledMaps;

    private readonly ISharePrompts _prompts;

    private readonly IThreadContextAwareSnackbarService _snackbar;

    private readonly ILoggerAdapter<LedProfileImportService> _logger;

    private readonly TimeProvider _timeProvider;

    // Reloads a profile with its new bytes on a device that has it selected, so the device
    // shows the imported profile's settings and the persisted selection does not snap back.
    private readonly ILedProfileInUseRefresher? _inUseRefresher;

    public LedProfileImportService(
        IProfileManager profileManager,
        LedMapRegistry ledMaps,
        ISharePrompts prompts,
        IThreadContextAwareSnackbarService snackbar,
        ILoggerAdapter<LedProfileImportService> logger,
        TimeProvider? timeProvider = null,
        ILedProfileInUseRefresher? inUseRefresher = null)
    {
        _profileManager = profileManager;
        _ledMaps = ledMaps;
        _prompts = prompts;
        _snackbar = snackbar;
        _logger = logger;
        // Defaults to the system clock; the provenance timestamp is read from here.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _inUseRefresher = inUseRefresher;
    }

    /// <inheritdoc />
    public event EventHandler<LedProfileImportOutcome>? ProfileImported;

    /// <summary>
    /// Makes untrusted package text display-safe: anything beyond
    /// <see cref="MaxDisplayedLength"/> becomes that many characters and an ellipsis.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(text))]
    public static string? ForDisplay(string? text) =>
        text is not null && text.Length > MaxDisplayedLength
            ? string.Concat(text.AsSpan(0, MaxDisplayedLength - 1), "…")
            : text;

    /// <summary>
    /// The wheel name to show for a map key. Falls back to the key itself, which any caller
    /// should pass through <see cref="ForDisplay"/> once more.
    /// </summary>
    public static string WheelDisplayName(string wheelKey)
    {
        // Case-insensitive match on the LED map key; the first matching wheel version wins.
        foreach (var wheel in Constants.WheelVersions)
            if (string.Equals(wheel.LedMapKey, wheelKey, StringComparison.OrdinalIgnoreCase))
                return wheel.Name;

        return wheelKey;
    }

    /// <inheritdoc />
    public async Task<LedProfileImportOutcome> ImportFromFileAsync(
        string path,
        CancellationToken cancellationToken,
        Func<LedProfile, Task<bool>>? beforeSave = null)
    {
        byte[]? file;
        try
        {
            file = await ShareFileReader.ReadCappedAsync(path, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures become a refusal; any other exception, including
            // cancellation, propagates to the caller.
            _logger.LogWarning("Could not read the LED profile file {0}: {1}", path, ex.Message);
            return Refused(SharingStrings.Refusal_Unreadable, announce: true);
        }

        // A null from the capped reader means the file exceeded the cap, which is reported as too
        // large rather than unreadable.
        if (file is null)
            return Refused(SharingStrings.Refusal_TooLarge, announce: true);

        // Only the file path shows a confirmation dialog and announces refusals in a snackbar; the
        // evaluation is ignored because the prompt works from the summary alone.
        return await ImportAsync(file, path, (_, summary) =>
            _prompts.ConfirmImportAsync(summary), beforeSave, new ShareImportOrigin("file"), replaceId: null, announce: true);
    }

    /// <inheritdoc />
    public Task<LedProfileImportOutcome> ImportFromBytesAsync(
        ReadOnlyMemory<byte> package,
        Func<LedImportEvaluation, ShareImportSummary, ShareImportChoice> choose,
        string originSource,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(originSource);
        return ImportFromBytesAsync(
            package,
            choose,
            new ShareImportOrigin(originSource),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<LedProfileImportOutcome> ImportFromBytesAsync(
        ReadOnlyMemory<byte> package,
        Func<LedImportEvaluation, ShareImportSummary, ShareImportChoice> choose,
        ShareImportOrigin origin,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(choose);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentException.ThrowIfNullOrWhiteSpace(origin.Source);
        cancellationToken.ThrowIfCancellationRequested();

        // The 16 MiB cap is checked here, before any evaluation, so an oversized buffer is refused
        // without being parsed; no snackbar is shown because byte callers report the outcome
        // themselves.
        if (package.Length > 16L * 1024 * 1024)
            return Refused(SharingStrings.Refusal_TooLarge, announce: false);

        return await ImportAsync(
            package,
            origin.Source,
            (evaluation, summary) => Task.FromResult(choose(evaluation, summary)),
            beforeSave: null,
            origin,
            replaceId: null,
            announce: false);
    }

    /// <inheritdoc />
    public async Task<LedProfileImportOutcome> ReplaceFromBytesAsync(
        ReadOnlyMemory<byte> package,
        Guid profileId,
        ShareImportOrigin origin,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentException.ThrowIfNullOrWhiteSpace(origin.Source);
        cancellationToken.ThrowIfCancellationRequested();

        // Same 16 MiB cap as the import path; a replacement never prompts, so a refusal here is
        // the only feedback and is left to the caller.
        if (package.Length > 16L * 1024 * 1024)
            return Refused(SharingStrings.Refusal_TooLarge, announce: false);

        return await ImportAsync(
            package,
            origin.Source,
            static (_, _) => Task.FromResult<ShareImportChoice>(new ShareImportChoice.Overwrite()),
            beforeSave: null,
            origin,
            replaceId: profileId,
            announce: false);
    }

    /// <inheritdoc />
    public Task<LedImportEvaluation> EvaluateAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Evaluation runs off the calling thread so a large package does not block the UI; the
        // token only prevents the work from starting, it does not stop an evaluation already
        // running.
        return Task.Run(() => LedProfileShare.Evaluate(bytes, BuildTarget()), ct);
    }

    /// <summary>
    /// What the importer tells the user about each class of warning, as a labelled count so a lone
    /// stray group and a hundred adjusted values read differently.
    /// </summary>
    internal static List<string> DescribeWarnings(LedImportEvaluation evaluation)
    {
        var lines = new List<string>();
        foreach (var (kind, count) in evaluation.Warnings)
        {
            // Every warning kind other than unknown groups is described as adjusted values.
            var format = kind == LedImportWarning.UnknownGroups
                ? SharingStrings.Warning_UnknownGroupsFormat
                : SharingStrings.Warning_AdjustedValuesFormat;
            lines.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, format, count));
        }

        return lines;
    }

    /// <summary>
    /// The notice for a package no reader of this build can take. Long strings are never shown
    /// whole: an unknown wheel key is attacker-chosen and gets the display-safe treatment.
    /// </summary>
    internal static string DescribeRefusal(LedImportEvaluation evaluation)
    {
        return evaluation.Refusal switch
        {
            LedImportRefusal.NotAPackage => SharingStrings.Refusal_NotAPackage,
            LedImportRefusal.TooLarge => SharingStrings.Refusal_TooLarge,
            LedImportRefusal.NewerVersion => DescribeNewerVersion(evaluation.ExportedBy),
            LedImportRefusal.MissingCapability => SharingStrings.Refusal_MissingCapability,
            LedImportRefusal.WrongKind => evaluation.RefusalDetail switch
            {
                "Dashboard" => SharingStrings.Refusal_WrongKind_Dashboard,
                "LedRules" => SharingStrings.Refusal_WrongKind_LedRules,
                _ => SharingStrings.Refusal_WrongKind_NotLedProfile,
            },
            LedImportRefusal.UnknownWheel => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SharingStrings.Refusal_UnknownWheelFormat,
                ForDisplay(evaluation.WheelKey ?? evaluation.RefusalDetail)),
            LedImportRefusal.IncompatibleMap => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SharingStrings.Refusal_IncompatibleMapFormat,
                ForDisplay(WheelDisplayName(evaluation.WheelKey ?? evaluation.RefusalDetail ?? string.Empty))),
            LedImportRefusal.TooComplex => SharingStrings.Refusal_TooComplex,
            _ => SharingStrings.Refusal_Unreadable,
        };
    }

    /// <summary>
    /// Names the exporter version when its EXPORTER identity is plausible; otherwise gives the
    /// generic text. The raw identity never reaches the user on its own: the number is checked
    /// against a closed grammar.
    /// </summary>
    internal static string DescribeNewerVersion(string? exportedBy)
    {
        var version = ExporterVersion(exportedBy);
        return version is null
            ? SharingStrings.Refusal_NewerVersion
            : string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SharingStrings.Refusal_NewerVersionFormat,
                version);
    }

    /// <summary>
    /// The simOS version inside the package's EXPORTER identity, when it follows the
    /// <c>simOS x.y.z</c> shape; otherwise <c>null</c>.
    /// </summary>
    internal static string? ExporterVersion(string? exportedBy)
    {
        // Ordinal and case-sensitive: "SimOS 1.2" or a missing space after the prefix yields no
        // version, and the generic newer-version text is shown.
        if (exportedBy is null || !exportedBy.StartsWith(ExporterPrefix, StringComparison.Ordinal))
            return null;

        var version = exportedBy[ExporterPrefix.Length..];
        return ExporterVersionRegex.IsMatch(version) ? version : null;
    }

    /// <summary>
    /// The import's catalogue: names taken by any local profile, existing ones by id, and the
    /// whole library. <see cref="LedMapRegistry"/> is authoritative; a key it does not know has
    /// no map behind it at all.
    /// </summary>
    private LedImportTarget BuildTarget() =>
        new(
            resolveMap: key =>
            {
                // A key the registry does not know resolves to null, which the evaluator can
                // report as an unknown wheel.
                var registered = _ledMaps.TryGetLedMap(key);
                return registered is { } ledMap
                    ? LedMapDescriptorFactory.Create(ledMap, key)
                    : null;
            },
            isNameTaken: IsNameTaken,
            getExisting: _profileManager.GetProfileById,
            loadLibrary: _profileManager.ListLocalProfiles);

    private bool IsNameTaken(string name) =>
        _profileManager.ListLocalProfiles().Any(profile =>
            string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Used when the profile with this id is being replaced: its own current name does not count as
    /// taken.
    /// </summary>
    private bool IsNameTakenByAnother(string name, Guid id) =>
        _profileManager.ListLocalProfiles().Any(profile =>
            profile.Id != id &&
            string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase));

    private ShareImportSummary BuildSummary(LedImportEvaluation evaluation, LedProfile evaluated)
    {
        var wheelKey = evaluated.WheelKey;
        // An empty key and the "All" key are shown as they stand rather than looked up as a wheel
        // model.
        var wheel = string.IsNullOrEmpty(wheelKey) || wheelKey.Equals(AllWheelsKey, StringComparison.OrdinalIgnoreCase)
            ? wheelKey
            : WheelDisplayName(wheelKey);
        var warnings = DescribeWarnings(evaluation);
        var short8 = ProfileIdDisplay.Short(evaluated.Id);
        var nameWithId = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            SharingStrings.Dialog_Import_NameWithIdFormat,
            evaluated.Name,
            short8);

        return new ShareImportSummary(
            Title: SharingStrings.Dialog_ImportLedProfile_Title,
            Name: nameWithId,
            Author: ForDisplay(evaluation.ExportedBy) ?? string.Empty,
            Detail: string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SharingStrings.Dialog_ImportLedProfile_ForWheelFormat,
                wheel),
            WarningLines: warnings,
            ExistingName: evaluation.Existing?.Name ?? string.Empty,
            SuggestedCopyName: SuggestCopyName(evaluated.Name),
            IsNameTaken: IsNameTaken,
            CanOverwrite: CanOverwrite(evaluation.Existing, evaluated));
    }

    /// <summary>
    /// A package is only an overwrite candidate for an existing profile of the same wheel;
    /// with no colliding id, overwriting is allowed.
    /// </summary>
    private static bool CanOverwrite(LedProfile? existing, LedProfile evaluated) =>
        existing is null ||
        string.Equals(existing.WheelKey, evaluated.WheelKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first free " (2)" … " (10000)" copy of a name, or the plain name when none is free.
    /// <see cref="IsNameTaken"/> is case-insensitive.
    /// </summary>
    private string SuggestCopyName(string name)
    {
        // Starts at 2 so the first copy reads as the second of its name. Each try lists every
        // local profile again, so the worst case is 9,999 full scans.
        for (var suffix = 2; suffix <= MaxCopySuffix; suffix++)
        {
            // Invariant culture keeps the suffix digits ASCII whatever the user's locale, for
            // example "Blue (2)".
            var candidate = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{name} ({suffix})");
            if (!IsNameTaken(candidate))
                return candidate;
        }

        // When every suffix is taken, the plain name is returned even though it is itself taken;
        // callers must not treat the suggestion as free.
        return name;
    }

    private async Task<LedProfileImportOutcome> ImportAsync(
        ReadOnlyMemory<byte> file,
        string path,
        Func<LedImportEvaluation, ShareImportSummary, Task<ShareImportChoice>> choose,
        Func<LedProfile, Task<bool>>? beforeSave,
        ShareImportOrigin origin,
        Guid? replaceId,
        bool announce)
    {
        var evaluation = await Task.Run(() => LedProfileShare.Evaluate(file, BuildTarget()));
        if (evaluation.Failure is { } failure)
            _logger.LogWarning("Importing the LED profile file {0} failed: {1}", path, failure.Message);

        if (evaluation.Profile is not { } evaluated)
        {
            _logger.LogInformation("The LED profile file {0} was refused: {1} {2}", path,
                evaluation.Refusal, ForDisplay(evaluation.RefusalDetail));
            return Refused(DescribeRefusal(evaluation), announce);
        }

        // A replacement targets the given stored profile whatever the package's own id is.
        var existing = replaceId is { } targetId
            ? _profileManager.ListLocalProfiles().FirstOrDefault(profile => profile.Id == targetId)
            : evaluation.Existing;

        // Content already stored unchanged is not saved twice.
        if (replaceId is null && evaluation.Identical is { } identical)
        {
            var already = string.Format(CultureInfo.CurrentCulture, SharingStrings.Snackbar_AlreadyHaveFormat, identical.Name);
            if (announce)
                Show(already, ControlAppearance.Info);
            return new LedProfileImportOutcome(identical, false, false, false, already);
        }

        var choice = await choose(evaluation, BuildSummary(evaluation, evaluated));
        bool overwrote = false;
        bool copied = false;
        LedProfile toSave;
        switch (choice)
        {
            case ShareImportChoice.ImportAsCopy { Name: var name }:
                toSave = LedProfileShare.AsNewCopy(evaluated, name);
                copied = true;
                break;

            case ShareImportChoice.Overwrite or ShareImportChoice.Import when existing is null || CanOverwrite(existing, evaluated):
                toSave = evaluated;
                if (existing is not null)
                {
                    overwrote = true;
                    toSave = evaluated with { Id = existing.Id };
                    // The overwritten profile keeps its old name when the incoming one belongs to
                    // another stored profile.
                    if (IsNameTakenByAnother(evaluated.Name, existing.Id))
                        toSave = toSave with { Name = existing.Name };
                }
                break;

            case ShareImportChoice.Overwrite or ShareImportChoice.Import:
                return Refused(SharingStrings.Refusal_Unreadable, announce);

            default:
                return new LedProfileImportOutcome(null, false, false, false, string.Empty);
        }

        toSave = WithOrigin(toSave, origin, evaluation.PackageSha256 ?? ContentHashes.Sha256Hex(file.Span));
        if (beforeSave is not null && !await beforeSave(toSave))
            return new LedProfileImportOutcome(null, false, false, false, string.Empty);

        try
        {
            await _profileManager.SaveProfileAsync(toSave);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Saving the imported LED profile '{0}' failed: {1}", toSave.Name, exception.Message);
            return Refused(SharingStrings.Refusal_Unreadable, announce);
        }

        if (overwrote)
            _inUseRefresher?.Refresh(toSave.Id);

        bool renamed = !copied && evaluation.RenamedFrom is not null;
        string banner = overwrote ? SharingStrings.Snackbar_OverwrittenFormat
            : renamed ? SharingStrings.Snackbar_ImportedRenamedFormat
            : SharingStrings.Snackbar_ImportedFormat;
        string message = string.Format(CultureInfo.CurrentCulture, banner, toSave.Name);
        if (announce)
            Show(message, ControlAppearance.Success);

        var outcome = new LedProfileImportOutcome(toSave, overwrote, copied, renamed, message);
        ProfileImported?.Invoke(this, outcome);
        return outcome;
    }

    /// <summary>
    /// Stamps the checksum and machine-local provenance on an import that is about to be saved.
    /// </summary>
    private LedProfile WithOrigin(LedProfile profile, ShareImportOrigin origin, string packageSha256) =>
        LedOrigins.StampProfile(profile, origin, packageSha256, _timeProvider.GetUtcNow());

    private LedProfileImportOutcome Refused(string message, bool announce = true)
    {
        if (announce)
            Show(message, ControlAppearance.Danger);

        // A refusal carries no profile and all flags false, so callers can rely on Refused alone.
        return new LedProfileImportOutcome(Imported: null, false, false, false, message) { Refused = true };
    }

    private void Show(string message, ControlAppearance appearance)
    {
        _snackbar.Show(
            SharingStrings.Dialog_ImportLedProfile_Title,
            message,
            appearance,
            icon: null,
            SnackbarTimeout);
    }
}

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ILedProfileInUseRefresher))]
public sealed class LedProfileInUseRefresher : ILedProfileInUseRefresher
{
    private readonly IServiceProvider _services;

    public LedProfileInUseRefresher(IServiceProvider services)
    {
        _services = services;
    }

    public void Refresh(Guid profileId)
    {
        // Resolved on each call, not in the constructor; when no device manager is registered
        // there is nothing to reload.
        var deviceManager = _services.GetService<IDeviceManagerService>();
        if (deviceManager is null)
            return;

        // A snapshot of the device list, so devices added or removed while profiles reload do not
        // disturb the loop.
        foreach (var device in deviceManager.Devices.ToArray())
        {
            // Only USB adapters whose selected LED profile is this one are reloaded; other adapter
            // types are skipped.
            if (deviceManager.GetUsbDeviceAdapterById(device.AdapterId) is UsbDeviceAdapterBase adapter &&
                adapter.SelectedLedProfileId == profileId)
            {
                adapter.RefreshLedProfile();
            }
        }
    }
}
