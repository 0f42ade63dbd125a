namespace SimOs.Core.Logging;

/// <summary>
/// The app's logging surface. Messages are message templates: "{Name}" and "{0}" holes are both
/// filled from the arguments in order.
/// </summary>
public interface ILoggerAdapter
{
    void LogTrace(string message, params object?[] args);

    void LogDebug(string message, params object?[] args);

    void LogDebug(Exception exception, string message, params object?[] args);

    void LogInformation(string message, params object?[] args);

    void LogWarning(string message, params object?[] args);

    void LogWarning(Exception exception, string message, params object?[] args);

    /// <summary>
    /// The one-argument form lets <c>logger.LogError</c> stand in for an <see cref="Action{T}"/> of string.
    /// </summary>
    void LogError(string message);

    void LogError(string message, params object?[] args);

    void LogError(Exception exception, string message, params object?[] args);

    void LogCritical(string message, params object?[] args);

    void LogCritical(Exception exception, string message, params object?[] args);
}

/// <summary>
/// A logger whose category is <typeparamref name="T"/>.
/// </summary>
public interface ILoggerAdapter<T> : ILoggerAdapter;
