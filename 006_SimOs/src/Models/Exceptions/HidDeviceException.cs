/*
 * Exception for HID device failures; constructors pass message and inner exception to Exception.
 */
namespace SimOs.Models.Exceptions;

public class HidDeviceException : Exception
{
    public HidDeviceException()
    {
    }

    public HidDeviceException(string message) : base(message)
    {
    }

    public HidDeviceException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
