namespace SimOs.Display.Contracts;

/// <summary>
/// Values of the producer state field in the shared frame header.
/// </summary>
public static class ProducerState
{
    /// <summary>
    /// These values are shared across processes through the header, so the numbers must not be
    /// changed.
    /// </summary>
    public const int Stopped = 0;
    public const int Running = 1;
    public const int ShuttingDown = 2;
}
