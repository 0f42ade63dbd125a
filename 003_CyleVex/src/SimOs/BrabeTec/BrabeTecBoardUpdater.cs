/*
 * Runs a serial firmware update for a board: it queries the application port, asks the firmware to
 * unlock uploads, then reopens the port with touch options and drops DTR so that a new bootloader
 * port appears. The new port is found by comparing the catalog's bootloader ports against a
 * snapshot taken before the touch. The image is then flashed through Avr109Programmer in padded
 * blocks and every block is read back. Finally the code waits for the application port to return
 * and queries it again. Failures inside Run carry their step, progress climbs from 0 to 1 through
 * the step-end constants, and all deadlines and delays follow the injected TimeProvider.
 */
namespace SimOs.BrabeTec;

/// <summary>Reads animator status and runs the upload-unlock and AVR109 update procedure.</summary>
public sealed class BrabeTecBoardUpdater
{
    // Progress fraction reached at the end of each step.
    private const double ProbeEnd = 0.05, UnlockEnd = 0.08, TouchEnd = 0.10, BootloaderEnd = 0.15;
    /// <summary>
    /// Writing fills 0.15 to 0.60, verifying fills 0.60 to 0.90, and the reboot wait covers the
    /// rest up to 1.
    /// </summary>
    private const double WriteEnd = 0.60, VerifyEnd = 0.90;

    private readonly ISerialTransport _transport;
    private readonly ISerialPortCatalog _catalog;
    private readonly TimeProvider _timeProvider;
    private readonly BrabeTecUpdateTimeouts _timeouts;

    public BrabeTecBoardUpdater(ISerialTransport transport, ISerialPortCatalog catalog, TimeProvider timeProvider,
        BrabeTecUpdateTimeouts? timeouts = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // A null argument selects Default: 5 s to release a port, 10 s for the bootloader, 15 s
        // for the application to return, and a 100 ms poll.
        _timeouts = timeouts ?? BrabeTecUpdateTimeouts.Default;
    }

    /// <summary>Reads the firmware version and the LED count from the board.</summary>
    public Task<BrabeTecBoardInfo> ProbeAsync(string portName) => QueryAsync(portName, BrabeTecUpdateStep.Probe);

    /// <summary>Runs the full update; the board is left running the new firmware.</summary>
    public async Task<BrabeTecBoardInfo> UpdateAsync(string portName, FirmwareImage image,
        IProgress<BrabeTecUpdateProgress>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        ArgumentNullException.ThrowIfNull(image);

        progress?.Report(new(BrabeTecUpdateStep.Probe, 0));
        // The result is discarded; the update fails here only if the port cannot be opened or
        // written to, because missing replies just yield null fields.
        await QueryAsync(portName, BrabeTecUpdateStep.Probe);

        progress?.Report(new(BrabeTecUpdateStep.Unlock, ProbeEnd));
        // A missing unlock acknowledgement is not fatal; it only makes the bootloader timeout
        // message longer.
        var unlocked = await UnlockAsync(portName);

        progress?.Report(new(BrabeTecUpdateStep.Touch, UnlockEnd));
        // The snapshot is taken before the reset so that a bootloader port that was already
        // present is not mistaken for the board just reset.
        var bootloadersBefore = Run(BrabeTecUpdateStep.Touch, BootloaderPortNames);
        await TouchAsync(portName);

        progress?.Report(new(BrabeTecUpdateStep.BootloaderWait, TouchEnd));
        var bootloaderDetail = unlocked
            ? "No bootloader port appeared after the reset."
            : "No bootloader port appeared after the reset, and the firmware did not acknowledge the upload unlock.";
        var bootloaderPort = await WaitForPortAsync(
            port => BrabeTecBoards.IsBootloader(port) && !bootloadersBefore.Contains(port.PortName),
            _timeouts.Bootloader, BrabeTecUpdateStep.BootloaderWait, bootloaderDetail);

        // The bootloader connection is disposed before the application port is awaited.
        using (var bootloader = await OpenWhenFreeAsync(bootloaderPort, SerialPortOptions.Bootloader, BrabeTecUpdateStep.BootloaderWait))
        {
            progress?.Report(new(BrabeTecUpdateStep.Write, BootloaderEnd));
            Flash(bootloader, image, progress);
        }

        progress?.Report(new(BrabeTecUpdateStep.Reboot, VerifyEnd));
        // When the image names a USB vendor ID, ports must match that vendor and product ID;
        // otherwise any application or updated board port is accepted, and the original port name
        // wins if it reappears.
        var applicationPort = await WaitForPortAsync(
            port => image.UsbVendorId is { } vendor
                ? port.VendorId == vendor && port.ProductId == image.UsbProductId
                : BrabeTecBoards.IsApplication(port) || BrabeTecBoards.IsUpdated(port),
            _timeouts.ApplicationReturn, BrabeTecUpdateStep.Reboot, "The board did not return from the bootloader.",
            preferredName: portName);

        var info = await QueryAsync(applicationPort, BrabeTecUpdateStep.Reboot);
        progress?.Report(new(BrabeTecUpdateStep.Reboot, 1));
        return info;
    }

