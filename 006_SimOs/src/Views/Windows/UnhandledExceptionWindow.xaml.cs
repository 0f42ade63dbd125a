/*
 * Shows an unhandled exception's full text and lets the user copy it, close the window or restart
 * the program. The constructor stores the exception text in a bindable property, then sets up the
 * info bar. If no report was sent, the bar switches straight to the reports-off notice. Otherwise,
 * when a turn-off callback is given, the bar gets an action button that runs the callback and then
 * switches to that same notice. Restart starts the current executable again with arguments built
 * from the current command line and process id, and closes the window and shuts down the
 * application only if starting the process does not throw.
 */
using System;
using System.Diagnostics;
using System.Windows;

using CommunityToolkit.Mvvm.Input;

using Sentry;

using SimOs.Core.Diagnostics;
using SimOs.Resources.Strings;

using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

public partial class UnhandledExceptionWindow : FluentWindow
{
    public static readonly DependencyProperty ExceptionDetailsProperty = DependencyProperty.Register(
        nameof(ExceptionDetails), typeof(string), typeof(UnhandledExceptionWindow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Kept in a field so the info bar's command can still reach the caller's callback after the
    /// constructor returns.
    /// </summary>
    private readonly Action? _turnOffReports;

    /// <param name="reportSent">
    ///     Whether a report of the exception was sent; when it was not, the reports-off notice is shown.
    /// </param>
    /// <param name="turnOffReports">
    ///     Invoked when the user chooses to turn reports off.
    /// </param>
    public UnhandledExceptionWindow(Exception exception, bool reportSent = true, Action? turnOffReports = null)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ExceptionDetails = exception.ToString();
        _turnOffReports = turnOffReports;

        // The info bar is touched only after this call, because ReportSentInfoBar is assigned by
        // InitializeComponent.
        InitializeComponent();

        if (!reportSent)
        {
            ShowReportsOff();
            return;
        }

        if (turnOffReports is not null)
        {
            ReportSentInfoBar.ActionButtonText = CrashStrings.Crash_ReportSent_TurnOff;
            ReportSentInfoBar.ActionButtonCommand = new RelayCommand(TurnOffReports);
        }
    }

    public string ExceptionDetails
    {
        get => (string)GetValue(ExceptionDetailsProperty);
        private set => SetValue(ExceptionDetailsProperty, value);
    }

    private void TurnOffReports()
    {
        _turnOffReports?.Invoke();
        ShowReportsOff();
    }

    private void ShowReportsOff()
    {
        ReportSentInfoBar.Title = CrashStrings.Crash_ReportsOff_Title;
        ReportSentInfoBar.Message = CrashStrings.Crash_ReportsOff_Message;
        // Clears the turn-off action set up in the constructor, so the reports-off notice carries
        // no button text or command.
        ReportSentInfoBar.ActionButtonText = null;
        ReportSentInfoBar.ActionButtonCommand = null;
    }

    private void CopyButtonOnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(ExceptionDetails);
        }
        catch (Exception)
        {
        }
    }

    private void CloseButtonOnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void RestartButtonOnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Environment.ProcessPath can be null, so the resource assembly's location is used as
            // the executable path instead.
            ProcessStartInfo info = new(Environment.ProcessPath ?? Application.ResourceAssembly.Location)
            {
                UseShellExecute = false
            };
            foreach (string argument in SafeStartCommandLine.BuildCrashRestartArguments(
                         Environment.GetCommandLineArgs(), Environment.ProcessId))
            {
                info.ArgumentList.Add(argument);
            }

            using Process? process = Process.Start(info);
        }
        catch (Exception exception)
        {
            // If starting the process fails, the exception is sent to Sentry and the window stays
            // open with DialogResult unset.
            SentrySdk.CaptureException(exception);
            return;
        }

        DialogResult = true;
        Close();
        Application.Current?.Shutdown();
    }
}
