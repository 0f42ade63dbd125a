/*
 * An immutable record of a captured fault: a validity flag, the program counter, the link register
 * and two fault status words, all set once through the constructor. Because it is a record, two
 * instances are equal when all five values match.
 */
namespace SimOs.Shared.Devices;

public sealed record CrashDiagnostics
{
    public CrashDiagnostics(
        bool valid,
        uint programCounter,
        uint linkRegister,
        uint cfsr,
        uint hfsr)
    {
        Valid = valid;
        ProgramCounter = programCounter;
        LinkRegister = linkRegister;
        Cfsr = cfsr;
        Hfsr = hfsr;
    }

    public bool Valid { get; }
    public uint ProgramCounter { get; }
    public uint LinkRegister { get; }
    public uint Cfsr { get; }
    public uint Hfsr { get; }
}
