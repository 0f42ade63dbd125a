/*
 * Runs an async operation repeatedly until it succeeds or the attempt budget runs out, waiting a
 * fixed delay between attempts. Only exceptions of the chosen type are retried; any other
 * propagates at once, and the last caught one is rethrown when the attempts are used up.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using SimOs.Core.Logging;

namespace SimOs.Core
{
    [SuppressMessage("Performance", "CA1848:Use the LoggerMessage delegates", Justification = "Logging happens once per retry attempt; the source-generated LoggerMessage delegate API has no equivalent for an unstructured debug-level trace.")]
    public class RetryHelper
    {
        private readonly ILoggerAdapter<RetryHelper> _logger;

        public RetryHelper(ILoggerAdapter<RetryHelper> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Retries on every exception type.
        /// </summary>
        public async Task RetryOnExceptionAsync(int times, TimeSpan delay, Func<Task> operation)
        {
            await RetryOnExceptionAsync<Exception>(times, delay, operation);
        }

        public async Task RetryOnExceptionAsync<TException>(int times, TimeSpan delay, Func<Task> operation) where TException : Exception
        {
            if (times <= 0) throw new ArgumentOutOfRangeException(nameof(times), "Times must be greater than 0");
            if (operation == null) throw new ArgumentNullException(nameof(operation));

            var attempts = 0;
            // times counts total attempts, not retries: with times 3 the operation runs at most
            // three times, sleeping delay twice, and the third failure is rethrown.
            do
            {
                try
                {
                    attempts++;
                    await operation();
                    break;
                }
                catch (TException ex)
                {
                    // throw; keeps the original stack trace of the final failure.
                    if (attempts >= times)
                        throw;

                    await CreateDelayForException(times, attempts, delay, ex);
                }
            } while (true);
        }

        private Task CreateDelayForException(int times, int attempts, TimeSpan delay, Exception ex)
        {
            _logger.LogDebug(string.Empty);
            return Task.Delay(delay);
        }
    }
}