    /// <summary>Retries opening a busy port until the port-release deadline passes.</summary>
    private async Task<ISerialConnection> OpenWhenFreeAsync(string portName, SerialPortOptions options, BrabeTecUpdateStep step)
    {
        // Only UnauthorizedAccessException and IOException are retried; any other exception from
        // Open propagates without a step. The deadline runs from the first attempt.
        var start = _timeProvider.GetTimestamp();
        while (true)
        {
            try
            {
                return _transport.Open(portName, options);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // The deadline is checked after a failed attempt, so even a zero PortRelease still
                // makes one attempt.
                if (_timeProvider.GetElapsedTime(start) >= _timeouts.PortRelease)
                    throw new BrabeTecUpdateException(step, string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"{portName} could not be opened within {_timeouts.PortRelease.TotalSeconds:0.#} s."), ex);
            }

            await Task.Delay(_timeouts.Poll, _timeProvider);
        }
    }

    private static T Run<T>(BrabeTecUpdateStep step, Func<T> action)
    {
        // A BrabeTecUpdateException already carries its step and is rethrown unchanged instead of
        // being wrapped a second time.
        try { return action(); }
        catch (BrabeTecUpdateException) { throw; }
        catch (Exception ex) { throw new BrabeTecUpdateException(step, ex.Message, ex); }
    }

    /// <summary>
    /// The dummy bool lets actions share the wrapping logic of the generic overload.
    /// </summary>
    private static void Run(BrabeTecUpdateStep step, Action action) =>
        Run<bool>(step, () => { action(); return true; });

    /// <summary>
    /// A read timeout becomes null so that a silent board yields empty fields instead of an error;
    /// other read exceptions reach the caller's Run.
    /// </summary>
    private static string? TryReadLine(ISerialConnection connection)
    {
        try { return connection.ReadLine().Trim(); }
        catch (TimeoutException) { return null; }
    }

    private static void Flash(ISerialConnection bootloader, FirmwareImage image, IProgress<BrabeTecUpdateProgress>? progress)
    {
        var programmer = new Avr109Programmer(bootloader);
        Run(BrabeTecUpdateStep.Write, programmer.Begin);

        var blockSize = programmer.BlockSize;
        // Bootloader pages are flash pages: unwritten bytes stay 0xFF.
        var padded = new byte[(image.Data.Length + blockSize - 1) / blockSize * blockSize];
        padded.AsSpan().Fill(0xFF);
        image.Data.Span.CopyTo(padded);
        var blocks = padded.Length / blockSize;

        for (var block = 0; block < blocks; block++)
        {
            var address = block * blockSize;
            Run(BrabeTecUpdateStep.Write, () => programmer.WriteBlock(address, padded.AsSpan(address, blockSize)));
            // Example: with 8 blocks, the first written block reports 0.15 + 0.45 × 1 / 8 =
            // 0.20625, and the last one reports exactly 0.60.
            progress?.Report(new(BrabeTecUpdateStep.Write, BootloaderEnd + (WriteEnd - BootloaderEnd) * (block + 1) / blocks));
        }

        for (var block = 0; block < blocks; block++)
        {
            var address = block * blockSize;
            var readback = Run(BrabeTecUpdateStep.Verify, () => programmer.ReadBlock(address, blockSize));
            // The common prefix length is the offset of the first differing byte, and it equals
            // blockSize when the block matches.
            var mismatch = readback.AsSpan().CommonPrefixLength(padded.AsSpan(address, blockSize));
            if (mismatch < blockSize)
                throw new BrabeTecUpdateException(BrabeTecUpdateStep.Verify, string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Flash at 0x{address + mismatch:X4} reads 0x{readback[mismatch]:X2}, expected 0x{padded[address + mismatch]:X2}."));

            progress?.Report(new(BrabeTecUpdateStep.Verify, WriteEnd + (VerifyEnd - WriteEnd) * (block + 1) / blocks));
        }

        // Exit runs only after every block has verified; a mismatch throws earlier, so the
        // programmer is never told to exit.
        Run(BrabeTecUpdateStep.Reboot, programmer.Exit);
    }

    private async Task<BrabeTecBoardInfo> QueryAsync(string portName, BrabeTecUpdateStep step)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        using var connection = await OpenWhenFreeAsync(portName, SerialPortOptions.Application, step);
        return Run(step, () =>
        {
            // Stale input is dropped so that the next line read is the reply to this command.
            connection.DiscardInput();
            connection.Write(LedBoardCommands.Version.Span);
            var version = TryReadLine(connection);

            connection.Write(LedBoardCommands.LedCount.Span);
            // NumberStyles.None accepts digits only, so "60" gives 60, while "-1", "6.0" or a
            // timed-out read gives a null count.
            var count = int.TryParse(TryReadLine(connection),
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed : (int?)null;

            // An empty reply is reported as null, the same as no reply.
            return new BrabeTecBoardInfo(portName, string.IsNullOrEmpty(version) ? null : version, count);
        });
    }

    /// <summary>Sends the upload unlock and reports whether the firmware acknowledged it.</summary>
    private async Task<bool> UnlockAsync(string portName)
    {
        using var connection = await OpenWhenFreeAsync(portName, SerialPortOptions.Application, BrabeTecUpdateStep.Unlock);
        return Run(BrabeTecUpdateStep.Unlock, () =>
        {
            connection.DiscardInput();
            connection.Write(LedBoardCommands.UnlockUpload.Span);
            // The trimmed reply must equal UnlockedReply exactly and with the same case; a timeout
            // compares null and gives false.
            return string.Equals(TryReadLine(connection), LedBoardCommands.UnlockedReply, StringComparison.Ordinal);
        });
    }

    /// <summary>Opens with the touch options and drops DTR: the board resets into its bootloader.</summary>
    private async Task TouchAsync(string portName)
    {
        using var connection = await OpenWhenFreeAsync(portName, SerialPortOptions.BootloaderTouch, BrabeTecUpdateStep.Touch);
        // Disposing the connection when the method returns closes the port after DTR has been
        // dropped.
        Run(BrabeTecUpdateStep.Touch, () => connection.SetDataTerminalReady(false));
    }

    /// <summary>
    /// Case-insensitive names keep the before and after comparison from treating a differently
    /// cased name as a new port.
    /// </summary>
    private HashSet<string> BootloaderPortNames() => _catalog.GetPorts()
        .Where(BrabeTecBoards.IsBootloader)
        .Select(port => port.PortName)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Polls until a port satisfies the predicate; <paramref name="preferredName"/> wins ties.</summary>
    private async Task<string> WaitForPortAsync(Func<SerialPortInfo, bool> match, TimeSpan timeout,
        BrabeTecUpdateStep step, string timeoutDetail, string? preferredName = null)
    {
        var start = _timeProvider.GetTimestamp();
        while (true)
        {
            // Catalog errors are tagged with the current step. A scan always happens before the
            // deadline check, so a zero timeout still looks once.
            var matches = Run(step, () => _catalog.GetPorts().Where(match).ToList());
            if (matches.Count > 0)
                return (matches.FirstOrDefault(port =>
                    string.Equals(port.PortName, preferredName, StringComparison.OrdinalIgnoreCase)) ?? matches[0]).PortName;

            if (_timeProvider.GetElapsedTime(start) >= timeout)
                throw new BrabeTecUpdateException(step, string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{timeoutDetail} Waited {timeout.TotalSeconds:0.#} s."));

            await Task.Delay(_timeouts.Poll, _timeProvider);
        }
    }
}

/// <summary>An animator update failure with the phase and the underlying cause.</summary>
public sealed class BrabeTecUpdateException(BrabeTecUpdateStep step, string detail, Exception? innerException = null)
    : Exception(Compose(step, detail, innerException), innerException)
{
    public BrabeTecUpdateStep Step { get; } = step;
    public string Detail { get; } = detail;

    /// <summary>
    /// Example: step Write, detail "x" and an inner IOException with message "y" give "Write: x
    /// (IOException: y)".
    /// </summary>
    private static string Compose(BrabeTecUpdateStep step, string detail, Exception? innerException) =>
        innerException is null
            ? $"{step}: {detail}"
            : $"{step}: {detail} ({innerException.GetType().Name}: {innerException.Message})";
}

/// <summary>
/// Fraction is the share of the whole update completed, from 0 to 1, reported when the named step
/// starts or advances.
/// </summary>
public sealed record BrabeTecUpdateProgress(BrabeTecUpdateStep Step, double Fraction);

/// <summary>Deadlines for the port release, the bootloader and the return to the application, and the poll interval.</summary>
public sealed record BrabeTecUpdateTimeouts(TimeSpan PortRelease, TimeSpan Bootloader, TimeSpan ApplicationReturn, TimeSpan Poll)
{
    public static BrabeTecUpdateTimeouts Default { get; } = new(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(15), TimeSpan.FromMilliseconds(100));
}

/// <summary>Framed commands of the board's ASCII serial protocol.</summary>
public static class LedBoardCommands
{
    public const string UnlockedReply = "Upload unlocked";

    /// <summary>
    /// Every command is preceded by six 0xFF bytes; for example, "proto" becomes an 11-byte frame.
    /// </summary>
    private const int PreambleLength = 6;

    private static byte[] Frame(string command)
    {
        var word = System.Text.Encoding.ASCII.GetBytes(command);
        var frame = new byte[PreambleLength + word.Length];
        frame.AsSpan(0, PreambleLength).Fill(0xFF);
        word.CopyTo(frame, PreambleLength);
        return frame;
    }

    public static ReadOnlyMemory<byte> Version { get; } = Frame("proto");
    public static ReadOnlyMemory<byte> LedCount { get; } = Frame("ledsc");
    /// <summary>
    /// The frames are built once, when the type is initialized, and are shared by every caller as
    /// read-only memory.
    /// </summary>
    public static ReadOnlyMemory<byte> UnlockUpload { get; } = Frame("unloc\x02");
}
