/*
 * Holds one settable, optional device id; the class is marked for transient registration.
 */
using SimOs.Core.Content;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient)]
public sealed class ContextualHelpSession
{
    public string? DeviceId { get; set; }
}
