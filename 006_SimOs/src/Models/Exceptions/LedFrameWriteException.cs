namespace SimOs.Models.Exceptions;

/// <summary>
/// Represents an exception that is thrown when a failure occurs while writing LED frame data.
/// </summary>
/// <remarks>Use this exception to indicate that an error has occurred during the process of transmitting or
/// updating LED frame information. This can help distinguish LED frame write failures from other types of exceptions
/// when handling error conditions in hardware or device communication code.</remarks>
public class LedFrameWriteException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LedFrameWriteException"/> class.
    /// </summary>
    public LedFrameWriteException()
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="LedFrameWriteException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">
    /// The error message that explains the reason for the exception.
    /// </param>
    public LedFrameWriteException(string message) : base(message)
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="LedFrameWriteException"/> class with a specified error message and a
    /// reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">
    /// The error message that explains the reason for the exception.
    /// </param>
    /// <param name="innerException">
    /// The exception that is the cause of the current exception. If innerException is not null, the current exception is raised in a catch block that handles the inner exception.
    /// </param>
    public LedFrameWriteException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
