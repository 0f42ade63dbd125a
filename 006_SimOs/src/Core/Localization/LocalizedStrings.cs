using System.Collections.Concurrent;
using System.ComponentModel;
using System.Resources;

namespace SimOs.Core.Localization;

/// <summary>
/// The app's string resources by "{Table}.{Name}" key, for example
/// <c>CommonStrings.ColorPicker_QuickColor_Yellow</c>, read in the current UI culture.
/// </summary>
public sealed class LocalizedStrings : INotifyPropertyChanged
{
    private readonly ConcurrentDictionary<string, ResourceManager> _tables = new();
    private bool _isPseudoLocalized;

    public static LocalizedStrings Current { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// When set, every string is read through <see cref="PseudoLocalizer"/>; bindings to the
    /// indexer are told to read again.
    /// </summary>
    public bool IsPseudoLocalized
    {
        get => _isPseudoLocalized;
        set
        {
            if (_isPseudoLocalized == value)
                return;
            _isPseudoLocalized = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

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
                var value = table.GetString(key[(dot + 1)..]) ?? key;
                return _isPseudoLocalized ? PseudoLocalizer.Transform(value) : value;
            }
            catch (MissingManifestResourceException)
            {
                return key;
            }
        }
    }
}
