/*
 * Declares expo booth contracts. Booth control handles clips, layouts, looping, rotation status
 * and participation per device and reloads its config. A wheel directory exposes its active state,
 * folder, wheels, events and that control. Enums cover the config read status and wheel event
 * kinds.
 */
namespace SimOs.Core.Expo;

public interface IExpoBoothControl
{
    IReadOnlyList<ExpoLayoutOption> Layouts { get; }

    IReadOnlyList<string> ClipsFor(Guid deviceId);

    Task SelectClipAsync(Guid deviceId, string clipName);

    Task SelectLayoutAsync(Guid deviceId, string layoutId);

    bool IsLooping(Guid deviceId);

    void SetLooping(Guid deviceId, bool looping);

    bool TryGetRotation(Guid deviceId, out ExpoRotationStatus status);

    bool IsParticipating(Guid deviceId);

    Task SetParticipatingAsync(Guid deviceId, bool participating);

    bool ReloadConfig();
}

public interface IExpoWheelDirectory
{
    event EventHandler? Changed;

    bool IsActive { get; }

    string? Folder { get; }

    IReadOnlyList<ExpoWheelState> Wheels { get; }

    IReadOnlyList<ExpoWheelEvent> Events { get; }

    /// <summary>
    /// Control is nullable, so callers check it before use.
    /// </summary>
    IExpoBoothControl? Control { get; }
}

public enum ExpoConfigReadStatus
{
    Loaded,
    FileMissing,
    Unreadable,
}

public enum ExpoWheelEventKind
{
    Connected,
    Identified,
    Disconnected,
    ClipSwitched,
}
