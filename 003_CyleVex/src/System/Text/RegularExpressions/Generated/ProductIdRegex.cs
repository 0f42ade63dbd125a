using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated
{
    /// <summary>Matches 'PID_(?&lt;id&gt;[0-9A-F]{4})'.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
    internal sealed class ProductIdRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly ProductIdRegex Instance = new();

        /// <summary>Initializes the instance.</summary>
        private ProductIdRegex()
        {
            pattern = "PID_(?<id>[0-9A-F]{4})";
            roptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            Regex.ValidateMatchTimeout(RegexDefaults.s_defaultTimeout);
            internalMatchTimeout = RegexDefaults.s_defaultTimeout;
            factory = new RunnerFactory();
            CapNames = new Hashtable { { "0", 0 }, { "id", 1 } };
            capslist = new string[] { "0", "id" };
            capsize = 2;
        }

        /// <summary>Provides a <see cref="RegexRunnerFactory"/> that creates the <see cref="RegexRunner"/> for this pattern.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by Regex for pattern matching.</summary>
            /// <returns>An instance of the generated <see cref="RegexRunner"/>.</returns>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    while (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (TryMatchAtCurrentPosition(inputSpan) || runtextpos == inputSpan.Length) // matched entire input
                        {
                            break;
                        }

                        runtextpos++;

                        if (RegexDefaults.s_hasTimeout)
                        {
                            base.CheckTimeout();
                        }
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextstart for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;

                    // Any possible match is at least 8 characters.
                    if (pos <= inputSpan.Length - 8)
                    {
                        int i = inputSpan.Slice(pos).IndexOfAny(RegexDefaults.s_indexOfString_2);
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int original_pos = pos;
                    int capture_starting_pos = 0;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // Match "PID_"
                    if ((uint)slice.Length < 4 || !slice.StartsWith("pid_", StringComparison.OrdinalIgnoreCase))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 4;
                    slice = inputSpan.Slice(pos);

                    // Capture group
                    capture_starting_pos = pos;

                    // Match id
                    if ((uint)slice.Length < 4 ||
                        !char.IsAsciiHexDigit(slice[0]) ||
                        !char.IsAsciiHexDigit(slice[1]) ||
                        !char.IsAsciiHexDigit(slice[2]) ||
                        !char.IsAsciiHexDigit(slice[3]))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 4;
                    slice = inputSpan.Slice(pos);
                    Capture(1, capture_starting_pos, pos);

                    // The input matched.
                    runtextpos = pos;
                    Capture(0, original_pos, pos);
                    return true;
                }

                /// <summary>Pops the specified number of uncaptured groups.</summary>
                /// <param name="capturePosition">The capture position.</param>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    for (; base.Crawlpos() > capturePosition; base.Uncapture());
                }
            }
        }
    }
}
