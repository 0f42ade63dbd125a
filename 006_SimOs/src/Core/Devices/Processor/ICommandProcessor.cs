namespace SimOs.Core.Devices.Processor;

/// <summary>
/// Accepts whole device commands; disposing it ends processing.
/// </summary>
public interface ICommandProcessor : IDisposable
{
    /// <summary>
    /// Queue the complete device command for processing.
    /// </summary>
    /// <returns>True when the payload was queued.</returns>
    bool QueueMessage(byte[] payload);
}
