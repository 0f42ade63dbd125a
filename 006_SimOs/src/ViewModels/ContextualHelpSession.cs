using SimOs.Core.Content;
using SimOs.Core.Support;

namespace SimOs.ViewModels;

/// <summary>
/// A new instance per resolve, so each request gets its own DeviceId.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public sealed class ContextualHelpSession
{
    public string? DeviceId { get; set; }
}
