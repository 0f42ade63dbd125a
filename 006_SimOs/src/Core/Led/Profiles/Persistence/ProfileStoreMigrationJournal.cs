using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Profiles.Persistence;

/// <summary>
/// The profile store's migration journal: records the migration's progress, the backup
/// subfolder and each profile file's plan. The file sits in the store directory and lists
/// only file names — never profile contents.
/// </summary>
internal sealed class ProfileStoreMigrationJournal
{
    /// <summary>
    /// Shared by Parse and ToJson so a journal round-trips. Enums are written as names, so
    /// reordering the step enum keeps saved journals readable, though Validate's &gt;= checks still
    /// depend on that order.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The backup subfolders' shared name prefix.
    /// </summary>
    public const string BackupDirectoryPrefix = "backup-";

    /// <summary>The journal schema version.</summary>
    public int Version { get; set; } = 1;

    /// <summary>The migration's progress.</summary>
    public ProfileStoreMigrationStep Step { get; set; }

    /// <summary>
    /// The backup subfolder's name, required once the backup is committed; it starts with
    /// <see cref="BackupDirectoryPrefix"/>.
    /// </summary>
    public string? BackupDirectoryName { get; set; }

    /// <summary>The per-file plans.</summary>
    public List<ProfileStoreMigrationEntry> Entries { get; set; } = [];

    /// <summary>
    /// Parses a migration journal, validating the structure: a known step, well-formed
    /// entries, and a target for every file that needs one.
    /// </summary>
    /// <exception cref="JsonException">The journal is not a readable migration journal.</exception>
    public static ProfileStoreMigrationJournal Parse(string json)
    {
        // A JSON "null" literal deserializes to null; this turns it into the same JsonException
        // the caller already handles.
        var journal = JsonSerializer.Deserialize<ProfileStoreMigrationJournal>(json, SerializerOptions)
            ?? throw new JsonException("The migration journal is empty.");
        // Deserialization alone accepts missing or malformed fields, so a journal is only returned
        // once Validate passes.
        journal.Validate();
        return journal;
    }

    /// <summary>
    /// A journal entry's file name is a plain name inside the store directory.
    /// </summary>
    private static bool IsPlainFileName(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal);

    /// <summary>
    /// Every failure throws JsonException, so callers handle a corrupt journal and an unparseable
    /// one the same way.
    /// </summary>
    private void Validate()
    {
        // The string-enum converter also accepts integers, so an out-of-range number like 99 would
        // otherwise parse as a Step. An explicit "entries": null would bypass the empty-list
        // default.
        if (!Enum.IsDefined(Step) || Entries is null)
            throw new JsonException("The migration journal has no valid step or entry list.");
        // Relies on the enum's declared order: every step at or past Committed needs the
        // folder. A plain name containing no path separators keeps the backup inside the store
        // directory.
        if (Step >= ProfileStoreMigrationStep.Committed &&
            (!IsPlainFileName(BackupDirectoryName) ||
             !BackupDirectoryName!.StartsWith(BackupDirectoryPrefix, StringComparison.Ordinal)))
            throw new JsonException("The committed migration journal names no backup folder.");
        // An empty entry list is valid and passes every check.
        foreach (var entry in Entries)
        {
            // A null array element, a path instead of a name, a file never read, or an undefined
            // disposition all reject the whole journal.
            if (entry is null || !IsPlainFileName(entry.FileName) ||
                entry.Status == ProfileFileParseStatus.Unread ||
                !Enum.IsDefined(entry.Disposition))
                throw new JsonException("The migration journal holds an invalid entry.");

            // Past the first step, every file is dispositioned and every staged or
            // superseded file has a target.
            if (Step >= ProfileStoreMigrationStep.IdsAssigned &&
                (entry.Disposition == ProfileFileDisposition.Pending ||
                 ((entry.Disposition == ProfileFileDisposition.Stage ||
                   entry.Disposition == ProfileFileDisposition.Supersede) &&
                  entry.TargetId is null)))
                throw new JsonException(
                    $"The migration journal entry for {entry.FileName} has no target.");

            // When set, the copy's name is a plain file name.
            if (entry.UnparseableCopyName is { } copy && !IsPlainFileName(copy))
                throw new JsonException(
                    $"The migration journal entry for {entry.FileName} names an invalid copy.");
        }
    }

    /// <summary>
    /// Writes null properties as absent, so an entry without a target or copy name simply omits
    /// those fields.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);
}

/// <summary>
/// One profile file's plan within the store's migration journal — the name, a content
/// hash, and the disposition; never any profile contents.
/// </summary>
internal sealed class ProfileStoreMigrationEntry
{
    /// <summary>The profile file's name within the store directory.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// The profile's name, shown to identify the file; null when unknown.
    /// </summary>
    public string? ProfileName { get; set; }

    /// <summary>
    /// The stored Id read from the file; null when unknown.
    /// </summary>
    public Guid? StoredId { get; set; }

    /// <summary>
    /// A fingerprint of the file's content.
    /// </summary>
    public string? ContentHash { get; set; }

    /// <summary>How the file was parsed or recovered.</summary>
    public ProfileFileParseStatus Status { get; set; }

    /// <summary>The file's disposition.</summary>
    public ProfileFileDisposition Disposition { get; set; }

    /// <summary>
    /// The profile's Id and therefore its new file name; null when unknown.
    /// </summary>
    public Guid? TargetId { get; set; }

    /// <summary>
    /// For a superseded copy: the name of the file in this store whose id it shares.
    /// </summary>
    public string? SharesIdWith { get; set; }

    /// <summary>
    /// For a superseded copy: the shared file's hash.
    /// </summary>
    public string? SharedFileHash { get; set; }

    /// <summary>
    /// For an Unparseable file: the name its verbatim copy was saved under; null until
    /// recorded.
    /// </summary>
    public string? UnparseableCopyName { get; set; }
}
