using SimOs.Models.Enums;

namespace SimOs.Models.Interfaces;

/// <summary>
/// Flow interface
/// </summary>
public interface IFlow : IStep
{
    /// <summary>
    /// Sets the initial step in the flow.
    /// </summary>
    /// <typeparam name="TInitial">The type of the initial step.</typeparam>
    void SetInitialStep<TInitial>() where TInitial : IStep;

    /// <summary>
    /// Adds a transition between two steps in the flow.
    /// </summary>
    /// <typeparam name="TCurrent">The type of the current step.</typeparam>
    /// <typeparam name="TNext">The type of the next step.</typeparam>
    /// <param name="transitionStepStage">The stage of the transition.</param>
    void AddTransition<TCurrent, TNext>(TransitionStepStage transitionStepStage) 
        where TCurrent : IStep where TNext : IStep;
}
