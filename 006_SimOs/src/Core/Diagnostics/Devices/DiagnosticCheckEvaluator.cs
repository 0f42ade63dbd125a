using System.Globalization;
using SimOs.Resources.Strings;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// Turns live device state and history into the diagnostic verdicts shown alongside the wheel.
/// </summary>
/// <remarks>
/// These are observations, not certainties: a disagreement between Windows and the wheel is a normal result during remapping.
/// The caller owns the rolling history and passes it in, so the screen can refresh at its own cadence without the evaluator keeping state.
/// </remarks>
public static class DiagnosticCheckEvaluator
{
    /// <summary>
    /// How the USB link stands, recent unplanned reconnects, and whether failures have been climbing.
    /// </summary>
    public static DiagnosticCheckResult UsbConnection(bool isConnected, TimeSpan? connectedFor, int unplannedReconnects, long failedWrites, IReadOnlyList<DiagnosticSample> failuresPerMinute)
    {
        // A disconnected link is certain and still returns the failure history, so the chart keeps
        // showing what happened before it dropped.
        if (!isConnected)
        {
            return new DiagnosticCheckResult(
                DiagnosticCheckStatus.Problem,
                DeviceDiagnosticsStrings.Reading_UsbDisconnected,
                failuresPerMinute,
                DiagnosticCertainty.Certain);
        }

        // Any single unplanned reconnect or failed write warns. The connection never reaches
        // Problem while it is up.
        DiagnosticCheckStatus status = unplannedReconnects >= 1 || failedWrites >= 1
            ? DiagnosticCheckStatus.Warning
            : DiagnosticCheckStatus.Healthy;

        string reconnectPhrase = Plural(unplannedReconnects, DeviceDiagnosticsStrings.Reading_UnplannedReconnectOneFormat, DeviceDiagnosticsStrings.Reading_UnplannedReconnectOtherFormat);
        string writePhrase = Plural(failedWrites, DeviceDiagnosticsStrings.Reading_FailedWriteOneFormat, DeviceDiagnosticsStrings.Reading_FailedWriteOtherFormat);
        // An unknown connection time reads as zero seconds.
        string reading = Format(DeviceDiagnosticsStrings.Reading_UsbConnectedFormat, FormatDuration(connectedFor ?? TimeSpan.Zero), reconnectPhrase, writePhrase);

        string shortReading = Plural(unplannedReconnects, DeviceDiagnosticsStrings.Card_UsbConnectionReconnectOneFormat, DeviceDiagnosticsStrings.Card_UsbConnectionReconnectOtherFormat);
        // The per-minute samples are summed, and the total is truncated to a whole count. For
        // example, samples of 1.5 and 1.2 give 2.
        string signalCaption = Plural((long)failuresPerMinute.Sum(sample => sample.Value), DeviceDiagnosticsStrings.Caption_UsbConnectionOneFormat, DeviceDiagnosticsStrings.Caption_UsbConnectionOtherFormat);

        return new DiagnosticCheckResult(status, reading, failuresPerMinute, DiagnosticCertainty.Certain)
        {
            ShortReading = shortReading,
            SignalCaption = signalCaption,
        };
    }

    /// <summary>
    /// The HID transport's own counters since it opened. Growing drops mean the task could not keep up and were gone before anything could have seen them.
    /// </summary>
    public static DiagnosticCheckResult WheelUsbTransport(bool reportsDiagnostics, SimOs.Shared.Devices.UsbDiagnostics? current, SimOs.Shared.Devices.UsbDiagnostics? atOpen, IReadOnlyList<DiagnosticSample> latency)
    {
        if (!reportsDiagnostics)
        {
            return NotAvailable();
        }

        if (current is null)
        {
            return Waiting();
        }

        // The totals can reach back well before this session, so judge the growth since opening instead: a single recovered hiccup must not keep the
        // warning on for the rest of the session.
        var sinceOpen = false;

        // Without an opening snapshot there is nothing to measure growth from, so the status stays
        // healthy whatever the totals say.
        if (atOpen is not null)
        {
            // SinceOpen gives zero when the current total is below the total at open, so a counter
            // that restarted lower reads as no growth rather than a huge unsigned wrap.
            uint drops = SinceOpen(current.Drops, atOpen.Drops);
            uint reports = SinceOpen(current.Reports, atOpen.Reports);
            // Two conditions must both hold, so a handful of drops never warns on its own. For
            // example, 5 drops in 4000 reports is 0.00125 and warns, while 5 drops in 10000
            // reports is 0.0005 and stays healthy. If no reports have arrived since opening, the
            // division is by zero and gives infinity, so more than 3 drops then always warns.
            sinceOpen = drops > 3 && drops / (double)reports > 0.001;
        }

        DiagnosticCheckStatus status = sinceOpen ? DiagnosticCheckStatus.Warning : DiagnosticCheckStatus.Healthy;
        // The reading shows the lifetime totals even though the status is judged only on growth
        // since open, so a high total here can sit beside a healthy status.
        string reading = Format(DeviceDiagnosticsStrings.Reading_UsbTransportFormat, current.Reports, current.Drops, current.Timeouts, current.MaxLatencyMicroseconds);
        string shortReading = Format(DeviceDiagnosticsStrings.Card_UsbTransportFormat, current.Drops, current.MaxLatencyMicroseconds);

        return new DiagnosticCheckResult(status, reading, latency, DiagnosticCertainty.Certain)
        {
            ShortReading = shortReading,
            SignalCaption = DeviceDiagnosticsStrings.Caption_UsbTransport,
        };
    }

    /// <summary>
    /// What a counter has added since the driver opened, or zero when it has not grown.
    /// </summary>
    private static uint SinceOpen(uint current, uint atOpen) => current > atOpen ? current - atOpen : 0;

