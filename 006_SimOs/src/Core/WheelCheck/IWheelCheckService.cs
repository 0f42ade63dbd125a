/*
 * Declares wheel check entry points: the record writer, probing LED access, creating a run for an
 * audience, and a per-adapter open request that can later be taken.
 */
using SimOs.Core.Devices.Core;

namespace SimOs.Core.WheelCheck;

public interface IWheelCheckService
{
    IWheelCheckRecordWriter Records { get; }

    WheelCheckLedAccess ProbeLedAccess(IUsbDeviceAdapter adapter);

    WheelCheckRun CreateRun(IUsbDeviceAdapter adapter, WheelCheckAudience audience, bool closeSimHub,
        TimeSpan? frameInterval = null);

    void RequestOpen(Guid adapterId);

    bool TryTakeOpenRequest(Guid adapterId);
}
