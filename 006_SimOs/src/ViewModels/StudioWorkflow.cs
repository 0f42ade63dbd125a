/*
 * Recovery data: a mutable snapshot of a sim id with its LED profile, and an immutable sim-and-car
 * identification record.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using SimOs.Models;

namespace SimOs.ViewModels;

public sealed class StudioRecoverySnapshot
{
    public string SimId { get; set; } = string.Empty;

    public LovelyCarDataLedProfile Profile { get; set; } = new();
}

public readonly record struct StudioRecoveryInfo(
    string SimId,
    string CarId,
    string CarName);
