using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;
using SimOs.Core.Led;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Profiles;

namespace SimOs.ViewModels.Led
{
    /// <summary>
    /// The WPF binding-facing view model for the LED Palette Manager.
    /// <para>
    /// Holds the observable collection of palette cards (built-in + user), the
    /// active-filter / search state, the apply target, the Map-by-position / Cycle-if-shorter
    /// toggles, and the currently-active palette id. Exposes <see cref="ApplyPalette"/> which
    /// delegates to <see cref="PaletteApplier.Apply"/> with the configured options and returns
    /// the new snapshot.
    /// </para>
    /// <para>
    /// Designer-friendly ctor (parameterless) supports the XAML d: context without
    /// dragging in DI.
    /// </para>
    /// </summary>
    [ServiceRegistration(Lifetime.Transient)]
    public partial class LedPaletteManagerViewModel : ObservableObject
    {

        /// <summary>
        /// This constructor is for the designer. With no manager and no applier, loading does
        /// nothing and ApplyPalette returns its input unchanged.
        /// </summary>
        public LedPaletteManagerViewModel()
            : this(paletteManager: null, applier: null) { }
        private readonly IPaletteManager? _paletteManager;
        private readonly PaletteApplier? _applier;

        /// <summary>
        /// The most recently created palette.
        /// </summary>
        private LedPalette _defaultPaletteForNewCard = default!;

        /// <summary>
        /// Palette cards displayed in the catalog.
        /// </summary>
        public ObservableCollection<LedPaletteCardViewModel> Palettes { get; } = new();

        /// <summary>
        /// Built-in palette cards, with "Thermal Shift" first. Synced by
        /// <see cref="SyncBuiltInPalettes"/>.
        /// </summary>
        public ObservableCollection<LedPaletteCardViewModel> BuiltInPalettes { get; } = new();

        /// <summary>
        /// Built-in theme presets - a curated subset of the built-in palettes shown in
        /// the "Apply Theme presets" group (Motorsport / Ice / Sunset).
        /// </summary>
        public ObservableCollection<LedPaletteCardViewModel> ThemePresets { get; } = new();

        /// <summary>
        /// The same collection filtered by <see cref="Filter"/> and
        /// <see cref="SearchText"/>. Recomputed on every filter change.
        /// </summary>
        public ICollectionView FilteredPalettes { get; }

        // =====================================================================
        // Active filter / search state
        // =====================================================================

