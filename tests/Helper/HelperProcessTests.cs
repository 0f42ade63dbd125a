using System.Diagnostics;
using System.IO.Pipes;
using SimOs.Shared;

namespace SimOs.Tests.Helper;

public class HelperProcessTests
{
    [Fact]
    public async Task The_helper_refuses_a_client_it_cannot_verify_and_exits_with_the_refusal_code()
    {
        var pipeName = $"simos-helper-test-{Guid.NewGuid():N}";
        var documents = Directory.CreateTempSubdirectory().FullName;
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "SimOS.Helper.exe" : "SimOS.Helper");
        using var helper = Process.Start(exe, ["--pipe", pipeName, "--documents", documents]);
        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
        {
            await pipe.ConnectAsync(10000);
            Assert.True(helper.WaitForExit(10000));
        }

        Assert.Equal(HelperExitCodes.ServerVerificationRefused, helper.ExitCode);
        Assert.Contains("event=peer-refused", File.ReadAllText(Path.Combine(documents, "IXTADOR simOS", "Logs", "Helper", "helper-audit.log")));
        Directory.Delete(documents, true);
    }
}