    /// <summary>
    /// Whether the firmware on the wheel meets the build the app was written against.
    /// </summary>
    public static DiagnosticCheckResult Firmware(string? version, Version minimum)
    {
        ArgumentNullException.ThrowIfNull(minimum);

        // Version.TryParse needs at least a major and a minor part, so a bare "3" is treated as
        // not yet reported. Any unparsable string waits rather than failing the check.
        if (string.IsNullOrWhiteSpace(version) || !Version.TryParse(version, out Version? installed))
        {
            return Waiting();
        }

        // Version compares undefined parts as lower, so an installed "2.1" falls below a minimum
        // of "2.1.0". The full reading names the required minimum, while the card shows the
        // version string exactly as the wheel sent it.
        return installed >= minimum
            ? new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, Format(DeviceDiagnosticsStrings.Reading_FirmwareMeetsFormat, minimum), Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_FirmwareMeetsFormat, version),
            }
            : new DiagnosticCheckResult(DiagnosticCheckStatus.Problem, Format(DeviceDiagnosticsStrings.Reading_FirmwareBelowFormat, minimum), Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_FirmwareBelowFormat, version),
            };
    }

    /// <summary>
    /// Whether the firmware that drives the wheel is still alive, and has been since it started.
    /// </summary>
    /// <param name="watchdog">
    /// The scheduler watchdog, or <see langword="null"/> on firmware that does not send it.
    /// </param>
    /// <param name="crash">
    /// The crash record, or <see langword="null"/> when that build has no way to report one. A valid record is a fault: it names where the processor was.
    /// </param>
    /// <param name="health">
    /// The health snapshot whose task table supplies the free stack words, the failed boots and the degraded flag.
    /// </param>
    public static DiagnosticCheckResult WheelRuntime(bool reportsDiagnostics, SimOs.Shared.Devices.WatchdogDiagnostics? watchdog, SimOs.Shared.Devices.CrashDiagnostics? crash, SimOs.Shared.Devices.HealthSnapshot? health)
    {
        if (!reportsDiagnostics)
        {
            return NotAvailable();
        }

        // Any one of the three reports is enough to judge. A missing one is read as zero misses,
        // no crash or an empty task table.
        if (watchdog is null && crash is null && health is null)
        {
            return Waiting();
        }

        IReadOnlyList<ushort> stackWords = health?.Tasks.StackWordsFree ?? Array.Empty<ushort>();

        // Each task's free stack becomes one sample, flagged when under 32 words. That is the same
        // limit stackTight uses below.
        DiagnosticSample[] samples = stackWords.Select(words => new DiagnosticSample(words, words < 32)).ToArray();

        // With no task table the worst stack reads 0, which is why stackTight separately checks
        // that any words exist. Without that check, a missing table would warn.
        int worstStack = stackWords.Count > 0 ? stackWords.Min(words => words) : 0;
        int failedBoots = health?.Tasks.FailedBoots ?? 0;
        bool degraded = health?.Tasks.WatchdogDegraded ?? false;
        string? signalCaption = samples.Length > 0 ? DeviceDiagnosticsStrings.Caption_WheelRuntime : null;

        // A crash report is a fault the moment it is valid: the build said it stopped, and says where. It outranks the watchdog's miss count.
        if (crash is not null && crash.Valid)
        {
            return new DiagnosticCheckResult(DiagnosticCheckStatus.Problem, Format(DeviceDiagnosticsStrings.Reading_RuntimeCrashFormat, crash.ProgramCounter), samples, DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_RuntimeCrashFormat, crash.ProgramCounter),
                SignalCaption = signalCaption,
            };
        }

        // "Degraded" is the build's name for having stopped, whatever the miss count says.
        if (degraded)
        {
            return new DiagnosticCheckResult(DiagnosticCheckStatus.Problem, DeviceDiagnosticsStrings.Reading_RuntimeDegraded, samples, DiagnosticCertainty.Certain)
            {
                ShortReading = DeviceDiagnosticsStrings.Card_RuntimeDegraded,
                SignalCaption = signalCaption,
            };
        }

        // For example, tasks with 120, 40 and 28 free words give a worst of 28, which is below 32
        // and so a Warning.
        bool stackTight = stackWords.Count > 0 && worstStack < 32;

        // A failed boot is a Problem no matter what the watchdog or stacks say. One watchdog miss
        // is tolerated, and a second miss raises a Warning.
        DiagnosticCheckStatus status = failedBoots > 0 ? DiagnosticCheckStatus.Problem :
            (watchdog?.Misses ?? 0) > 1 || stackTight ? DiagnosticCheckStatus.Warning : DiagnosticCheckStatus.Healthy;

        string reading = Format(DeviceDiagnosticsStrings.Reading_RuntimeFormat, watchdog?.Misses ?? 0, failedBoots, worstStack);
        string shortReading = Plural(watchdog?.Misses ?? 0, DeviceDiagnosticsStrings.Card_RuntimeMissOneFormat, DeviceDiagnosticsStrings.Card_RuntimeMissOtherFormat);

        return new DiagnosticCheckResult(status, reading, samples, DiagnosticCertainty.Certain)
        {
            ShortReading = shortReading,
            SignalCaption = signalCaption,
        };
    }

    /// <summary>
    /// The reference and excitation rails, and how often the wheel has had to re-initialise its chips since the driver connected.
    /// </summary>
    /// <param name="recoveriesAtOpen">
    /// The recovery count at the moment this driver connected, so a reset earlier in the cycle is not reported as fresh trouble during this one.
    /// </param>
    public static DiagnosticCheckResult IoHealth(bool reportsDiagnostics, SimOs.Shared.Devices.IoHealthReport? current, ushort? recoveriesAtOpen)
    {
        if (!reportsDiagnostics)
        {
            return NotAvailable();
        }

        if (current is null)
        {
            return Waiting();
        }

        // A report without input diagnostics is an answer rather than a wait, so it reads as not
        // run with its own text.
        if (!current.HasInputDiagnostics)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_IoHealthNoInputs);
        }

        var samples = new List<DiagnosticSample>();

        for (int channel = 0; channel < current.AdcChannels.Count; channel++)
        {
            // A channel is read only when its bit is set in the active mask. Inactive channels add
            // no sample, so the sample count in the reading is the number of active channels, not
            // the list length.
            if ((current.AdcActiveMask & (1 << channel)) == 0)
            {
                continue;
            }

            // The raw value is shifted down by the report's scale. For example, 4095 with a shift
            // of 2 becomes 1023.
            samples.Add(new DiagnosticSample(current.AdcChannels[channel] >> current.AdcScaleShift, false));
        }

        // Only recoveries counted after this driver connected are a Problem. Recoveries from
        // before it are a Warning, and with no opening count every recovery is at most a Warning.
        DiagnosticCheckStatus status = recoveriesAtOpen is not null && current.RecoveryCount > recoveriesAtOpen
            ? DiagnosticCheckStatus.Problem
            : current.RecoveryCount > 0 ? DiagnosticCheckStatus.Warning : DiagnosticCheckStatus.Healthy;

        string reading = Format(DeviceDiagnosticsStrings.Reading_IoHealthFormat, samples.Count, current.RecoveryCount);
        string shortReading = Format(DeviceDiagnosticsStrings.Card_IoHealthFormat, samples.Count, current.RecoveryCount);

        return new DiagnosticCheckResult(status, reading, samples, DiagnosticCertainty.Certain)
        {
            ShortReading = shortReading,
        };
    }

    /// <summary>
    /// Which shift expanders answered the last read, and whether they have been answering since connection.
    /// </summary>
    /// <param name="atOpen">
    /// The snapshot at the moment this driver connected, so an expander that failed earlier in the cycle is not reported as a new fault during this one.
    /// </param>
    public static DiagnosticCheckResult ExpandersAndAcquisition(bool reportsDiagnostics, SimOs.Shared.Devices.RawInputFrame? frame, SimOs.Shared.Devices.HealthSnapshot? current, SimOs.Shared.Devices.HealthSnapshot? atOpen)
    {
        if (!reportsDiagnostics)
        {
            return NotAvailable();
        }

        if (frame is null && current is null)
        {
            return Waiting();
        }

        byte offline = frame?.OfflineExpanderMask ?? 0;
        byte invalid = frame?.InvalidExpanderMask ?? 0;

        // Exactly four slots are charted, valued 1 when answering and 0 when offline. A slot is
        // flagged if it is offline or read back invalid, so an invalid slot charts as answering
        // but flagged.
        DiagnosticSample[] samples = Enumerable.Range(0, 4)
            .Select(slot => new DiagnosticSample((offline & (1 << slot)) == 0 ? 1 : 0, ((offline | invalid) & (1 << slot)) != 0))
            .ToArray();

        // Offline is checked before invalid so a slot that is both is reported as the stronger
        // fault. The expander list names any of the eight mask bits, not only the four charted
        // slots.
        if (offline != 0)
        {
            string absent = Expanders(offline);

            return new DiagnosticCheckResult(DiagnosticCheckStatus.Problem, Format(DeviceDiagnosticsStrings.Reading_ExpandersOfflineFormat, absent), samples, DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_ExpandersOfflineFormat, absent),
            };
        }

        if (invalid != 0)
        {
            string readBack = Expanders(invalid);

            return new DiagnosticCheckResult(DiagnosticCheckStatus.Warning, Format(DeviceDiagnosticsStrings.Reading_ExpandersInvalidFormat, readBack), samples, DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_ExpandersInvalidFormat, readBack),
            };
        }

        // Growth since connection is judged only when both snapshots exist and the current frame
        // showed nothing offline or invalid.
        if (current is not null && atOpen is not null)
        {
            long newFaults = ExpanderFaults(current) - ExpanderFaults(atOpen);
            // The subtraction is done in long so a count lower than at open comes out negative.
            // Math.Max below shows that as zero.
            long newMisses = (long)current.Acquisition.MissedFrames - atOpen.Acquisition.MissedFrames;

            if (newFaults > 0)
            {
                return new DiagnosticCheckResult(DiagnosticCheckStatus.Warning, Format(DeviceDiagnosticsStrings.Reading_ExpandersGrowingFormat, Math.Max(0, newFaults), Math.Max(0, newMisses)), samples, DiagnosticCertainty.Certain)
                {
                    ShortReading = Format(DeviceDiagnosticsStrings.Card_ExpandersGrowingFormat, Math.Max(0, newFaults)),
                };
            }
        }

        // Without a health snapshot the healthy reading falls back to a text without miss and
        // jitter figures.
        string reading = current is null
            ? DeviceDiagnosticsStrings.Reading_ExpandersHealthyNoReport
            : Format(DeviceDiagnosticsStrings.Reading_ExpandersHealthyFormat, current.Acquisition.MissedFrames, current.Acquisition.WorstStartJitterMicroseconds);

        // Counts slots charted as answering, out of the four charted. Invalid slots still count
        // here, but this line is only reached when none are flagged.
        int answering = samples.Count(sample => sample.Value > 0);
        string shortReading = Format(DeviceDiagnosticsStrings.Card_ExpandersOnlineFormat, answering, samples.Length);

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, reading, samples, DiagnosticCertainty.Certain)
        {
            ShortReading = shortReading,
        };
    }

    /// <summary>
    /// The shift chip's bus, and how often the wheel has had to put it back on its feet since connection.
    /// </summary>
    /// <remarks>
    /// A recovery is the wheel re-initialising the chip. The transaction and error counts are the traffic on the bus and how much of it failed.
    /// </remarks>
    /// <param name="atOpen">
    /// The snapshot at the moment this driver connected, so a recovery that happened earlier in the cycle is not reported as a new fault during this one.
    /// </param>
    public static DiagnosticCheckResult I2cBus(bool reportsDiagnostics, SimOs.Shared.Devices.I2cDiagnostics? current, SimOs.Shared.Devices.I2cDiagnostics? atOpen)
    {
        if (!reportsDiagnostics)
        {
            return NotAvailable();
        }

        if (current is null)
        {
            return Waiting();
        }

        // A recovery since connection outranks everything. Otherwise any error or recovery ever
        // counted gives a Warning, so errors alone never reach Problem.
        DiagnosticCheckStatus status = atOpen is not null && current.Recoveries > atOpen.Recoveries ? DiagnosticCheckStatus.Problem :
            current.Errors > 0 || current.Recoveries > 0 ? DiagnosticCheckStatus.Warning : DiagnosticCheckStatus.Healthy;

        string reading = Format(DeviceDiagnosticsStrings.Reading_I2cFormat, current.Transactions, current.Errors, current.Recoveries);
        string shortReading = Format(DeviceDiagnosticsStrings.Card_I2cFormat, current.Errors);

        return new DiagnosticCheckResult(status, reading, Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain)
        {
            ShortReading = shortReading,
        };
    }

    /// <summary>
    /// How the analog paddles are currently reading, and which of them have stopped moving rather than being let go.
    /// </summary>
    /// <param name="paddles">The analog paddles this wheel has, which is not necessarily the same set on every model.</param>
    /// <param name="hasHallData">Whether the wheel has reported analog data yet, as opposed to this screen not having received any.</param>
    /// <remarks>
    /// Being released is the resting state and has no way of announcing itself, so a paddle that has reported recently is not evidence it still works.
    /// What this looks for is the opposite: a paddle that has been reporting steadily and has stopped, which points at something sitting on it.
    /// </remarks>
    public static DiagnosticCheckResult AnalogPaddles(IReadOnlyList<AnalogPaddleReading> paddles, bool hasHallData)
    {
        ArgumentNullException.ThrowIfNull(paddles);

        // A wheel with no analog paddles is answered before data is checked, so it never shows as
        // waiting.
        if (paddles.Count == 0)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_AnalogPaddlesNone);
        }

        if (!hasHallData)
        {
            return Waiting();
        }

        // A paddle counts as held when it has stayed still for at least the configured minimum
        // time. The 6 is the tolerance passed to IsHeldStill, and the reading shows the same 6.
        List<AnalogPaddleReading> held = paddles.Where(paddle => paddle.Hall.IsHeldStill(DiagnosticThresholds.HeldAtRestMinimumDuration, 6d)).ToList();

        // The chart follows the first held paddle when there is one, otherwise the first paddle.
        // Its samples are flagged only when something is held.
        DiagnosticSample[] samples = (held.Count > 0 ? held[0] : paddles[0]).Hall.History
            .Select(value => new DiagnosticSample(value, held.Count > 0))
            .ToArray();

        if (held.Count == 0)
        {
            return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, Format(DeviceDiagnosticsStrings.Reading_AnalogPaddlesHealthyFormat, paddles.Count), samples, DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_AnalogPaddlesHealthyFormat, paddles.Count),
            };
        }

        // A held paddle with no active time counts as zero, so the longest figure can read zero
        // seconds.
        TimeSpan longest = held.Max(paddle => paddle.Hall.ActiveFor ?? TimeSpan.Zero);

        string reading = Format(DeviceDiagnosticsStrings.Reading_AnalogPaddlesHeldFormat, List(held.Select(paddle => RoleName(paddle.Role))), 6, FormatDuration(longest));
        string shortReading = Format(DeviceDiagnosticsStrings.Card_AnalogPaddlesHeldFormat, List(held.Select(paddle => Format(DeviceDiagnosticsStrings.ButtonFormat, paddle.Button))));

        // Telling a paddle that is reporting its real position from one the wheel does not hold a trustworthy description of is only
        // possible once the wheel has reported its own neutral at all, which firmware without the analog fields never does.
        DiagnosticCertainty certainty = held.All(HasWheelNeutral) ? DiagnosticCertainty.Certain : DiagnosticCertainty.Likely;

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Problem, reading, samples, certainty)
        {
            ShortReading = shortReading,
        };
    }

    /// <summary>
    /// Each encoder's state reading, and whether one of them is chattering between two.
    /// </summary>
    /// <remarks>
    /// A reversal within the window is contact bounce rather than a deliberate change of direction, so the encoder with the most reversals is the one reported.
    /// </remarks>
    public static DiagnosticCheckResult Encoders(IReadOnlyList<EncoderTiming> encoders)
    {
        ArgumentNullException.ThrowIfNull(encoders);

        if (encoders.Count == 0)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_EncodersNone);
        }

        int detents = encoders.Sum(encoder => encoder.Detents);

        // Encoders that exist but have not been turned cannot be judged for bounce, so this is not
        // run rather than healthy.
        if (detents == 0)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_EncodersIdle);
        }

        // The most reversals wins, and ties go to the encoder with more detents. When no encoder
        // has reversals, the healthy reading charts the busiest encoder's intervals.
        EncoderTiming worst = encoders
            .OrderByDescending(encoder => encoder.Reversals)
            .ThenByDescending(encoder => encoder.Detents)
            .First();

        // The window is truncated to whole milliseconds for the text.
        int window = (int)DiagnosticThresholds.EncoderReversalWindow.TotalMilliseconds;

        if (worst.Reversals >= 1)
        {
            string pair = Format(DeviceDiagnosticsStrings.EncoderFormat, worst.Encoder.Clockwise, worst.Encoder.CounterClockwise);
            string shortPair = Format(DeviceDiagnosticsStrings.Card_EncoderShortNameFormat, worst.Encoder.Clockwise, worst.Encoder.CounterClockwise);
            string reading = Format(DeviceDiagnosticsStrings.Reading_EncodersBounceFormat, pair, window, worst.Reversals, worst.Detents);

            return new DiagnosticCheckResult(DiagnosticCheckStatus.Warning, reading, worst.Intervals, DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_EncodersBounceFormat, shortPair),
            };
        }

        string steady = Format(DeviceDiagnosticsStrings.Reading_EncodersHealthyFormat, detents, window);

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, steady, worst.Intervals, DiagnosticCertainty.Certain)
        {
            ShortReading = Format(DeviceDiagnosticsStrings.Card_EncodersHealthyFormat, detents),
        };
    }

    /// <summary>
    /// Whether the wheel and Windows are giving the same answer about the buttons wired through to it.
    /// </summary>
    /// <remarks>
    /// A difference is an observation rather than a fault, because a remapping application does exactly this on purpose: the wheel reports what the
    /// switch did and Windows receives something else.
    /// </remarks>
    /// <param name="hasWheelFrame">Whether the wheel has reported any buttons at all, which is nothing to do with having been asked.</param>
    /// <param name="buttonCount">How many buttons the current configuration passes through, for the healthy reading.</param>
    public static DiagnosticCheckResult WheelWindowsAgreement(bool hasWheelFrame, int buttonCount, IReadOnlyList<ButtonDisagreement> differences)
    {
        ArgumentNullException.ThrowIfNull(differences);

        // Without a wheel frame there is nothing to compare against. This is reported as not run,
        // not as a wait for the wheel.
        if (!hasWheelFrame)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_AgreementWaiting);
        }

        if (differences.Count == 0)
        {
            return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, Format(DeviceDiagnosticsStrings.Reading_AgreementHealthyFormat, buttonCount), Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain)
            {
                ShortReading = DeviceDiagnosticsStrings.Card_AgreementHealthyFormat,
            };
        }

        string which = List(differences.Select(difference => Format(DeviceDiagnosticsStrings.ButtonFormat, difference.Button)));
        // The longest disagreement is shown because several buttons may differ for different
        // lengths of time.
        TimeSpan longest = differences.Max(difference => difference.Duration);
        string reading = Format(DeviceDiagnosticsStrings.Reading_AgreementDifferFormat, which, FormatDuration(longest));

        // Each sample's value is the differing button's number, not a measurement, and every one
        // is flagged.
        DiagnosticSample[] samples = differences.Select(difference => new DiagnosticSample(difference.Button, true)).ToArray();

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Warning, reading, samples, DiagnosticCertainty.Certain)
        {
            ShortReading = Format(DeviceDiagnosticsStrings.Card_AgreementDifferFormat, which),
        };
    }

    /// <summary>
    /// The firmware's own verdict from its last button self-test, when a test has been run.
    /// </summary>
    /// <remarks>
    /// This asks nothing of Windows. <see langword="null"/> records mean no test has been reported, which is reported as not run rather
    /// than as passing.
    /// </remarks>
    public static DiagnosticCheckResult ButtonPinsSelfTest(bool isRunning, IReadOnlyList<SimOs.Shared.Devices.ButtonDebugRecord>? records)
    {
        // A test in progress is reported first, so a stale earlier result is not shown while a new
        // one runs.
        if (isRunning)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_SelfTestRunning);
        }

        if (records is null)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_SelfTestNotRun);
        }

        // An empty record list means a test was reported with nothing in it. It gets its own text
        // rather than counting as a pass.
        if (records.Count == 0)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_SelfTestEmpty);
        }

        // Samples carry the button number as their value and are flagged when that button failed.
        DiagnosticSample[] samples = records.Select(record => new DiagnosticSample(record.ButtonNumber, !record.SelfTestPassed)).ToArray();
        List<SimOs.Shared.Devices.ButtonDebugRecord> failed = records.Where(record => !record.SelfTestPassed).ToList();

        if (failed.Count == 0)
        {
            return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, Format(DeviceDiagnosticsStrings.Reading_SelfTestPassedFormat, records.Count), samples, DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_SelfTestPassedFormat, records.Count),
            };
        }

        string which = List(failed.Select(record => Format(DeviceDiagnosticsStrings.ButtonFormat, record.ButtonNumber)));
        string reading = Format(DeviceDiagnosticsStrings.Reading_SelfTestFailedFormat, failed.Count, records.Count, which);

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Problem, reading, samples, DiagnosticCertainty.Certain)
        {
            ShortReading = Format(DeviceDiagnosticsStrings.Card_SelfTestFailedFormat, failed.Count, records.Count),
        };
    }

    /// <summary>
    /// Whether each paddle has been captured at rest, and whether any has been held still since the wheel saw it start.
    /// </summary>
    /// <remarks>
    /// This asks only of paddles the wheel has reported a neutral for. The wheel stores the deepest reading as travel rather than a resting position,
    /// so a paddle's own peak is not judged here.
    /// </remarks>
    public static DiagnosticCheckResult PaddleNeutralAndTravel(IReadOnlyList<AnalogPaddleReading> paddles)
    {
        ArgumentNullException.ThrowIfNull(paddles);

        if (paddles.Count == 0)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_AnalogPaddlesNone);
        }

        // When no paddle carries a wheel record at all, the firmware cannot report a neutral, so
        // this asks for firmware. When records exist but no neutral has been captured yet, it
        // waits instead.
        if (paddles.All(paddle => paddle.Wheel is null))
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NeedsFirmware, DeviceDiagnosticsStrings.Reading_PaddleNeutralNeedsFirmware);
        }

        List<AnalogPaddleReading> captured = paddles.Where(HasWheelNeutral).ToList();

        if (captured.Count == 0)
        {
            return Waiting();
        }

        // Only paddles with a captured neutral are checked here, using the same held-still rule
        // and tolerance as AnalogPaddles.
        List<AnalogPaddleReading> heldOffNeutral = captured.Where(paddle => paddle.Hall.IsHeldStill(DiagnosticThresholds.HeldAtRestMinimumDuration, 6d)).ToList();

        if (heldOffNeutral.Count > 0)
        {
            SimOs.Shared.Devices.AnalogButtonHealth wheel = heldOffNeutral[0].Wheel!;
            // With no latest value the held position falls back to the neutral, which gives an
            // offset of 0 in the reading.
            int held = (int)(heldOffNeutral[0].Hall.LatestValue ?? wheel.Neutral);

            // The figures describe only the first held paddle, even when several are named.
            string reading = Format(DeviceDiagnosticsStrings.Reading_PaddleNeutralOffRestFormat, List(heldOffNeutral.Select(paddle => RoleName(paddle.Role))), held, Math.Abs(held - wheel.Neutral), wheel.Neutral);
            string shortReading = Format(DeviceDiagnosticsStrings.Card_PaddleNeutralOffRestFormat, List(heldOffNeutral.Select(paddle => Format(DeviceDiagnosticsStrings.ButtonFormat, paddle.Button))));

            return new DiagnosticCheckResult(DiagnosticCheckStatus.Warning, reading, Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain)
            {
                ShortReading = shortReading,
            };
        }

        string healthy = Format(DeviceDiagnosticsStrings.Reading_PaddleNeutralHealthyFormat, captured.Count, List(captured.Select(paddle => Format(DeviceDiagnosticsStrings.Reading_PaddleNeutralItemFormat, RoleName(paddle.Role), paddle.Wheel!.Neutral, paddle.Wheel.MaximumTravel))));
        string healthyShort = Format(DeviceDiagnosticsStrings.Card_PaddleNeutralHealthyFormat, captured.Count);

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, healthy, Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain)
        {
            ShortReading = healthyShort,
        };
    }

    private static bool HasWheelNeutral(AnalogPaddleReading paddle) => paddle.Wheel is { NeutralCaptured: true };

    /// <summary>
    /// The clutch, reduced from its two analog inputs to the one thing a fault there means: it stopped moving while the pedal stayed off.
    /// </summary>
    public static DiagnosticCheckResult ClutchPaddles(SimOs.Models.Enums.ClutchMode? mode, double? bitePoint, StillnessReading left, StillnessReading right, SimOs.Shared.Devices.IoHealthReport? ioHealth, SimOs.Models.Data.ClutchAdcLayout? clutchAdc)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // An unknown mode cannot be told apart from a healthy absence and still has to wait for the wheel.
        if (mode is null || mode == SimOs.Models.Enums.ClutchMode.Unknown)
        {
            // Unknown or missing mode waits before any other check, so a clutch never reads as
            // stuck before its mode is known.
            return Waiting();
        }

        if (mode is SimOs.Models.Enums.ClutchMode.Button or SimOs.Models.Enums.ClutchMode.None)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_ClutchOff);
        }

        // The clutch uses a tolerance of 1, much tighter than the paddles' 6, and has its own
        // minimum duration.
        bool leftStuck = left.IsHeldStill(DiagnosticThresholds.ClutchStuckMinimumDuration, 1d);
        bool rightStuck = right.IsHeldStill(DiagnosticThresholds.ClutchStuckMinimumDuration, 1d);

        DiagnosticSample[] samples =
        [
            new(left.LatestValue ?? 0, leftStuck),
            new(right.LatestValue ?? 0, rightStuck),
        ];

        // The raw counts behind the percentages. Null while the driver has not reported what a count means yet,
        // which is exactly the state in which publishing one would mislead.
        int? leftRaw = ReadAdcCounts(ioHealth, clutchAdc?.Left);
        int? rightRaw = ReadAdcCounts(ioHealth, clutchAdc?.Right);

        // Per-side travel as its own pair, so this card shows two answers to "how has each clutch switch been moving"
        // instead of one combined sensor reading that hides which switch is responsible.
        DiagnosticCardFact[] facts =
        [
            new(DeviceDiagnosticsStrings.Card_ClutchLeftLabel, ClutchSideValue(left.LatestValue ?? 0, leftRaw), leftStuck ? DiagnosticCheckStatus.Warning : DiagnosticCheckStatus.Healthy),
            new(DeviceDiagnosticsStrings.Card_ClutchRightLabel, ClutchSideValue(right.LatestValue ?? 0, rightRaw), rightStuck ? DiagnosticCheckStatus.Warning : DiagnosticCheckStatus.Healthy),
        ];

        if (leftStuck || rightStuck)
        {
            // When both sides are stuck, the left side is the one described.
            StillnessReading which = leftStuck ? left : right;
            string name = leftStuck ? DeviceDiagnosticsStrings.Clutch_Left : DeviceDiagnosticsStrings.Clutch_Right;
            string reading = Format(DeviceDiagnosticsStrings.Reading_ClutchStuckFormat, name, which.LatestValue ?? 0, FormatDuration(which.ActiveFor ?? TimeSpan.Zero));
            string shortReading = Format(DeviceDiagnosticsStrings.Card_ClutchStuckFormat, name, which.LatestValue ?? 0);

            return new DiagnosticCheckResult(DiagnosticCheckStatus.Warning, reading, samples, DiagnosticCertainty.Certain)
            {
                ShortReading = shortReading,
                CardFacts = facts,
            };
        }

        // A missing bite point or value reads as 0 in the text.
        string healthy = Format(DeviceDiagnosticsStrings.Reading_ClutchFormat, ClutchModeName(mode.Value), bitePoint ?? 0, left.LatestValue ?? 0, right.LatestValue ?? 0);

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, healthy, samples, DiagnosticCertainty.Certain)
        {
            ShortReading = Format(DeviceDiagnosticsStrings.Card_ClutchFormat, bitePoint ?? 0),
            CardFacts = facts,
        };
    }

    /// <summary>
    /// The card shows raw counts only when the ADC channel for that side is known and active.
    /// Otherwise it shows the percentage alone.
    /// </summary>
    private static string ClutchSideValue(double percent, int? hall) => hall is int count
        ? Format(DeviceDiagnosticsStrings.Card_ClutchSideFormat, percent, count)
        : Format(DeviceDiagnosticsStrings.Card_ClutchSidePercentFormat, percent);

    private static string UltraLinkLastChangeValue(DateTimeOffset? lastChange) => lastChange is DateTimeOffset time
        ? Format(DeviceDiagnosticsStrings.Card_UltraLinkLastChangeFormat, time.ToLocalTime())
        : DeviceDiagnosticsStrings.Card_UltraLinkNoChange;

    /// <summary>
    /// Whether each clutch mechanism is learnt to the point it stops — the half of its travel the wheel cannot find a bite point in until it is.
    /// </summary>
    public static DiagnosticCheckResult LearnedEndStops(SimOs.Models.Enums.ClutchMode? mode, SimOs.Shared.Devices.IoHealthReport? ioHealth)
    {
        // Button and None are checked before the null report, so a wheel without an analog clutch
        // is answered even before any io report arrives.
        if (mode is SimOs.Models.Enums.ClutchMode.Button or SimOs.Models.Enums.ClutchMode.None)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_ClutchOff);
        }

        if (ioHealth is null || mode is null || mode == SimOs.Models.Enums.ClutchMode.Unknown)
        {
            return Waiting();
        }

        // Both sides must report their stops. One missing side makes the whole check ask for
        // firmware.
        if (ioHealth.ClutchStop(0) is not { } left || ioHealth.ClutchStop(1) is not { } right)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NeedsFirmware, DeviceDiagnosticsStrings.Reading_EndStopsNeedsFirmware);
        }

        DiagnosticCardFact[] facts =
        [
            EndStopsFact(DeviceDiagnosticsStrings.Card_EndStopsLeftLabel, left),
            EndStopsFact(DeviceDiagnosticsStrings.Card_EndStopsRightLabel, right),
        ];

        var pending = new List<string>();

        if (!IsLearned(left))
        {
            pending.Add(DeviceDiagnosticsStrings.Clutch_Left);
        }

        if (!IsLearned(right))
        {
            pending.Add(DeviceDiagnosticsStrings.Clutch_Right);
        }

        if (pending.Count > 0)
        {
            return new DiagnosticCheckResult(DiagnosticCheckStatus.Warning, Format(DeviceDiagnosticsStrings.Reading_EndStopsNotLearnedFormat, List(pending)), Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain)
            {
                ShortReading = Format(DeviceDiagnosticsStrings.Card_EndStopsNotLearnedFormat, List(pending)),
                CardFacts = facts,
            };
        }

        // Both mechanisms are at their learnt stops, which can differ per side on the same wheel.
        string reading = Format(DeviceDiagnosticsStrings.Reading_EndStopsLearnedFormat, left.Released, left.Pressed, right.Released, right.Pressed);

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, reading, Array.Empty<DiagnosticSample>(), DiagnosticCertainty.Certain)
        {
            ShortReading = DeviceDiagnosticsStrings.Card_EndStopsLearned,
            CardFacts = facts,
        };
    }

    // A learnt stop with no known direction leaves the wheel unable to turn that count into a position.
    private static bool IsLearned(SimOs.Shared.Devices.ClutchStopHealth stops) => stops is { Learned: true, DirectionKnown: true };

    // One mechanism's travel as a card fact: its learnt stops as the released and pressed values the wheel recorded, or not yet learnt.
    private static DiagnosticCardFact EndStopsFact(string label, SimOs.Shared.Devices.ClutchStopHealth stops)
        => IsLearned(stops)
            ? new(label, Format(DeviceDiagnosticsStrings.Card_EndStopsRangeFormat, stops.Released, stops.Pressed), DiagnosticCheckStatus.Healthy)
            : new(label, DeviceDiagnosticsStrings.Card_EndStopsNotLearned, DiagnosticCheckStatus.Warning);

    /// <summary>
    /// Whether the recent polls show a sustained run of losses rather than one or two bad replies.
    /// </summary>
    /// <remarks>
    /// The whole window has to be seen before anything is reported, so the screen never warns on the strength of one or two polls.
    /// </remarks>
    private static bool IsSustained(IReadOnlyList<bool> lossPolls)
    {
        // Fewer than 15 polls in the history never counts as sustained, however many of them were
        // losses.
        if (lossPolls.Count < 15)
        {
            return false;
        }

        // Only the newest 15 polls are looked at, and 12 of them must be losses, which is 80%. For
        // example, 11 losses in the last 15 polls stays false even if every older poll was a loss.
        int losses = lossPolls.TakeLast(15).Count(lost => lost);

        return losses >= 12;
    }

    /// <summary>
    /// The wheel's own count of LED frames handed over, how many it had to drop, and whether it has been complaining about a wheel it cannot find.
    /// </summary>
    /// <param name="reportsDiagnostics">Whether the connected wheel reports LED health at all.</param>
    /// <param name="health">The current snapshot, or null when the driver has not seen one yet.</param>
    /// <param name="healthAtOpen">The snapshot taken at the start of this diagnostic cycle, so a fault from an earlier session is not flagged now.</param>
    /// <param name="frameRate">The rate this wheel has actually been writing LED frames at across the history sweep, and nothing to do with the wheel's own counts.</param>
    /// <param name="lossPolls">
    /// Whether each recent poll ended with this card having lost track of the wheel, oldest first, so a loss measured in one poll can be told apart from one
    /// that has been going on for a while.
    /// </param>
    public static DiagnosticCheckResult LedFrames(bool reportsDiagnostics, SimOs.Shared.Devices.LedDiagnostics? current, SimOs.Shared.Devices.HealthSnapshot? health, SimOs.Shared.Devices.HealthSnapshot? healthAtOpen, IReadOnlyList<DiagnosticSample> frameRate, IReadOnlyList<bool> lossPolls)
    {
        // A wheel that does not report LED health is answered before any snapshot is looked at.
        if (!reportsDiagnostics)
        {
            return NotAvailable();
        }

        // Either the driver's LED counts or a health snapshot is enough to judge.
        if (current is null && health is null)
        {
            return Waiting();
        }

        // Both snapshots are needed. Without the opening one, no loss can count as new to this
        // session.
        bool newLossThisSession = health is not null && healthAtOpen is not null && health.Leds.Error > healthAtOpen.Leds.Error;

        bool sustained = IsSustained(lossPolls);

        // A loss new to this session is a stronger statement than a sustained run, and so takes the stronger status.
        DiagnosticCheckStatus status = newLossThisSession ? DiagnosticCheckStatus.Problem :
            sustained ? DiagnosticCheckStatus.Warning : DiagnosticCheckStatus.Healthy;

        // Without the driver's own frame count, the wheel's sent and reused frames together stand in for it.
        long writesCompleted = current?.Frames ?? (health is null ? (long?)null : (long)health.Leds.Sent + health.Leds.Reuse) ?? 0L;
        // Dropped frames fall back from the driver's count to the wheel's, then to 0.
        uint droppedFrames = current?.Drops ?? health?.Leds.Drop ?? 0;
        uint wheelLost = health?.Leds.Error ?? 0;

        string reading = Format(DeviceDiagnosticsStrings.Reading_LedFormat, writesCompleted, droppedFrames, health?.Leds.Overrun ?? 0, wheelLost);
        string shortReading = Format(DeviceDiagnosticsStrings.Card_LedFormat, droppedFrames, wheelLost);
        string? signalCaption = frameRate.Count > 0 ? DeviceDiagnosticsStrings.Caption_LedFrames : null;

        return new DiagnosticCheckResult(status, reading, frameRate, DiagnosticCertainty.Certain)
        {
            ShortReading = shortReading,
            SignalCaption = signalCaption,
        };
    }

    /// <summary>
    /// The numeric display's own state, read through the adapter rather than over the wheel's input channel, and shown only when one is connected.
    /// </summary>
    /// <param name="screen">The screen shown for this diagnostic cycle, taken when it was started.</param>
    public static DiagnosticCheckResult Screen(ScreenState screen)
    {
        ArgumentNullException.ThrowIfNull(screen);

        // The not-run cases are ordered no screen, then switched off, then stopped, then not
        // started, so each gets its most specific text.
        if (!screen.HasScreen)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_ScreenNone);
        }

        if (!screen.IsEnabled)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_ScreenOff);
        }

        // A parked display or one the driver reports as unavailable is stopped; the reason names why.
        if (screen.IsParked || screen.UnavailableReason != SimOs.Core.Display.DisplayUnavailableReason.None)
        {
            string detail = screen.UnavailableReason switch
            {
                SimOs.Core.Display.DisplayUnavailableReason.NotConnected => DeviceDiagnosticsStrings.ScreenReason_NotConnected,
                SimOs.Core.Display.DisplayUnavailableReason.InUse => DeviceDiagnosticsStrings.ScreenReason_InUse,
                SimOs.Core.Display.DisplayUnavailableReason.HandlerFailure => DeviceDiagnosticsStrings.ScreenReason_HandlerFailure,
                _ => DeviceDiagnosticsStrings.ScreenReason_Parked
            };

            return new DiagnosticCheckResult(DiagnosticCheckStatus.Problem, Format(DeviceDiagnosticsStrings.Reading_ScreenStoppedFormat, detail), screen.WriteTimes, DiagnosticCertainty.Certain);
        }

        // A pipeline that has not yet counted dropped frames is not started, not healthy.
        if (!screen.HasPipeline || screen.FramesDropped is null)
        {
            return new DiagnosticCheckResult(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_ScreenNotStarted, screen.WriteTimes, DiagnosticCertainty.Certain);
        }

        // An average write above a single frame's budget means writes have become sluggish.
        bool writesSluggish = screen.AverageWriteMilliseconds is double milliseconds && milliseconds > 16d;

        // Over the same window as the LED frames, so a single slow poll does not colour this card.
        bool sustained = IsSustained(screen.LossPolls);

        // Either a sustained run of losses or slow writes warns. Neither reaches Problem here.
        DiagnosticCheckStatus status = sustained || writesSluggish ? DiagnosticCheckStatus.Warning : DiagnosticCheckStatus.Healthy;
        string reading = Format(DeviceDiagnosticsStrings.Reading_ScreenFormat, screen.FramesDropped, screen.AverageWriteMilliseconds ?? 0);
        string shortReading = Format(DeviceDiagnosticsStrings.Card_ScreenFormat, screen.FramesDropped, screen.AverageWriteMilliseconds ?? 0);
        string? signalCaption = screen.WriteTimes.Count > 0 ? DeviceDiagnosticsStrings.Caption_Screen : null;

        return new DiagnosticCheckResult(status, reading, screen.WriteTimes, DiagnosticCertainty.Certain)
        {
            ShortReading = shortReading,
            SignalCaption = signalCaption,
        };
    }

    /// <summary>
    /// The wheel's own report of its UltraLink connections: how many it has, and whether each is wired to a mode outside what its wheel holds.
    /// </summary>
    /// <remarks>
    /// Beyond the modes, the last time the selected one changed is shown alongside.
    /// </remarks>
    public static DiagnosticCheckResult UltraLink(SimOs.Shared.Devices.UltralinkStatus? status, DateTimeOffset? lastChange)
    {
        // A missing status and zero slots read the same, as no UltraLink.
        if (status is null || status.SlotCount == 0)
        {
            return DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_UltraLinkNone);
        }

        // The driver's snapshot can hold more slots than the wheel has, so only the ones the wheel
        // actually reported are read from here.
        IReadOnlyList<SimOs.Shared.Devices.UltralinkEncoderStatus> encoders = [.. status.Encoders.Take(status.SlotCount)];

        DiagnosticSample[] samples = encoders
            .Select(encoder => new DiagnosticSample(encoder.IsEnabled ? 1 : 0, IsModeOutOfRange(encoder)))
            .ToArray();

        string changed = UltraLinkLastChangeValue(lastChange);

        // A connection whose current mode sits outside the modes the wheel reports holding has nothing coherent to act on, so this one case
        // reads as a fault rather than just an observation.
        for (int index = 0; index < encoders.Count; index++)
        {
            SimOs.Shared.Devices.UltralinkEncoderStatus encoder = encoders[index];

            if (IsModeOutOfRange(encoder))
            {
                // Slots are numbered from 1 in the text. Only the first out-of-range connection is
                // named.
                return new DiagnosticCheckResult(DiagnosticCheckStatus.Warning, Format(DeviceDiagnosticsStrings.Reading_UltraLinkBadModeFormat, index + 1, encoder.CurrentMode, encoder.ModeCount), samples, DiagnosticCertainty.Certain)
                {
                    ShortReading = Format(DeviceDiagnosticsStrings.Card_UltraLinkBadModeFormat, index + 1),
                    CardFacts =
                    [
                        new(DeviceDiagnosticsStrings.Card_UltraLinkModesLabel, DeviceDiagnosticsStrings.Card_UltraLinkModesNo, DiagnosticCheckStatus.Warning),
                        new(DeviceDiagnosticsStrings.Card_UltraLinkLastChangeLabel, changed, DiagnosticCheckStatus.Warning),
                    ],
                };
            }
        }

        // Disabled connections are never out of range, so they are only left out of this count.
        int enabled = encoders.Count(encoder => encoder.IsEnabled);
        string reading = lastChange is DateTimeOffset time
            ? Format(DeviceDiagnosticsStrings.Reading_UltraLinkChangedFormat, status.SlotCount, enabled, time.ToLocalTime())
            : Format(DeviceDiagnosticsStrings.Reading_UltraLinkFormat, status.SlotCount, enabled);

        return new DiagnosticCheckResult(DiagnosticCheckStatus.Healthy, reading, samples, DiagnosticCertainty.Certain)
        {
            ShortReading = Format(DeviceDiagnosticsStrings.Card_UltraLinkFormat, enabled, status.SlotCount),
            CardFacts =
            [
                new(DeviceDiagnosticsStrings.Card_UltraLinkModesLabel, DeviceDiagnosticsStrings.Card_UltraLinkModesYes, DiagnosticCheckStatus.Healthy),
                new(DeviceDiagnosticsStrings.Card_UltraLinkLastChangeLabel, changed, DiagnosticCheckStatus.Healthy),
            ],
        };
    }

    /// <summary>
    /// Formats a duration to the largest unit that keeps the reading short enough to place on the screen: hours, minutes, then seconds.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration >= TimeSpan.FromHours(1))
        {
            // Hours are shown whole, with the minutes left over. For example, 90 minutes reads as
            // 1 and 30.
            return Format(DeviceDiagnosticsStrings.DurationHoursMinutesFormat, (int)duration.TotalHours, duration.Minutes);
        }

        if (duration >= TimeSpan.FromMinutes(1))
        {
            // Between one minute and one hour, only whole minutes are shown, so 119 seconds reads
            // as 1.
            return Format(DeviceDiagnosticsStrings.DurationMinutesFormat, (int)duration.TotalMinutes);
        }

        // Under a minute the seconds are passed with their fraction, and the format string decides
        // how they are rounded.
        return Format(DeviceDiagnosticsStrings.DurationSecondsFormat, duration.TotalSeconds);
    }

    private static bool IsModeOutOfRange(SimOs.Shared.Devices.UltralinkEncoderStatus encoder)
    {
        // An enabled connection that reports no modes at all is never called out of range. Mode
        // numbers run from 1, so 0 counts as outside them too. For example, with ModeCount 4,
        // modes 1 to 4 pass, while 0 and 5 are flagged.
        return encoder.IsEnabled && encoder.ModeCount > 0 && (encoder.CurrentMode == 0 || encoder.CurrentMode > encoder.ModeCount);
    }

    // The fault counters an expander report carries: errors and offline events together.
    private static long ExpanderFaults(SimOs.Shared.Devices.HealthSnapshot snapshot)
        => snapshot.Expanders.Sum(expander => (long)expander.Errors + expander.Offline);

    private static string Expanders(byte mask)
        => List(Enumerable.Range(0, 8).Where(slot => (mask & (1 << slot)) != 0).Select(slot => Format(DeviceDiagnosticsStrings.ExpanderFormat, slot)));

    private static string RoleName(SimOs.Models.Data.AnalogButtonRole role) => role switch
    {
        SimOs.Models.Data.AnalogButtonRole.TopPaddleLeft => DeviceDiagnosticsStrings.Role_TopPaddleLeft,
        SimOs.Models.Data.AnalogButtonRole.ShifterLeft => DeviceDiagnosticsStrings.Role_ShifterLeft,
        SimOs.Models.Data.AnalogButtonRole.ShifterRight => DeviceDiagnosticsStrings.Role_ShifterRight,
        _ => DeviceDiagnosticsStrings.Role_TopPaddleRight,
    };

    private static string ClutchModeName(SimOs.Models.Enums.ClutchMode mode) => mode switch
    {
        SimOs.Models.Enums.ClutchMode.Combined => DeviceDiagnosticsStrings.ClutchMode_Combined,
        SimOs.Models.Enums.ClutchMode.Separate => DeviceDiagnosticsStrings.ClutchMode_Separate,
        SimOs.Models.Enums.ClutchMode.Auto => DeviceDiagnosticsStrings.ClutchMode_Auto,
        SimOs.Models.Enums.ClutchMode.Launch => DeviceDiagnosticsStrings.ClutchMode_Launch,
        SimOs.Models.Enums.ClutchMode.Button => DeviceDiagnosticsStrings.ClutchMode_Button,
        SimOs.Models.Enums.ClutchMode.None => DeviceDiagnosticsStrings.ClutchMode_None,
        _ => DeviceDiagnosticsStrings.ClutchMode_Unknown,
    };

    /// <summary>
    /// Gives raw counts only when the channel is in range and active. The same scale shift as
    /// IoHealth is applied, so both cards agree.
    /// </summary>
    private static int? ReadAdcCounts(SimOs.Shared.Devices.IoHealthReport? report, int? channel)
        => report is not null && channel is int index && index >= 0 && index < report.AdcChannels.Count && (report.AdcActiveMask & (1 << index)) != 0
            ? report.AdcChannels[index] >> report.AdcScaleShift
            : null;

    private static DiagnosticCheckResult Waiting() => DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_WaitingForWheel);

    private static DiagnosticCheckResult NotAvailable() => DiagnosticCheckResult.Of(DiagnosticCheckStatus.NotRun, DeviceDiagnosticsStrings.Reading_NotAvailableOnThisWheel);

    private static string List(IEnumerable<string> items) => string.Join(DeviceDiagnosticsStrings.ListSeparator, items);

    /// <summary>
    /// Only exactly 1 takes the singular form, so 0 uses the plural form.
    /// </summary>
    private static string Plural(long count, string one, string other)
        => Format(count == 1 ? one : other, count);

    /// <summary>
    /// Numbers and dates follow the user's current culture, so the readings change with the Windows
    /// regional settings.
    /// </summary>
    private static string Format(string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);
}
