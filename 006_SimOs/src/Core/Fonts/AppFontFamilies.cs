using System.IO;
using System.Windows.Media;

namespace SimOs.Core.Fonts;

/// <summary>
/// The app's two font families: Brand for headings and dials, Data for figures. Each lists the
/// bundled fonts under Assets/Fonts first and a Windows font last; a bundled font whose file
/// cannot be opened is left out and named in <see cref="UnavailableMembers"/>.
/// </summary>
public static class AppFontFamilies
{
    private static readonly List<(string Token, UnavailableFontFamily Font)> Unavailable = [];

    public static FontFamily Brand { get; } = Compose(nameof(Brand), [("Oxanium", "Oxanium-Regular.ttf")], "Segoe UI");

    public static FontFamily Data { get; } = Compose(nameof(Data), [("Roboto Mono", "RobotoMono-Regular.ttf")], "Consolas");

    /// <summary>The token each left-out font belonged to, with the font and the reason.</summary>
    internal static IReadOnlyList<(string Token, UnavailableFontFamily Font)> UnavailableMembers
    {
        get
        {
            // Both families are built before the list is read.
            _ = Brand;
            _ = Data;
            return Unavailable;
        }
    }

    private static FontFamily Compose(string token, (string Name, string File)[] bundled, string systemFallback)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        var members = new List<string>();
        foreach (var (name, file) in bundled)
        {
            try
            {
                using (File.OpenRead(Path.Combine(folder, file))) { }
                members.Add(new Uri(folder + Path.DirectorySeparatorChar).AbsoluteUri + "#" + name);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Unavailable.Add((token, new UnavailableFontFamily(name, exception.Message)));
            }
        }

        members.Add(systemFallback);
        return new FontFamily(string.Join(", ", members));
    }
}
