using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels;

/// <summary>
/// A row in the log on screen. Rows recycle, so a row keeps its state and its only
/// subscription to the last entry that filled it: that is how a hold can finish after it
/// has scrolled off the window, and how one entry's end can never touch another row.
/// </summary>
public sealed partial class InputTestLogRowViewModel : ObservableObject
{
	public InputTestLogEntryViewModel? Entry { get; private set; }

	/// <summary>
	/// The row's index in the newest-first collection, written out so the view can bind to it.
	/// </summary>
	[ObservableProperty]
	public partial int GridRow { get; set; }

	[ObservableProperty]
	public partial bool HasEntry { get; private set; }

	[ObservableProperty]
	public partial string Input { get; private set; } = string.Empty;

	[ObservableProperty]
	public partial string CompactInput { get; private set; } = string.Empty;

	[ObservableProperty]
	public partial string EventText { get; private set; } = string.Empty;

	[ObservableProperty]
	public partial string TimeText { get; private set; } = string.Empty;

	[ObservableProperty]
	public partial bool IsHolding { get; private set; }

	[ObservableProperty]
	public partial string HoldText { get; private set; } = string.Empty;

	/// <summary>
	/// Mirrors the entry's double-engagement flag.
	/// </summary>
	[ObservableProperty]
	public partial bool IsDoubleEngagement { get; private set; }

	public void Show(InputTestLogEntryViewModel? entry)
	{
		// The same entry again is a no-op, so it is never subscribed twice and no setter raises a
		// change.
		if (ReferenceEquals(entry, Entry)) return;

		// Unsubscribe first so a recycled row stops following its old entry; without this an old
		// hold ending would overwrite the new row.
		if (Entry is not null)
			Entry.PropertyChanged -= OnEntryPropertyChanged;

		Entry = entry;

		// Clearing leaves the text fields as they were and only hides them through HasEntry.
		if (entry is null)
		{
			HasEntry = false;
			return;
		}

		entry.PropertyChanged += OnEntryPropertyChanged;

		Input = entry.Input;
		CompactInput = entry.CompactInput;
		EventText = entry.EventText;
		TimeText = entry.TimeText;
		IsHolding = entry.IsHolding;
		HoldText = entry.HoldText;
		IsDoubleEngagement = entry.IsDoubleEngagement;
		// Set last so the view reveals the row only after every field holds the new entry's
		// values.
		HasEntry = true;
	}

	private void OnEntryPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only the hold and double-engagement fields change after an entry is shown; the rest are
		// copied once in Show.
		if (Entry is null) return;

		if (e.PropertyName == nameof(Entry.IsHolding))
			IsHolding = Entry.IsHolding;
		else if (e.PropertyName == nameof(Entry.HoldText))
			HoldText = Entry.HoldText;
		else if (e.PropertyName == nameof(Entry.IsDoubleEngagement))
			IsDoubleEngagement = Entry.IsDoubleEngagement;
	}
}
