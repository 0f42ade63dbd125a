/*
 * Reasons a display profile name is rejected: None, Empty, or Duplicate.
 */
namespace SimOs.Core.Display.Profiles;

public enum DisplayProfileNameError
{
    None,
    Empty,
    Duplicate,
}
