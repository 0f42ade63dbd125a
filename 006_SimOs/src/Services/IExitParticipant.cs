namespace SimOs.Services;

/// <summary>
/// Gates the app leaving its desk, for the rare surfaces where pressing Escape or Cancel gives a
/// normal, throwaway dialog no sensible meaning - a checklist part-way through, a guide with a
/// finish of its own. Most dialogs leave the desk wherever they sit and take their own chances;
/// this exists so the few that cannot say why.
/// </summary>
/// <remarks>
/// Not tied to <see cref="IFirstTimeSetup"/>, and deliberately so: gating what a person is shut in
/// for would let a stray Escape do what took a deliberate click in the tray menu. The two lists
/// overlap on first run and must stay two lists.
/// </remarks>
public interface IExitParticipant
{
    /// <summary>
    /// Whether playing with settings will be lost if this goes ahead. Only views with real pages,
    /// profiles not yet saved to a unit, or an open edit that would be discarded, answer true.
    /// </summary>
    bool HasUnsavedChanges { get; }

    /// <summary>
    /// Decides, walking every page window open and offering each a goodbye where it admits to mid
    /// something, or the window closes anyway. The decline path is not an error.
    /// </summary>
    /// <returns>True to go ahead; false when a view stayed open to keep its part.</returns>
    Task<bool> ConfirmExitAsync();
}
