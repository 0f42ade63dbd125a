using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Core.Led.Effects;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.ViewModels.Led.Effects;

/// <summary>
/// Editor ViewModel for <see cref="FlagColorMapEffect"/>.
/// </summary>
/// <remarks>
/// Exposes:
/// <list type="bullet">
///   <item><description><c>Entries</c> → observable collection of flag kind → color rows for editing.</description></item>
///   <item><description><c>IdleColor</c> → color applied when no flags are reported.</description></item>
///   <item><description><c>PresentationIds</c> → read-only list of known presentation IDs.</description></item>
///   <item><description><c>SelectedPresentationId</c> → current selected presentation for activation editor.</description></item>
/// </list>
/// Fires <see cref="Changed"/> whenever any row or the idle color changes, signalling the preview to pull a fresh <see cref="FlagColorMapEffect"/>.
/// </remarks>
[ServiceRegistration(Lifetime.Transient)]
public partial class FlagColorMapEffectEditorViewModel : ObservableObject, IEffectEditorViewModel
{
    private IReadOnlyDictionary<string, FlagPresentation>? _presentations;

    /// <summary>
    /// Gets the presentation IDs available for editing, combining known presentations from the catalogue
    /// with distinct flag kinds in the current Entries so users can create new presentations.
    /// </summary>
    public IReadOnlyList<string> PresentationIds
    {
        get
        {
            var flagKinds = Entries.Select(e => e.FlagKind);
            var knownPresentationIds = _presentations?.Keys ?? Enumerable.Empty<string>();
            // Entry flag kinds come first, so for a case-insensitive duplicate the spelling used
            // in Entries wins; the catalogue adds only kinds no row already has.
            return flagKinds.Concat(knownPresentationIds).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>Gets the currently selected presentation ID.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPresentation))]
    private string? _selectedPresentationId;

    /// <summary>Gets the currently selected presentation, or null if none selected.</summary>
    public FlagPresentation? SelectedPresentation => SelectedPresentationId is not null &&
                                                      _presentations is not null &&
                                                      _presentations.TryGetValue(SelectedPresentationId, out var p)
        ? p
        : null;

    /// <summary>Sets the effect for a specific presentation ID.</summary>
    /// <param name="presentationId">Presentation ID to update (creates new presentation if not exists).</param>
    /// <param name="effect">Effect to assign to the presentation.</param>
    /// <returns>True if set successfully; false if presentationId is not among <see cref="PresentationIds"/>.</returns>
    public bool SetPresentationEffect(string presentationId, ILedEffect effect)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(presentationId);
        ArgumentNullException.ThrowIfNull(effect);

        // Only IDs already listed can take an effect, so a new presentation needs a matching row
        // in Entries first.
        if (!PresentationIds.Contains(presentationId, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // Create or update presentation
        var presentations = _presentations is not null
            ? _presentations.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, FlagPresentation>(StringComparer.OrdinalIgnoreCase);

        // The copy keeps the case-insensitive comparer, so an ID differing only in case updates
        // the existing presentation instead of adding a second one.
        presentations.TryGetValue(presentationId, out var existing);
        presentations[presentationId] = existing is not null
            ? existing with { Effect = effect }
            : new FlagPresentation { Effect = effect };

        // The catalogue is swapped for the copy, not edited in place, so a dictionary handed to an
        // effect by BuildEffect or received through LoadEffect is not changed afterwards.
        _presentations = presentations;

        // PresentationIds is not raised here, because the ID was already in the list.
        OnPropertyChanged(nameof(SelectedPresentation));
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Gets the observable collection of flag entries.</summary>
    public ObservableCollection<FlagColorEntry> Entries { get; } = new();

    [ObservableProperty]
    private Color _idleColor = Colors.Black;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public ILedEffect BuildEffect()
    {
        // Case-insensitive keys: when two rows differ only in case, the later row's colour
        // overwrites the earlier one.
        var colors = new Dictionary<string, RgbColor>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Entries)
        {
            colors[entry.FlagKind] = new RgbColor(entry.Color.R, entry.Color.G, entry.Color.B);
        }

        // FlagPresentations shares the current catalogue reference; it is null when nothing was
        // loaded and no presentation effect was set.
        return new FlagColorMapEffect
        {
            FlagColors = colors,
            IdleColor = new RgbColor(IdleColor.R, IdleColor.G, IdleColor.B),
            FlagPresentations = _presentations
        };
    }

    /// <inheritdoc />
    public void LoadEffect(ILedEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // Throws InvalidCastException for any other effect type; this editor accepts only
        // FlagColorMapEffect.
        var typed = (FlagColorMapEffect)effect;
        _presentations = typed.FlagPresentations;
        // Handlers come off the old rows before clearing, so replaced rows no longer raise
        // Changed.
        DetachHandlersAndClear();
        foreach (var kv in typed.FlagColors)
        {
            var entry = new FlagColorEntry(
                kv.Key,
                Color.FromRgb(kv.Value.R, kv.Value.G, kv.Value.B));
            entry.PropertyChanged += OnEntryPropertyChanged;
            Entries.Add(entry);
        }

        // Assigning a colour equal to the current one raises no change notification, so Changed
        // may not fire from this line.
        IdleColor = Color.FromRgb(typed.IdleColor.R, typed.IdleColor.G, typed.IdleColor.B);

        // A selection that still exists after the load is kept; otherwise it falls back to the
        // first ID, or null when there are none.
        if (SelectedPresentationId is null || !PresentationIds.Contains(SelectedPresentationId, StringComparer.OrdinalIgnoreCase))
        {
            SelectedPresentationId = PresentationIds.FirstOrDefault();
        }

        OnPropertyChanged(nameof(PresentationIds));
        OnPropertyChanged(nameof(SelectedPresentation));
    }

    private void DetachHandlersAndClear()
    {
        foreach (var entry in Entries)
        {
            entry.PropertyChanged -= OnEntryPropertyChanged;
        }
        Entries.Clear();
    }

    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnIdleColorChanged(Color value)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
