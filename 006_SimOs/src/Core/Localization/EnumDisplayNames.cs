using System.Collections.Concurrent;
using System.Resources;

namespace SimOs.Core.Localization;

/// <summary>
/// Display labels for enum values, read from the registered string resources under the key
/// <c>{EnumType}_{Member}</c>, for example <c>DeviceConnectionState_Disconnected</c>.
/// </summary>
public static class EnumDisplayNames
{
    private static readonly ConcurrentDictionary<ResourceManager, byte> Managers = new();

    /// <summary>Registering the same resources twice has no further effect.</summary>
    public static void Register(ResourceManager resourceManager) => Managers.TryAdd(resourceManager, 0);

    /// <summary>
    /// The first non-empty label any registered resources hold; the member name when none does.
    /// </summary>
    public static string Get(Enum value)
    {
        var member = value.ToString();
        var key = value.GetType().Name + "_" + member;
        foreach (var manager in Managers.Keys)
        {
            if (manager.GetString(key) is { Length: > 0 } label) return label;
        }

        return member;
    }
}
