/*
 * Decodes a source id from 0 to 195 into one of three gesture kinds. Read-only properties turn the
 * id into a button number, a tilt index and direction, or an UltraLink slot, mode and turn
 * direction. Each property returns zero or a default when the id is of another kind.
 */
namespace SimOs.Shared.Devices;

/// <summary>Canonical physical gesture source used by core and Desktop.</summary>
public readonly record struct DesktopSource
{
    private const int FunkyFirstId = 64;
    private const int FunkyDirectionCount = 4;
    private const int UltraLinkFirstId = 76;
    private const int UltraLinkActionsPerSlot = 24;

    public DesktopSource(int id)
    {
        // The two range checks throw before Id is set, so every constructed value decodes within
        // the ranges below.
        ArgumentOutOfRangeException.ThrowIfNegative(id);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(id, 196);
        Id = id;
    }

    public int Id { get; }

    /// <summary>
    /// The id ranges are 0 to 63 for native buttons, 64 to 75 for FunkyTilt (three indices of four
    /// directions), and 76 to 195 for UltraLink (five slots of 24 ids).
    /// </summary>
    public DesktopSourceKind Kind => Id switch { < FunkyFirstId => DesktopSourceKind.NativeButton, < UltraLinkFirstId => DesktopSourceKind.FunkyTilt, _ => DesktopSourceKind.UltraLink };
    public int ButtonNumber => Kind == DesktopSourceKind.NativeButton ? Id + 1 : 0;
    public int FunkyIndex => Kind == DesktopSourceKind.FunkyTilt ? (Id - FunkyFirstId) / FunkyDirectionCount : 0;
    public DesktopFunkyDirection FunkyDirection => Kind == DesktopSourceKind.FunkyTilt ? (DesktopFunkyDirection)((Id - FunkyFirstId) % FunkyDirectionCount) : DesktopFunkyDirection.Up;
    public int UltraLinkSlot => Kind == DesktopSourceKind.UltraLink ? (Id - UltraLinkFirstId) / UltraLinkActionsPerSlot : 0;
    /// <summary>
    /// Each pair of ids forms one of twelve modes, and the even offset is clockwise. For example,
    /// Id 101 gives offset 25, so slot 1, mode 0, and IsClockwise is false.
    /// </summary>
    public int UltraLinkMode => Kind == DesktopSourceKind.UltraLink ? (Id - UltraLinkFirstId) % UltraLinkActionsPerSlot / 2 : 0;
    public bool IsClockwise => Kind == DesktopSourceKind.UltraLink && (Id - UltraLinkFirstId) % 2 == 0;
}
