/*
 * Keeps matrix font definitions keyed by Id, preloaded with both built-in fonts, and serves them
 * by Id, as a default, or as a list.
 */
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Led.Fonts
{
    /// <summary>
    /// Registry for matrix font definitions.
    /// </summary>
    [SimOs.ServiceRegistration(SimOs.Lifetime.Singleton, false, null, null)]
    public sealed class MatrixFontRegistry
    {
        private readonly Dictionary<string, MatrixFontDefinition> _fonts = new();

        public MatrixFontRegistry()
        {
            Register(BuiltInMatrixFonts.Classic());
            Register(BuiltInMatrixFonts.SimHub5x7());
        }

        /// <summary>
        /// This cannot throw for lack of fonts, because the constructor registers two and nothing
        /// removes any.
        /// </summary>
        public MatrixFontDefinition DefaultFont => _fonts.Values.First();

        /// <summary>
        /// Indexer assignment replaces any font already stored under the same Id instead of
        /// throwing.
        /// </summary>
        public void Register(MatrixFontDefinition font) => _fonts[font.Id] = font;

        public MatrixFontDefinition? GetFont(string id) =>
            _fonts.TryGetValue(id, out var font) ? font : null;

        /// <summary>
        /// Returns a new list, so later Register calls do not change it.
        /// </summary>
        public IReadOnlyList<MatrixFontDefinition> GetAllFonts() => _fonts.Values.ToList();
    }
}
