/*
 * Defines background image stretch modes, overlay positioning modes and overlay element and button
 * enums.
 */
using System;
using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Models;

public enum BackgroundImageStretch
{
    None,
    Fill,
    Uniform,
    UniformToFill,
}

public enum OverlayPositionMode
{
    Manual,
    Center,
    Anchor,
    Stretch,
}

[Obsolete("Use OverlayDefinition with ComponentDefinition trees instead. This type will be removed in a future release.")]
public enum OverlayElementType
{
    Text,
    Bar,
    Icon,
    Separator,
    Button,
    Slider,
}

/// <summary>
/// Increment, Decrement and Toggle share numbers with ButtonAction, but Custom is 3 here and 6
/// there.
/// </summary>
public enum OverlayButtonAction
{
    Increment,
    Decrement,
    Toggle,
    Custom,
}
