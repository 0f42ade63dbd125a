using System.Collections.Concurrent;
using System.Resources;

namespace SimOs.Core.Localization;

/// <summary>
/// The app's string resources by "{Table}.{Name}" key, for example
/// <c>CommonStrings.ColorPicker_QuickColor_Yellow</c>, read in the current UI culture.
/// </summary>
public sealed class LocalizedStrings
{
    private readonly ConcurrentDictionary<string, ResourceManager> _tables = new();

    public static LocalizedStrings Current { get; } = new();

    /// <summary>The key itself when no table holds it.</summary>
    public string this[string key]
    {
        get
        {
            var dot = key.IndexOf('.');
            if (dot <= 0)
                return key;

            var table = _tables.GetOrAdd(key[..dot],
                name => new ResourceManager("SimOs.Resources.Strings." + name, typeof(LocalizedStrings).Assembly));
            try
            {
                return table.GetString(key[(dot + 1)..]) ?? key;
            }
            catch (MissingManifestResourceException)
            {
                return key;
            }
        }
    }
}
