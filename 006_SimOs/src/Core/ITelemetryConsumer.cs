/*
 * Starts consuming items, handing each one to an asynchronous callback.
 */
using System;
using System.Threading.Tasks;

namespace SimOs.Core;

internal interface ITelemetryConsumer<T>
{
    Task StartAsync(Func<T, Task> processItemAsync);
}
