/*
 * Shared read-only time spans from zero to 600 milliseconds that name delays for edit handling;
 * the class holds only these values.
 */
namespace SimOs.Controls.Designer;
public static class EditThrottles
{
    public static readonly TimeSpan Immediate = TimeSpan.Zero;
    public static readonly TimeSpan MultiTap = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan ContinuousEdit = TimeSpan.FromMilliseconds(400);
    public static readonly TimeSpan InputCommit = TimeSpan.FromMilliseconds(600);
    public static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(150);
}
