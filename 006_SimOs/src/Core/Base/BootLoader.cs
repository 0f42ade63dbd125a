/*
 * Defines an abstract bootloader contract that moves firmware as HexFile images; subclasses
 * implement every operation.
 */
using SimOs.Models.Data.Hex;

namespace SimOs.Core.Base;

public abstract class BootLoader
{
    public abstract void Query();
    public abstract void Reset();
    public abstract void Erase();
    public abstract HexFile Read();
    public abstract void Verify(HexFile hex);
    public abstract void Program(HexFile hex, bool programConfigs = false);
}
