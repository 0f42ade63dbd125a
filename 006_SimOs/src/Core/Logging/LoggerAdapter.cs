using Microsoft.Extensions.Logging;

namespace SimOs.Core.Logging;

/// <summary>
/// <see cref="ILoggerAdapter{T}"/> over Microsoft.Extensions.Logging, with the category of
/// <typeparamref name="T"/>.
/// </summary>
public sealed class LoggerAdapter<T> : ILoggerAdapter<T>
{
    private readonly ILogger _logger;

    public LoggerAdapter(ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _logger = loggerFactory.CreateLogger<T>();
    }

    public void LogTrace(string message, params object?[] args) => _logger.LogTrace(message, args);

    public void LogDebug(string message, params object?[] args) => _logger.LogDebug(message, args);

    public void LogDebug(Exception exception, string message, params object?[] args) => _logger.LogDebug(exception, message, args);

    public void LogInformation(string message, params object?[] args) => _logger.LogInformation(message, args);

    public void LogWarning(string message, params object?[] args) => _logger.LogWarning(message, args);

    public void LogWarning(Exception exception, string message, params object?[] args) => _logger.LogWarning(exception, message, args);

    public void LogError(string message) => _logger.LogError(message, []);

    public void LogError(string message, params object?[] args) => _logger.LogError(message, args);

    public void LogError(Exception exception, string message, params object?[] args) => _logger.LogError(exception, message, args);

    public void LogCritical(string message, params object?[] args) => _logger.LogCritical(message, args);

    public void LogCritical(Exception exception, string message, params object?[] args) => _logger.LogCritical(exception, message, args);
}
