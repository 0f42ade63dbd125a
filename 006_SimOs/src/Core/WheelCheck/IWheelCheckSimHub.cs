/*
 * Declares querying, closing and restarting SimHub; Close reports its outcome as a bool.
 */
namespace SimOs.Core.WheelCheck;

public interface IWheelCheckSimHub
{
    bool IsRunning();

    bool Close();

    void Restart();
}
