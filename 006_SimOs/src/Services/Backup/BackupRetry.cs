namespace SimOs.Services.Backup;

/// <summary>
/// The one retry rule this client follows for the service's own rate limit: first answer plus
/// three retries on a pacing template, or on the service's <c>Retry-After</c> when it gives one.
/// </summary>
internal static class BackupRetry
{
    /// <summary>Pacing when the service gives no usable <c>Retry-After</c>.</summary>
    internal static readonly TimeSpan[] TooManyRequestsDelays =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
    ];

    /// <summary>
    /// A <c>Retry-After</c> above this is clamped to it.
    /// </summary>
    internal static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(30);

    public static async Task<TResponse> WhenBusyAsync<TResponse>(
        Func<Task<TResponse>> send,
        TimeProvider timeProvider,
        CancellationToken cancellationToken)
        where TResponse : BackupResponse
    {
        var response = await send();

        // At most four sends in total: the first plus one retry per template entry, waiting 1, 2,
        // then 4 seconds without a hint.
        for (var retry = 0; retry < TooManyRequestsDelays.Length; retry++)
        {
            // Only the rate-limit answer is retried.
            if (response.Failure?.Error != BackupError.TooManyRequests)
            {
                return response;
            }

            // A negative Retry-After becomes zero and one above 30 seconds waits 30; for example
            // 90 seconds is waited as 30.
            var delay = response.Failure.RetryAfter is { } retryAfter
                ? TimeSpan.FromTicks(Math.Clamp(retryAfter.Ticks, 0, MaxRetryAfter.Ticks))
                : TooManyRequestsDelays[retry];

            // Waiting through the time provider lets tests advance time, and cancellation ends the
            // wait by throwing.
            await Task.Delay(delay, timeProvider, cancellationToken);
            response = await send();
        }

        // After the last retry the response is returned as is, even if it is still a rate-limit
        // refusal.
        return response;
    }
}
