/*
 * Holds an editable X/Y coordinate pair whose changes raise property notifications generated by
 * the MVVM toolkit.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Core.Led;

public partial class EditableLedPosition : ObservableObject
{
  public EditableLedPosition(double x, double y)
  {
    X = x;
    Y = y;
  }

  [ObservableProperty]
  public partial double X { get; set; }

  [ObservableProperty]
  public partial double Y { get; set; }
}
