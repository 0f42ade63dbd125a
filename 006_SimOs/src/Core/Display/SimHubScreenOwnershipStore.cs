/*
 * Keeps, for each wheel type, the list of SimHub instance IDs taken from SimHub, as one JSON file
 * per wheel type in a single directory. The ownership service seeds its in-memory record from
 * LoadAll at construction, then calls Save after each take or partial return and Clear once every
 * instance is re-enabled. Write and delete failures are swallowed, so only in-memory state is
 * kept.
 */
using System.Text.Json;
using SimOs.Core.IO;
using SimOs.Models.Enums;
namespace SimOs.Core.Display
{
    /// <summary>
    /// An empty or unreadable file counts as "not taken" rather than as an error. The marker's
    /// only job is to cover the window where SimOS's own screen is live, and "release SimHub's
    /// screen" is the safe thing to do whenever that cannot be confirmed.
    /// </summary>
    [ServiceRegistration(
        Lifetime.Singleton,
        ServiceType = typeof(ISimHubScreenOwnershipStore))]
    public sealed class SimHubScreenOwnershipStore : ISimHubScreenOwnershipStore
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
        };

        private readonly string _directory;

        /// <summary>
        /// The default directory sits under the user's Documents folder; the internal constructor
        /// accepts any directory.
        /// </summary>
        public SimHubScreenOwnershipStore()
            : this(Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "simhub-screen-ownership"))
        {
        }

        internal SimHubScreenOwnershipStore(string directory)
        {
            _directory = directory;
        }

        public IReadOnlyDictionary<WheelType, string[]> LoadAll()
        {
            var records = new Dictionary<WheelType, string[]>();
            // No directory means nothing was ever saved, so an empty map is returned.
            if (!Directory.Exists(_directory))
            {
                return records;
            }

            foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
            {
                // File names are parsed back as enum names, so files not named after a WheelType
                // are skipped.
                if (!Enum.TryParse<WheelType>(Path.GetFileNameWithoutExtension(path), out var wheelType))
                {
                    continue;
                }
                var instanceIds = TryReadInstanceIds(path);
                // A file holding JSON null or an empty array adds no entry, so every loaded record
                // lists at least one instance.
                if (instanceIds != null && instanceIds.Length > 0)
                {
                    records[wheelType] = instanceIds;
                }
            }

            return records;
        }

        public void Save(WheelType wheelType, IReadOnlyList<string> instanceIds)
        {
            try
            {
                // The directory is created first so the very first save does not fail for lack of
                // it.
                Directory.CreateDirectory(_directory);
                SafeFile.WriteAllTextAtomic(
                    GetPath(wheelType),
                    JsonSerializer.Serialize(instanceIds, Options));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        public void Clear(WheelType wheelType)
        {
            try
            {
                // File.Delete does not throw for a missing file, so clearing a wheel with no
                // record does nothing.
                File.Delete(GetPath(wheelType));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// The file name is the enum value's name plus ".json", which is what LoadAll parses back.
        /// </summary>
        private string GetPath(WheelType wheelType) => Path.Combine(_directory, $"{wheelType}.json");

        private static string[]? TryReadInstanceIds(string path)
        {
            try
            {
                return JsonSerializer.Deserialize<string[]>(File.ReadAllText(path), Options);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // An unreadable or malformed file is passed to SafeFile.PreserveCorruptFile and
                // then counts as not taken.
                SafeFile.PreserveCorruptFile(path);
                return null;
            }
        }
    }
}
