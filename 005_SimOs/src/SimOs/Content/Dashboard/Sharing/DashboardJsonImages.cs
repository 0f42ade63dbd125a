using System.Text.Json.Nodes;
using SimOs.Core.Dashboard.Assets;

namespace SimOs.Content.Dashboard.Sharing;

/// <summary>
/// One image reference found in a dashboard document: where it points, and whether the renderer will actually draw it.
/// </summary>
/// <param name="Reference">The typed reference, ready to resolve.</param>
/// <param name="Rendered">
/// <see langword="false"/> when the reference is not drawn, in which case no renderer will ask for it.
/// </param>
internal readonly record struct DashboardJsonImage(DashboardImageReference Reference, bool Rendered);

/// <summary>
/// Finds and rewrites the image references a dashboard document carries, without interpreting any other part of it.
/// </summary>
/// <remarks>
/// A reference is identified by the field naming it and, for a background path, by whether it sits under the
/// document's top-level theme object.
/// </remarks>
internal static class DashboardJsonImages
{
    /// <summary>The top-level object under which a background image path is drawn.</summary>
    private const string ThemeField = "theme";

    /// <summary>A background image given by its own relative path rather than by key.</summary>
    private const string BackgroundPathField = "backgroundImagePath";

    /// <summary>A component image addressed by key; always drawn.</summary>
    private const string ImageKeyField = "imageKey";

    /// <summary>A background image addressed by key; not drawn.</summary>
    private const string BackgroundKeyField = "backgroundImageKey";

    /// <summary>
    /// Every image reference in the document, once per occurrence, in document order.
    /// </summary>
    internal static IReadOnlyList<DashboardJsonImage> Collect(JsonObject root)
    {
        var found = new List<DashboardJsonImage>();

        // Owner and name are ignored here; only the reference and whether it is drawn are kept.
        Walk(root, false, (_, _, value, kind, rendered) =>
        {
            found.Add(new DashboardJsonImage(new DashboardImageReference(kind, value), rendered));
        });

        return found;
    }

    /// <summary>
    /// Rewrites every reference that is still drawn, and drops one that is not drawn.
    /// </summary>
    /// <remarks>
    /// A reference that <paramref name="map"/> resolves to nothing is removed rather than redirected.
    /// </remarks>
    internal static void Rewrite(JsonObject root, Func<DashboardImageReference, string?> map)
    {
        var changes = new List<(JsonObject Owner, string Name, string? Value)>();

        Walk(root, false, (owner, name, value, kind, rendered) =>
        {
            // A reference that is not drawn is never passed to map and always queued for removal.
            changes.Add((owner, name, rendered ? map(new DashboardImageReference(kind, value)) : null));
        });

        // Changes are applied only after the whole walk, so removing or replacing a property
        // cannot disturb the enumeration of its owner.
        foreach (var (owner, name, value) in changes)
        {
            if (value is null)
            {
                owner.Remove(name);
            }
            else
            {
                owner[name] = value;
            }
        }
    }

    private static void Walk(JsonNode? node, bool isTheme, Visitor visit)
    {
        if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                // Array elements never inherit the theme flag, so a path inside a theme array is
                // not drawn.
                Walk(child, false, visit);
            }

            return;
        }

        if (node is not JsonObject obj)
        {
            return;
        }

        // Snapshot the properties so the walk never reads a list that is being changed.
        foreach (var property in obj.ToArray())
        {
            if (property.Value is JsonValue scalar && scalar.TryGetValue<string>(out var value))
            {
                // An empty value is skipped entirely, so Collect never reports it and Rewrite
                // leaves it in place.
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                if (Is(property.Key, ImageKeyField))
                {
                    visit(obj, property.Key, value, DashboardImageKind.ComponentImage, true);
                }
                else if (Is(property.Key, BackgroundPathField))
                {
                    visit(obj, property.Key, value, DashboardImageKind.BackgroundImage, isTheme);
                }
                else if (Is(property.Key, BackgroundKeyField))
                {
                    visit(obj, property.Key, value, DashboardImageKind.BackgroundImage, false);
                }

                continue;
            }

            // Only the theme property of the document root marks its subtree as theme, so a
            // backgroundImagePath is drawn only directly inside that object; any nested object or
            // array below it resets the flag to false.
            Walk(property.Value, obj.Parent is null && Is(property.Key, ThemeField), visit);
        }
    }

    private static bool Is(string name, string field)
    {
        return string.Equals(name, field, StringComparison.OrdinalIgnoreCase);
    }

    private delegate void Visitor(
        JsonObject owner,
        string name,
        string value,
        DashboardImageKind kind,
        bool rendered);
}
