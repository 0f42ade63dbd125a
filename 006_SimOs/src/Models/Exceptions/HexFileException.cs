/*
 * Exception for hex file failures; constructors pass message and inner exception to Exception.
 */
namespace SimOs.Models.Exceptions;

public class HexFileException : Exception
{
    public HexFileException()
    {
    }

    public HexFileException(string message) : base(message)
    {
    }

    public HexFileException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
