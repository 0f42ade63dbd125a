/*
 * Holds one tile's fixed description and its changing test state for binding. The constructor
 * builds the label, event input and press text from the number; init properties add sub-label,
 * glyph, tag and the claimed or inactive flags, from which the Has and Is properties are computed.
 * Observable properties carry press, reading, range, wheel and flag state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;
using SimOs.Resources.Strings;
using System.Globalization;

namespace SimOs.ViewModels;

/// <summary>
/// A custom-controls board tile.
/// </summary>
public sealed partial class InputTestTileViewModel : ObservableObject
{
	public string SubLabel { get; init; } = string.Empty;

	public string TagText { get; init; } = string.Empty;

	public SymbolRegular TagIcon { get; init; } = (SymbolRegular)0xF4A2;

	public string ReleaseHoldFormat { get; init; } = string.Empty;

	public string ReleaseText { get; init; } = string.Empty;

	public InputTestTileViewModel(int number, InputTestLane lane)
	{
		Number = number;
		Lane = lane;
		// Both formats take the number as their only argument and use the current culture, so its
		// digits follow the user's locale.
		Label = string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Button_RawIndexFormat, number);
		EventInput = string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Event_ButtonFormat, number);
		PressText = DeviceInputTestStrings.Log_Pressed;
	}

	public int Number { get; }

	public InputTestLane Lane { get; }

	/// <summary>
	/// The raw input number.
	/// </summary>
	public string Label { get; }

	public bool HasSubLabel => SubLabel.Length > 0;

	public SymbolRegular Glyph { get; init; }

	/// <summary>
	/// Glyph stays zero unless set at init, so HasGlyph is false for tiles built without one.
	/// </summary>
	public bool HasGlyph => Glyph != default;

	public bool HasTag => TagText.Length > 0;

	public bool IsClaimed { get; init; }

	public bool IsInactive { get; init; }

	/// <summary>
	/// Not counted toward the board's completion.
	/// </summary>
	public bool IsDashed => IsClaimed || IsInactive;

	/// <summary>
	/// A tile counts only when neither IsClaimed nor IsInactive is set.
	/// </summary>
	public bool IsCountable => !IsDashed;

	public string EventInput { get; init; }

	public string PressText { get; init; }

	/// <summary>
	/// Without a sub-label the automation name is just Label; otherwise Label and SubLabel both go
	/// into the semantic format.
	/// </summary>
	public string AutomationName =>
		HasSubLabel
			? string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Button_SemanticFormat, Label, SubLabel)
			: Label;

	[ObservableProperty]
	public partial bool IsPressed { get; set; }

	[ObservableProperty]
	public partial bool HasBeenPressed { get; set; }

	/// <summary>
	/// HasReading is computed and raises nothing itself, so this attribute raises it with each
	/// ReadingText change; clearing the text turns it false again.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasReading))]
	public partial string ReadingText { get; set; } = string.Empty;

	/// <summary>
	/// True once a reading has been set.
	/// </summary>
	public bool HasReading => ReadingText.Length > 0;

	[ObservableProperty]
	public partial string RangeText { get; set; } = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasWheelState))]
	public partial string WheelStateText { get; set; } = string.Empty;

	/// <summary>
	/// True once a wheel or encoder state has been set, for the same reason as
	/// <see cref="HasReading"/>.
	/// </summary>
	public bool HasWheelState => WheelStateText.Length > 0;

	[ObservableProperty]
	public partial bool IsRangeWarning { get; set; }

	[ObservableProperty]
	public partial bool IsFlagged { get; set; }
}
