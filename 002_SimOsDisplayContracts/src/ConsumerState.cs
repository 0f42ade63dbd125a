namespace SimOs.Display.Contracts;

/// <summary>
/// Values of the consumer state field in the shared frame header.
/// </summary>
public static class ConsumerState
{
    /// <summary>
    /// These values are written into the shared header, so both processes must keep the same
    /// numbers.
    /// </summary>
    public const int NotConnected = 0;
    public const int Connected = 1;
    public const int Disconnecting = 2;
}
