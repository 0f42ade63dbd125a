using System;
using SimOs.Content.Led.Sharing;

namespace SimOs.Services.Sharing;

/// <summary>
/// A confirmed, planned LED rule-set insert, ready to merge: the read file's rules
/// split into the ones that fit the target profile's wheel layout and the ones
/// dropped for an incompatible kind. The stored profile the rules go into is named
/// by <paramref name="TargetProfileId"/> — chosen in the confirmation, which is the
/// step where nothing has been saved yet.
/// </summary>
/// <param name="Plan">The read rule set split against the wheel.</param>
/// <param name="TargetProfileId">The profile the inserted rules go into.</param>
public sealed record LedRuleSetInsertRequest(
    LedRuleSetInsertPlan Plan,
    Guid TargetProfileId);
