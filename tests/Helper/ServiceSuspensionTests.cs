using SimOs.Helper;

namespace SimOs.Tests.Helper;

public class ServiceSuspensionTests : IDisposable
{
    private sealed class Services : IServiceControl
    {
        public readonly Dictionary<string, ServiceRunState> States = new(StringComparer.OrdinalIgnoreCase);
        public ServiceRunState GetState(string serviceName) => States.GetValueOrDefault(serviceName, ServiceRunState.NotInstalled);
        public void Stop(string serviceName) => States[serviceName] = ServiceRunState.Stopped;
        public void Start(string serviceName) => States[serviceName] = ServiceRunState.Running;
    }

    private readonly string _journal = Path.Combine(Path.GetTempPath(), $"suspension-{Guid.NewGuid():N}.json");
    private readonly Services _services = new();

    public void Dispose() => File.Delete(_journal);

    [Fact]
    public void Suspend_stops_and_journals_an_allowed_service_and_restore_starts_it_again()
    {
        _services.States["tmInstall"] = ServiceRunState.Running;
        var manager = new ServiceSuspensionManager(_services, _journal, _ => { }, 1234);

        Assert.Equal(new ServiceSuspensionOutcome(true, 0, "Running"), manager.Suspend("tmInstall"));
        Assert.Equal(ServiceRunState.Stopped, _services.States["tmInstall"]);
        Assert.Contains("\"tmInstall\"", File.ReadAllText(_journal));

        Assert.Equal(new ServiceSuspensionOutcome(true, 0, "Running"), manager.Restore("tmInstall"));
        Assert.Equal(ServiceRunState.Running, _services.States["tmInstall"]);
        Assert.False(File.Exists(_journal));
    }

    [Fact]
    public void A_service_outside_the_allowlist_is_refused_untouched()
    {
        _services.States["Spooler"] = ServiceRunState.Running;
        var manager = new ServiceSuspensionManager(_services, _journal, _ => { }, 1234);

        Assert.Equal(5, manager.Suspend("Spooler").ErrorCode);
        Assert.Equal(ServiceRunState.Running, _services.States["Spooler"]);
    }

    [Fact]
    public void Recovery_starts_what_a_dead_helper_left_stopped_and_leaves_a_live_helpers_journal()
    {
        File.WriteAllText(_journal, """{"helperProcessId":999999,"entries":[{"service":"tmInstall","priorState":"Running"}]}""");
        _services.States["tmInstall"] = ServiceRunState.Stopped;

        Assert.Equal(0, new ServiceSuspensionManager(_services, _journal, _ => { }, 1, _ => true).RecoverAbandonedSuspensions());
        Assert.True(File.Exists(_journal));

        Assert.Equal(1, new ServiceSuspensionManager(_services, _journal, _ => { }, 1, _ => false).RecoverAbandonedSuspensions());
        Assert.Equal(ServiceRunState.Running, _services.States["tmInstall"]);
        Assert.False(File.Exists(_journal));
    }
}
