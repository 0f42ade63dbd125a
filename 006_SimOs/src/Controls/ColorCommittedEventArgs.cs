/*
 * Carries the color a picker held when editing began and the color it holds once that edit is
 * committed.
 */
using System;
using System.Windows.Media;

namespace SimOs.Controls;

public sealed class ColorCommittedEventArgs : EventArgs
{
    public ColorCommittedEventArgs(Color oldColor, Color newColor)
    {
        OldColor = oldColor;
        NewColor = newColor;
    }

    public Color OldColor { get; }

    public Color NewColor { get; }
}
