using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels.Led;

public partial class PerLedRowViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorHex))]
    private Color color;

    [ObservableProperty]
    private int ledIndex;

    [ObservableProperty]
    private double x;

    [ObservableProperty]
    private double y;

    [ObservableProperty]
    private double diagramX;

    [ObservableProperty]
    private double diagramY;

    [ObservableProperty]
    private bool hasPosition;

    public Color? SavedColor { get; set; }
    [ObservableProperty]
    private bool isEnabled = true;

    [ObservableProperty]
    private bool isHighlighted;

    public string ColorHex => $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";

    public string PositionText => HasPosition ? $"({X:F3}, {Y:F3})" : string.Empty;

    public static bool IsDevToolsBuild =>
#if DEV_TOOLS_ENABLED
        true;
#else
        false;
#endif

    public void ToggleEnabled()
    {
        if (IsEnabled)
        {
            SavedColor = Color;
            Color = Colors.Black;
            IsEnabled = false;
        }
        else
        {
            if (SavedColor.HasValue)
                Color = SavedColor.Value;
            IsEnabled = true;
        }
    }
}
