using System.Text.Json;

namespace SimOs.Core.Expo;

/// <summary>
/// Reads a pack's <c>expo.json</c>. The inverse of <see cref="ExpoConfigWriter"/>.
/// </summary>
public static class ExpoConfigReader
{
    private const string FileName = "expo.json";

    /// <summary>
    /// Case-insensitive so a hand-edited file with "RotationMinutes" or "layouts" binds the same as
    /// the writer's camel-case keys.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// What <c>expo.json</c> in <paramref name="folder"/> says — and, more
    /// importantly, whether it said anything at all.
    /// </summary>
    public static ExpoConfigReadResult Read(string folder)
    {
        string path = Path.Combine(folder, FileName);

        // Checked before opening so an absent file becomes FileMissing rather than an IOException
        // caught as Unreadable.
        if (!File.Exists(path))
            return ExpoConfigReadResult.FileMissing();

        try
        {
            // JSON that parses to null is the same as an empty file: a
            // definition that exists but carries no decisions. It is
            // Loaded, not Unreadable — reading it *succeeded*.
            return ExpoConfigReadResult.Loaded(
                JsonSerializer.Deserialize<ExpoConfig>(File.ReadAllText(path), Options) ?? new());
        }
        catch (JsonException e)
        {
            // Any other exception type is not caught here and propagates to the caller.
            return ExpoConfigReadResult.Unreadable(e.Message);
        }
        catch (IOException e)
        {
            // Covers a file deleted or locked between the existence check and the read.
            return ExpoConfigReadResult.Unreadable(e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            return ExpoConfigReadResult.Unreadable(e.Message);
        }
    }
}
