using System.IO;
using System.Text;
using SimOs.ViewModels;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Services;
using SimOs.Core.Devices.State;

namespace SimOs.Core.Devices.LegacySettings;

/// <summary>
/// What <see cref="LegacyEepromDumpCollector"/> found for the bundle: the chunk files and the summary lines.
/// </summary>
/// <param name="Files">The files to add to the bundle, already under their entry names.</param>
/// <param name="Summary">One line per wheel for the bundle summary: mode, what was read.</param>
public sealed record LegacyEepromBundle(
    IReadOnlyList<LegacyEepromBundleFile> Files,
    IReadOnlyList<string> Summary)
{
    /// <summary>No files and no summary lines.</summary>
    public static LegacyEepromBundle Empty { get; } = new([], []);
}

/// <summary>
/// Reads the legacy settings area of every connected wheel for the bundle: the wheel's in recovery mode, and the
/// wheel the host holds in app mode when the firmware answers the read there too.
/// </summary>
/// <remarks>
/// A wheel in app mode whose firmware answers the read only in recovery mode is recorded as not read, with a note
/// in the bundle instead of its settings area.
/// </remarks>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ILegacyEepromDumpCollector))]
public sealed class LegacyEepromDumpCollector : ILegacyEepromDumpCollector
{
    /// <summary>
    /// Each wheel's files go under this prefix plus its file name, as
    /// devices/eeprom-legacy-&lt;serial&gt;.bin and .txt.
    /// </summary>
    private const string EntryPrefix = "devices/eeprom-legacy-";

    private readonly IDeviceManagerService _deviceManager;

    /// <summary>Creates the collector over the runtime's device manager.</summary>
    public LegacyEepromDumpCollector(IDeviceManagerService deviceManager)
    {
        ArgumentNullException.ThrowIfNull(deviceManager);

        _deviceManager = deviceManager;
    }

    /// <summary>Reads every connected wheel.</summary>
    public Task<LegacyEepromBundle> CollectAsync(CancellationToken cancellationToken = default)
    {
        return CollectAsync(ConnectedSources(), cancellationToken);
    }

    /// <summary>
    /// Reads the settings area of every source: a wheel in recovery mode, and a wheel in app mode the firmware
    /// answers the read in too. A wheel in app mode whose firmware keeps the app-mode command surface off is
    /// not readable, so the bundle records it rather than reading it blind.
    /// </summary>
    internal static async Task<LegacyEepromBundle> CollectAsync(
        IEnumerable<LegacyEepromSource> sources,
        CancellationToken cancellationToken)
    {
        var files = new List<LegacyEepromBundleFile>();
        var summary = new List<string>();
        // Case is ignored so two serials differing only in case still get distinct entry names,
        // which would otherwise collide on case-insensitive file systems.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in sources)
        {
            // The wheel's serial names its files, when the device manager knows it.
            var name = UniqueName(FileNameFor(source.Serial), usedNames);
            var entryBase = $"{EntryPrefix}{name}";
            var label = $"{source.WheelName} ({source.Serial ?? "no serial"})";

            // A null transport is treated like recovery-only, so a source built without a
            // transport gets the note rather than a read.
            if (source.Mode == LegacyEepromSourceMode.AppModeRecoveryOnly || source.Transport is null)
            {
                files.Add(new LegacyEepromBundleFile($"{entryBase}.txt", Encoding.UTF8.GetBytes(Note(label))));
                summary.Add($"{label}: not read, this firmware reads it only in recovery mode");
                continue;
            }

            var mode = source.Mode == LegacyEepromSourceMode.Recovery ? "recovery mode" : "app mode";
            // A refused or unanswered chunk does not throw; only cancellation stops the read, so
            // each readable wheel always adds both a .bin and a .txt.
            var dump = await LegacyEepromReader
                .ReadAsync(source.Transport, cancellationToken)
                .ConfigureAwait(false);

            // The .bin is the full area, with zeros where chunks failed; the .txt hex view tells
            // those zeros apart from read zeros.
            files.Add(new LegacyEepromBundleFile($"{entryBase}.bin", dump.Bytes.ToArray()));
            files.Add(new LegacyEepromBundleFile(
                $"{entryBase}.txt",
                Encoding.UTF8.GetBytes(
                    $"Legacy settings area 0x0000-0x0163 of {label}, read in {mode} with GSICC 0xE1 in 56-byte chunks{Environment.NewLine}{Environment.NewLine}"
                    + dump.ToHexView())));
            // For example, a wheel that refused one chunk reads "7 of 8 chunks read", since 0x164
            // bytes split into seven 56-byte chunks and one 4-byte chunk.
            summary.Add($"{label}: {mode}, {dump.ChunksRead} of {dump.Chunks.Count} chunks read");
        }

        return new LegacyEepromBundle(files, summary);
    }

