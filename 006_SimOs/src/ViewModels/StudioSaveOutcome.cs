/*
 * Carries the status of a save attempt and its path.
 */
namespace SimOs.ViewModels;

public sealed record StudioSaveOutcome(
    StudioSaveStatus Status,
    string Path);
