/*
 * Abstracts listing the serial ports present, each as a SerialPortInfo.
 */
namespace SimOs.BrabeTec;

public interface ISerialPortCatalog
{
    IReadOnlyList<SerialPortInfo> GetPorts();
}
