/*
 * Lists blend modes and the actions a dashboard button can take.
 */
using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Components;

public enum BlendMode
{
    Normal,
    Multiply,
    Screen,
    Add,
    Overlay,
    SoftLight,
}

public enum ButtonAction
{
    Increment,
    Decrement,
    Toggle,
    Set,
    DismissOverlay,
    Cycle,
    Custom,
    None,
}
