/*
 * Links a current step to its next one for a given stage.
 */
using SimOs.Models.Enums;

namespace SimOs.Models.Interfaces;

/// <summary>
/// Transition interface
/// </summary>
public interface ITransition
{
    TransitionStepStage Stage { get; }

    IStep GetNextStep();

    IStep GetCurrentStep();

    Type GetNextStepType();
}
