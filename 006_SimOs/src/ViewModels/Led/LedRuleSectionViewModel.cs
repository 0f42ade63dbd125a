using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led;

/// <summary>One collapsible section in the rules panel (task 24) — either a sidebar
/// device's default rule group (devices come and go with connections, tasks 3/29; one is
/// exempt from ordering/rename/delete via <see cref="IsUserSection"/>), or an
/// independent user-orderable section (task 29) with its own header chrome, collapsed
/// state (persisted separately per section, spec §6.4), and a Share/Publish button gated
/// like the toolbar's.</summary>
public sealed partial class LedRuleSectionViewModel : ObservableObject
{
    private readonly LedRulesWorkspaceViewModel _workspace;

    internal LedRuleSectionViewModel(
        LedRulesWorkspaceViewModel workspace,
        LedRuleSectionKind kind,
        string id,
        string name)
    {
        _workspace = workspace;
        Kind = kind;
        Id = id;
        Name = name;
        // Every add, remove or move in the rule list refreshes the count, emptiness and
        // visibility, so callers never need to refresh after editing Rules.
        Rules.CollectionChanged += (_, _) => RefreshMembership();
    }

    public LedRuleSectionKind Kind { get; }

    public string Id { get; }

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private bool isRenaming;

    public bool IsUserSection => Kind == LedRuleSectionKind.User;

    public bool CanAddRules => Kind != LedRuleSectionKind.Sidebar;

    public bool IsSidebarSection => Kind == LedRuleSectionKind.Sidebar;

    public ObservableCollection<LedRuleEditorViewModel> Rules { get; } = new();

    public string CountText => Rules.Count == 1
        ? LedWorkspaceStrings.Section_Count_One
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, LedWorkspaceStrings.Section_Count_Many, Rules.Count);

    public bool IsEmpty => Rules.Count == 0;

    [ObservableProperty]
    private bool isShown;

    /// <summary>
    /// Only user sections report that they can move; the workspace check is also made for other
    /// kinds.
    /// </summary>
    public bool CanMoveUp => IsUserSection && _workspace.CanMoveSection(this, -1);

    public bool CanMoveDown => IsUserSection && _workspace.CanMoveSection(this, 1);

    public bool CanShare => _workspace.CanShareRules;

    public bool CanPublish => _workspace.CanPublishRules;

    public SimOs.ViewModels.Catalog.CatalogNavigationViewModel CatalogNavigation => _workspace.CatalogNavigation;

    internal void RefreshMembership()
    {
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsEmpty));
        // A user section stays visible unless an active filter hides all of its rules;
        // any other section shows only while one of its rules is shown.
        IsShown = Kind == LedRuleSectionKind.User
            ? !_workspace.IsFilterActive || Rules.Any(rule => rule.IsShownInRuleList)
            : Rules.Any(rule => rule.IsShownInRuleList);
    }

    /// <summary>
    /// The workspace calls this after sections are reordered, because the move limits depend on the
    /// section's neighbours.
    /// </summary>
    internal void RefreshPosition()
    {
        OnPropertyChanged(nameof(CanMoveUp));
        OnPropertyChanged(nameof(CanMoveDown));
    }

    partial void OnNameChanged(string value)
    {
        // Every name change is reported to the workspace, including the placeholder name set in
        // FinishRename.
        _workspace.OnSectionEdited();
    }

    [RelayCommand]
    private void AddRule() => _workspace.AddBlankRuleToSection(this);

    [RelayCommand]
    private System.Threading.Tasks.Task ShareAsync() => _workspace.ShareSectionAsync(this);

    [RelayCommand]
    private System.Threading.Tasks.Task PublishAsync() => _workspace.PublishSectionAsync(this);

    /// <summary>
    /// A section that is not a user section cannot enter rename mode, because the flag is reset to
    /// false for it.
    /// </summary>
    [RelayCommand]
    private void Rename() => IsRenaming = IsUserSection;

    [RelayCommand]
    private void FinishRename()
    {
        // A blank or whitespace-only name is replaced with the default section name, so a section
        // is never left unnamed.
        if (string.IsNullOrWhiteSpace(Name))
        {
            Name = LedWorkspaceStrings.Section_NewSection_Name;
        }
        IsRenaming = false;
    }

    [RelayCommand]
    private void MoveUp() => _workspace.MoveSection(this, -1);

    [RelayCommand]
    private void MoveDown() => _workspace.MoveSection(this, 1);

    [RelayCommand]
    private void CollapseAll()
    {
        foreach (var rule in Rules)
        {
            // Only the rules' expanded state changes; the section's own collapsed state is left as
            // it is.
            rule.IsExpanded = false;
        }
    }

    [RelayCommand]
    private void Delete() => _workspace.DeleteSection(this);
}
