namespace SimOs.Core.CrashHandling;

/// <summary>
/// Sends a dispatcher exception to the crash window when it is fatal, and to a notice otherwise.
/// </summary>
public static class CrashExceptionRouter
{
    public static void Route(Exception exception, Action<Exception> showFatal, Action<Exception> showNonFatal)
    {
        if (CrashSeverityClassifier.Classify(exception) == CrashSeverity.NonFatal)
        {
            showNonFatal(exception);
            return;
        }

        showFatal(exception);
    }
}
