using SimOs.Display.Contracts;

namespace SimOs.Tests.DisplayContracts;

public class VoCoreFeatureGateTests
{
    [Fact]
    public void Screen_gate_comes_before_firmware_and_floors_are_per_feature()
    {
        Assert.Equal(VoCoreFeatureStatus.ScreenUnsupported, VoCoreFeatureGate.Evaluate(VoCoreFeature.Mjpeg, null, false));
        Assert.Equal(VoCoreFeatureStatus.FirmwareUnknown, VoCoreFeatureGate.Evaluate(VoCoreFeature.Mjpeg, null, true));
        Assert.Equal(VoCoreFeatureStatus.Available, VoCoreFeatureGate.Evaluate(VoCoreFeature.Lz4, new Version(0, 23), true));
        Assert.Equal(VoCoreFeatureStatus.FirmwareTooOld, VoCoreFeatureGate.Evaluate(VoCoreFeature.Lz4OnTenInchPanel, new Version(0, 23), true));
    }
}
