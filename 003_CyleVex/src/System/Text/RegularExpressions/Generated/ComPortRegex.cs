using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated
{
    /// <summary>Matches '\((?&lt;port&gt;COM\d+)\)'.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
    internal sealed class ComPortRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly ComPortRegex Instance = new();

        /// <summary>Initializes the instance.</summary>
        private ComPortRegex()
        {
            pattern = "\\((?<port>COM\\d+)\\)";
            roptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            Regex.ValidateMatchTimeout(RegexDefaults.s_defaultTimeout);
            internalMatchTimeout = RegexDefaults.s_defaultTimeout;
            factory = new RunnerFactory();
            CapNames = new Hashtable { { "0", 0 }, { "port", 1 } };
            capslist = new string[] { "0", "port" };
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

                    // Any possible match is at least 6 characters.
                    if (pos <= inputSpan.Length - 6)
                    {
                        ReadOnlySpan<char> slice = inputSpan.Slice(pos);
                        for (int i = 0; i < slice.Length - 5; i++)
                        {
                            int tmp = slice.Slice(i + 3).IndexOfAny('M', 'm');
                            if (tmp < 0)
                            {
                                break;
                            }
                            i += tmp;

                            char ch = slice[i + 1];
                            if ((ch == 'C' ||
                                 ch == 'c') &&
                                ((ch = slice[i + 2]) == 'O' ||
                                 ch == 'o'))
                            {
                                runtextpos = pos + i;
                                return true;
                            }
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

                    // Match '('
                    if (slice.IsEmpty || slice[0] != '(')
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos++;

                    // Match "COM"
                    slice = inputSpan.Slice(pos);
                    capture_starting_pos = pos;
                    if ((uint)slice.Length < 3 || !slice.StartsWith("com", StringComparison.OrdinalIgnoreCase))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 3;
                    slice = inputSpan.Slice(pos);

                    // Match digit{1,}
                    int iteration = 0;
                    while ((uint)iteration < (uint)slice.Length && char.IsDigit(slice[iteration]))
                    {
                        iteration++;
                    }
                    if (iteration == 0)
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    slice = slice.Slice(iteration);
                    pos += iteration;
                    Capture(1, capture_starting_pos, pos);

                    // Match ')'
                    if (slice.IsEmpty || slice[0] != ')')
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos++;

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
