using SimOs.Core.Devices.Persistence;

namespace SimOs.Core.Display.IdleScreens;

/// <summary>
/// The idle screen a set of devices is showing: the built-in screen, solid
/// black, or one custom screen by Id.
/// <para>One shape is written and applied on every path:</para>
/// <list type="number">
/// <item><description>persist Choice and CustomScreenId together,</description></item>
/// <item><description>send the renderer idle with the two together if that
/// device is active.</description></item>
/// </list>
/// </summary>
public readonly record struct IdleScreenSelection(IdleScreenChoice Choice, Guid? CustomScreenId = null)
{
    /// <summary>The built-in idle screen: what a device that was never given a choice shows.</summary>
    public static IdleScreenSelection BuiltIn => new(IdleScreenChoice.BuiltIn);

    /// <summary>
    /// The selection already persisted for a device, or the built-in screen
    /// for one that has no saved choice. An unsupported or incomplete saved
    /// value is the built-in screen.
    /// </summary>
    public static IdleScreenSelection FromSettings(DeviceSettings? settings) => settings?.IdleScreen switch
    {
        IdleScreenChoice.BlackScreen => new(IdleScreenChoice.BlackScreen),
        IdleScreenChoice.Custom when settings.CustomIdleScreenId is { } id =>
            new(IdleScreenChoice.Custom, id),
        _ => BuiltIn
    };

    /// <summary>
    /// The persistence half of one selection: Choice and CustomScreenId set
    /// together, so a device holds either a complete custom selection or a
    /// concrete non-custom one.
    /// </summary>
    public void WriteTo(DeviceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        settings.IdleScreen = Choice;
        // The Id is cleared for non-custom choices, so a leftover Id is never persisted alongside
        // BlackScreen or BuiltIn.
        settings.CustomIdleScreenId = Choice == IdleScreenChoice.Custom ? CustomScreenId : null;
    }

    /// <summary>
    /// The rendering half, for an active device: the same two values the
    /// settings hold, applied to the renderer.
    /// </summary>
    public void ApplyTo(IDashboardRenderService renderService)
    {
        ArgumentNullException.ThrowIfNull(renderService);

        // The Id is set before IdleBehavior, so when ShowCustomScreen takes effect the renderer
        // already holds the matching Id. A non-custom choice clears it.
        renderService.CustomIdleScreenId = Choice == IdleScreenChoice.Custom ? CustomScreenId : null;
        // Every choice other than BlackScreen and Custom falls to the logo, including BuiltIn and
        // any unknown value.
        renderService.IdleBehavior = Choice switch
        {
            IdleScreenChoice.BlackScreen => IdleBehavior.ClearDisplay,
            IdleScreenChoice.Custom => IdleBehavior.ShowCustomScreen,
            _ => IdleBehavior.ShowLogo
        };
    }
}
