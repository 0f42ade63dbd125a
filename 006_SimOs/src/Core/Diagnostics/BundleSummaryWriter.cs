/*
 * Turns a BundleInventory into the plain-text summary of a diagnostic bundle. Write is the public
 * entry point. It appends an optional pre-release banner and a header, then the sections in a
 * fixed order: PREVIOUS RUN (only when a previous-run report exists), DEVICES NOW, INCLUDED,
 * RETENTION and OMITTED. Every section writes into the one StringBuilder that Write creates.
 * Helpers either append lines directly or return a description string that AppendEntry places
 * after a padded name column. Numbers and dates are formatted with the invariant culture, and most
 * timestamps are converted to the machine's local time zone first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SimOs.Core.Diagnostics
{
    public static class BundleSummaryWriter
    {
        /// <summary>
        /// Minute precision on a 24-hour clock. It is shared by the Created line, the previous-run
        /// start and FormatLocal.
        /// </summary>
        private const string TimestampFormat = "yyyy-MM-dd HH:mm";
        /// <summary>
        /// Matched with an ordinal Contains, so the text may appear anywhere in the report, but
        /// case must match exactly.
        /// </summary>
        private const string StackOverflowReportStart = "Stack overflow.";

        /// <summary>
        /// Throws ArgumentNullException for a null inventory. Section order here is the order a
        /// reader sees, and DescribeHowTheLastRunEnded refers to PREVIOUS RUN as being "above".
        /// </summary>
        public static string Write(BundleInventory inventory)
        {
            ArgumentNullException.ThrowIfNull(inventory);

            StringBuilder builder = new();
            // Both null and empty skip the banner. When present it is the very first line, ahead
            // of the title.
            if (!string.IsNullOrEmpty(inventory.PreReleaseSummary))
            {
                builder.AppendLine(CultureInfo.InvariantCulture, $"PRE-RELEASE BUILD: {inventory.PreReleaseSummary}");
            }

            builder.AppendLine("IXTADOR simOS diagnostic bundle");
            // CreatedAt is formatted as it is, with no ToLocalTime call, unlike the previous-run
            // start and the FormatLocal timestamps.
            builder.AppendLine(CultureInfo.InvariantCulture, $"Created      {inventory.CreatedAt.ToString(TimestampFormat, CultureInfo.InvariantCulture)}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"App version  {inventory.AppVersion}");
            builder.AppendLine();
            builder.AppendLine("This is a whole-application capture. It covers every device, not only the one that was");
            builder.AppendLine("on screen when it was exported, so one bundle is enough for any problem.");
            builder.AppendLine();

            // The PREVIOUS RUN section disappears entirely, heading included, when PreviousRun is
            // null. DEVICES NOW always prints its heading.
            AppendPreviousRun(builder, inventory.PreviousRun, inventory.PreviousRunFatalErrorReport);
            AppendDevicesNow(builder, inventory.LiveDevices);
            AppendContents(builder, inventory);
            AppendRetention(builder, inventory);
            AppendOmissions(builder, inventory);

            return builder.ToString();
        }

        /// <summary>
        /// Writes one INCLUDED row per bundle path in a fixed order. Each description reflects the
        /// inventory's counts, or "Not present" / "Not captured" when that content is missing.
        /// </summary>
        private static void AppendContents(StringBuilder builder, BundleInventory inventory)
        {
            builder.AppendLine("INCLUDED");
            AppendEntry(builder, "system-info.json", "Hardware, Windows release, .NET runtime, and app paths");
            AppendEntry(builder, "driver-conflicts.json", "Conflicting driver services and installed STM packages");
            AppendEntry(builder, "component-status.json", "Component status checks");
            // The node count is printed raw, not through Count, so the noun is never adjusted for
            // a count of one.
            AppendEntry(builder, "usb-tree.json, usb-tree.txt", $"Full USB device tree ({inventory.UsbNodeCount} nodes)");
            AppendEntry(builder, "windows/", DescribeWindows(inventory));
            AppendEntry(builder, "logs/IXTADOR simOS.log", inventory.LiveLogIncluded ? "Current session log" : "Not present");
            AppendEntry(builder, "logs/fatal-errors*.log", DescribeFatalErrorLogs(inventory.FatalErrorLogs));
            AppendEntry(builder, "logs/archive/", DescribeArchivedLogs(inventory.ArchivedLogs));
            AppendEntry(builder, "installer/", DescribeInstallerLogs(inventory.InstallerLogs));
            AppendEntry(builder, "logs/helper/", $"Elevated helper audit log ({Count(inventory.HelperLogCount, "file")})");
            AppendEntry(builder, "devices/", $"Saved device records ({Count(inventory.DeviceCount, "file")})");
            AppendEntry(builder, "devices/live-devices.json", DescribeLiveDevices(inventory.LiveDevices));
            // These two calls can emit several rows each, unlike the single-row AppendEntry calls
            // around them.
            AppendLegacyEepromDumps(builder, inventory.LegacyEepromDumps);
            AppendAnalogSignals(builder, inventory.AnalogSignals);
            // When configuration is absent, ConfigurationIssue is shown if it is non-null; only a
            // null issue falls back to "Not present".
            AppendEntry(builder, "configuration/userConfiguration.json", inventory.ConfigurationIncluded ? "Application configuration" : (inventory.ConfigurationIssue ?? "Not present"));
            AppendEntry(builder, "profiles/", $"LED profiles ({Count(inventory.ProfileCount, "file")})");
            AppendEntry(builder, "crash-dumps/", DescribeCrashDumps(inventory));
            builder.AppendLine();
        }

        /// <summary>
        /// The first line gets the path label. Every further line is written with an empty name,
        /// which AppendEntry pads to 28 spaces, so the continuation rows line up under the
        /// description column. For example, three lines give one labelled row and two indented
        /// rows. A null or empty list gives a single placeholder row.
        /// </summary>
        private static void AppendLegacyEepromDumps(StringBuilder builder, IReadOnlyList<string> lines)
        {
            if (lines is null || lines.Count == 0)
            {
                AppendEntry(builder, "devices/eeprom-legacy-*", "No connected 2.x wheel");
                return;
            }
            AppendEntry(builder, "devices/eeprom-legacy-*", lines[0]);
            foreach (string line in lines.Skip(1))
            {
                AppendEntry(builder, string.Empty, line);
            }
        }

        /// <summary>
        /// Same layout as the legacy EEPROM rows: the first line is labelled, later lines are
        /// indented continuations, and a null or empty list gets one placeholder.
        /// </summary>
        private static void AppendAnalogSignals(StringBuilder builder, IReadOnlyList<string> lines)
        {
            if (lines is null || lines.Count == 0)
            {
                AppendEntry(builder, "devices/analog-signal-*", "No paddle or clutch signal recorded");
                return;
            }
            AppendEntry(builder, "devices/analog-signal-*", lines[0]);
            foreach (string line in lines.Skip(1))
            {
                AppendEntry(builder, string.Empty, line);
            }
        }

        /// <summary>
        /// Only the two day windows are read from DiagnosticRetentionPolicy, printed with a "0"
        /// format so fractional days round to a whole number. The dump counts and byte sizes are
        /// literal values in this method.
        /// </summary>
        private static void AppendRetention(StringBuilder builder, BundleInventory inventory)
        {
            builder.AppendLine("RETENTION");
            builder.AppendLine(CultureInfo.InvariantCulture, $"  Crash dumps on disk    newest {5}, deleted after {DiagnosticRetentionPolicy.CrashDumpDiskWindow.TotalDays:0} days");
            builder.AppendLine(CultureInfo.InvariantCulture, $"  Crash dump folder      {inventory.CrashDumpDirectory}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"  Windows dump folder    {DescribeWerDumpDirectory(inventory.WerDumpDirectory)}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"  Crash dumps carried    newest {1}, up to {FormatSize(67108864L)} each");
            builder.AppendLine(CultureInfo.InvariantCulture, $"  Logs carried           {DiagnosticRetentionPolicy.ArchivedLogBundleWindow.TotalDays:0} days, up to {FormatSize(20971520L)} total");
            builder.AppendLine();
        }

        /// <summary>
        /// Prints "Nothing" only when all three sources are empty; otherwise it writes one
        /// paragraph per non-empty source. Only crash dumps are listed file by file; archived logs
        /// and windows are reported as counts. Unlike the other sections, this one adds no trailing
        /// blank line.
        /// </summary>
        private static void AppendOmissions(StringBuilder builder, BundleInventory inventory)
        {
            builder.AppendLine("OMITTED");
            if (inventory.CrashDumps.Omitted.Count == 0
                && inventory.ArchivedLogs.Omitted.Count == 0
                && inventory.WindowsSkipped == 0)
            {
                builder.AppendLine("  Nothing. Everything on disk is in this bundle.");
                return;
            }
            if (inventory.CrashDumps.Omitted.Count > 0)
            {
                builder.AppendLine(CultureInfo.InvariantCulture, $"  {Count(inventory.CrashDumps.Omitted.Count, "older crash dump")}, still on disk at:");
                foreach (DiagnosticFileEntry entry in inventory.CrashDumps.Omitted)
                {
                    // Each omitted dump shows its full path, its write time in local time and a
                    // human-readable size, so it can be found on disk.
                    builder.AppendLine(CultureInfo.InvariantCulture, $"    {entry.Path}  {FormatLocal(entry.WrittenUtc)}  {FormatSize(entry.SizeBytes)}");
                }
            }
            if (inventory.ArchivedLogs.Omitted.Count > 0)
            {
                builder.AppendLine(CultureInfo.InvariantCulture, $"  {Count(inventory.ArchivedLogs.Omitted.Count, "archived log rotation")} outside the window or over the size budget.");
            }
            if (inventory.WindowsSkipped > 0)
            {
                builder.AppendLine(CultureInfo.InvariantCulture, $"  {Count(inventory.WindowsSkipped, "window")} not captured. See windows/manifest.json.");
            }
        }

        /// <summary>
        /// Internal, and unlike the private helpers it checks builder for null. A null previousRun
        /// appends nothing at all. fatalErrorReport is optional and is only searched for the
        /// stack-overflow marker.
        /// </summary>
        internal static void AppendPreviousRun(StringBuilder builder, PreviousRunReport? previousRun, string? fatalErrorReport = null)
        {
            ArgumentNullException.ThrowIfNull(builder);
            if (previousRun is null)
            {
                return;
            }

            builder.AppendLine($"PREVIOUS RUN");
            builder.AppendLine(CultureInfo.InvariantCulture, $"  {previousRun.Describe()}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"  Started      {previousRun.StartedAt.ToLocalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture)}");

            // With a null report the ?. yields null, and comparing that with true is false, so the
            // stack-overflow line is skipped.
            if (fatalErrorReport?.Contains(StackOverflowReportStart, StringComparison.Ordinal) == true)
            {
                builder.AppendLine("  Ended with a stack overflow; the runtime's report is in logs/fatal-errors*.log");
            }

            // With no Windows events the section ends with a closing sentence and its own blank
            // line. Otherwise each event's Describe text is listed, followed by one blank line.
            if (previousRun.WindowsEvents.Count == 0)
            {
                builder.AppendLine("  The Windows Application log named no crash for it.");
                builder.AppendLine();
                return;
            }

            builder.AppendLine("  Windows Application log:");
            foreach (CrashEventRecord record in previousRun.WindowsEvents)
            {
                builder.AppendLine(CultureInfo.InvariantCulture, $"    {record.Describe()}");
            }
            builder.AppendLine();
        }

        /// <summary>
        /// Always writes the heading. Three early exits each add their own trailing blank line: a
        /// null report, a recorded capture failure, and an empty device list. Otherwise it writes
        /// one line per device, and managed devices can get extra indented detail lines.
        /// </summary>
        internal static void AppendDevicesNow(StringBuilder builder, Models.LiveDeviceReport? liveDevices)
        {
            builder.AppendLine("DEVICES NOW");
            if (liveDevices is null)
            {
                builder.AppendLine("  Not captured. The device list was not available to the export.");
                builder.AppendLine();
                return;
            }
            // The type pattern matches only a non-null string, so a null CaptureFailure falls
            // through to the device list.
            if (liveDevices.CaptureFailure is string failure)
            {
                builder.AppendLine(CultureInfo.InvariantCulture, $"  Not captured. Reading the device list failed: {failure}");
                builder.AppendLine();
                return;
            }
            if (liveDevices.Devices.Count == 0)
            {
                builder.AppendLine("  No device is connected or remembered.");
                builder.AppendLine();
                return;
            }

            foreach (Models.LiveDeviceRecord device in liveDevices.Devices)
            {
                // Unmanaged devices get a four-space indent and no detail lines. Managed lines
                // start with two spaces, the flag and a space, which is also four characters, so
                // ConnectionState (left-aligned in 22 characters) lines up in both kinds.
                if (!device.Managed)
                {
                    builder.AppendLine(CultureInfo.InvariantCulture, $"    {device.ConnectionState,-22} {device.Name}; {device.UsbIds}; serial {device.SerialNumber ?? "(none)"}");
                    continue;
                }

                bool outsideAppMode = IsOutsideAppMode(device);
                // "!" marks a device that IsOutsideAppMode flags. DescribeLiveDevices counts the
                // same condition, so its number equals the count of "!" lines.
                string flag = outsideAppMode ? "!" : " ";
                string wheel = device.WheelName ?? device.RememberedWheelType ?? "unknown wheel";
                // A user-assigned name wins only if it is non-empty; an empty string falls back to
                // Name, then to "Unnamed device". The wheel label falls back from WheelName to
                // RememberedWheelType to "unknown wheel".
                string name = device.UserAssignedName is { Length: > 0 } userName
                    ? $"{userName} ({wheel})"
                    : $"{device.Name ?? "Unnamed device"} ({wheel})";
                string firmware = device.FirmwareVersion is { Length: > 0 } version
                    ? $"firmware {version}"
                    : "firmware not reported";
                // Any non-null PersistentId counts as a record. There is no emptiness check here,
                // unlike the string fields around it.
                string record = device.PersistentId is { } id
                    ? $"record {id}"
                    : "no record";
                // The segment carries its own "; " separator, so when there is no body serial it
                // vanishes without leaving an empty field.
                string bodySerial = device.BodySerial is { Length: > 0 } body
                    ? "; body serial " + body
                    : string.Empty;
                builder.AppendLine(CultureInfo.InvariantCulture, $"  {flag} {device.ConnectionState,-22} {name}; serial {device.SerialNumber ?? "(none)"}{bodySerial}; {firmware}; {record}");

                if (device.Recovery is { } recoveryReport)
                {
                    builder.AppendLine(CultureInfo.InvariantCulture, $"      Recovery image answered: {DescribeRecovery(recoveryReport)}");
                }

                if (device.IoHealth is { } ioHealth)
                {
                    builder.AppendLine(CultureInfo.InvariantCulture, $"      Io health: {DescribeIoHealth(ioHealth)}");
                }

                // Correlation details appear when the device is flagged, or when the match method
                // is anything other than the exact, case-sensitive string "serial". Alternatives
                // are listed only under that same condition.
                if (outsideAppMode || device.Correlation.Method != "serial")
                {
                    builder.AppendLine(CultureInfo.InvariantCulture, $"      Matched by {device.Correlation.Method}: {device.Correlation.Evidence}");
                    foreach (string alternative in device.Correlation.Alternatives)
                    {
                        builder.AppendLine(CultureInfo.InvariantCulture, $"      Also fits: {alternative}");
                    }
                }
            }
            builder.AppendLine();
        }

        /// <summary>
        /// Builds eight fields in a fixed order, each either reported or given a "not reported"
        /// fallback, and joins them with "; ". A null Crash means not reported, while a Crash whose
        /// Valid is false reads as "no crash record".
        /// </summary>
        private static string DescribeRecovery(SimOs.Core.Devices.Adapters.RecoveryWheelReport recovery)
        {
            string boot = recovery.BootReason is { } reason
                ? "in recovery because " + DescribeBootReason(reason)
                : "recovery reason not reported";
            string firmware = recovery.FirmwareVersion is { } version
                ? $"firmware {version}"
                : "firmware not reported";
            string build = recovery.BuildId is { Length: > 0 } buildId
                ? "build " + buildId
                : "build not reported";
            string reset = recovery.ResetReason is { } resetReason
                ? $"reset cause {resetReason}"
                : "reset cause not reported";
            string failures = recovery.FailedBoots is { } boots
                ? $"failed boots {boots}"
                : "failed boots not reported";
            // The nullable bool has three outcomes: null means not reported, true means migration
            // is pending, false means migrated.
            string migration = recovery.SettingsMigrationPending is { } pending
                ? (pending ? "legacy settings not yet migrated" : "settings migrated")
                : "settings migration not reported";
            string crash = recovery.Crash is null
                ? "crash record not reported"
                : recovery.Crash.Valid ? "crash record retained" : "no crash record";
            // Only a count is printed here; the EEPROM region contents are pointed to in
            // live-devices.json.
            string eeprom = recovery.Eeprom.Count > 0
                ? $"{recovery.Eeprom.Count} EEPROM regions in devices/live-devices.json"
                : "EEPROM not read";
            return string.Join("; ", boot, firmware, build, reset, failures, migration, crash, eeprom);
        }

        /// <summary>
        /// When HasInputDiagnostics is false, only that one sentence is returned and none of the
        /// other fields are read.
        /// </summary>
        private static string DescribeIoHealth(SimOs.Shared.Devices.IoHealthReport ioHealth)
        {
            if (!ioHealth.HasInputDiagnostics)
            {
                return "the wheel has no input diagnostics";
            }

            // A SecondsSinceRecovery of exactly 255 prints "none recent" and leaves out the
            // status. Any other value, including 0, prints the age and status. For example, count
            // 3 and seconds 12 give "3 recoveries, last 12s ago (status …)".
            string age = ioHealth.SecondsSinceRecovery == 255
                ? $"{ioHealth.RecoveryCount} recoveries, none recent"
                : $"{ioHealth.RecoveryCount} recoveries, last {ioHealth.SecondsSinceRecovery}s ago (status {ioHealth.LastRecoveryStatus})";
            // X2 gives uppercase hex of at least two digits, so a mask of 10 prints as 0x0A.
            return $"{age}; interrupt mask 0x{ioHealth.InterruptMask:X2}; adc active mask 0x{ioHealth.AdcActiveMask:X2}; adc readings {ioHealth.DescribeActiveAdcChannels()}; {DescribeAnalogButtons(ioHealth.AnalogButtons)}; {DescribeClutchStops(ioHealth.ClutchStops)}";
        }

        /// <summary>
        /// Each stop is labelled with its position in the list and formatted with the invariant
        /// culture. Two stops give "clutch [0] adc … | [1] adc …". An empty list gives a sentence
        /// saying the firmware did not report any.
        /// </summary>
        private static string DescribeClutchStops(IReadOnlyList<SimOs.Shared.Devices.ClutchStopHealth> clutchStops)
        {
            if (clutchStops.Count == 0)
            {
                return "clutch stops not reported by the firmware";
            }
            IEnumerable<string> parts = clutchStops.Select((clutch, index) => string.Create(
                CultureInfo.InvariantCulture,
                $"[{index}] adc {clutch.AdcChannel}, released {clutch.Released}, pressed {clutch.Pressed}, output {clutch.OutputStart} to {clutch.OutputFull}, {(clutch.Learned ? "learned" : "not learned")}, {(clutch.DirectionKnown ? "direction settled" : "direction not settled")}"));
            return "clutch " + string.Join(" | ", parts);
        }

        /// <summary>
        /// Same shape as the clutch text: indexed entries joined with " | ", and a
        /// firmware-not-reported sentence when the list is empty.
        /// </summary>
        private static string DescribeAnalogButtons(IReadOnlyList<SimOs.Shared.Devices.AnalogButtonHealth> analogButtons)
        {
            if (analogButtons.Count == 0)
            {
                return "analog buttons not reported by the firmware";
            }
            IEnumerable<string> parts = analogButtons.Select((button, index) => string.Create(
                CultureInfo.InvariantCulture,
                $"[{index}] neutral {button.Neutral}, travel {button.MaximumTravel}, {(button.NeutralCaptured ? "neutral captured" : "neutral not captured")}, {(button.Pressed ? "pressed" : "released")}"));
            return "analog buttons " + string.Join(" | ", parts);
        }

        /// <summary>
        /// Three reasons get specific wording; every other value, including any not named here,
        /// reads as the saved profile having been selected.
        /// </summary>
        private static string DescribeBootReason(SimOs.Shared.Devices.WheelBootReason reason) => reason switch
        {
            SimOs.Shared.Devices.WheelBootReason.FailedBootLimit => "three boots in a row failed",
            SimOs.Shared.Devices.WheelBootReason.InvalidProfileRecord => "the saved settings could not be read",
            SimOs.Shared.Devices.WheelBootReason.UnsupportedProfile => "the saved wheel type is not supported by this firmware",
            _ => "the saved profile was selected",
        };

        /// <summary>
        /// A device counts as outside app mode only while it is connected and its state string is
        /// neither ConnectedAppMode nor Disconnected. States are compared as enum names, so
        /// renaming a DeviceConnectionState member changes this result unless ConnectionState is
        /// produced from the same names.
        /// </summary>
        private static bool IsOutsideAppMode(Models.LiveDeviceRecord device)
            => device.Connected
                && device.ConnectionState != SimOs.Core.Devices.State.DeviceConnectionState.ConnectedAppMode.ToString()
                && device.ConnectionState != SimOs.Core.Devices.State.DeviceConnectionState.Disconnected.ToString();

        /// <summary>
        /// A null report and a recorded capture failure both give "Not captured". Otherwise the
        /// entry count is shown, plus the flagged count only when it is above zero.
        /// </summary>
        private static string DescribeLiveDevices(Models.LiveDeviceReport? liveDevices)
        {
            if (liveDevices is null || liveDevices.CaptureFailure is not null)
            {
                return "Not captured";
            }

            int outsideAppMode = liveDevices.Devices.Count(IsOutsideAppMode);
            return outsideAppMode > 0
                ? $"Devices the app sees now ({Count(liveDevices.Devices.Count, "entry")}, {outsideAppMode} not running wheel firmware)"
                : $"Devices the app sees now ({Count(liveDevices.Devices.Count, "entry")})";
        }

        /// <summary>
        /// Both null and empty mean no dump folder is configured, and a fixed explanation is
        /// printed instead.
        /// </summary>
        private static string DescribeWerDumpDirectory(string? werDumpDirectory)
            => werDumpDirectory is { Length: > 0 } path ? path : "No LocalDumps key is set for this app";

        /// <summary>
        /// The skipped count is shown only when at least one window was skipped.
        /// </summary>
        private static string DescribeWindows(BundleInventory inventory)
            => inventory.WindowsSkipped > 0
                ? $"Screenshots of open windows ({inventory.WindowsCaptured} captured, {inventory.WindowsSkipped} skipped)"
                : $"Screenshots of open windows ({inventory.WindowsCaptured} captured)";

        /// <summary>
        /// The range is the minimum and maximum WrittenUtc across the included logs, shown in local
        /// time. With a single file, both ends show the same timestamp.
        /// </summary>
        private static string DescribeArchivedLogs(DiagnosticSelection archivedLogs)
        {
            if (archivedLogs.Included.Count == 0)
            {
                return "No earlier session logs in the window";
            }

            DateTimeOffset oldest = archivedLogs.Included.Min(entry => entry.WrittenUtc);
            DateTimeOffset newest = archivedLogs.Included.Max(entry => entry.WrittenUtc);
            return $"Earlier session logs ({Count(archivedLogs.Included.Count, "file")}, {FormatLocal(oldest)} to {FormatLocal(newest)})";
        }

        /// <summary>
        /// File names are joined with ", ". A null or empty list gives "Not present".
        /// </summary>
        private static string DescribeFatalErrorLogs(IReadOnlyList<string> fatalErrorLogs)
            => fatalErrorLogs is { Count: > 0 }
                ? $"Fatal runtime error reports ({string.Join(", ", fatalErrorLogs)})"
                : "Not present";

        private static string DescribeInstallerLogs(IReadOnlyList<string> installerLogs)
            => installerLogs is { Count: > 0 }
                ? $"Installer logs ({string.Join(", ", installerLogs)})"
                : "Not present";

        /// <summary>
        /// onDisk counts both included and omitted dumps, which gives three cases. For example, 1
        /// included and 4 omitted give "1 of 5 carried". Included[0] is printed as the newest
        /// crash, so the included dumps are expected to be listed newest first.
        /// </summary>
        private static string DescribeCrashDumps(BundleInventory inventory)
        {
            DiagnosticSelection selection = inventory.CrashDumps;
            int onDisk = selection.Included.Count + selection.Omitted.Count;
            if (onDisk == 0)
            {
                return $"No crash dumps on disk. {DescribeHowTheLastRunEnded(inventory.PreviousRun)}";
            }
            // When dumps exist but none were carried, the text attributes this to the size limit.
            if (selection.Included.Count == 0)
            {
                return $"0 of {onDisk} carried. Every dump on disk is over the size limit";
            }

            string newest = FormatLocal(selection.Included[0].WrittenUtc);
            return $"{selection.Included.Count} of {onDisk} carried, newest crash {newest}";
        }

        /// <summary>
        /// Explains a bundle with no crash dumps. A null previousRun matches AppendPreviousRun
        /// writing no section; otherwise the text points the reader to that section.
        /// </summary>
        private static string DescribeHowTheLastRunEnded(PreviousRunReport? previousRun)
        {
            if (previousRun is null)
            {
                return "The previous run logged its exit";
            }
            if (previousRun.WindowsEvents.Count > 0)
            {
                return "The Windows Application log names a crash for the previous run; see PREVIOUS RUN above";
            }

            return "The previous run ended without an exit; see PREVIOUS RUN above";
        }

        /// <summary>
        /// Adds "s" for every value other than 1, including 0, so Count(0, "file") gives "0 files".
        /// </summary>
        private static string Count(int value, string noun)
            => string.Create(CultureInfo.InvariantCulture, $"{value} {noun}{(value == 1 ? string.Empty : "s")}");

        /// <summary>
        /// The name is left-aligned in 28 characters. A longer name is not truncated and pushes its
        /// description further right.
        /// </summary>
        private static void AppendEntry(StringBuilder builder, string name, string description)
            => builder.AppendLine(CultureInfo.InvariantCulture, $"  {name,-28} {description}");

        /// <summary>
        /// The result depends on the time zone of the machine writing the bundle.
        /// </summary>
        private static string FormatLocal(DateTimeOffset utc)
            => utc.ToLocalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// Uses binary units with at most one decimal. For example, 1536 bytes give "1.5 KB", 500
        /// bytes give "0.5 KB", and 1048576 bytes give "1 MB".
        /// </summary>
        private static string FormatSize(long bytes)
            => bytes < 1024L * 1024L
                ? string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:0.#} KB")
                : string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):0.#} MB");
    }
}
