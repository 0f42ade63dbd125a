using System.Windows.Controls;

namespace SimOs.Core.Content.Markdown;

/// <summary>Lays out FPE LEDs left to right.</summary>
public sealed class LedRowPanel : StackPanel
{
    /// <summary>Initializes a new instance of the <see cref="LedRowPanel"/> class.</summary>
    public LedRowPanel()
    {
        // Set in the constructor as a local value, so a style setter on Orientation does not take
        // effect here.
        Orientation = Orientation.Horizontal;
    }
}
