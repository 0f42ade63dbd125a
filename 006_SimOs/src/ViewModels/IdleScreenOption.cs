using SimOs.Core.Display.IdleScreens;

namespace SimOs.ViewModels;

/// <summary>
/// One row of the idle screen list: a display name beside the
/// <see cref="IdleScreenSelection"/> it saves.
/// </summary>
public sealed record IdleScreenOption(IdleScreenSelection Selection, string DisplayName);