    private static string Note(string label)
    {
        return $"The legacy settings area of {label} was not read.{Environment.NewLine}"
            + $"This wheel's firmware answers the read only in recovery mode, and a bundle export never restarts a wheel.{Environment.NewLine}"
            + "Export the bundle again while the wheel is in recovery mode to include it, or read it with Import 1.7 settings on the wheel's Firmware page.";
    }

    private static string FileNameFor(string? serial)
    {
        // Null, empty and whitespace-only serials all map to "unknown", and UniqueName separates
        // repeats.
        if (string.IsNullOrWhiteSpace(serial))
        {
            return "unknown";
        }

        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become '_', so the serial can be used as an entry
        // name; trimming drops padding before the check.
        return new string(serial.Trim().Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }

    private static string UniqueName(string name, HashSet<string> usedNames)
    {
        var candidate = name;
        // HashSet.Add returns false for a taken name, so the loop runs until it finds a free
        // suffix, starting at 2.
        for (var number = 2; !usedNames.Add(candidate); number++)
        {
            candidate = $"{name}-{number}";
        }

        return candidate;
    }

    private List<LegacyEepromSource> ConnectedSources()
    {
        IReadOnlyList<DeviceViewModel> devices;
        try
        {
            // ToList takes a snapshot, so the loop below runs over a fixed list even if the
            // collection changes.
            devices = _deviceManager.Devices.ToList();
        }
        catch (InvalidOperationException)
        {
            // The device manager reads device hardware state on the thread that owns it.
            devices = [];
        }

        var sources = new List<LegacyEepromSource>();
        foreach (var device in devices)
        {
            var usbAdapter = _deviceManager.GetUsbDeviceAdapterById(device.AdapterId);
            // The USB serial is preferred; when it is absent or empty, the device UUID names the
            // files.
            var serial = usbAdapter?.Device?.SerialNumber is { Length: > 0 } knownSerial ? knownSerial : device.DeviceUuid;

            if (usbAdapter is RecoveryUsbDeviceAdapter recoveryAdapter)
            {
                // The adapter and the device state must both say recovery mode; a wheel that is
                // mid-transition is skipped.
                if (!recoveryAdapter.IsConnected
                    || device.ConnectionState != DeviceConnectionState.ConnectedRecoveryMode)
                {
                    continue;
                }

                sources.Add(new LegacyEepromSource(
                    device.DisplayName,
                    serial,
                    LegacyEepromSourceMode.Recovery,
                    recoveryAdapter));
                continue;
            }

            // App-mode wheels with no protocol caps are left out of the bundle entirely, getting
            // neither a read nor a note.
            if (usbAdapter is SimOsUsbDeviceAdapter appAdapter
                && appAdapter.IsConnected
                && appAdapter.VNextProtocolCaps is not null
                && device.ConnectionState == DeviceConnectionState.ConnectedAppMode)
            {
                // Recovery-only wheels get no transport, so the collector never sends them 0xE1.
                sources.Add(appAdapter.AllowsAppModeEepromRead
                    ? new LegacyEepromSource(
                        device.DisplayName,
                        serial,
                        LegacyEepromSourceMode.AppModeReadAllowed,
                        appAdapter)
                    : new LegacyEepromSource(
                        device.DisplayName,
                        serial,
                        LegacyEepromSourceMode.AppModeRecoveryOnly,
                        null));
            }
        }

        return sources;
    }
}
