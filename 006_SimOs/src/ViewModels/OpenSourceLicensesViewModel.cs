using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Models;
using SimOs.Services;
using Wpf.Ui;

namespace SimOs.ViewModels;

/// <summary>
/// Represents a selectable measurement unit display option in the settings UI.
/// </summary>
/// <param name="Unit">The measurement unit enum value.</param>
/// <param name="DisplayName">The localized display name.</param>
public sealed record MeasurementUnitOption(MeasurementUnit Unit, string DisplayName);

/// <summary>A non-selectable section marker in the licences list.</summary>
public sealed record LicenseGroupHeader(string Title);

/// <summary>
/// One row in the flat licences list. Holds the licence data plus the expanded
/// state of its text panel.
/// </summary>
public sealed partial class LicenseDisplayItem : ObservableObject
{
    public LicenseDisplayItem(OpenSourceLicense license)
    {
        License = license;
        // The reflow runs once per licence, when the item is built. LicenseText still returns the
        // raw text.
        DisplayLicenseText = LicenseTextFormatter.Reflow(license.LicenseText);
    }

    public OpenSourceLicense License { get; }

    public string Name => License.Name;

    public string Version => License.Version;

    public string Authors => License.Authors;

    public string LicenseType => License.LicenseType;

    public string LicenseText => License.LicenseText;

    /// <summary>
    /// The licence text reflowed for display. Precomputed once per licence rather than per render.
    /// </summary>
    public string DisplayLicenseText { get; }

    public string LicenseUrl => License.LicenseUrl;

    /// <summary>
    /// This lives on the row rather than in the view so that it survives filtering, which reuses
    /// the same item instances.
    /// </summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    /// <summary>True when there is licence text to show under the disclosed heading.</summary>
    public bool HasLicenseText => !string.IsNullOrWhiteSpace(License.LicenseText);

    /// <summary>True when the licence has a URL.</summary>
    public bool HasLicenseUrl => !string.IsNullOrWhiteSpace(License.LicenseUrl);

    /// <summary>True when there is neither licence text nor a URL to surface.</summary>
    public bool HasNoLicenseDetail => !HasLicenseText && !HasLicenseUrl;
}

/// <summary>
/// ViewModel for the Open Source Licences page. Loads the licences on first navigation
/// and exposes a flat list of disclosable licence rows that the view filters client-side
/// as the user types.
/// </summary>
public partial class OpenSourceLicensesViewModel : ViewModelBase
{
    private readonly LicenseService _licenseService;
    private readonly INavigationService _navigationService;
    private bool _isInitialized;

    public OpenSourceLicensesViewModel(INavigationService navigationService, LicenseService licenseService)
    {
        _navigationService = navigationService;
        _licenseService = licenseService;
    }

    public List<OpenSourceLicense> ThirdPartyLicenses { get; private set; } = [];

    public List<OpenSourceLicense> NuGetLicenses { get; private set; } = [];

    private List<LicenseDisplayItem> _thirdPartyItems = [];
    private List<LicenseDisplayItem> _nuGetItems = [];

    /// <summary>
    /// Case-insensitive client-side filter applied to package name, authors and licence type.
    /// Empty shows everything.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayRows))]
    [NotifyPropertyChangedFor(nameof(HasResults))]
    public partial string SearchText { get; set; } = string.Empty;

    /// <summary>
    /// The filtered, grouped, flat list for the <c>ListView</c>: group-header markers interleaved
    /// with matching licence rows. Two groups: <em>Bundled components</em> and <em>Packages</em>.
    /// Recomputed whenever it is read.
    /// </summary>
    public IReadOnlyList<object> DisplayRows
    {
        // Builds a new list on every read, and HasResults reads this getter too, so each change to
        // SearchText filters both groups twice.
        get
        {
            var third = Filter(_thirdPartyItems);
            var nuGet = Filter(_nuGetItems);
            var rows = new List<object>();
            // A group header is added only when its group has matches, so a search never leaves a
            // header with no rows under it.
            if (third.Count > 0)
            {
                rows.Add(new LicenseGroupHeader(global::SimOs.Resources.Strings.AboutStrings.Licenses_Group_BundledComponents));
                rows.AddRange(third);
            }

            if (nuGet.Count > 0)
            {
                rows.Add(new LicenseGroupHeader(global::SimOs.Resources.Strings.AboutStrings.Licenses_Group_Packages));
                rows.AddRange(nuGet);
            }

            return rows;
        }
    }

    /// <summary>True when the active search matches at least one licence entry.</summary>
    public bool HasResults => DisplayRows.Count > 0;

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    /// <inheritdoc />
    public override Task OnNavigatedToAsync()
    {
        // Loading runs only once. Later navigations reuse the cached items, so expanded rows stay
        // open and the search text is kept.
        if (!_isInitialized)
        {
            var all = _licenseService.GetLicenses();

            ThirdPartyLicenses = all.Where(l => l.IsThirdPartyProject).ToList();

            // Packages are sorted by name. Bundled components keep the order GetLicenses returns.
            NuGetLicenses = all
                .Where(l => !l.IsThirdPartyProject)
                .OrderBy(l => l.Name)
                .ToList();

            // The display items are built once here because each one reflows its licence text in
            // its constructor.
            _thirdPartyItems = ThirdPartyLicenses.Select(l => new LicenseDisplayItem(l)).ToList();
            _nuGetItems = NuGetLicenses.Select(l => new LicenseDisplayItem(l)).ToList();
            // This flag is set before the change notifications so that any bindings they trigger
            // read the loaded lists.
            _isInitialized = true;

            OnPropertyChanged(nameof(ThirdPartyLicenses));
            OnPropertyChanged(nameof(NuGetLicenses));
            // DisplayRows and HasResults are computed properties, so they need explicit
            // notifications once the cached items have been replaced.
            OnPropertyChanged(nameof(DisplayRows));
            OnPropertyChanged(nameof(HasResults));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the rows matching the current <see cref="SearchText"/> from one group's rows.
    /// Returns the matching rows themselves (cached instances, so expansion state survives a
    /// filter pass) — <see cref="DisplayRows"/> interleaves these under the group headers.
    /// </summary>
    private List<LicenseDisplayItem> Filter(List<LicenseDisplayItem> source)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            // Returns the cached list itself, not a copy, so DisplayRows adds the same item
            // instances on every read and each row keeps its IsExpanded state.
            return source;
        }

        return source.Where(item => MatchesSearch(item.License)).ToList();
    }

    private bool MatchesSearch(OpenSourceLicense license)
    {
        // The raw SearchText is matched, untrimmed, so a term with leading or trailing spaces only
        // finds values that contain those spaces too; an all-whitespace term is handled earlier in
        // Filter and shows everything.
        string term = SearchText;
        return Contains(license.Name, term)
               || Contains(license.Authors, term)
               || Contains(license.LicenseType, term);
    }

    /// <summary>
    /// Null or empty fields never match, so a licence with no authors or type can still be found by
    /// its name. Matching is ordinal and case-insensitive, so "mit" finds "MIT".
    /// </summary>
    private static bool Contains(string value, string term) =>
        !string.IsNullOrEmpty(value) && value.Contains(term, System.StringComparison.OrdinalIgnoreCase);
}
