namespace SimOs.Helper;

/// <summary>
/// The service calls that suspension needs, so they can be replaced in tests.
/// </summary>
internal interface IServiceControl
{
    ServiceRunState GetState(string serviceName);
    void Stop(string serviceName);
    void Start(string serviceName);
}

/// <summary>
/// Names go on the wire and into the suspension journal, so they must not change.
/// </summary>
internal enum ServiceRunState
{
    Running,
    Stopped,
    NotInstalled
}
