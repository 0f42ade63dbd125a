/*
 * Disposable source of Changed notifications; Start begins the watching.
 */
namespace SimOs.BrabeTec;

public interface ISerialPortWatcher : IDisposable
{
    event EventHandler? Changed;

    void Start();
}
