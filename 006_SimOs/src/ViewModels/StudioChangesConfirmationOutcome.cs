/*
 * Pairs a confirmation status with an optional save result; CanContinue is true only for Continue,
 * Discarded or Saved.
 */
namespace SimOs.ViewModels;

public sealed record StudioChangesConfirmationOutcome(
    StudioChangesConfirmationStatus Status,
    StudioSaveOutcome? SaveOutcome = null)
{
    public bool CanContinue => Status is
        StudioChangesConfirmationStatus.Continue
        or StudioChangesConfirmationStatus.Discarded
        or StudioChangesConfirmationStatus.Saved;
}
