/*
 * Turns a HealthSnapshot into text in two forms: one key=value summary line and a multi-section
 * report. Format writes header and flag lines, then one aligned table per subsystem. Each *Rows
 * helper converts one sub-report into string rows, FormatTable measures the column widths, and
 * RenderRow pads each cell to its width. All numbers go through InvariantCulture, so the output
 * does not depend on the current culture. The class holds no mutable state, and each call builds
 * its strings from scratch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SimOs.Shared.Devices;

public static class HealthReportFormatter
{
    /// <summary>
    /// The watchdog flag is written as yes/no. expanderErrors sums every expander's Errors as long.
    /// expandersOffline counts expanders whose Offline value is nonzero, so Offline values 0, 2, 0,
    /// 1 give 2.
    /// </summary>
    public static string FormatSummary(HealthSnapshot snapshot) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "snapshot={0} uptimeMs={1} failedBoots={2} watchdogDegraded={3} ledMissedSlots={4} "
            + "missedFrames={5} i2cErrors={6} i2cTimeouts={7} ledTransportErrors={8} "
            + "expanderErrors={9} expandersOffline={10}",
            snapshot.Sequence,
            snapshot.SampledAtMilliseconds,
            snapshot.Tasks.FailedBoots,
            snapshot.Tasks.WatchdogDegraded ? "yes" : "no",
            snapshot.Tasks.LedMissedSlots,
            snapshot.Acquisition.MissedFrames,
            snapshot.I2c.Errors,
            snapshot.I2c.Timeouts,
            snapshot.Leds.Error,
            snapshot.Expanders.Sum(static expander => (long)expander.Errors),
            snapshot.Expanders.Count(static expander => expander.Offline != 0));

    public static string Format(HealthSnapshot snapshot)
    {
        // The list has thirteen entries: three text lines, then five tables, each preceded by an
        // empty string. The tables already contain newlines, so joining everything with newlines
        // leaves a blank line between sections.
        var lines = new List<string>(13)
        {
            string.Format(
                CultureInfo.InvariantCulture,
                "Health snapshot {0} at {1} ms",
                snapshot.Sequence,
                snapshot.SampledAtMilliseconds),
            string.Format(
                CultureInfo.InvariantCulture,
                "Failed boots: {0}  Watchdog degraded: {1}  LED missed slots: {2}",
                snapshot.Tasks.FailedBoots,
                snapshot.Tasks.WatchdogDegraded ? "yes" : "no",
                snapshot.Tasks.LedMissedSlots),
            string.Format(
                CultureInfo.InvariantCulture,
                "Settings migration pending: {0}",
                snapshot.Tasks.SettingsMigrationPending ? "yes" : "no"),
            string.Empty,
            FormatTable(
                ["Task", "Max heartbeat us", "Stack free words"],
                TaskRows(snapshot.Tasks)),
            string.Empty,
            FormatTable(["Acquisition", "Value"], AcquisitionRows(snapshot.Acquisition)),
            string.Empty,
            FormatTable(["I2C", "Value"], I2cRows(snapshot.I2c)),
            string.Empty,
            FormatTable(["LED transport", "Value"], LedRows(snapshot.Leds)),
            string.Empty,
            FormatTable(
                [
                    "Expander", "Errors", "Stale", "Stale us", "Offline", "Recovery tries", "Recovered",
                ],
                ExpanderRows(snapshot.Expanders)),
        };
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Row i reads index i of both HeartbeatMaxIntervalsMicroseconds and StackWordsFree, so both
    /// lists must hold at least six entries in this order. Any entries beyond the sixth are not
    /// shown.
    /// </summary>
    private static readonly string[] TaskNames = ["Usb", "Acquisition", "Input", "Supervisor", "Led", "Housekeeping"];

    private static List<string[]> TaskRows(HealthTaskReport tasks)
    {
        var rows = new List<string[]>();
        for (var index = 0; index < TaskNames.Length; index++)
        {
            rows.Add(
            [
                TaskNames[index],
                Text(tasks.HeartbeatMaxIntervalsMicroseconds[index]),
                Text(tasks.StackWordsFree[index]),
            ]);
        }

        return rows;
    }

    private static List<string[]> AcquisitionRows(HealthAcquisitionReport acquisition) =>
    [
        ["frames_started", Text(acquisition.FramesStarted)],
        ["frames_published", Text(acquisition.FramesPublished)],
        ["deadline_finalized", Text(acquisition.DeadlineFinalized)],
        ["missed_frames", Text(acquisition.MissedFrames)],
        ["late_sources", Text(acquisition.LateSources)],
        ["reused_values", Text(acquisition.ReusedValues)],
        ["rejected_requests", Text(acquisition.RejectedRequests)],
        ["worst_start_jitter_us", Text(acquisition.WorstStartJitterMicroseconds)],
        ["worst_completion_latency_us", Text(acquisition.WorstCompletionLatencyMicroseconds)],
    ];

    private static List<string[]> I2cRows(HealthI2cReport i2c) =>
    [
        ["accepted", Text(i2c.Accepted)],
        ["completed", Text(i2c.Completed)],
        ["errors", Text(i2c.Errors)],
        ["timeouts", Text(i2c.Timeouts)],
        ["recoveries", Text(i2c.Recoveries)],
        ["input_queue_high_water", Text(i2c.InputQueueHighWater)],
        ["storage_queue_high_water", Text(i2c.StorageQueueHighWater)],
        ["deadline_misses", Text(i2c.DeadlineMisses)],
        ["worst_start_latency_us", Text(i2c.WorstStartLatencyMicroseconds)],
    ];

    private static List<string[]> LedRows(HealthLedTransportReport leds) =>
    [
        ["sent", Text(leds.Sent)],
        ["reuse", Text(leds.Reuse)],
        ["drop", Text(leds.Drop)],
        ["busy", Text(leds.Busy)],
        ["overrun", Text(leds.Overrun)],
        ["error", Text(leds.Error)],
    ];

    private static List<string[]> ExpanderRows(IReadOnlyList<HealthExpanderReport> expanders)
    {
        var rows = new List<string[]>();
        for (var index = 0; index < expanders.Count; index++)
        {
            var expander = expanders[index];
            // The expander's position in the list serves as its label, so rows are numbered 0, 1,
            // 2 and so on.
            rows.Add(
            [
                Text(index),
                Text(expander.Errors),
                Text(expander.Stale),
                Text(expander.StaleMicroseconds),
                Text(expander.Offline),
                Text(expander.RecoveryAttempts),
                Text(expander.Recovered),
            ]);
        }

        return rows;
    }

    private static string FormatTable(
        IReadOnlyList<string> headers,
        IReadOnlyList<string[]> rows)
    {
        // Each column starts at its header's length and widens to its longest cell. For example,
        // header "Value" (5) with cells "12" and "1234567" gives width 7.
        var widths = new int[headers.Count];
        for (var index = 0; index < headers.Count; index++)
        {
            widths[index] = headers[index].Length;
        }

        foreach (var row in rows)
        {
            // This loop indexes by header count, while RenderRow indexes widths by the row's own
            // length. Every row must therefore have exactly as many cells as there are headers.
            for (var index = 0; index < headers.Count; index++)
            {
                widths[index] = Math.Max(widths[index], row[index].Length);
            }
        }

        // A row of dashes with the same widths underlines the header. With no data rows, the table
        // is just these two lines.
        List<string> lines =
        [
            RenderRow(headers, widths),
            RenderRow(DashRow(widths), widths),
        ];
        foreach (var row in rows)
        {
            lines.Add(RenderRow(row, widths));
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string RenderRow(
        IReadOnlyList<string> row,
        IReadOnlyList<int> widths)
    {
        var parts = new string[row.Count];
        for (var index = 0; index < row.Count; index++)
        {
            // Every cell is padded, the last one included, so lines can end in spaces. Continuing
            // the example above, "12" becomes "12" plus five spaces. Columns are then separated by
            // two spaces.
            parts[index] = row[index].PadRight(widths[index]);
        }

        return string.Join("  ", parts);
    }

    private static string[] DashRow(
        IReadOnlyList<int> widths)
    {
        var parts = new string[widths.Count];
        for (var index = 0; index < widths.Count; index++)
        {
            // A zero width would produce an empty string, but headers in this class are never
            // empty, so every column gets at least one dash.
            parts[index] = new string('-', widths[index]);
        }

        return parts;
    }

    /// <summary>
    /// These overloads cover the uint, ushort and int values in the reports. The int overload
    /// formats the expander index.
    /// </summary>
    private static string Text(uint value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Text(ushort value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
}
