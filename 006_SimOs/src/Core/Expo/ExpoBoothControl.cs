namespace SimOs.Core.Expo;

// A layout the booth can put a wheel on.
public sealed record ExpoLayoutOption(string Id, string Name);

// How far a wheel is through its current layout, how long is left, and the layout that comes next.
public readonly record struct ExpoRotationStatus(double ElapsedFraction, TimeSpan Remaining, string NextLayoutName)
{
}

// A booth control with nothing behind it: no layouts, no clips, never looping, and every wheel
// taking part.
public sealed class EmptyExpoBoothControl : IExpoBoothControl
{
    /// <summary>
    /// One shared instance is enough because it holds no state.
    /// </summary>
    public static EmptyExpoBoothControl Instance { get; } = new();

    public IReadOnlyList<ExpoLayoutOption> Layouts => Array.Empty<ExpoLayoutOption>();

    public IReadOnlyList<string> ClipsFor(Guid deviceId)
    {
        return Array.Empty<string>();
    }

    public Task SelectClipAsync(Guid deviceId, string clipName)
    {
        return Task.CompletedTask;
    }

    public Task SelectLayoutAsync(Guid deviceId, string layoutId)
    {
        return Task.CompletedTask;
    }

    public bool IsLooping(Guid deviceId)
    {
        return false;
    }

    public void SetLooping(Guid deviceId, bool looping)
    {
    }

    public bool TryGetRotation(Guid deviceId, out ExpoRotationStatus status)
    {
        // Reports no rotation, leaving the status at its default with no next layout name.
        status = default;
        return false;
    }

    public bool IsParticipating(Guid deviceId)
    {
        // Reports every wheel as taking part so nothing is left out when no booth control is
        // behind it.
        return true;
    }

    public Task SetParticipatingAsync(Guid deviceId, bool participating)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always reports that nothing was reloaded, since there is no config behind it.
    /// </summary>
    public bool ReloadConfig()
    {
        return false;
    }
}
