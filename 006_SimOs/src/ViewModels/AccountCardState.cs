/*
 * Names the states an account page can be in, from hidden to signed in.
 */
namespace SimOs.ViewModels;

public enum AccountPageState
{
    Hidden,
    SafeMode,
    Unavailable,
    SignedOut,
    SigningIn,
    SignedIn
}
