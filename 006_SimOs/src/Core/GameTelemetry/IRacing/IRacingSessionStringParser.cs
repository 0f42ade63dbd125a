/*
 * Builds a tree of IRacingSessionNode objects from the session text in one pass over its
 * characters. Parse runs a per-line state machine that finds the indentation, an optional dash
 * column, the key before the first colon and the trimmed value, then hands the line to AddLine.
 * AddLine keeps a stack of frames, one per open mapping, and compares the line's key and dash
 * columns with the top frame to choose one action: add a sibling key, nest a mapping under the
 * previous key, start a sequence, or append a sequence element. Readers then query nodes as
 * string, int or double.
 */
namespace SimOs.Core.GameTelemetry.IRacing;

/// <summary>
/// The parser gives each node a single role: a scalar in Value, a mapping in Children, or a
/// sequence in Items.
/// </summary>
public sealed class IRacingSessionNode
{
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, and a repeated key at the same level
    /// replaces the earlier child.
    /// </summary>
    public Dictionary<string, IRacingSessionNode> Children { get; } =
        new(StringComparer.Ordinal);
    public List<IRacingSessionNode> Items { get; } = [];

    public IRacingSessionNode? Child(string key) =>
        Children.TryGetValue(key, out IRacingSessionNode? child) ? child : null;

    /// <summary>
    /// An empty Value counts as missing, so a "Key:" line with nothing after it, or a key holding a
    /// mapping or sequence, yields null.
    /// </summary>
    public string? String(string key)
    {
        IRacingSessionNode? child = Child(key);
        return string.IsNullOrEmpty(child?.Value) ? null : child.Value;
    }

    /// <summary>
    /// Parses only the text from LeadingNumber, so "218 ft" gives 218. Text such as "3.5" fails
    /// NumberStyles.Integer and returns defaultValue, as do missing text and text without leading
    /// digits.
    /// </summary>
    public int Int32(string key, int defaultValue = 0)
    {
        string? text = String(key);
        return text is null
               || !int.TryParse(
                   LeadingNumber(text),
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out int value)
            ? defaultValue
            : value;
    }

    /// <summary>
    /// Follows the same steps as Int32 but uses the invariant culture, so '.' is always the decimal
    /// separator. "5.78 km" gives 5.78, and "1e3" is cut to "1" because LeadingNumber stops at the
    /// 'e'.
    /// </summary>
    public double Double(string key, double defaultValue = 0.0)
    {
        string? text = String(key);
        return text is null
               || !double.TryParse(
                   LeadingNumber(text),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out double value)
            ? defaultValue
            : value;
    }

    // iRacing annotates values with a trailing unit, for example "218 ft".
    private static ReadOnlySpan<char> LeadingNumber(string text)
    {
        // Keeps one optional sign, then each following digit or '.'. The result can be empty, "-"
        // or "1.2.3", all of which the TryParse callers reject.
        ReadOnlySpan<char> span = text.AsSpan().Trim();
        int end = 0;
        if (end < span.Length && (span[end] is '+' or '-'))
        {
            end++;
        }

        while (end < span.Length
               && (char.IsAsciiDigit(span[end]) || span[end] == '.'))
        {
            end++;
        }

        return span[..end];
    }
}

// Parses the iRacing session string: a compact indentation-scoped YAML subset,
// not YAML proper. Mappings are declared as "Key: value" lines; sequence
// items start with "-" and sit either deeper than or at the indentation of
// the enclosing key.
public static class IRacingSessionStringParser
{
    private enum ParseState
    {
        Indent,
        Key,
        Whitespace,
        Value,
    }

    /// <summary>
    /// KeyIndent is the column of keys belonging to Node, and LastKey is the latest key added at
    /// that level, under which a deeper line nests. ArrayIndent is the dash column of the sequence
    /// open under LastKey, or -1 when none is open.
    /// </summary>
    private sealed class Frame
    {
        public Frame(IRacingSessionNode node, int keyIndent, string lastKey, int arrayIndent)
        {
            Node = node;
            KeyIndent = keyIndent;
            LastKey = lastKey;
            ArrayIndent = arrayIndent;
        }

        public IRacingSessionNode Node { get; }
        public int KeyIndent { get; }
        public string LastKey { get; set; }
        public int ArrayIndent { get; set; }
    }

    /// <summary>
    /// A tab counts as four columns, so one tab lines up with four spaces.
    /// </summary>
    private const int TabIndentWidth = 4;

