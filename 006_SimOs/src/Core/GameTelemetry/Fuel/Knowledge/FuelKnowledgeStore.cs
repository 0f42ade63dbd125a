using System;
using System.IO;
using System.Text.Json;
using SimOs.Core.IO;

namespace SimOs.Core.GameTelemetry.Fuel.Knowledge;

public sealed class FuelKnowledgeStore
{
    /// <summary>
    /// Indented output, for hand-readable files.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string? _baseDirectory;

    public FuelKnowledgeStore(string baseDirectory)
    {
        _baseDirectory = baseDirectory;
    }

    /// <summary>
    /// Only reachable through Disabled; the null directory is what marks the store as a no-op.
    /// </summary>
    private FuelKnowledgeStore()
    {
        _baseDirectory = null;
    }

    /// <summary>No-op store — Load never returns data, Save discards. Present so callers can
    /// keep an unconditional member instead of null-checking at every call site.</summary>
    public static FuelKnowledgeStore Disabled { get; } = new FuelKnowledgeStore();

    /// <summary>Returns the stored figure for the key, or null if none exists, the file is
    /// unreadable, or the store is Disabled.</summary>
    public FuelKnowledgeRecord? Load(FuelKnowledgeKey key)
    {
        if (_baseDirectory is null)
        {
            return null;
        }

        try
        {
            var path = Path.Combine(_baseDirectory, key.RelativePath);
            return !File.Exists(path)
                ? null
                : JsonSerializer.Deserialize<FuelKnowledgeRecord>(File.ReadAllText(path), Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Serializes the record to the key's path, creating intermediate directories.
    /// Silent no-op when Disabled; swallows IO failures rather than throwing,
    /// since a missed cache write must never interrupt a session in progress.</summary>
    public void Save(FuelKnowledgeKey key, FuelKnowledgeRecord record)
    {
        if (_baseDirectory is null)
        {
            return;
        }

        try
        {
            var path = Path.Combine(_baseDirectory, key.RelativePath);
            var directory = Path.GetDirectoryName(path);
            // Path always has a directory part because RelativePath contains the sim folder.
            Directory.CreateDirectory(directory!);
            // Atomic write through SafeFile, so a reader that runs concurrently sees either the
            // old or the new file.
            SafeFile.WriteAllTextAtomic(path, JsonSerializer.Serialize(record, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
