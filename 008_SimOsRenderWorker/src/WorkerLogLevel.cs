namespace SimOs.RenderWorker;

/// <summary>Severity of one worker diagnostic line, ordered so a threshold can be compared.</summary>
internal enum WorkerLogLevel {
  /// <summary>Detailed diagnostics for a developer.</summary>
  Debug = 1,
  /// <summary>Routine lifecycle events.</summary>
  Information = 2,
  /// <summary>Something recoverable went wrong and may recur.</summary>
  Warning = 3,
  /// <summary>An unexpected exception; investigate.</summary>
  Error = 4,
  /// <summary>An event that compromises the worker's ability to keep running.</summary>
  Critical = 5
}
