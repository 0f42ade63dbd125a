/*
 * Holds an editable X/Y pair whose setters raise property-change notifications for bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Core.Led;

public partial class EditableLedPosition : ObservableObject
{
	[ObservableProperty]
	private double _x;

	[ObservableProperty]
	private double _y;

	public EditableLedPosition(double x, double y)
	{
		X = x;
		Y = y;
	}
}
