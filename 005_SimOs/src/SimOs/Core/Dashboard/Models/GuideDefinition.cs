/*
 * Immutable record holding a guide's id, orientation and position value.
 */
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Models;

public sealed record GuideDefinition(string Id, GuideOrientation Orientation, double Position);
