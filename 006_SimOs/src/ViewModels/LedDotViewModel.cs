using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls.Designer;
using SimOs.Core.Led;

namespace SimOs.ViewModels;

/// <summary>
/// ViewModel for a single LED dot in the LED Designer.
/// Each dot represents one hardware LED.
/// </summary>
public partial class LedDotViewModel : ObservableObject, IDesignerItem
{
	public EditableLedPosition Position { get; }

	private const double DotSize = 14;
	private readonly PropertyChangedEventHandler _positionChangedHandler;

	public LedDotViewModel(
		EditableLedPosition position,
		int hardwareIndex,
		string groupName,
		string clusterName,
		Color color,
		int clusterIndex = 0,
		int wirePosition = 0)
	{
		Position = position;
		HardwareIndex = hardwareIndex;
		WirePosition = wirePosition;
		GroupName = groupName;
		ClusterName = clusterName;
		ClusterIndex = clusterIndex;
		Color = color;
		// Kept in a field so Detach can unsubscribe the same delegate.
		_positionChangedHandler = (_, e) => OnPositionPropertyChanged(e);
		position.PropertyChanged += _positionChangedHandler;
	}

	/// <summary>
	/// The LED's hardware index.
	/// </summary>
	public int HardwareIndex { get; }

	/// <summary>
	/// The LED's baseline position on its hardware cable.
	/// </summary>
	public int WirePosition { get; }

	/// <summary>
	/// Gets the group name this LED belongs to (e.g., "ModeButton", "VolumeWheel").
	/// </summary>
	public string GroupName { get; }

	/// <summary>
	/// Gets the cluster name this LED belongs to (e.g., "Input Cluster A", "Input Cluster B").
	/// </summary>
	public string ClusterName { get; }

	/// <summary>
	/// Gets the global cluster index for this LED.
	/// </summary>
	public int ClusterIndex { get; }

	/// <summary>
	/// Gets or sets the color for display in the designer when this LED is not selected.
	/// </summary>
	[ObservableProperty]
	public partial Color Color { get; set; }

	/// <summary>
	/// Gets or sets whether this LED dot is selected in the designer.
	/// </summary>
	[ObservableProperty]
	public partial bool IsSelected { get; set; }

	/// <summary>
	/// Gets or sets whether this LED dot should be highlighted (e.g., active in animation preview).
	/// </summary>
	[ObservableProperty]
	public partial bool IsHighlighted { get; set; }

	/// <summary>
	/// Gets the normalized X position (0-1) on the keyboard canvas.
	/// </summary>
	public double NormalizedX
	{
		get => Position.X;
		set => Position.X = value;
	}

	/// <summary>
	/// Gets the normalized Y position (0-1) on the keyboard canvas.
	/// </summary>
	public double NormalizedY
	{
		get => Position.Y;
		set => Position.Y = value;
	}

	/// <summary>
	/// Built from the cluster and wire position, not the hardware index, so the Id stays the same
	/// when hardware indices are renumbered.
	/// </summary>
	string IDesignerItem.Id => $"{ClusterIndex}_{ClusterName}.{GroupName}.{WirePosition}";
	bool IDesignerItem.IsDraggable => true;
	bool IDesignerItem.IsSelectable => true;
	string IDesignerItem.DisplayName => $"LED {HardwareIndex} ({ClusterName}.{GroupName})";
	string? IDesignerItem.GroupPath => ClusterName + "/" + GroupName;
	bool IDesignerItem.UseEnhancedSnap => false;
	int IDesignerItem.ZIndex => 0;
	/// <summary>
	/// The setter does nothing, so LED dots can never be locked.
	/// </summary>
	bool IDesignerItem.IsLocked { get => false; set { } }

	/// <summary>
	/// Gets the tooltip text for this LED dot.
	/// </summary>
	public string Tooltip => $"[{HardwareIndex}] {ClusterName}.{GroupName} ({Position.X:F3}, {Position.Y:F3})";

	/// <summary>
	/// Gets the display label (hardware index).
	/// </summary>
	public string Label => HardwareIndex.ToString();

	/// <summary>
	/// Converts the normalized position to canvas pixels and centres a 14-pixel dot on it. For X
	/// 0.5 on an 800-pixel canvas the dot spans 393 to 407.
	/// </summary>
	public Rect GetBounds(double canvasWidth, double canvasHeight)
	{
		double x = NormalizedX * canvasWidth;
		double y = NormalizedY * canvasHeight;
		double half = DotSize / 2;
		return new Rect(x - half, y - half, DotSize, DotSize);
	}

	/// <summary>
	/// Call this when the dot is discarded; otherwise the position keeps the dot alive and keeps
	/// raising its notifications.
	/// </summary>
	public void Detach() => Position.PropertyChanged -= _positionChangedHandler;

	private void OnPositionPropertyChanged(PropertyChangedEventArgs e)
	{
		// Both coordinates are raised on either change. Tooltip is never raised here, so bindings
		// to it do not update when the dot moves.
		if (e.PropertyName is nameof(EditableLedPosition.X) or nameof(EditableLedPosition.Y))
		{
			OnPropertyChanged(nameof(NormalizedX));
			OnPropertyChanged(nameof(NormalizedY));
		}
	}
}
