/*
 * The contract for one step a flow runs, which IFlow extends so that a flow can itself be a step.
 */
using System.ComponentModel;
using SimOs.Models.Enums;

namespace SimOs.Models.Interfaces;

/// <summary>
/// Step interface
/// </summary>
public interface IStep : INotifyPropertyChanged
{
    int RetryMaxCount { get; set; }

    StepStatus Status { get; }

    TransitionStepStage Stage { get; }

    Task ExecuteAsync();
}
