using System.Threading.Tasks;
using SimOs.Core.Troubleshooting;

namespace SimOs.ViewModels;

/// <summary>
/// Asks the user which tool owns the wheel LED.
/// <see cref="Answer"/> is resolved with the chosen <see cref="LedOwner"/>, or <see langword="null"/>.
/// </summary>
public sealed record LedOwnerQuestion(
    TaskCompletionSource<LedOwner?> Answer,
    string? WheelName = null);
