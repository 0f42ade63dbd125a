/*
 * Converts a dashboard layout into a share package and back. Export serializes the layout to a
 * JSON tree and resets its built-in, hidden, resize and timestamp fields. It carries rendered
 * local images as assets within count, pixel and byte budgets, lists the rest as left out,
 * rewrites image keys, substitutes fonts, and refuses the result if the feature scan flags it.
 * Evaluate runs a fixed order of checks on a package or a plain payload without a manifest, then
 * deserializes, normalizes, strips extension data and rescans the layout. PlaceAgainst then
 * matches the layout against the target's ids and names, and every refusal is built by Refuse
 * without a layout.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Migration;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Content.Sharing;

namespace SimOs.Content.Dashboard.Sharing;

/// <summary>
/// Exports and imports dashboard layouts as share packages.
/// </summary>
public static class DashboardShare
{
    public const string Extension = ".simosdash";

    /// <summary>
    /// Highest numbered suffix SuggestName tries before it falls back to the last eight hex digits
    /// of a fresh GUID.
    /// </summary>
    private const int MaxNameSuffix = 10_000;
    /// <summary>
    /// IsSafeId rejects an id equal to this in any letter case, so such an import is given a fresh
    /// id.
    /// </summary>
    private const string SettingsDocumentId = "dashboardSettings";
    /// <summary>
    /// A newer-version detail longer than this is reported as the unbounded marker instead of being
    /// echoed.
    /// </summary>
    private const int MaxVersionDetailLength = 32;
    /// <summary>
    /// Detail for a newer version that parses to infinity, such as "1e400", or whose formatted text
    /// exceeds the cap.
    /// </summary>
    private const string UnboundedVersion = "unbounded";

    /// <summary>
    /// The final byte budget in Export measures this indented text, not a compact form.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadWriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Case-insensitive names of the three modes a package may carry, so "fit" and "STRETCH" both
    /// match. Evaluate checks a manifest package's mode against this set, and
    /// NormalizePlainResizeMode leaves plain values found in it untouched.
    /// </summary>
    private static readonly HashSet<string> PackagePolicies = new(StringComparer.OrdinalIgnoreCase)
    {
        DashboardResizeMode.Fit.ToString(),
        DashboardResizeMode.Clip.ToString(),
        DashboardResizeMode.Stretch.ToString()
    };

    /// <summary>
    /// Only the extension is checked, ignoring case, so "a/B.SIMOSDASH" gives true; the file
    /// content is never inspected.
    /// </summary>
    public static bool IsDashboardPath(string path)
        => string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exports the layout as a share package: every rendered local image is
    /// carried or listed as left out, and a layout the feature scan flags is
    /// refused TooComplex.
    /// </summary>
    public static DashboardExportResult Export(DashboardLayout layout,
        Func<DashboardImageReference, byte[]?> readImage, string exportedBy, DateTimeOffset exportedAt)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(readImage);

        // The layout is round-tripped into a JSON tree, and every edit below goes to that tree, so
        // the caller's layout object is left as it was.
        var root = JsonNode.Parse(DashboardLayoutJson.Serialize(layout))!.AsObject();
        // The container, not this file, decides whether the layout is built in.
        root["isBuiltIn"] = false;
        // A shared layout is always written as visible.
        root["hidden"] = false;
        // Recipients reject anything outside the known modes.
        root["resizeMode"] = PackagePolicy(layout.ResizeMode).ToString();
        // The origin and both timestamps are dropped, so the package carries none of the sender's
        // local provenance or times.
        root.Remove("origin");
        root.Remove("createdAt");
        root.Remove("modifiedAt");

        // Assets are keyed by the id SharePackageAssets.Create returns, and an image whose id is
        // already present reuses that asset. The keys map records each carried reference's asset
        // key for the rewrite below.
        var assets = new Dictionary<string, SharePackageAsset>(StringComparer.Ordinal);
        var keys = new Dictionary<DashboardImageReference, string>();
        var leftOut = new List<DashboardLeftOutImage>();
        // The sum of width times height over carried assets only; a reused asset adds nothing.
        long totalPixels = 0;
        // Only rendered images are considered, each distinct reference once. Unrendered references
        // get no entry in keys, so the rewrite below passes null for them.
        foreach (var reference in DashboardJsonImages.Collect(root).Where(image => image.Rendered).Select(image => image.Reference).Distinct())
        {
            // Remote keys are never fetched; they are only listed as left out.
            if (DashboardAssetKeys.IsRemote(reference.Key))
            {
                leftOut.Add(new DashboardLeftOutImage(reference.Key, DashboardLeftOutReason.Remote));
                continue;
            }

            // A null from the caller's reader is reported as a missing image.
            var bytes = readImage(reference);
            if (bytes is null)
            {
                leftOut.Add(new DashboardLeftOutImage(reference.Key, DashboardLeftOutReason.Missing));
                continue;
            }

            // The transport bound runs before the header is read.
            if (bytes.Length > 16 * 1024 * 1024)
            {
                leftOut.Add(new DashboardLeftOutImage(reference.Key, DashboardLeftOutReason.TooLarge));
                continue;
            }

            // Format and dimensions come from the header alone, and bytes the header reader does
            // not recognise are left out as unsupported.
            if (!DashboardRasterImage.TryReadHeader(bytes, out var format, out var width, out var height))
            {
                leftOut.Add(new DashboardLeftOutImage(reference.Key, DashboardLeftOutReason.UnsupportedFormat));
                continue;
            }

            var asset = SharePackageAssets.Create(DashboardRasterImage.MediaType(format), bytes);
            // A reused asset skips the count and pixel budgets because it adds to neither, but it
            // must still pass the per-image limit. For example, two 2048x2048 images already total
            // 8,388,608 pixels, which equals the cap, so any further new image is left out as
            // TooLarge while a repeat of either one is still keyed.
            bool reusesAsset = assets.ContainsKey(asset.Id);
            // Readers refuse a package with more than thirty-two assets or
            // more than eight megapixels in total.
            if (!DashboardRasterImage.IsWithinLimits(width, height)
                || !reusesAsset && (assets.Count >= 32 || totalPixels + (long)width * height > 8L * 1024 * 1024))
            {
                leftOut.Add(new DashboardLeftOutImage(reference.Key, DashboardLeftOutReason.TooLarge));
                continue;
            }

            if (!reusesAsset)
            {
                assets.Add(asset.Id, asset);
                totalPixels += (long)width * height;
            }

            // Keys are stored per full reference, so different references that yield the same
            // asset each map to the same asset key.
            keys[reference] = DashboardAssetKeys.For(asset.Id);
        }

        // The loop is distinct by reference rather than by key, so one key can be listed more than
        // once; only its first entry and reason are kept.
        leftOut = leftOut.DistinctBy(image => image.Key, StringComparer.Ordinal).ToList();
        // Every left-out reference has no entry in keys and is rewritten with null.
        DashboardJsonImages.Rewrite(root, reference => keys.GetValueOrDefault(reference));
        // Fonts are substituted after images, and the substitutions are reported even when the
        // export is refused below.
        var fontSubstitutions = DashboardJsonFonts.Substitute(root);

        // The payload text is fixed here. The scans below judge exactly what will be written, and
        // its byte count feeds the final budget.
        var payload = root.ToJsonString(PayloadWriteOptions);
        // The expansion check runs on the raw tree first, and only if it passes is the payload
        // resolved for template references, deserialized and scanned. The first finding refuses
        // with TooComplex and no bytes.
        var finding = DashboardFeatureScan.CheckExpansion(root)
            ?? DashboardFeatureScan.Scan(DashboardLayoutJson.DeserializeJsonModel(
                DashboardTemplateReferenceResolver.Resolve(payload)));
        if (finding is not null)
        {
            return new DashboardExportResult(null, fontSubstitutions, leftOut,
                DashboardExportRefusal.TooComplex, finding.Detail);
        }

        // Capabilities follow only from whether any asset is carried. Evaluate recomputes the same
        // set and refuses a package whose manifest disagrees.
        var bytesFile = SharePackageWriter.Write(SharePackageKind.Dashboard, payload,
            DashboardContentCapabilities.Derive(assets.Count > 0),
            exportedBy, exportedAt, assets: assets.Values.ToArray());
        // The whole package must fit in 16 MiB and the UTF-8 payload in 8 MiB. Otherwise the
        // result is TooLarge with no bytes, but it still reports substitutions and left-out
        // images.
        return bytesFile.Length <= 16 * 1024 * 1024
            && Encoding.UTF8.GetByteCount(payload) <= 8 * 1024 * 1024
                ? new DashboardExportResult(bytesFile, fontSubstitutions, leftOut, null, null)
                : new DashboardExportResult(null, fontSubstitutions, leftOut, DashboardExportRefusal.TooLarge, null);
    }

    /// <summary>
    /// Any exception from reading, parsing or deserializing becomes an Unreadable refusal named by
    /// the exception type; an OutOfMemoryException propagates instead. The sender name is passed by
    /// ref so that a value read before a later throw still reaches the refusal.
    /// </summary>
    public static DashboardImportEvaluation Evaluate(ReadOnlyMemory<byte> file, DashboardImportTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        string? exportedBy = null;
        DashboardImportEvaluation result;
        try
        {
            // The with expression also stamps the sender onto refusals returned by EvaluateCore,
            // since Refuse builds them without it.
            result = EvaluateCore(file, ref exportedBy) with { ExportedBy = exportedBy };
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            return Refuse(DashboardImportRefusal.Unreadable, caught.GetType().Name) with { Failure = caught, ExportedBy = exportedBy };
        }

        var layout = result.Layout;
        // Only a layout that passed every check is placed against the target's existing ids and
        // names.
        return layout is null ? result : PlaceAgainst(target, result, layout);
    }

    /// <summary>
    /// The copy gets a version 7 GUID in its 32-digit "N" form, which passes IsSafeId's rules and
    /// no longer shares the evaluated layout's id.
    /// </summary>
    public static DashboardLayout AsNewCopy(DashboardLayout evaluated, string name)
    {
        ArgumentNullException.ThrowIfNull(evaluated);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return evaluated with { Id = Guid.CreateVersion7().ToString("N"), Name = name };
    }

    private static DashboardImportEvaluation EvaluateCore(ReadOnlyMemory<byte> file, ref string? exportedBy)
    {
        // A null package maps the reader's refusal and reports the kind it found, if any, as
        // detail.
        var package = SharePackageReader.Read(file, SharePackageKind.Dashboard);
        var container = package.Package;
        if (container is null)
        {
            return Refuse(MapCodecRefusal(package.Refusal), package.FoundKind?.ToString());
        }

        // Every refusal past this point carries the package hash.
        var sha = container.PackageSha256;

        // The sender is set through the ref parameter before the payload is parsed, because
        // parsing can throw.
        exportedBy = container.Manifest?.ExportedBy;
        var capabilities = container.Manifest?.Capabilities;
        // This flag splits two modes. A manifest package must reference declared assets and name a
        // packaged resize mode, while a plain payload has its resize mode normalized and its image
        // references noted and stripped.
        bool hasManifest = container.Manifest is not null;
        // Checked before the payload is read: a feature newer than this build
        // is declared in the manifest, and that is what names it.
        if (capabilities?.FirstOrDefault(capability => !DashboardContentCapabilities.Known.Contains(capability)) is { } unknown)
        {
            return Refuse(DashboardImportRefusal.MissingCapability, unknown, sha);
        }

        // JsonNode.Parse throws on malformed text, and valid JSON that is not an object throws
        // here; Evaluate turns both into Unreadable.
        var root = JsonNode.Parse(container.PayloadJson) as JsonObject
            ?? throw new JsonException("The payload is not an object.");

        // Property below takes the first case-insensitive match, so an object anywhere in the tree
        // that holds both "name" and "Name" is refused outright.
        if (HasCaseDuplicate(root))
        {
            return Refuse(DashboardImportRefusal.Unreadable, "duplicate property", sha);
        }

        // For example, schemaVersion "2.1" or 3 refuses NewerVersion with that version as detail,
        // while "2", 2.0, a non-numeric string or a missing property pass.
        if (NewerSchemaVersion(Property(root, "schemaVersion")) is { } newerVersion)
        {
            return Refuse(DashboardImportRefusal.NewerVersion, newerVersion, sha);
        }

        // A basedOn property holding JSON null yields a null node and passes.
        if (Property(root, "basedOn") is not null)
        {
            return Refuse(DashboardImportRefusal.DependsOnAnother, null, sha);
        }

        if (!hasManifest)
        {
            // For plain payloads only, an unknown string mode becomes Fit before the scans, so
            // they see the mode that will be kept.
            NormalizePlainResizeMode(root);
        }

        // Checked before deserialization, so an oversized expansion is
        // refused before the decoders below read it.
        if (DashboardFeatureScan.CheckExpansion(root) is { } expansion)
        {
            return Refuse(DashboardImportRefusal.TooComplex, expansion.Detail, sha);
        }

        // Template references are resolved before deserialization, so a feature reached only
        // through a template is still scanned.
        var model = DashboardLayoutJson.DeserializeJsonModel(
                DashboardTemplateReferenceResolver.Resolve(root.ToJsonString()))
            ?? throw new JsonException("The payload is empty.");
        // An unknown feature counts as a missing capability, and any other finding as too complex.
        if (DashboardFeatureScan.Scan(model) is { } finding)
        {
            return Refuse(finding.Issue is DashboardScanIssue.UnknownFeature
                    ? DashboardImportRefusal.MissingCapability
                    : DashboardImportRefusal.TooComplex, finding.Detail, sha);
        }

        // A manifest package is not normalized, so "Zoom" or a missing mode refuses with that text
        // as detail.
        if (hasManifest && (model.ResizeMode is null || !PackagePolicies.Contains(model.ResizeMode)))
        {
            return Refuse(DashboardImportRefusal.MissingCapability, "resize mode: " + (model.ResizeMode ?? "(missing)"), sha);
        }

        // ToDictionary throws on a duplicate asset id, which Evaluate reports as Unreadable.
        var declaredAssets = container.Assets.ToDictionary(asset => asset.Id, StringComparer.Ordinal);
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        var problems = new List<string>();
        // Every reference is walked, rendered or not. A manifest package's rendered key naming a
        // declared asset is accepted first, and any remote key refuses next in either mode. Any
        // other reference refuses a manifest package but only records a plain one.
        foreach (var image in DashboardJsonImages.Collect(root))
        {
            var reference = image.Reference;
            var key = reference.Key;
            if (hasManifest && image.Rendered
                && DashboardAssetKeys.TryGetId(key, out var id)
                && declaredAssets.ContainsKey(id))
            {
                usedIds.Add(id);
            }
            else if (DashboardAssetKeys.IsRemote(key))
            {
                return Refuse(DashboardImportRefusal.RemoteReference, null, sha);
            }
            else if (hasManifest)
            {
                return Refuse(DashboardImportRefusal.Unreadable, "image", sha);
            }
            else
            {
                // Plain: each distinct rendered reference is noted once.
                if (image.Rendered && !problems.Contains(key, StringComparer.Ordinal))
                {
                    problems.Add(key);
                }
            }
        }

        // Used ids are all declared by construction, so this refuses a container that holds an
        // asset no rendered reference uses.
        if (!usedIds.SetEquals(declaredAssets.Keys))
        {
            return Refuse(DashboardImportRefusal.Unreadable, "unused asset", sha);
        }

        // Headers are checked only after references match, so a misreferenced package is refused
        // as Unreadable before its images are inspected.
        if (CheckImages(container.Assets) is { } imageRefusal)
        {
            return Refuse(imageRefusal, null, sha);
        }

        // This is skipped when no capabilities were read, which includes every plain payload.
        if (capabilities is not null
            && !capabilities.ToHashSet(StringComparer.Ordinal)
                .SetEquals(DashboardContentCapabilities.Derive(declaredAssets.Count > 0)))
        {
            // The declared capabilities must match what the package's assets imply.
            return Refuse(DashboardImportRefusal.Unreadable, "capabilities", sha);
        }

        if (!hasManifest)
        {
            // Noted for the editor to offer to relink, and stripped so a
            // plain layout never carries dangling image references past import.
            DashboardJsonImages.Rewrite(root, _ => null);
        }

        // Fonts are substituted on the final tree, after plain image references are stripped.
        var substitutions = DashboardJsonFonts.Substitute(root);
        var decoded = root.ToJsonString();
        var layout = DashboardLayoutJson.Deserialize(decoded);
        // Validated before the invariant pass repairs the layout.
        if (layout is null || layout.Validate().Count > 0)
        {
            return Refuse(DashboardImportRefusal.Unreadable, "layout", sha);
        }

        // Normalize returns the repaired layout and its list of repairs; only their count is
        // reported.
        var normalized = DashboardLayoutFieldInvariants.Normalize(layout);
        var source = WithoutNestedExtensionData(normalized.Layout);
        // The id is kept only if IsSafeId accepts it, so "../x" or "dashboardSettings" is replaced
        // by a fresh GUID. Clearing ExtensionData here also removes the top-level unknown fields
        // that WithoutNestedExtensionData leaves.
        var imported = source with
        {
            Id = IsSafeId(normalized.Layout.Id) ? normalized.Layout.Id : Guid.CreateVersion7().ToString("N"),
            IsBuiltIn = false,
            IsHidden = false,
            ResizeMode = PackagePolicy(normalized.Layout.ResizeMode),
            ExtensionData = null
        };
        // The imported form is scanned again, as it will be saved.
        var importedJson = DashboardModelConverter.ToJson(imported);
        // When the checked model had no screens, the pods are emptied only in importedJson, the
        // form that is rescanned here.
        if (model.Screens is not { Count: > 0 })
        {
            importedJson.Pods = [];
        }
        if (DashboardFeatureScan.Scan(importedJson) is { } protectedReference)
        {
            return Refuse(protectedReference.Issue is DashboardScanIssue.UnknownFeature
                    ? DashboardImportRefusal.MissingCapability
                    : DashboardImportRefusal.TooComplex, protectedReference.Detail, sha);
        }

        // A success carries the container's assets, the font substitutions, the plain image keys
        // noted above, the repair count and the hash. Existing and RenamedFrom are filled later by
        // PlaceAgainst.
        return new DashboardImportEvaluation(imported, null, null, container.Assets, substitutions, problems, normalized.Normalizations.Count, sha, null);
    }

    /// <summary>
    /// Unknown fields may carry protected editor state, and only the importing host
    /// may decide what that state means.
    /// </summary>
    private static DashboardLayout WithoutNestedExtensionData(DashboardLayout layout)
        => layout with
        {
            Pods = layout.Pods.Select(WithoutExtensionData).ToList(),
            Screens = layout.Screens.Select(WithoutExtensionData).ToList(),
            FreeformComponents = WithoutExtensionData(layout.FreeformComponents),
            CustomTemplates = layout.CustomTemplates?.Select(template => template with
            {
                Components = WithoutExtensionData(template.Components)
            }).ToList(),
            OverlayDefinitions = WithoutExtensionData(layout.OverlayDefinitions),
            Popups = WithoutExtensionData(layout.Popups)
        };

    /// <summary>
    /// Clears the screen's own extension data and that of the pods on every layer, its overlays and
    /// its popups.
    /// </summary>
    private static DashboardScreen WithoutExtensionData(DashboardScreen screen)
        => screen with
        {
            ExtensionData = null,
            Layers = screen.Layers.Select(layer => layer with { Pods = layer.Pods.Select(WithoutExtensionData).ToList() }).ToList(),
            ScreenOverlays = WithoutExtensionData(screen.ScreenOverlays),
            ScreenPopups = WithoutExtensionData(screen.ScreenPopups)
        };

    /// <summary>
    /// Clears the pod's own extension data and that of all its components.
    /// </summary>
    private static PodPlacement WithoutExtensionData(PodPlacement pod)
        => pod with { ExtensionData = null, Components = WithoutExtensionData(pod.Components) };

    /// <summary>
    /// Only the components inside each overlay are cleared, and a null list stays null.
    /// </summary>
    private static List<OverlayDefinition>? WithoutExtensionData(IReadOnlyList<OverlayDefinition>? overlays)
        => overlays?.Select(overlay => overlay with { Components = WithoutExtensionData(overlay.Components) }).ToList();

    [return: NotNullIfNotNull(nameof(popups))]
    private static List<PopupDefinition>? WithoutExtensionData(IReadOnlyList<PopupDefinition>? popups)
        => popups?.Select(popup => popup with { Components = WithoutExtensionData(popup.Components) }).ToList();

    /// <summary>
    /// Recursing through Children clears nested components at any depth; a null list stays null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(components))]
    private static List<ComponentDefinition>? WithoutExtensionData(IReadOnlyList<ComponentDefinition>? components)
        => components?.Select(component => component with
        {
            ExtensionData = null,
            Children = WithoutExtensionData(component.Children)
        }).ToList();

    /// <summary>
    /// An id match wins over a name clash, so the evaluation is marked with the existing layout and
    /// keeps its name. Only a new id whose name is taken is renamed. For example, "Race" with
    /// "Race" and "Race (2)" taken becomes "Race (3)", and RenamedFrom is "Race".
    /// </summary>
    private static DashboardImportEvaluation PlaceAgainst(DashboardImportTarget target, DashboardImportEvaluation evaluation, DashboardLayout layout)
    {
        var existing = target.ExistingById(layout.Id);
        if (existing is not null || !target.IsNameTaken(layout.Name))
        {
            return evaluation with { Existing = existing };
        }

        return evaluation with { Layout = layout with { Name = SuggestName(layout.Name, target.IsNameTaken) }, RenamedFrom = layout.Name };
    }

    /// <summary>
    /// Tries the name itself, then " (2)" through " (10000)", then the last eight hex digits of a
    /// fresh GUID, which is returned without asking isTaken.
    /// </summary>
    public static string SuggestName(string name, Func<string, bool> isTaken)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(isTaken);

        // Even the unsuffixed candidate goes through WithSuffix, so a name over 128 characters is
        // cut first.
        var candidate = WithSuffix(name, string.Empty);
        if (!isTaken(candidate))
        {
            return candidate;
        }

        for (var index = 2; index <= MaxNameSuffix; index++)
        {
            var numbered = WithSuffix(name, $" ({index.ToString(CultureInfo.InvariantCulture)})");
            if (!isTaken(numbered))
            {
                return numbered;
            }
        }

        var digits = Guid.CreateVersion7().ToString("N");
        return WithSuffix(name, $" ({digits[^8..]})");
    }

    /// <summary>
    /// Keeps the name plus suffix within 128 characters by cutting the name, never the suffix. For
    /// example, a 130-character name with " (2)" keeps 124 characters, drops trailing spaces, and
    /// then appends the suffix.
    /// </summary>
    private static string WithSuffix(string name, string suffix)
    {
        var allowed = 128 - suffix.Length;
        if (name.Length <= allowed)
        {
            return name + suffix;
        }

        // Never leave half a surrogate pair behind; a string ending in '\uD83D' is ill-formed.
        var cut = char.IsHighSurrogate(name[allowed - 1]) ? allowed - 1 : allowed;
        return name[..cut].TrimEnd() + suffix;
    }

    /// <summary>
    /// The raster bounds, checked on the headers alone, so a declared size
    /// beyond the budget is never decoded.
    /// </summary>
    private static DashboardImportRefusal? CheckImages(IReadOnlyList<SharePackageAsset> assets)
    {
        // The asset count is checked before any header is read.
        if (assets.Count > 32)
        {
            return DashboardImportRefusal.TooComplex;
        }

        long total = 0;
        foreach (var asset in assets)
        {
            // Each header must parse, match the media type the package declares, and pass the
            // per-image limit.
            if (!DashboardRasterImage.TryReadHeader(asset.Bytes, out var format, out var width, out var height)
                || DashboardRasterImage.MediaType(format) != asset.MediaType
                || !DashboardRasterImage.IsWithinLimits(width, height))
            {
                return DashboardImportRefusal.UnsupportedImage;
            }

            // The running total is held in a long, as at export. Two 2048x2048 assets reach
            // exactly the cap and pass, and any further pixel refuses.
            total += (long)width * height;
            if (total > 8L * 1024 * 1024)
            {
                return DashboardImportRefusal.UnsupportedImage;
            }
        }

        return null;
    }

    /// <summary>
    /// Recurses through arrays and object values, comparing names while ignoring case. "Id" after
    /// "id" in the same object gives true, while the same name in sibling objects does not.
    /// </summary>
    private static bool HasCaseDuplicate(JsonNode? node)
    {
        if (node is JsonArray array)
        {
            return array.Any(HasCaseDuplicate);
        }

        if (node is not JsonObject obj)
        {
            return false;
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in obj)
        {
            if (!names.Add(property.Key) || HasCaseDuplicate(property.Value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first property whose name matches while ignoring case, or null when none does,
    /// because the default pair has a null value.
    /// </summary>
    private static JsonNode? Property(JsonObject obj, string name)
        => obj.FirstOrDefault(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Plain payloads carry versions this build can read; anything beyond 2.0 is newer.</summary>
    private static string? NewerSchemaVersion(JsonNode? node)
    {
        // Objects, arrays and missing values give no newer version.
        if (node is not JsonValue value)
        {
            return null;
        }

        if (value.GetValueKind() == JsonValueKind.String)
        {
            return NewerVersionDetail(value.GetValue<string>());
        }

        // Numbers are judged by their JSON text, so 2.5 and "2.5" are treated alike, while
        // booleans give null.
        return value.GetValueKind() == JsonValueKind.Number ? NewerVersionDetail(value.ToJsonString()) : null;
    }

    /// <summary>
    /// Restricted to version-shaped text before it becomes diagnostic detail: a
    /// value that is not a version is not an echo, and a version longer than
    /// any real one is reduced rather than repeated.
    /// </summary>
    private static string? NewerVersionDetail(string? version)
    {
        // Parsing uses the invariant culture with no thousands separators, so "2,5" fails. "NaN"
        // parses but is not greater than 2, so it also gives null.
        if (version is null
            || !double.TryParse(version, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || !(parsed > 2))
        {
            return null;
        }

        // The detail is the parsed value reformatted, not the sender's text, so "3.10" becomes
        // "3.1".
        var detail = double.IsFinite(parsed) ? parsed.ToString(CultureInfo.InvariantCulture) : UnboundedVersion;
        return detail.Length > MaxVersionDetailLength ? UnboundedVersion : detail;
    }

    /// <summary>
    /// Anything outside the three packaged modes falls back to Fit.
    /// </summary>
    private static DashboardResizeMode PackagePolicy(DashboardResizeMode mode)
        => mode is DashboardResizeMode.Fit or DashboardResizeMode.Clip or DashboardResizeMode.Stretch
            ? mode
            : DashboardResizeMode.Fit;

    /// <summary>
    /// Only the allowed modes are honored; any other string value falls back
    /// to Fit and carries that meaning into the package.
    /// </summary>
    private static void NormalizePlainResizeMode(JsonObject root)
    {
        // The keys are copied to an array so that root can be assigned during the loop. Non-string
        // values such as numbers are left as they are.
        foreach (var name in root.Select(property => property.Key).ToArray())
        {
            if (!string.Equals(name, nameof(DashboardLayout.ResizeMode), StringComparison.OrdinalIgnoreCase)
                || root[name] is not JsonValue value
                || value.GetValueKind() != JsonValueKind.String
                || PackagePolicies.Contains(value.GetValue<string>()))
            {
                continue;
            }

            root[name] = "Fit";
        }
    }

    /// <summary>
    /// Whether the id could collide with a file this application owns, rather
    /// than naming the layout. Plain JSON bypasses the file-name sanitizer, so
    /// the recipient re-names every id it did not make itself instead of
    /// trusting the sender.
    /// </summary>
    private static bool IsSafeId(string id)
        => id.Length is > 0 and <= 64
           && id.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
           && !string.Equals(id, SettingsDocumentId, StringComparison.OrdinalIgnoreCase)
           && !WindowsDeviceNames.Reserved.Contains(id);

    /// <summary>
    /// An unsupported kind is treated like a newer format, and a null or unlisted refusal falls to
    /// Unreadable.
    /// </summary>
    private static DashboardImportRefusal MapCodecRefusal(SharePackageRefusal? refusal) => refusal switch
    {
        SharePackageRefusal.NotAPackage => DashboardImportRefusal.NotAPackage,
        SharePackageRefusal.TooLarge => DashboardImportRefusal.TooLarge,
        SharePackageRefusal.NewerFormat or SharePackageRefusal.UnsupportedKind => DashboardImportRefusal.NewerVersion,
        SharePackageRefusal.WrongKind => DashboardImportRefusal.WrongKind,
        _ => DashboardImportRefusal.Unreadable
    };

    /// <summary>
    /// Refusals carry no layout, empty lists and zero repairs; Evaluate adds the sender afterward.
    /// </summary>
    private static DashboardImportEvaluation Refuse(DashboardImportRefusal refusal, string? detail, string? sha = null)
        => new(null, refusal, detail, Array.Empty<SharePackageAsset>(), Array.Empty<DashboardFontSubstitution>(), Array.Empty<string>(), 0, sha, null);
}
