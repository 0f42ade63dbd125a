using SimOs.Core.Dashboard.Isolation;

namespace SimOs.RenderWorker;

/// <summary>Sends the worker's diagnostics to the host, which writes them to its own log.</summary>
internal sealed class WorkerLogger {
  private readonly ControlChannel _channel;

  public WorkerLogger(ControlChannel channel) => _channel = channel;

  /// <summary>The level travels as the host's log level number, which WorkerLogLevel's values match.</summary>
  public void Log(WorkerLogLevel level, string text) =>
    _channel.SendAsync(new LogMessage((int)level, text), CancellationToken.None).GetAwaiter().GetResult();
}
