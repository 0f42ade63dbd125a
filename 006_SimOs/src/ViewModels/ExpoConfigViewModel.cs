using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Expo;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// Edits the booth's <c>expo.json</c>: the layouts in rotation and their order, the rotation
/// intervals, the recordings folder and the per-model refresh rates. Save writes the file.
/// </summary>
public sealed partial class ExpoConfigViewModel : ObservableObject
{
    private readonly string _folder;
    private readonly Func<string, string?> _browseForRecordings;
    private readonly Action<string> _openFile;
    private readonly bool _wholeLibraryAtOpen;
    private readonly List<string> _orderAtOpen;

    public ExpoConfigViewModel(
        string folder,
        ExpoConfig config,
        IReadOnlyList<ExpoLayoutOption> library,
        IReadOnlyCollection<string> connectedModels,
        Func<string, string?> browseForRecordings,
        Action<string> openFile)
    {
        _folder = folder;
        _browseForRecordings = browseForRecordings;
        _openFile = openFile;
        FilePath = ExpoConfigWriter.PathIn(folder);

        // Rotation entries first in the file's order, then the rest of the library; an empty
        // list in the file means the whole library rotates.
        var wholeLibrary = config.Layouts.Count == 0;
        foreach (var id in config.Layouts)
        {
            // The file may name a layout by its id or its name, as the picker accepts both.
            var option = library.FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.Ordinal) || string.Equals(l.Name, id, StringComparison.Ordinal));
            Layouts.Add(new ExpoLayoutRotationEntry(option?.Id ?? id, option?.Name ?? id, true));
        }
        foreach (var option in library.Where(l => !Layouts.Any(e => string.Equals(e.Id, l.Id, StringComparison.Ordinal))))
            Layouts.Add(new ExpoLayoutRotationEntry(option.Id, option.Name, wholeLibrary));
        _wholeLibraryAtOpen = wholeLibrary;
        _orderAtOpen = Layouts.Select(e => e.Id).ToList();
        foreach (var entry in Layouts)
            entry.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ExpoLayoutRotationEntry.IsInRotation)) Revalidate(); };

        RotationMinutes = config.RotationMinutes.ToString(CultureInfo.CurrentCulture);
        ClipRotationMinutes = config.ClipRotationMinutes.ToString(CultureInfo.CurrentCulture);
        Recordings = config.Recordings;

        var models = config.LedRateHz.Keys.Concat(config.DisplayRateHz.Keys).Concat(connectedModels)
            .Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var model in models)
            AddRateRow(model, config, connectedModels.Contains(model, StringComparer.OrdinalIgnoreCase));

        Revalidate();
    }

    public string FilePath { get; }

    public ObservableCollection<ExpoLayoutRotationEntry> Layouts { get; } = [];

    public ObservableCollection<ExpoModelRateRow> Rates { get; } = [];

    [ObservableProperty] private string _rotationMinutes = string.Empty;
    [ObservableProperty] private string _clipRotationMinutes = string.Empty;
    [ObservableProperty] private string _recordings = string.Empty;
    [ObservableProperty] private string _newModel = string.Empty;
    [ObservableProperty] private string _layoutCountText = string.Empty;
    [ObservableProperty] private string _validationText = string.Empty;
    [ObservableProperty] private string _nonDefaultKeyText = string.Empty;

    partial void OnRotationMinutesChanged(string value) => Revalidate();
    partial void OnClipRotationMinutesChanged(string value) => Revalidate();
    partial void OnRecordingsChanged(string value) => Revalidate();

    /// <summary>Moves <paramref name="dragged"/> to the place of <paramref name="target"/>.</summary>
    public void MoveLayout(ExpoLayoutRotationEntry? dragged, ExpoLayoutRotationEntry target)
    {
        if (dragged is null || ReferenceEquals(dragged, target)) return;
        var from = Layouts.IndexOf(dragged);
        var to = Layouts.IndexOf(target);
        if (from < 0 || to < 0) return;
        Layouts.Move(from, to);
        Revalidate();
    }

    [RelayCommand]
    private void Browse()
    {
        if (_browseForRecordings(_folder) is { } relative)
            Recordings = relative;
    }

    [RelayCommand]
    private void AddModel()
    {
        var model = NewModel.Trim();
        if (model.Length == 0 || Rates.Any(r => string.Equals(r.Model, model, StringComparison.OrdinalIgnoreCase))) return;
        AddRateRow(model, new ExpoConfig(), false);
        NewModel = string.Empty;
        Revalidate();
    }

    [RelayCommand]
    private void Reset()
    {
        var defaults = new ExpoConfig();
        RotationMinutes = defaults.RotationMinutes.ToString(CultureInfo.CurrentCulture);
        ClipRotationMinutes = defaults.ClipRotationMinutes.ToString(CultureInfo.CurrentCulture);
        Recordings = defaults.Recordings;
        foreach (var entry in Layouts) entry.IsInRotation = true;
        foreach (var row in Rates) row.Reset();
    }

    [RelayCommand]
    private void OpenFile() => _openFile(FilePath);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save() => ExpoConfigWriter.Write(_folder, Build()!);

    private bool CanSave() => Build() is not null;

    private void AddRateRow(string model, ExpoConfig config, bool connected)
    {
        var rates = config.RatesFor(model);
        var row = new ExpoModelRateRow(model, rates.LedRateHz, rates.DisplayRateHz, connected);
        row.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(ExpoModelRateRow.LedRateHz) or nameof(ExpoModelRateRow.DisplayRateHz)) Revalidate(); };
        Rates.Add(row);
    }

    /// <summary>The edited config, or null while a field is invalid.</summary>
    private ExpoConfig? Build()
    {
        if (!int.TryParse(RotationMinutes, NumberStyles.Integer, CultureInfo.CurrentCulture, out var rotation) || rotation <= 0
            || !int.TryParse(ClipRotationMinutes, NumberStyles.Integer, CultureInfo.CurrentCulture, out var clipRotation) || clipRotation < 0
            || !IsValidRecordings(Recordings))
            return null;

        var inRotation = Layouts.Where(e => e.IsInRotation).Select(e => e.Id).ToList();
        return new ExpoConfig
        {
            // The whole library, left as it was, stays written as no list.
            Layouts = IsUntouchedWholeLibrary() ? [] : inRotation,
            RotationMinutes = rotation,
            ClipRotationMinutes = clipRotation,
            Recordings = Recordings.Trim(),
            LedRateHz = Rates.ToDictionary(r => r.Model, r => r.LedRateHz, StringComparer.OrdinalIgnoreCase),
            DisplayRateHz = Rates.ToDictionary(r => r.Model, r => r.DisplayRateHz, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>True while every layout rotates in the order the dialog opened with.</summary>
    private bool IsUntouchedWholeLibrary() =>
        _wholeLibraryAtOpen && Layouts.All(e => e.IsInRotation)
        && Layouts.Select(e => e.Id).SequenceEqual(_orderAtOpen, StringComparer.OrdinalIgnoreCase);

    /// <summary>The recordings folder stays under the booth folder: relative, with no "..".</summary>
    private static bool IsValidRecordings(string value) =>
        !string.IsNullOrWhiteSpace(value) && !Path.IsPathRooted(value)
        && !value.Split('/', '\\').Any(part => part == "..");

    private void Revalidate()
    {
        var index = 0;
        foreach (var entry in Layouts)
            entry.PositionText = entry.IsInRotation ? (++index).ToString(CultureInfo.CurrentCulture) : DevToolsStrings.ExpoConfigure_Layout_Off;
        LayoutCountText = string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoConfigure_Layouts_Count, index, Layouts.Count);

        var config = Build();
        ValidationText = config is not null ? string.Empty
            : !IsValidRecordings(Recordings) ? DevToolsStrings.ExpoConfigure_Invalid_Recordings
            : DevToolsStrings.ExpoConfigure_Invalid_Minutes;
        var keys = config is null ? 0 : ExpoConfigWriter.CountNonDefaultKeys(config);
        NonDefaultKeyText = keys == 0 ? string.Empty
            : keys == 1 ? DevToolsStrings.ExpoConfigure_Differing_One
            : string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoConfigure_Differing_Many, keys);
        SaveCommand.NotifyCanExecuteChanged();
    }
}
