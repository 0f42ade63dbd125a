namespace SimOs.Models.Exceptions;

/// <summary>
/// Represents an exception thrown when an error occurs during the Device Firmware Update (DFU) process.
/// </summary>
public class DfuException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DfuException"/> class.
    /// </summary>
    public DfuException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DfuException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    public DfuException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DfuException"/> class with a specified error message
    /// and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not null, the current exception is raised in a catch block that handles the inner exception.</param>
    public DfuException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
