namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Outcome flags of a render pass.
/// <para>Values are bit flags.</para>
/// </summary>
[Flags]
public enum ResultFlags
{
    /// <summary>
    /// Flags can combine; RenderFailed can appear with other bits.
    /// </summary>
    None = 0,
    FullFrame = 1,
    ActiveAnimations = 2,
    RenderFailed = 4,
    LayoutPending = 8,
}
