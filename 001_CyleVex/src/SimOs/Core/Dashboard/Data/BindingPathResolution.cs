namespace SimOs.Core.Dashboard.Data
{
    /// <summary>
    /// Can this binding name path carry live values in this runtime? Empty entries, "$"
    /// placeholders and numeric literals count as resolved; any other name must be resolved by
    /// the registry.
    /// </summary>
    public static class BindingPathResolution
    {
        /// <summary>One resolvable binding name. Empty/whitespace counts as resolved.</summary>
        public static bool Resolves(PropertyRegistry? registry, string entry)
        {
            // Null, empty and whitespace-only entries count as resolved, so blank binding fields
            // are never flagged.
            if (string.IsNullOrWhiteSpace(entry)) return true;

            var token = entry.Trim();
            // The trim above guarantees at least one character here, since whitespace-only input
            // already returned.
            if (token[0] == '$') return true;    // "$1(...)" placeholder cluster
            if (double.TryParse(token, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out _)) return true; // numeric literal

            // A missing registry leaves nothing to match against; do not report the path as broken.
            return registry is null || registry.ResolveSlot(token) >= 0;
        }
    }
}
