namespace SimOs.Core.GameTelemetry.Detection
{
    using System.Text.Json;
    using System.Text.Json.Nodes;

    /// <summary>
    /// Pure edit of rFactor2's <c>CustomPluginVariables.json</c> text: enable the
    /// SimOS plugin entry while preserving every other plugin's entry.
    /// No file or process access; the caller owns reading and writing the file.
    /// </summary>
    internal static class CustomPluginVariablesEditor
    {
        /// <summary>
        /// The leading space is part of the key and must match the stored entry name exactly.
        /// </summary>
        private const string EnabledKey = " Enabled";

        /// <summary>
        /// Return the document text with <paramref name="pluginFilename"/>'s entry
        /// enabled, creating the entry (and missing root) as needed and defaulting
        /// EnableDirectMemoryAccess/UnsubscribedBuffersMask when absent. Unparseable
        /// JSON is replaced wholesale by a fresh document.
        /// </summary>
        public static string EnablePlugin(string currentJson, string pluginFilename)
        {
            var document = ParseObjectOrNew(currentJson);
            // A missing entry, or one that is not an object, is replaced with an empty object.
            if (document[pluginFilename] is not JsonObject entry)
            {
                entry = [];
                document[pluginFilename] = entry;
            }

            // Enabled is always forced on, but the two settings below keep any value the user has
            // set.
            entry[EnabledKey] = 1;
            entry["EnableDirectMemoryAccess"] ??= 1;
            entry["UnsubscribedBuffersMask"] ??= 0;

            // Returns a new string; if the input had no object root, every other entry is lost.
            return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        private static JsonObject ParseObjectOrNew(string json)
        {
            // Empty text, a non-object root, or a parse error all yield a fresh empty document.
            if (!string.IsNullOrWhiteSpace(json))
                try
                {
                    // CommentHandling.Skip reads the stock file's // and /* */ comments
                    // on input; the rewrite is plain indented JSON, so the file's
                    // hand-written comments do not survive the edit.
                    if (JsonNode.Parse(json,
                        documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }) is JsonObject parsed)
                        return parsed;
                }
                catch (JsonException)
                {
                }

            return [];
        }
    }
}
