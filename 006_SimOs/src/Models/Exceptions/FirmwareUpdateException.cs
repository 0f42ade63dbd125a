/*
 * Firmware update failure exception; each constructor passes its message and inner exception to
 * Exception.
 */
namespace SimOs.Models.Exceptions;

public class FirmwareUpdateException : Exception
{
    public FirmwareUpdateException()
    {
    }

    public FirmwareUpdateException(string message) : base(message)
    {
    }

    public FirmwareUpdateException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
