using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using SimOs.Core.Display;
using SimOs.Core.Display.Profiles;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.IO;
using SimOs.Core.Logging;

namespace SimOs.Core.Display.IdleScreens;

/// <summary>
/// The saved idle screens. Backed by a directory under the user's documents,
/// separate from simOS application data. Devices persist the chosen
/// screen's Id, never a copy of the document, so an edit takes effect
/// wherever it is selected.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class IdleScreenLibrary
{
    public const int CurrentSchemaVersion = 1;
    private const string LibraryFileName = "idle-screens.json";
    private const string ImagesFolderName = "images";

    private readonly string _directory;
    private readonly ILoggerAdapter<IdleScreenLibrary> _logger;
    private readonly IDevicePersistence? _devicePersistence;
    private readonly object _gate = new();
    private List<IdleScreenDocument>? _screens;

    public IdleScreenLibrary(
        ILoggerAdapter<IdleScreenLibrary> logger,
        IDevicePersistence? devicePersistence = null)
        : this(
            Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "idle-screens"),
            logger,
            devicePersistence)
    {
    }

    internal IdleScreenLibrary(
        string directory,
        ILoggerAdapter<IdleScreenLibrary> logger,
        IDevicePersistence? devicePersistence = null)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _devicePersistence = devicePersistence;
    }

    /// <summary>
    /// Fires after any mutation (save, delete) that changed the set.
    /// Subscribers re-read Screens.
    /// </summary>
    public event Action? Changed;

    public IReadOnlyList<IdleScreenDocument> Screens
    {
        // This returns a copy, so callers can enumerate it while other threads save or delete.
        get { lock (_gate) { return EnsureLoaded().ToArray(); } }
    }

    public string ImagesDirectory => Path.Combine(_directory, ImagesFolderName);

    private string LibraryPath => Path.Combine(_directory, LibraryFileName);

    public IdleScreenDocument? Find(Guid id)
    {
        lock (_gate)
        {
            return EnsureLoaded().Find(screen => screen.Id == id);
        }
    }

    public void Save(IdleScreenDocument screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        lock (_gate)
        {
            var screens = EnsureLoaded();
            var existing = screens.FindIndex(existing => existing.Id == screen.Id);
            // A screen with an existing Id replaces the old one in place and keeps its position. A
            // new Id is appended.
            if (existing >= 0)
            {
                screens[existing] = screen;
            }
            else
            {
                screens.Add(screen);
            }

            WriteLibrary(screens);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Removes the screen together with images no remaining screen
    /// references. Devices that were showing the deleted screen fall back to
    /// the built-in one rather than keeping an id that resolves to nothing.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        lock (_gate)
        {
            var screens = EnsureLoaded();
            var removed = screens.Find(screen => screen.Id == id);
            if (removed is null)
            {
                return;
            }

            // The removal is saved before any image is deleted. If the write throws, no file that
            // the stored library still names has been removed.
            screens.Remove(removed);
            WriteLibrary(screens);
            // This must run after Remove, or the removed screen's own references would keep its
            // images. Running inside the gate means no concurrent Save can add a reference between
            // the check and the delete.
            DeleteUnreferencedImages(removed, screens);
        }

        // Changed is raised after the gate is released, so handlers that re-read Screens never run
        // while this call holds the lock.
        Changed?.Invoke();
        // The device reset awaits, and an await cannot appear inside a lock body, so it runs last,
        // outside the gate.
        await FallDevicesBackToBuiltInAsync(id);
    }

    /// <summary>
    /// Copies an image into the library's own folder and returns the generated
    /// file name; the source anywhere else on disk can then go away without
    /// breaking the screens that use it.
    /// </summary>
    public string ImportImage(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        // The generated name means two imports of files with the same name never collide. Only the
        // extension is kept, lowercased: "Logo.PNG" is stored as 32 hex digits followed by ".png".
        var fileName = $"{Guid.CreateVersion7():N}{extension}";
        Directory.CreateDirectory(ImagesDirectory);
        SafeFile.WriteAllBytesAtomic(Path.Combine(ImagesDirectory, fileName), File.ReadAllBytes(sourcePath));
        return fileName;
    }

    public string ResolveImagePath(string fileName) =>
        Path.Combine(ImagesDirectory, Path.GetFileName(fileName));

    private static IEnumerable<string> ImageFilesOf(IdleScreenDocument screen)
    {
        if (!string.IsNullOrEmpty(screen.Background.ImageFile))
        {
            yield return screen.Background.ImageFile;
        }

        foreach (var layer in screen.Layers)
        {
            if (!string.IsNullOrEmpty(layer.ImageFile))
            {
                yield return layer.ImageFile;
            }
        }
    }

    private List<IdleScreenDocument> EnsureLoaded()
    {
        return _screens ??= LoadLibrary();
    }

    private List<IdleScreenDocument> LoadLibrary()
    {
        var path = LibraryPath;
        if (!File.Exists(path))
        {
            // A missing file is an empty library, not an error.
            return [];
        }

        try
        {
            var file = JsonSerializer.Deserialize<IdleScreenLibraryFile>(File.ReadAllText(path), JsonOptions);
            // Null entries in the file are dropped. A file whose "screens" value is null loads as
            // an empty library.
            return file?.Screens?.Where(screen => screen is not null).ToList() ?? [];
        }
        catch (Exception exception) when (
            exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // The unreadable file is preserved before the library starts empty, because the next
            // save writes over LibraryPath.
            var preserved = SafeFile.PreserveCorruptFile(path);
            _logger.LogWarning(
                $"Idle screen library could not be read ({exception.Message}); preserved at {preserved}.");
            return [];
        }
    }

    private void WriteLibrary(List<IdleScreenDocument> screens)
    {
        Directory.CreateDirectory(_directory);
        var file = new IdleScreenLibraryFile { SchemaVersion = CurrentSchemaVersion, Screens = screens };
        SafeFile.WriteAllTextAtomic(LibraryPath, JsonSerializer.Serialize(file, JsonOptions));
    }

    /// <summary>
    /// Images follow their screens: a file the deleted screen used that no
    /// remaining screen uses goes too. Runs under the library lock, so the
    /// check is exact.
    /// </summary>
    private void DeleteUnreferencedImages(IdleScreenDocument removed, List<IdleScreenDocument> remaining)
    {
        // Matching ignores case: a remaining screen using "A.png" keeps "a.png" from being
        // deleted.
        var stillUsed = new HashSet<string>(remaining.SelectMany(ImageFilesOf), StringComparer.OrdinalIgnoreCase);
        foreach (var fileName in ImageFilesOf(removed).Where(fileName => !stillUsed.Contains(fileName)))
        {
            try
            {
                File.Delete(ResolveImagePath(fileName));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning($"Idle screen image {fileName} could not be deleted: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// A device whose saved custom screen no longer exists falls back to the
    /// built-in screen rather than keeping an id that resolves to nothing.
    /// </summary>
    private async Task FallDevicesBackToBuiltInAsync(Guid screenId)
    {
        // When no persistence was supplied (the constructor default), no device settings are
        // touched.
        if (_devicePersistence is null)
        {
            return;
        }

        try
        {
            var identities = await _devicePersistence.LoadDeviceIdentitiesAsync();
            foreach (var identity in identities)
            {
                var settings = await _devicePersistence.LoadDeviceSettingsAsync(identity.PersistentId);
                // Only devices whose saved settings name this screen are rewritten.
                if (settings is null || !DisplayProfileCatalog.NamesIdleScreen(settings, screenId))
                {
                    continue;
                }

                await _devicePersistence.UpdateDeviceSettingsAsync(
                    identity.PersistentId,
                    updated => DisplayProfileCatalog.ReplaceRemovedIdleScreen(updated, screenId));
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning($"Devices showing deleted idle screen {screenId} could not be reset: {exception.Message}");
        }
    }

    /// <summary>
    /// The library file's envelope, kept separate from the document.
    /// </summary>
    private sealed class IdleScreenLibraryFile
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("screens")]
        public List<IdleScreenDocument>? Screens { get; set; }
    }

    /// <summary>
    /// Enums are read and written as names, not numbers, so the file stays valid if enum members
    /// are reordered.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
