/*
 * Declares profile persistence: migrating the store with a report, loading all profiles, saving,
 * deleting by id with a bool result and resolving a file path. It also declares events for skipped
 * loads, normalized fields, RPM color lists left unresized and unreadable files.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;

namespace SimOs.Core.Led.Profiles.Persistence;

public interface IProfilePersistence
{
    event Action<string>? ProfileLoadSkipped;
    event Action<string, IReadOnlyList<string>>? ProfileFieldsNormalized;
    event Action<string, IReadOnlyList<string>>? RpmColorListsLeftUnresized;
    event Action<string, string>? ProfileFileUnreadable;
    Task<ProfileStoreMigrationReport> MigrateStoreAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<LedProfile>> LoadAllProfilesAsync();
    Task SaveProfileAsync(LedProfile profile);
    Task<bool> DeleteProfileAsync(Guid id);
    Task<string?> GetProfileFilePathAsync(Guid id);
}
