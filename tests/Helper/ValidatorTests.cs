using SimOs.Helper;
using SimOs.Helper.Security;

namespace SimOs.Tests.Helper;

public class ValidatorTests
{
    [Fact]
    public void Each_validator_refuses_what_its_rules_refuse()
    {
        var file = Path.GetTempFileName();
        var inf = Path.ChangeExtension(file, ".inf");
        var exe = Path.ChangeExtension(file, ".exe");
        File.WriteAllText(inf, "x");
        File.WriteAllText(exe, "x");
        try
        {
            Assert.True(HardwareIdValidator.Validate(@"USB\VID_0483&PID_DF11").IsValid);
            Assert.False(HardwareIdValidator.Validate(@"USB\VID_0483&PID_DF11&REV_0200").IsValid);
            Assert.False(PathValidator.ValidateInfPath(inf).IsValid);
            Assert.False(PathValidator.ValidateInstallerPath(exe).IsValid);
            Assert.True(InstallerVerifier.ValidateArgs("/S").Valid);
            Assert.False(InstallerVerifier.ValidateArgs("/S /D=C:\\Evil").Valid);
            Assert.Equal("SHA-256 mismatch", InstallerVerifier.VerifyHash(exe, new string('0', 64)).Reason);
            Assert.Contains("not in the trusted manifest", InstallerVerifier.VerifyInstallerAuthenticity(exe).Reason);
            Assert.Contains("not in the trusted manifest", HelperCommandDispatcher.ValidateCopyFile(exe, exe).Error);
        }
        finally
        {
            File.Delete(file);
            File.Delete(inf);
            File.Delete(exe);
        }
    }
}
