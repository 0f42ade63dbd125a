using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Content.Sharing;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Resources.Strings;
using SimOs.Services.Sharing;

namespace SimOs.Services.Library.Kinds;

/// <summary>
///     The LED rule set kind: the .simosrules envelope, installed into one of the wheel's
///     profiles because a set has no identity of its own. Its clash is always a
///     choice naming the wheel's profiles. It lists nothing and exports nothing:
///     a set lives inside the profiles it was inserted into.
/// </summary>
[ServiceRegistration]
public sealed class LedRuleSetKind : ILibraryContentKind
{
    private readonly ILedRuleSetImportService _imports;
    private readonly IProfileManager _profiles;
    private readonly LedMapRegistry _ledMaps;

    /// <summary>The envelope extension.</summary>
    public IReadOnlyList<string> Extensions { get; } = [".simosrules"];

    /// <param name="imports">Inserts the set into the chosen stored profile.</param>
    /// <param name="profiles">The wheel's stored profiles offer the undecided choice's targets before any insert.</param>
    /// <param name="ledMaps">Resolves the file's map to the running build's own descriptor: an unknown wheel names nothing.</param>
    public LedRuleSetKind(
        ILedRuleSetImportService imports,
        IProfileManager profiles,
        LedMapRegistry ledMaps)
    {
        _imports = imports;
        _profiles = profiles;
        _ledMaps = ledMaps;
    }

    /// <inheritdoc />
    public string Category => SharingStrings.Library_Category_LedRuleSets;

    /// <summary>After the profile files: sets insert into profiles.</summary>
    public int EvaluationOrder => 1;

    /// <inheritdoc />
    public async Task<LibraryCandidate> EvaluateAsync(string sourcePath, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        // A token that is already cancelled throws here, before the read is queued onto the thread
        // pool.
        ct.ThrowIfCancellationRequested();
        LedRuleSetReadResult result = await Task.Run(
            () => LedRuleSetShare.Read(bytes, MapFor),
            ct).ConfigureAwait(false);
        // The content key falls back to the file's own SHA-256 when the envelope records no hash,
        // the same rule the other kinds follow.
        string contentKey = result.PackageSha256 ??
            ContentHashes.Sha256Hex(bytes.Span);
        if (result.RuleSet is not { } rule)
        {
            // A refused set has no wheel, so it goes to the group for no wheel and carries an
            // empty profile list as its evaluation.
            return new LibraryCandidate(
                sourcePath,
                bytes,
                this,
                Path.GetFileNameWithoutExtension(sourcePath),
                LibraryContentKinds.WheelGroup(null),
                LibraryStatus.CannotImport,
                LedRuleSetImportService.DescribeRefusal(result),
                [],
                null,
                contentKey,
                Array.Empty<LedProfile>());
        }

        // The wheel's profiles are copied into a list at evaluation time, so the choice offers the
        // profiles that existed when the file was read.
        var targets = new List<LedProfile>();
        targets.AddRange(_profiles.ListProfilesForWheel(rule.WheelKey));
        // A readable set always needs a choice, even when the wheel has a single profile or none,
        // because a set has no identity of its own to clash against.
        return new LibraryCandidate(
            sourcePath,
            bytes,
            this,
            rule.Name,
            LibraryContentKinds.WheelGroup(rule.WheelKey),
            LibraryStatus.NeedsChoice,
            Reason: null,
            [],
            null,
            contentKey,
            targets);
    }

    /// <inheritdoc />
    public IReadOnlyList<LibraryChoiceTarget> ChoiceTargets(LibraryCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Any evaluation that is not a profile list yields no targets, so a refused candidate
        // offers no choice.
        if (candidate.Evaluation is not IReadOnlyList<LedProfile> profiles)
        {
            return [];
        }

        var targets = new List<LibraryChoiceTarget>();
        targets.AddRange(profiles.Select(profile => new LibraryChoiceTarget(profile.Id, profile.Name)));
        return targets;
    }

    /// <inheritdoc />
    public Task<LibraryInstallResult> InstallAsync(
        LibraryCandidate candidate,
        LibraryClashRule rule,
        Guid? target,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Install requires a chosen target profile; a null target throws instead of guessing which
        // profile to insert into.
        ArgumentNullException.ThrowIfNull(target);
        return _imports.InsertIntoStoredProfileAsync(
            candidate.Bytes,
            target.Value,
            new ShareImportOrigin("file"),
            ct);
    }

    /// <inheritdoc />
    public IEnumerable<LibraryItem> ListItems() => [];

    /// <inheritdoc />
    public Task<LibraryExportFile?> ExportAsync(LibraryItem item, CancellationToken ct) => Task.FromResult<LibraryExportFile?>(null);

    /// <summary>
    /// A wheel key that is not registered in the running build resolves to no map.
    /// </summary>
    private LedMapDescriptor? MapFor(string wheelKey)
        => _ledMaps.TryGetLedMap(wheelKey) is { } map ? LedMapDescriptorFactory.Create(map, wheelKey) : null;
}
