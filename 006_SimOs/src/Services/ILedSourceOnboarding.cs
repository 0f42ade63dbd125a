namespace SimOs.Services;

/// <summary>
/// Asks once who drives a wheel's LEDs and records the answer.
/// </summary>
public interface ILedSourceOnboarding
{
    /// <summary>Asks the question and returns the person's answer.</summary>
    Task<LedSourceOnboardingAnswer> AskAsync();

    /// <summary>Records the answer given.</summary>
    void Finish(LedSourceOnboardingAnswer answer);

    /// <summary>
    /// Starts the onboarding. Finish with NotAsked or Later records no override, so the question
    /// comes back.
    /// </summary>
    void Start();
}

/// <summary>
/// The first-run question of who drives a wheel's LEDs. Three choices, so an answer can never be
/// inferred from whether something else happened to be installed.
/// </summary>
public enum LedSourceOnboardingAnswer
{
    /// <summary>No decision on file: the question is outstanding.</summary>
    NotAsked,
    /// <summary>Decide later, in Home > Settings. No override is recorded and the question returns.</summary>
    Later,
    /// <summary>SimOS drives the LEDs, recorded under <c>Advanced:LedSourceMode</c>.</summary>
    SimOs,
    /// <summary>SimHub drives the LEDs, recorded under <c>Advanced:LedSourceMode</c>.</summary>
    SimHub,
}
