namespace SimOs.Core.Devices.State;

/// <summary>
/// Compares USB tree paths ("roothub &gt; hub &gt; device", root first): two paths share a parent
/// chain when everything above the leaf device is the same.
/// </summary>
public static class UsbTreePathMatcher
{
    private const string Separator = " > ";

    public static bool SharesParentChain(string? first, string? second)
    {
        if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
            return false;
        var firstEnd = first.LastIndexOf(Separator, StringComparison.Ordinal);
        var secondEnd = second.LastIndexOf(Separator, StringComparison.Ordinal);
        return firstEnd > 0
            && firstEnd == secondEnd
            && string.Compare(first, 0, second, 0, firstEnd, StringComparison.OrdinalIgnoreCase) == 0;
    }
}
