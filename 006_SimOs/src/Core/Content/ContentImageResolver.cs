/*
 * Turns an article's image path into a WPF image, or null when the path can't be used.
 * TryResolveUri tries three forms in order: an absolute URI (a file URI must name an existing
 * file, and only file, http, https and pack schemes pass), then a relative path resolved under the
 * local root, then an "Assets/" path mapped into the application package. CreateImage then builds
 * the bitmap. Remote images delay creation and stay unfrozen, while local ones load at once and
 * are frozen.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SimOs.Core.Content;

/// <summary>
/// Converts an article-authored image path into a WPF image source.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IContentImageResolver))]
public sealed class ContentImageResolver : IContentImageResolver
{
    private const string AssetPathPrefix = "Assets/";
    private const string PackageUriPrefix = "pack://application:,,,/LandeTor;component/";

    private readonly string _localRoot;

    /// <summary>
    /// The parameterless constructor uses ContentService.DefaultLocalRoot as the local root.
    /// </summary>
    public ContentImageResolver() : this(ContentService.DefaultLocalRoot)
    {
    }

    internal ContentImageResolver(string localRoot)
    {
        // The root is normalised once, so the containment check in ResolveLocalImage compares two
        // full paths.
        _localRoot = Path.GetFullPath(localRoot);
    }

    public ImageSource? Resolve(string imagePath)
    {
        if (!TryResolveUri(imagePath, out var uri))
        {
            return null;
        }
        return CreateImage(uri);
    }

    private static ImageSource? CreateImage(Uri uri)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            if (IsRemote(uri))
            {
                image.CreateOptions = BitmapCreateOptions.DelayCreation;
            }
            else
            {
                // OnLoad reads the whole image during EndInit, so a local file is not held open
                // after this method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
            }
            image.EndInit();
            // A frozen image can be shared across threads; remote images skip this step.
            if (!IsRemote(uri) && image.CanFreeze)
            {
                image.Freeze();
            }
            return image;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException)
        {
            // Only IO and not-supported errors become null; other exceptions still propagate to
            // the caller.
            return null;
        }
    }

    private static bool IsRemote(Uri uri)
        => uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
            uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    private bool TryResolveUri(string imagePath, out Uri uri)
    {
        // The out value is meaningful only when the method returns true.
        uri = null!;
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return false;
        }

        if (Uri.TryCreate(imagePath, UriKind.Absolute, out var absoluteUri))
        {
            if (absoluteUri.IsFile && !File.Exists(absoluteUri.LocalPath))
            {
                return false;
            }
            if (!absoluteUri.IsFile && !IsRemote(absoluteUri) &&
                !absoluteUri.Scheme.Equals("pack", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            uri = absoluteUri;
            return true;
        }

        // A matching file under the local root wins over the package fallback, so a local
        // "Assets/x.png" is used instead of the packaged one.
        if (ResolveLocalImage(imagePath) is { } localUri)
        {
            uri = localUri;
            return true;
        }
        if (!imagePath.StartsWith(AssetPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // "Assets/icons/a.png" becomes the pack prefix followed by that path; whether the resource
        // exists is not checked here.
        uri = new Uri(PackageUriPrefix + imagePath, UriKind.Absolute);
        return true;
    }

    private Uri? ResolveLocalImage(string imagePath)
    {
        // Only existing files inside the local root resolve.
        if (Path.IsPathRooted(imagePath))
        {
            // Rooted paths that did not parse as absolute URIs, such as "\img.png", are refused.
            return null;
        }
        var relative = imagePath.Replace('/', Path.DirectorySeparatorChar);
        var resolved = Path.GetFullPath(Path.Combine(_localRoot, relative));
        // With root C:\content, "../x.png" resolves to C:\x.png and gives "..\x.png", which is
        // rejected; a name like "..a.png" passes, because the test needs ".." followed by a
        // separator.
        var containment = Path.GetRelativePath(_localRoot, resolved);
        if (containment.Equals("..", StringComparison.Ordinal) ||
            containment.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            !File.Exists(resolved))
        {
            return null;
        }
        return new Uri(resolved, UriKind.Absolute);
    }
}