    public static IRacingSessionNode Parse(string sessionString)
    {
        var root = new IRacingSessionNode();
        if (string.IsNullOrEmpty(sessionString))
        {
            return root;
        }

        // The root frame has no last key and no open sequence, and it is never popped because both
        // pop loops stop at one frame.
        var stack = new List<Frame> { new(root, 0, string.Empty, -1) };
        int indent = 0;
        int kstart = 0;
        int vstart = 0;
        int sep = 0;
        int sepv = 0;
        int arrayIndent = -1;
        var state = ParseState.Indent;

        // One pseudo-character past the end flushes a trailing line with no
        // terminating newline.
        for (int i = 0; i <= sessionString.Length; i++)
        {
            if (i == sessionString.Length || sessionString[i] == '\n')
            {
                // A line counts only if a colon follows the key's first character. The key is the
                // raw text up to that first colon, not trimmed, and any later colons stay in the
                // value.
                if (kstart < sep)
                {
                    AddLine(stack, indent, arrayIndent, sessionString[kstart..sep], ReadValue(sessionString, vstart, sepv));
                }
                else
                {
                    // A line without a colon, including a blank line, drops the stack back to the
                    // root, closing every open mapping and sequence. Indented lines after it are
                    // ignored until a key at column 0 appears.
                    stack.Clear();
                    stack.Add(new Frame(root, 0, string.Empty, -1));
                }

                indent = 0;
                arrayIndent = -1;
                kstart = 0;
                sep = 0;
                vstart = 0;
                sepv = 0;
                state = ParseState.Indent;
                continue;
            }

            char ch = sessionString[i];

            switch (state)
            {
                // Dashes count toward the indent. For example, "  - Key: v" gives arrayIndent 2
                // and a key indent of 4.
                case ParseState.Indent:
                    if (ch == ' ')
                    {
                        indent += 1;
                    }
                    else if (ch == '\t')
                    {
                        indent += TabIndentWidth;
                    }
                    else if (ch == '-')
                    {
                        arrayIndent = indent;
                        indent += 1;
                    }
                    else if (ch != '\r')
                    {
                        kstart = i;
                        state = ParseState.Key;
                    }
                    break;

                case ParseState.Key:
                    if (ch == ':')
                    {
                        sep = i;
                        vstart = i + 1;
                        state = ParseState.Whitespace;
                    }
                    break;

                // Spaces and stray '\r' after the colon move vstart forward. If the line ends
                // here, sepv stays 0 and the value is empty.
                case ParseState.Whitespace:
                    if (ch is '\r' or ' ')
                    {
                        vstart = i + 1;
                    }
                    else
                    {
                        sepv = i + 1;
                        state = ParseState.Value;
                    }
                    break;

                // sepv marks one past the last character that is not a space or '\r'. This trims
                // trailing spaces and the CR of CRLF while keeping inner spaces.
                default:
                    if (ch is not '\r' and not ' ')
                    {
                        sepv = i + 1;
                    }
                    break;
            }
        }

        return root;
    }

    // Strips a quote character from either end independently.
    private static string ReadValue(string source, int start, int end)
    {
        if (start < end && (source[start] is '"' or '\''))
        {
            start++;
        }

        if (end > start && source[end - 1] is '"' or '\'')
        {
            end--;
        }

        // Either end can lose one quote of either kind, even if they don't match, and a lone quote
        // gives an empty string.
        return start >= end ? string.Empty : source[start..end];
    }

    private static void AddLine(
        List<Frame> stack,
        int keyIndent,
        int arrayIndent,
        string key,
        string value)
    {
        Frame frame = stack[^1];
        if (arrayIndent >= 0)
        {
            // Pops frames whose open sequence or key column lies right of the dash. For example,
            // with "Drivers:" at column 1 and items "- CarIdx: 0" at column 1, the second item
            // pops the first item's frame (KeyIndent 3) and stops at the frame holding Drivers.
            while (stack.Count > 1 && (arrayIndent < frame.ArrayIndent || arrayIndent < frame.KeyIndent))
            {
                stack.RemoveAt(stack.Count - 1);
                frame = stack[^1];
            }

            // The dash is in the column of the open sequence, so the line appends another element
            // to the node stored under LastKey.
            if (arrayIndent == frame.ArrayIndent)
            {
                if (frame.LastKey.Length == 0 || !frame.Node.Children.TryGetValue(frame.LastKey, out IRacingSessionNode? array))
                {
                    return;
                }

                IRacingSessionNode element = NewElement(key, value);
                array.Items.Add(element);
                stack.Add(new Frame(element, keyIndent, key, -1));
            }
            else if (arrayIndent >= frame.KeyIndent && frame.ArrayIndent == -1 && frame.LastKey.Length > 0)
            {
                IRacingSessionNode element = NewElement(key, value);
                IRacingSessionNode array = new();
                array.Items.Add(element);
                frame.Node.Children[frame.LastKey] = array;
                frame.ArrayIndent = arrayIndent;
                stack.Add(new Frame(element, keyIndent, key, -1));
            }
        }
        else if (keyIndent > frame.KeyIndent)
        {
            // A deeper line without a dash nests a mapping under LastKey, replacing its scalar.
            // The line is dropped when the frame has no last key, as at the root after a reset.
            if (frame.LastKey.Length == 0)
            {
                return;
            }

            IRacingSessionNode element = NewElement(key, value);
            frame.Node.Children[frame.LastKey] = element;
            stack.Add(new Frame(element, keyIndent, key, -1));
        }
        else
        {
            // Pops to the frame whose key column matches. A column between two open levels, such
            // as 1 between 0 and 2, matches nothing and the line is dropped.
            while (keyIndent < frame.KeyIndent && stack.Count > 1)
            {
                stack.RemoveAt(stack.Count - 1);
                frame = stack[^1];
            }

            if (keyIndent != frame.KeyIndent)
            {
                return;
            }

            // Resetting ArrayIndent closes any sequence at this level, so a later dash line starts
            // a fresh sequence under the new key.
            frame.Node.Children[key] = new IRacingSessionNode { Value = value };
            frame.LastKey = key;
            frame.ArrayIndent = -1;
        }
    }

    /// <summary>
    /// An element starts as a mapping holding its opening line's key and value, because a block's
    /// first field sits on the line that opens it.
    /// </summary>
    private static IRacingSessionNode NewElement(string key, string value) =>
        new() { Children = { [key] = new IRacingSessionNode { Value = value } } };
}
