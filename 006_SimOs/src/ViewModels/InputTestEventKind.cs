namespace SimOs.ViewModels;

/// <summary>
/// What kind of input an entry of the input test's event list records.
/// </summary>
public enum InputTestEventKind
{
    Button,
    Encoder,
    Hat,
    Clutch
}
