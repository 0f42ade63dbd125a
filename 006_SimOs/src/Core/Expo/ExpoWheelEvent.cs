namespace SimOs.Core.Expo;

// Something that happened on one wheel, tagged with the model, serial and key of the wheel it
// concerns, so that events from wheels sharing a bus are not credited to one another.
public readonly record struct ExpoWheelEvent(
    DateTimeOffset At,
    ExpoWheelEventKind Kind,
    string Model,
    string Serial,
    string Key,
    string ClipName = "")
{
}
