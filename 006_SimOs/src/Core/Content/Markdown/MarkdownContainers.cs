using System;

namespace SimOs.Core.Content.Markdown;

/// <summary>
/// Cosmetic emphasis for an action control.
/// Security-sensitive roles such as destructive or irreversible are content contracts, not customer styling.
/// </summary>
public enum MarkdownActionStyle
{
    /// <summary>
    /// Styling only; destructive roles come from the content contract, not from this style.
    /// </summary>
    Default,
    Primary,
    Danger
}

/// <summary>
/// String keys of the fenced-container extensions shown by the content-authoring references.
/// </summary>
public static class MarkdownContainerNames
{
    /// <summary>A helpful hint, rendered as a callout.</summary>
    public const string Tip = "tip";

    /// <summary>Extra information for experienced users, rendered as a callout.</summary>
    public const string Info = "info";

    /// <summary>A caution about consequences, rendered as a callout.</summary>
    public const string Warning = "warning";

    /// <summary>A serious or irreversible danger, rendered as a callout.</summary>
    public const string Danger = "danger";

    /// <summary>A button that runs an application command by stable ID.</summary>
    public const string Action = "action";

    /// <summary>Content relevant only when one supported device category is selected.</summary>
    public const string IfDevice = "if-device";

    /// <summary>Content relevant only when a device category supports a named capability.</summary>
    public const string IfCapability = "if-capability";

    /// <summary>Content relevant when a device is connected.</summary>
    public const string IfConnected = "if-connected";

    /// <summary>Content relevant only while a device is connected.</summary>
    public const string Online = "online";

    /// <summary>The otherwise branch of a capability container.</summary>
    public const string Else = "else";

    /// <summary>A labelled disclosure region.</summary>
    public const string Details = "details";

    /// <summary>A numbered task-step list.</summary>
    public const string Steps = "steps";

    /// <summary>A captioned content asset.</summary>
    public const string Figure = "figure";

    /// <summary>A gesture illustration.</summary>
    public const string Gesture = "gesture";

    /// <summary>A live LED-colour swatch row.</summary>
    public const string LedRow = "led-row";

    /// <summary>A live LED-colour bar row.</summary>
    public const string LedBar = "led-bar";
}
