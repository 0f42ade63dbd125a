/*
 * Lists eligible setup wheels and finds one by adapter id, with a nullable result.
 */
namespace SimOs.Core.Troubleshooting;

public interface ISetupWheelSource
{
    IReadOnlyList<ISetupWheel> GetEligibleWheels();
    ISetupWheel? Find(Guid adapterId);
}
