#nullable enable annotations

namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Text.RegularExpressions;

    /// <summary>Values shared by the regular expressions in this namespace.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
    internal static class RegexDefaults
    {
        /// <summary>Default timeout value set in <see cref="Regex.InternalMatchTimeout"/>.</summary>
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;

        /// <summary>Whether a timeout has been set in <see cref="Regex.InternalMatchTimeout"/>.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;

        internal static readonly SearchValues<string> s_indexOfString_2 = SearchValues.Create(["pid_"], StringComparison.OrdinalIgnoreCase);

        internal static readonly SearchValues<string> s_indexOfString = SearchValues.Create(["vid_"], StringComparison.OrdinalIgnoreCase);
    }
}
