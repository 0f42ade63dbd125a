using System;
using System.Globalization;


namespace SimOs.Core.Dashboard.Data;
/// <summary>
/// Handles the `"binding*scale"` template convention: splits a binding into its
/// expression and the numeric scale that follows the last `*`. A binding without a
/// valid scale suffix is returned unchanged with a scale of 1.
/// </summary>
internal static class ScaledBinding
{
    internal static (string Expression, double Scale) Split(string binding)
    {
        int star = binding.LastIndexOf('*');
        // A star at index 0 leaves no expression, so it is treated like no star and the binding is
        // kept whole.
        if (star <= 0) return (binding, 1.0);
        // Invariant culture keeps "x*0.5" parsing the same everywhere; a non-numeric suffix such
        // as "a*b" keeps the whole binding with scale 1.
        if (!double.TryParse(binding.AsSpan(star + 1).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double scale)) return (binding, 1.0);
        return (binding.Substring(0, star).TrimEnd(), scale);
    }
}
