/*
 * Names the stages of an update; their implicit integer values follow declaration order, Probe
 * being 0.
 */
namespace SimOs.BrabeTec;

public enum BrabeTecUpdateStep
{
    Probe,
    Unlock,
    Touch,
    BootloaderWait,
    Write,
    Verify,
    Reboot
}
