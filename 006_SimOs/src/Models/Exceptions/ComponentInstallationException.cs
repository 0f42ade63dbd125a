namespace SimOs.Models.Exceptions;

/// <summary>
/// Represents an exception that is thrown when a component installation fails.
/// </summary>
public class ComponentInstallationException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentInstallationException"/> class.
    /// </summary>
    public ComponentInstallationException() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentInstallationException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    public ComponentInstallationException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentInstallationException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception. If innerException is not null, the current exception is raised in a catch block that handles the inner exception.</param>
    public ComponentInstallationException(string message, Exception innerException) : base(message, innerException) { }
}