        [ObservableProperty]
        private PaletteFilter _filter = PaletteFilter.All;

        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// The chosen target scope for the apply action. Persists across apply calls
        /// (operator's last choice sticks).
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AreApplyOptionsRelevant))]
        [NotifyPropertyChangedFor(nameof(AvailableTargetOptions))]
        private PaletteApplyTarget _selectedTarget = PaletteApplyTarget.WholeDevice;

        /// <summary>
        /// The cluster/group name that the operator selected when the chosen target is
        /// <see cref="PaletteApplyTarget.Cluster"/> or <see cref="PaletteApplyTarget.Group"/>.
        /// The VM doesn't know which names exist in the profile — the hosting Window pushes this.
        /// </summary>
        [ObservableProperty]
        private string? _selectedClusterOrGroupName;

        /// <summary>
        /// True when the Cluster or Group target is active and the operator should see
        /// the Map-by-position / Cycle-if-shorter tweak toggles.
        /// </summary>
        public bool AreApplyOptionsRelevant => SelectedTarget is PaletteApplyTarget.Cluster
                                                                          or PaletteApplyTarget.Group;

        /// <summary>
        /// Currently selected group names — the apply target's source. Set by the hosting
        /// Window. Empty collection if no groups are selected — the apply path falls
        /// through to a Whole-Device apply in that case.
        /// </summary>
        public IReadOnlyList<string> CurrentSelection { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Raises the change of <see cref="IsSelectionAvailable"/>; the hosting page calls this
        /// after it pushes <see cref="CurrentSelection"/>.
        /// </summary>
        public void NotifySelectionChanged() => OnPropertyChanged(nameof(IsSelectionAvailable));

        private IReadOnlyList<string> _clusterIds = Array.Empty<string>();
        private IReadOnlyList<string> _groupIds = Array.Empty<string>();

        /// <summary>
        /// The names <see cref="SelectedClusterOrGroupName"/> is chosen from: the LED map's cluster
        /// names under Cluster, its "Cluster.Group" ids under Group, as the rule card offers them.
        /// </summary>
        public IEnumerable<string> AvailableTargetOptions => SelectedTarget switch
        {
            PaletteApplyTarget.Cluster => _clusterIds,
            PaletteApplyTarget.Group => _groupIds,
            _ => Array.Empty<string>(),
        };

        /// <summary>
        /// Replaces the cluster and group choices; the hosting page calls this when it loads a LED map.
        /// </summary>
        public void SetTargetOptions(IReadOnlyList<string> clusterIds, IReadOnlyList<string> groupIds)
        {
            _clusterIds = clusterIds;
            _groupIds = groupIds;
            OnPropertyChanged(nameof(AvailableTargetOptions));
        }

        public LedPaletteManagerViewModel(IPaletteManager? paletteManager, PaletteApplier? applier)
        {
            _paletteManager = paletteManager;
            _applier = applier;

            // This is subscribed before any cards are added, so BuiltInPalettes follows every add
            // and remove from the start.
            Palettes.CollectionChanged += OnPalettesCollectionChanged;

            // The default view is shared by every binding to Palettes, so setting this filter
            // affects any control bound to that collection.
            FilteredPalettes = CollectionViewSource.GetDefaultView(Palettes);
            FilteredPalettes.Filter = FilterPredicate;

            // Event handlers are only attached when a manager is supplied. They are never
            // detached, so the manager keeps this view model alive.
            if (_paletteManager != null)
            {
                _paletteManager.PaletteAdded += OnPaletteAdded;
                _paletteManager.PaletteUpdated += OnPaletteUpdated;
                _paletteManager.PaletteRemoved += OnPaletteRemoved;
            }
        }

        /// <summary>
        /// Populate the bound collections from the current state. Called once after the
        /// hosting Window is constructed (the parameterless ctor leaves Palettes empty so
        /// the XAML d: context shows empty rather than failing to resolve).
        /// </summary>
        public virtual void Initialize()
        {
            // BuiltInPalettes is not cleared directly. Clearing Palettes raises CollectionChanged,
            // and SyncBuiltInPalettes then empties it.
            Palettes.Clear();
            ThemePresets.Clear();

            // With no manager, the collections are left empty. This is the state the designer
            // constructor produces.
            if (_paletteManager == null)
            {
                return;
            }

            foreach (var palette in _paletteManager.ListAll())
            {
                AddOrUpdateCard(palette);
            }

            FilteredPalettes.Refresh();
        }

        // =====================================================================
        // Profile I/O
        // =====================================================================

        public virtual void LoadFromProfile(LedProfile profile)
        {
            ArgumentNullException.ThrowIfNull(profile);

            // Assigning through the property marks the matching card as applied. A null id clears
            // IsApplied on all cards.
            ActivePaletteId = profile.ActivePaletteId;
        }

        public virtual LedProfile WriteInto(LedProfile baseline)
        {
            ArgumentNullException.ThrowIfNull(baseline);

            // Apply targets / MapByPosition / CycleIfShorter live only on the dialog —
            // they shape this invocation and don't belong in the saved profile.
            return baseline with
            {
                ActivePaletteId = ActivePaletteId
            };
        }

        // =====================================================================
        // Apply
        // =====================================================================

        /// <summary>
        /// Apply the given palette card using the chosen target and options. Returns the new
        /// profile snapshot.
        /// </summary>
        public virtual LedProfile ApplyPalette(
            LedPaletteCardViewModel card,
            LedProfile currentProfile,
            LedMap map)
        {
            ArgumentNullException.ThrowIfNull(card);
            ArgumentNullException.ThrowIfNull(currentProfile);

            if (_applier == null)
            {
                // With no applier, the input profile is returned unchanged, and ActivePaletteId
                // and the cards' IsApplied flags are left as they are.
                return currentProfile; // null-applier ctor — host wiring missing
            }

            var target = BuildRuleTarget();
            var options = new PaletteApplyOptions
            {
                MapByPosition = MapByPosition,
                CycleIfShorter = CycleIfShorter
            };

            var result = _applier.Apply(currentProfile, map, card.Palette, target, options);
            // Setting this through the generated property runs OnActivePaletteIdChanged, which
            // updates every card's IsApplied flag to match the result.
            ActivePaletteId = result.ActivePaletteId;
            return result;
        }

        // =====================================================================
        // Create-from-selection / create-blank
        // =====================================================================

        /// <summary>
        /// Create a new palette from the supplied colour list, add it to the manager
        /// (or directly to the collection when there is no manager), and return it.
        /// </summary>
        public virtual async Task<LedPalette> CreateFromSelectionAsync(
            IEnumerable<System.Windows.Media.Color> colors,
            string defaultName)
        {
            ArgumentNullException.ThrowIfNull(colors);

            var palette = new LedPalette
            {
                Id = Guid.CreateVersion7(),
                Name = string.IsNullOrWhiteSpace(defaultName) ? "New palette" : defaultName,
                Kind = PaletteKind.UserCreated,
                Colors = colors.Select(c => new SimOs.Models.Data.Commands.Led.RgbColor(c.R, c.G, c.B)).ToImmutableArray(),
                CreatedAt = DateTime.UtcNow
            };

            if (_paletteManager != null)
            {
                // The card is not added here. It arrives through the manager's PaletteAdded event,
                // which calls AddOrUpdateCard, so adding it here as well would rely on dedupe by
                // id.
                await _paletteManager.AddAsync(palette).ConfigureAwait(false);
            }
            else
            {
                AddOrUpdateCard(palette);
            }

            _defaultPaletteForNewCard = palette;
            return palette;
        }

        /// <summary>
        /// Create a new blank black 1-stop palette. Convenience wrapper around
        /// <see cref="CreateFromSelectionAsync"/> for the catalog's "create empty" CTA.
        /// </summary>
        public virtual Task<LedPalette> CreateBlankAsync()
        {
            return CreateFromSelectionAsync(new[] { System.Windows.Media.Colors.Black }, "New palette");
        }

        // =====================================================================
        // Save / delete
        // =====================================================================

        public virtual async Task SavePaletteAsync(LedPaletteCardViewModel card)
        {
            ArgumentNullException.ThrowIfNull(card);

            if (card.IsBuiltIn)
            {
                return; // built-ins are immutable
            }

            var updated = card.BuildPalette();
            // The card's Palette is replaced before the manager call. If UpdateAsync or AddAsync
            // throws, the card keeps the new palette and IsEditing stays true.
            card.Palette = updated;

            if (_paletteManager != null)
            {
                // The update path is used when the manager already knows this id. Otherwise the
                // palette is added, which covers cards that were never stored with the manager.
                if (_paletteManager.GetById(updated.Id) != null)
                {
                    await _paletteManager.UpdateAsync(updated).ConfigureAwait(false);
                }
                else
                {
                    await _paletteManager.AddAsync(updated).ConfigureAwait(false);
                }
            }

            card.IsEditing = false;
        }

        public virtual async Task DeletePaletteAsync(LedPaletteCardViewModel card)
        {
            ArgumentNullException.ThrowIfNull(card);

            // With no manager this returns without doing anything. Deletion only removes the card
            // through the PaletteRemoved event.
            if (card.IsBuiltIn || _paletteManager == null)
            {
                return; // built-ins can't be deleted
            }

            // The card stays in Palettes until the manager raises PaletteRemoved for this id.
            await _paletteManager.DeleteAsync(card.Palette.Id).ConfigureAwait(false);
        }

        // =====================================================================
        // Helpers
        // =====================================================================

        private RuleTarget BuildRuleTarget()
        {
            return SelectedTarget switch
            {
                PaletteApplyTarget.WholeDevice => RuleTarget.WholeDevice(),
                PaletteApplyTarget.Cluster => RuleTarget.Cluster(RequireSelectedClusterOrGroupName()),
                PaletteApplyTarget.Group => RuleTarget.Group(RequireSelectedClusterOrGroupName()),
                PaletteApplyTarget.CurrentSelection when CurrentSelection.Count > 0 => RuleTarget.Groups(CurrentSelection.ToArray()),
                _ => RuleTarget.WholeDevice()
            };
        }

        /// <summary>
        /// The returned name is the raw value and is not trimmed.
        /// </summary>
        private string RequireSelectedClusterOrGroupName()
        {
            if (string.IsNullOrWhiteSpace(SelectedClusterOrGroupName))
            {
                throw new InvalidOperationException(
                    "Select a cluster or group before applying a palette to it.");
            }

            return SelectedClusterOrGroupName!;
        }

        private bool FilterPredicate(object item)
        {
            if (item is not LedPaletteCardViewModel card)
            {
                // Items that are not palette cards are always hidden.
                return false;
            }

            // 1. Kind filter
            var kindMatch = Filter switch
            {
                PaletteFilter.All => true,
                PaletteFilter.BuiltIn => card.Palette.Kind == PaletteKind.BuiltIn,
                PaletteFilter.Mine => card.Palette.Kind != PaletteKind.BuiltIn,
                _ => true
            };
            if (!kindMatch)
            {
                return false;
            }

            // 2. Search text
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                return true;
            }

            // Whitespace on either side of the search text is ignored. The match is a
            // case-insensitive substring match on the name or the author, and a null field never
            // matches.
            var trimmed = SearchText.Trim();
            var nameMatch = card.Palette.Name?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ?? false;
            var authorMatch = card.Palette.Author?.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ?? false;
            return nameMatch || authorMatch;
        }

        private void OnPaletteAdded(object? sender, LedPalette palette)
        {
            AddOrUpdateCard(palette);
        }

        private void OnPaletteUpdated(object? sender, LedPalette palette)
        {
            AddOrUpdateCard(palette);
        }

        private void OnPaletteRemoved(object? sender, Guid id)
        {
            // Only the first card with this id is removed. AddOrUpdateCard never creates a second
            // card for the same id.
            var card = Palettes.FirstOrDefault(c => c.Palette.Id == id);
            if (card != null)
            {
                Palettes.Remove(card);
                FilteredPalettes.Refresh();
            }
        }

        private void AddOrUpdateCard(LedPalette palette)
        {
            var existing = Palettes.FirstOrDefault(c => c.Palette.Id == palette.Id);
            if (existing == null)
            {
                // IsApplied is seeded from the current ActivePaletteId. After that,
                // OnActivePaletteIdChanged is the only code in this class that keeps it in sync.
                var card = new LedPaletteCardViewModel(palette)
                {
                    IsApplied = palette.Id == ActivePaletteId
                };
                Palettes.Add(card);
                // Theme presets are only picked up when a card is first added. Removing or
                // re-adding a palette does not touch ThemePresets, apart from the Clear in
                // Initialize.
                if (IsThemePreset(palette))
                {
                    ThemePresets.Add(card);
                }
            }
            else
            {
                // An existing card is updated in place rather than replaced. This keeps its
                // IsApplied flag and its position in Palettes and ThemePresets. The Edited* fields
                // are reset to the stored values, so any unsaved edits on that card are
                // overwritten.
                existing.Palette = palette;
                existing.EditedName = palette.Name;
                existing.EditedAuthor = palette.Author;
                existing.EditedDescription = palette.Description;
                // Replacing a card's Palette does not raise CollectionChanged, so the built-in
                // ordering is recomputed here. A renamed palette can gain or lose the "Thermal
                // Shift" lead position this way.
                SyncBuiltInPalettes();
            }

            FilteredPalettes.Refresh();
        }

        private void OnPalettesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SyncBuiltInPalettes();
        }

        private void SyncBuiltInPalettes()
        {
            // Built-in cards only, with any card named exactly "Thermal Shift" moved to the front.
            // OrderByDescending is a stable sort, so every other built-in keeps the order it has
            // in Palettes.
            var sorted = Palettes
                .Where(card => card.Palette.Kind == PaletteKind.BuiltIn)
                .OrderByDescending(card => card.Palette.Name == "Thermal Shift")
                .ToArray();

            // This skips the rebuild when membership and order are already the same. Sync runs on
            // every Palettes change and on every card update, so without the check the bound list
            // would clear and refill each time.
            if (BuiltInPalettes.SequenceEqual(sorted))
            {
                return;
            }

            BuiltInPalettes.Clear();
            foreach (var card in sorted)
            {
                BuiltInPalettes.Add(card);
            }
        }

        /// <summary>
        /// Theme presets are matched by exact, case-sensitive name, and only among built-in
        /// palettes.
        /// </summary>
        private static readonly HashSet<string> ThemePresetNames = new(StringComparer.Ordinal)
        {
            // Names of the three curated theme presets the dialog's "Apply Theme presets" group
            // shows. Match by exact name.
            "Motorsport", "Ice", "Sunset"
        };

        private static bool IsThemePreset(LedPalette palette)
            => palette.Kind == PaletteKind.BuiltIn && ThemePresetNames.Contains(palette.Name);

        // ---------------- CommunityToolkit ObservableProperty hooks ----------------

        partial void OnFilterChanged(PaletteFilter value) => FilteredPalettes.Refresh();

        /// <summary>
        /// Each keystroke re-runs the filter over the whole collection.
        /// </summary>
        partial void OnSearchTextChanged(string value) => FilteredPalettes.Refresh();

        partial void OnActivePaletteIdChanged(Guid? value)
        {
            foreach (var card in Palettes)
            {
                card.IsApplied = (card.Palette.Id == value);
            }
        }

        [ObservableProperty]
        private bool _mapByPosition;

        /// <summary>
        /// Cycle-if-shorter is on by default; map-by-position is off.
        /// </summary>
        [ObservableProperty]
        private bool _cycleIfShorter = true;

        [ObservableProperty]
        private Guid? _activePaletteId;

        /// <summary>
        /// Whether at least one group is currently selected for the CurrentSelection target.
        /// </summary>
        public bool IsSelectionAvailable => CurrentSelection.Count > 0;
    }
}
