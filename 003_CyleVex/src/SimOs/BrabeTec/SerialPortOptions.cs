/*
 * Settings a serial port is opened with; the three presets all assert DTR and differ in baud rate,
 * RTS and read timeout.
 */
namespace SimOs.BrabeTec;

public sealed record SerialPortOptions(
    int BaudRate,
    bool DtrEnable,
    bool RtsEnable,
    TimeSpan ReadTimeout)
{
    public static SerialPortOptions Application { get; } = new(9600, true, true, TimeSpan.FromMilliseconds(500));

    public static SerialPortOptions BootloaderTouch { get; } = new(1200, true, false, TimeSpan.FromMilliseconds(500));

    public static SerialPortOptions Bootloader { get; } = new(57600, true, false, TimeSpan.FromSeconds(2));
}
