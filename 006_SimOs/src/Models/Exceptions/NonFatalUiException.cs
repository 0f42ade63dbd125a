namespace SimOs.Models.Exceptions;

/// <summary>
/// Wraps an exception that must not terminate the app
/// but is still worth reporting to track down why something is broken.
/// </summary>
public sealed class NonFatalUiException : Exception
{
    /// <summary>
    /// Sealed so the non-fatal marker is decided only by this type, never by a subclass.
    /// </summary>
    public NonFatalUiException() { }

    public NonFatalUiException(string message) : base(message) { }

    public NonFatalUiException(string message, Exception innerException) : base(message, innerException) { }
}
