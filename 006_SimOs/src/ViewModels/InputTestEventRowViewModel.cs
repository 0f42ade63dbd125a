/*
 * Mirrors one InputTestEventViewModel into this row's own observable properties, so a grid view
 * can bind to a fixed row while the entry it shows changes. Show swaps entries. It detaches from
 * the previous entry, copies every field, builds the signal action label, and sets HasEntry last.
 * While an entry stays attached, OnEntryPropertyChanged forwards later changes to its mutable
 * fields, namely Description, Chip, IsChipWarning and DeltaText.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices;
using SimOs.Resources.Strings;
namespace SimOs.ViewModels;
public sealed partial class InputTestEventRowViewModel : ObservableObject
{
    public InputTestEventViewModel? Entry { get; private set; }
    [ObservableProperty]
    public partial int GridRow { get; set; }
    [ObservableProperty]
    public partial int GridColumn { get; set; }
    [ObservableProperty]
    public partial bool HasEntry { get; private set; }
    [ObservableProperty]
    public partial string TimeText { get; private set; } = string.Empty;
    [ObservableProperty]
    public partial InputTestEventKind Kind { get; private set; }
    [ObservableProperty]
    public partial string Input { get; private set; } = string.Empty;
    [ObservableProperty]
    public partial string Description { get; private set; } = string.Empty;
    [ObservableProperty]
    public partial string Chip { get; private set; } = string.Empty;
    [ObservableProperty]
    public partial bool HasChip { get; private set; }
    [ObservableProperty]
    public partial bool IsChipWarning { get; private set; }
    [ObservableProperty]
    public partial string DeltaText { get; private set; } = string.Empty;
    [ObservableProperty]
    public partial bool HasDelta { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSignal))]
    public partial Core.Devices.Protocol.AnalogCaptureSources? SignalSource { get; private set; }
    /// <summary>
    /// Derived from SignalSource, whose generated setter also raises the change notification for
    /// this property.
    /// </summary>
    public bool HasSignal => SignalSource is not null;
    [ObservableProperty]
    public partial string SignalActionName { get; private set; } = string.Empty;
    public void Show(InputTestEventViewModel? entry)
    {
        // Passing the entry already shown returns early, which also keeps its handler from being
        // attached twice.
        if (ReferenceEquals(entry, Entry)) return;
        // Detach first, so the old entry's later changes no longer overwrite this row's fields.
        if (Entry is not null) Entry.PropertyChanged -= OnEntryPropertyChanged;
        Entry = entry;
        // On null the copied fields keep the previous entry's values; only HasEntry changes to
        // false.
        if (entry is null)
        {
            HasEntry = false;
            return;
        }
        entry.PropertyChanged += OnEntryPropertyChanged;
        TimeText = entry.TimeText;
        Kind = entry.Kind;
        Input = entry.Input;
        Description = entry.Description;
        Chip = entry.Chip;
        HasChip = entry.HasChip;
        IsChipWarning = entry.IsChipWarning;
        DeltaText = entry.DeltaText;
        HasDelta = entry.HasDelta;
        SignalSource = entry.SignalSource;
        // The label inserts the entry's input name into the localized Signal_ShowFormat pattern,
        // formatted with the current culture.
        SignalActionName = string.Format(
            CultureInfo.CurrentCulture,
            DeviceInputTestStrings.Signal_ShowFormat,
            entry.Input);
        // Set after every field is copied, so bindings keyed on HasEntry see a filled row.
        HasEntry = true;
    }
    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Entry is null) return;
        // HasChip and HasDelta are re-read together with Chip and DeltaText, so their own
        // notifications need no separate case.
        switch (e.PropertyName)
        {
            case nameof(InputTestEventViewModel.Description):
                Description = Entry.Description;
                break;
            case nameof(InputTestEventViewModel.Chip):
                Chip = Entry.Chip;
                HasChip = Entry.HasChip;
                break;
            case nameof(InputTestEventViewModel.IsChipWarning):
                IsChipWarning = Entry.IsChipWarning;
                break;
            case nameof(InputTestEventViewModel.DeltaText):
                DeltaText = Entry.DeltaText;
                HasDelta = Entry.HasDelta;
                break;
        }
    }
}
