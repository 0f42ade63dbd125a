using System.IO.Pipes;
using SimOs.Core.Dashboard.Isolation;

namespace SimOs.RenderWorker;

/// <summary>The worker's start: <c>SimOS.RenderWorker --pipe &lt;name&gt;</c>, as the host's launcher runs it.</summary>
internal static class Program {
  /// <summary>The host reads this code, before Ready, as a refused protocol version and does not relaunch.</summary>
  internal const int ExitProtocolRefused = 11;

  private const int ExitUsage = 2;
  private const int ExitNoHost = 3;

  /// <summary>The host waits as long for the connection.</summary>
  private const int ConnectTimeoutMilliseconds = 10000;

  public static int Main(string[] args) {
    if (args.Length != 2 || args[0] != "--pipe" || string.IsNullOrWhiteSpace(args[1])) {
      Console.Error.WriteLine("Usage: SimOS.RenderWorker --pipe <name>");
      return ExitUsage;
    }

    var pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut, PipeOptions.Asynchronous);
    try {
      pipe.Connect(ConnectTimeoutMilliseconds);
    } catch (Exception ex) when (ex is TimeoutException or IOException) {
      pipe.Dispose();
      return ExitNoHost;
    }

    // The host's messages are trusted: they are decoded with the trusted options and up to the
    // 64 MiB control limit.
    using var channel = new ControlChannel(pipe, RenderProtocol.TrustedOptions);
    using var server = new SlotServer(channel, new WorkerEnvironment());
    try {
      return server.Run();
    } catch (IOException) {
      // The host closed the pipe while a reply was being written: it is gone, so the worker ends
      // as it does on an orderly end of the pipe.
      return 0;
    }
  }
}
