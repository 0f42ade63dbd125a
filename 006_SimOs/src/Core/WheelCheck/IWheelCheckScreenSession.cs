namespace SimOs.Core.WheelCheck;

/// <summary>
///     Holds the wheel entered into its test pattern for one check.
/// </summary>
public interface IWheelCheckScreenSession : IAsyncDisposable
{
    /// <summary>Raised when the wheel reports a touch.</summary>
    event EventHandler Touched;
}
