using System;
using System.Collections.Generic;
using SimOs.Content.Led.Maps;

namespace SimOs.Services.Sharing;

/// <summary>
/// What an LED rule-set insert confirmation needs beyond the file itself: the
/// active profile's map, which decides which of the file's rules fit the wheel,
/// the stored profiles the detail card can insert into, and which one to offer
/// first. Built by whoever is showing the card — the library Refresh flow or the
/// profile manager — because only the Led feature knows the loaded profile.
/// </summary>
/// <param name="TargetMap">Descriptor for the active profile's wheel layout.</param>
/// <param name="Targets">The profiles the detail card can send the rules into.</param>
/// <param name="DefaultTargetId">The one to act on first.</param>
public sealed record LedRuleSetInsertContext(
    LedMapDescriptor TargetMap,
    IReadOnlyList<RuleSetInsertTarget> Targets,
    Guid DefaultTargetId);
