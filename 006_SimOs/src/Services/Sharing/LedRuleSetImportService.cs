using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Services.Library;
using Wpf.Ui.Controls;

namespace SimOs.Services.Sharing;

/// <summary>
/// Reading a shared LED rule-set file safely, then merging its compatible rules
/// into a stored profile. An LED rule set is mid-weight share content: a
/// user-picked file, shown as an explicit confirmation with no wheel connection
/// or profile apply involved — the inserted rules reach a profile only through
/// an explicit confirmation and save.
/// </summary>
/// <remarks>
/// DOES: reads a user-picked rule-set file with a hard size cap, prepares
/// the insert — presents the confirmation on the active profile's wheel with a
/// profile picker, refusing when none of the file's rules fit the wheel;
/// on an explicit confirmation merges the compatible rules into the stored
/// profile the user chose. DOES NOT: connect to the
/// wheel — a later Apply is how they reach it. Preparation and insertion are
/// split so the Device page Refresh flow, which has the wheel and the open
/// editor, can confirm and insert without this service knowing either.
/// </remarks>
[ServiceRegistration(Lifetime.Transient, false, null, null, ServiceType = typeof(ILedRuleSetImportService))]
public sealed class LedRuleSetImportService : ILedRuleSetImportService
{
    /// <summary>
    /// Caps how many left-out rule names the confirmation lists by name; with 8 left out, 5 names
    /// are shown and a ninth line reports the other 3.
    /// </summary>
    internal const int MaxListedRules = 5;
    /// <summary>
    /// Compared ignoring case, so a recorded "all" or "ALL" is treated the same as "All".
    /// </summary>
    private const string AllWheelsKey = "All";
    private readonly LedMapRegistry _ledMaps;
    private readonly IRuleSetSharePrompts _prompts;
    private readonly IThreadContextAwareSnackbarService _snackbar;
    private readonly ILoggerAdapter<LedRuleSetImportService> _logger;
    private readonly IProfileManager? _profiles;
    private readonly ILedImportRoute? _route;
    private readonly ILedProfileInUseRefresher? _inUseRefresher;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Applies to every refusal snackbar this service shows.
    /// </summary>
    private static readonly TimeSpan SnackbarTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Builds the import service with its collaborators.
    /// </summary>
    /// <param name="ledMaps">Registry of wheel LED maps, used to build the active profile's descriptor for the read.</param>
    /// <param name="prompts">The confirmation that gates every insert.</param>
    /// <param name="snackbar">Snackbar service for refusal messages.</param>
    /// <param name="logger">Logger for read/refuse/persist decisions.</param>
    /// <param name="profiles">The active-profile host, used by the Profiles-page insert path to reach the target profile.</param>
    /// <param name="route">Used by the Profiles-page insert path to check whether the target has unsaved edits.</param>
    /// <param name="inUseRefresher">Refreshes the device LED page when the inserted rules change the wheel in use.</param>
    /// <param name="timeProvider">Clock for the rule origin stamp; the system clock when not given.</param>
    public LedRuleSetImportService(
        LedMapRegistry ledMaps,
        IRuleSetSharePrompts prompts,
        IThreadContextAwareSnackbarService snackbar,
        ILoggerAdapter<LedRuleSetImportService> logger,
        IProfileManager? profiles = null,
        ILedImportRoute? route = null,
        ILedProfileInUseRefresher? inUseRefresher = null,
        TimeProvider? timeProvider = null)
    {
        _ledMaps = ledMaps;
        _prompts = prompts;
        _snackbar = snackbar;
        _logger = logger;
        _profiles = profiles;
        _route = route;
        _inUseRefresher = inUseRefresher;
        // Passing a TimeProvider in lets the origin stamp use a fixed clock; without one it is the
        // system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<LedRuleSetInsertRequest?> PrepareInsertAsync(
        string path,
        LedRuleSetInsertContext context,
        CancellationToken cancellationToken)
    {
        // The context is the only source of the target map and picker list, so a null one is
        // rejected before any file is read.
        ArgumentNullException.ThrowIfNull(context);
        byte[]? bytes;
        try
        {
            // A null result, not an exception, means the file went over the reader's cap; that
            // case is handled just below.
            bytes = await ShareFileReader.ReadCappedAsync(path, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            // Only these exception kinds become an "unreadable" refusal; anything else,
            // cancellation included, reaches the caller.
            _logger.LogWarning("Could not read the LED rules file {0}: {1}", path, ex.Message);
            return Refuse(SharingStrings.Refusal_Unreadable);
        }

        if (bytes is null)
        {
            return Refuse(SharingStrings.RuleSetRefusal_TooLarge);
        }

        // The path only travels on as the source label for logs, since the bytes are already in
        // memory.
        return await PrepareInsertFromBytesAsync(bytes, path, context, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<LedRuleSetInsertRequest?> PrepareInsertFromBytesAsync(
        ReadOnlyMemory<byte> package,
        string source,
        LedRuleSetInsertContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Checked before the size test and the read, so a cancelled call shows no refusal
        // snackbar.
        cancellationToken.ThrowIfCancellationRequested();
        // Bytes handed in directly skip the capped file reader, so the same 16 MiB limit
        // (16,777,216 bytes) is applied again here.
        if (package.Length > 16 * 1024 * 1024)
        {
            return Refuse(SharingStrings.RuleSetRefusal_TooLarge);
        }

        (LedRuleSetReadResult read, LedRuleSetInsertPlan? plan, string? problem) = ReadAndPlan(
            package,
            source,
            context.TargetMap);
        if (plan is null)
        {
            // ReadAndPlan always returns a problem message whenever it returns no plan.
            return Refuse(problem!);
        }

        LedRuleSet set = plan.RuleSet;
        // no profile fits a rule set other than an explicit choice — the user
        // sees the name they are inserting into before anything changes
        Guid? targetId = await _prompts.ConfirmInsertAsync(
            BuildSummary(read, set, plan, context));
        // A chosen id that is not in the offered targets counts as a cancel, so only a listed
        // profile can come back in the request.
        if (targetId is not { } chosenTarget || !context.Targets.Any(target => target.ProfileId == chosenTarget))
        {
            // Returns null without a snackbar, because a cancel needs no message.
            return null;
        }

        _logger.LogInformation(
            "Confirmed inserting {0} of {1} LED rules from {2}",
            plan.Compatible.Count,
            set.Rules.Count,
            source);
        return new LedRuleSetInsertRequest(plan, chosenTarget);
    }

    /// <inheritdoc />
    public async Task<LibraryInstallResult> InsertIntoStoredProfileAsync(
        ReadOnlyMemory<byte> package,
        Guid profileId,
        ShareImportOrigin origin,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ct.ThrowIfCancellationRequested();
        // In safe mode nothing is read or merged, and the caller gets the same status the device
        // page shows.
        if (_profiles?.IsSafeMode == true)
        {
            _logger.LogInformation("Safe mode: LED rules from {0} were not added to a profile", origin.Source);
            return new LibraryInstallResult(false, DeviceLedStrings.Status_SafeModeChangesNotSaved);
        }

        // the chosen profile is stored in every launch wiring — read it here so
        // the Profiles page, the device pane and the library page share one path
        LedProfile? stored = _profiles?.GetProfileById(profileId);
        if (stored is null)
        {
            _logger.LogWarning("Dropped an LED rule insert: the profile {0} is not stored", profileId);
            return new LibraryInstallResult(false, SharingStrings.Snackbar_InsertProfileGone);
        }

        // an unsaved apply or Edit must not be overwritten behind the editor's
        // back — the same refusal the profile import makes for the active profile
        if (_route?.AnyHasUnsavedChanges(profileId) == true)
        {
            _logger.LogInformation("Skipped adding LED rules to '{0}': it has unsaved edits", stored.Name);
            return new LibraryInstallResult(
                false,
                string.Format(CultureInfo.CurrentCulture, SharingStrings.Library_RuleSet_UnsavedEditsFormat, stored.Name));
        }

        // Checked after the profile checks, so a missing or busy profile is reported ahead of an
        // oversized file.
        if (package.Length > 16 * 1024 * 1024)
        {
            return new LibraryInstallResult(false, SharingStrings.RuleSetRefusal_TooLarge);
        }

        (LedRuleSetReadResult read, LedRuleSetInsertPlan? plan, string? problem) = ReadAndPlan(
            package,
            origin.Source,
            MapFor(stored.WheelKey));
        if (plan is null)
        {
            return new LibraryInstallResult(false, problem!);
        }

        LedRuleSetInsertResult result = LedRuleSetInsert.Insert(stored, plan);
        LedProfile? merged = result.Profile;
        // A null profile means the merge would go over a complexity cap; the stored profile stays
        // as it was.
        if (merged is null)
        {
            _logger.LogInformation(
                "Refused adding LED rules to '{0}': the {1} cap would be exceeded",
                stored.Name,
                result.TooComplexDetail);
            return new LibraryInstallResult(false, SharingStrings.Snackbar_InsertTooComplex);
        }

        // A reader-supplied hash is preferred; otherwise the hash is taken over the raw package
        // bytes.
        merged = LedOrigins.StampRuleSet(merged, origin, read.PackageSha256 ?? ContentHashes.Sha256Hex(package.Span), _timeProvider.GetUtcNow());
        ProfileSaveResult saved;
        try
        {
            // Reaching this point means stored came from _profiles, so _profiles is not null here.
            saved = await _profiles!.SaveProfileWithResultAsync(merged, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            _logger.LogWarning("Saving the LED rules added to '{0}' failed: {1}", stored.Name, ex.Message);
            return new LibraryInstallResult(false, SharingStrings.Snackbar_ImportSaveFailed);
        }

        // A save that ran but did not store, for example because safe mode started in the
        // meantime, reports the same message as the earlier safe-mode check.
        if (!saved.Saved)
        {
            return new LibraryInstallResult(
                false,
                saved.Status == ProfileSaveStatus.SafeMode
                    ? DeviceLedStrings.Status_SafeModeChangesNotSaved
                    : SharingStrings.Snackbar_ImportSaveFailed);
        }

        // Runs only after a successful save, so the device page never shows rules that were not
        // persisted.
        _inUseRefresher?.Refresh(merged.Id);
        _logger.LogInformation("Added {0} LED rules to '{1}'", result.InsertedRules, stored.Name);
        return new LibraryInstallResult(
            true,
            string.Format(
                CultureInfo.CurrentCulture,
                result.InsertedRules == 1
                    ? SharingStrings.Snackbar_RulesInsertedFormat_One
                    : SharingStrings.Snackbar_RulesInsertedFormat,
                result.InsertedRules,
                stored.Name));
    }

    internal static string DescribeRefusal(LedRuleSetReadResult read) => read.Refusal switch
    {
        LedImportRefusal.NotAPackage => SharingStrings.RuleSetRefusal_NotAPackage,
        LedImportRefusal.TooLarge => SharingStrings.RuleSetRefusal_TooLarge,
        LedImportRefusal.NewerVersion => LedProfileImportService.DescribeNewerVersion(read.ExportedBy),
        LedImportRefusal.MissingCapability => SharingStrings.RuleSetRefusal_MissingCapability,
        LedImportRefusal.WrongKind => read.RefusalDetail == "Dashboard"
            ? SharingStrings.Refusal_WrongKind_Dashboard
            : SharingStrings.RuleSetRefusal_WrongKind_LedProfile,
        LedImportRefusal.TooComplex => SharingStrings.RuleSetRefusal_TooComplex,
        _ => SharingStrings.Refusal_Unreadable,
    };

    // a recorded wheel key the reader does not know reads as the "All
    // compatible wheels" case — "made for all" says no more than the plain count
    private static string? KnownWheel(string wheelKey) =>
        string.IsNullOrEmpty(wheelKey) || wheelKey.Equals(AllWheelsKey, StringComparison.OrdinalIgnoreCase)
            ? null
            : LedProfileImportService.ForDisplay(LedProfileImportService.WheelDisplayName(wheelKey));

    private static RuleSetInsertSummary BuildSummary(
        LedRuleSetReadResult read,
        LedRuleSet set,
        LedRuleSetInsertPlan plan,
        LedRuleSetInsertContext context)
    {
        var lines = new List<string>
        {
            string.Format(
                CultureInfo.CurrentCulture,
                SharingStrings.Dialog_InsertLedRules_CountFormat,
                plan.Compatible.Count),
        };
        // A missing key or the all-wheels key leaves out the "made for" line, so only a named
        // wheel adds one.
        string? wheel = KnownWheel(set.WheelKey);
        if (wheel is not null)
        {
            lines.Add(string.Format(
                CultureInfo.CurrentCulture,
                SharingStrings.Dialog_InsertLedRules_MadeForFormat,
                wheel));
        }

        var warnings = new List<string>();
        // The "left out" header comes first and is followed by up to MaxListedRules names, then a
        // line with the remaining count.
        if (plan.Incompatible.Count > 0)
        {
            warnings.Add(string.Format(
                CultureInfo.CurrentCulture,
                plan.Incompatible.Count == 1
                    ? SharingStrings.Warning_RulesLeftOutFormat_One
                    : SharingStrings.Warning_RulesLeftOutFormat,
                plan.Incompatible.Count));
            foreach (var rule in plan.Incompatible.Take(MaxListedRules))
            {
                warnings.Add(LedProfileImportService.ForDisplay(rule.Name));
            }

            if (plan.Incompatible.Count > MaxListedRules)
            {
                warnings.Add(string.Format(
                    CultureInfo.CurrentCulture,
                    SharingStrings.Warning_RulesLeftOutMoreFormat,
                    plan.Incompatible.Count - MaxListedRules));
            }
        }

        // These rules still fit and are inserted, but some of their roles are missing on this
        // wheel, so they get a warning rather than being dropped.
        if (plan.MissingRoleRules > 0)
        {
            warnings.Add(string.Format(
                CultureInfo.CurrentCulture,
                plan.MissingRoleRules == 1
                    ? SharingStrings.Warning_MissingRoleFormat_One
                    : SharingStrings.Warning_MissingRoleFormat,
                plan.MissingRoleRules));
        }

        if (read.AdjustedValues > 0)
        {
            warnings.Add(string.Format(
                CultureInfo.CurrentCulture,
                SharingStrings.Warning_AdjustedValuesFormat,
                read.AdjustedValues));
        }

        return new RuleSetInsertSummary(
            LedProfileImportService.ForDisplay(set.Name),
            LedProfileImportService.ForDisplay(read.ExportedBy),
            lines,
            warnings,
            context.Targets,
            context.DefaultTargetId);
    }

    // the prepare step only — nothing is inserted anywhere
    private (LedRuleSetReadResult Read, LedRuleSetInsertPlan? Plan, string? Problem) ReadAndPlan(
        ReadOnlyMemory<byte> file,
        string source,
        LedMapDescriptor targetMap)
    {
        // The reader looks up each wheel map through MapFor, which returns null for a key the
        // registry does not have.
        LedRuleSetReadResult read = LedRuleSetShare.Read(file, MapFor);
        if (read.Failure is { } failure)
        {
            // A failure is logged even when the read still produced a rule set.
            _logger.LogWarning("Reading the LED rules file {0} failed: {1}", source, failure);
        }

        if (read.RuleSet is null)
        {
            _logger.LogInformation("Refused the LED rules file {0}: {1} {2}", source, read.Refusal, LedProfileImportService.ForDisplay(read.RefusalDetail));
            return (read, null, DescribeRefusal(read));
        }

        LedRuleSetInsertPlan plan = LedRuleSetInsert.Plan(read.RuleSet, targetMap);
        // A file with no rule that fits this wheel is refused here, so the user never sees a
        // confirmation that would insert nothing.
        if (plan.Compatible.Count == 0)
        {
            _logger.LogInformation(
                "None of the {0} LED rules in {1} fit the wheel",
                read.RuleSet.Rules.Count,
                source);
            string? wheel = KnownWheel(read.RuleSet.WheelKey);
            return (read, null, wheel is null
                ? SharingStrings.RuleSetRefusal_NoCompatibleRules
                : string.Format(CultureInfo.CurrentCulture, SharingStrings.RuleSetRefusal_NoCompatibleRulesFormat, wheel));
        }

        return (read, plan, null);
    }

    private LedMapDescriptor? MapFor(string wheelKey)
    {
        if (_ledMaps.TryGetLedMap(wheelKey) is not { } map)
        {
            return null;
        }

        return LedMapDescriptorFactory.Create(map, wheelKey);
    }

    private LedRuleSetInsertRequest? Refuse(string message)
    {
        _snackbar.Show(
            SharingStrings.Dialog_InsertLedRules_Title,
            message,
            ControlAppearance.Danger,
            null,
            SnackbarTimeout);
        return null;
    }
}
