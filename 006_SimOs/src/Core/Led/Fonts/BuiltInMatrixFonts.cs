/*
 * Builds the two built-in matrix fonts that MatrixFontRegistry loads at construction. Each method
 * returns a new MatrixFontDefinition with fresh dictionaries and arrays on every call, so changing
 * one instance does not touch another. Both fonts use 5 columns by 7 rows for standard glyphs and
 * 2 columns for narrow ones. Every glyph array holds exactly 7 values, matching Rows. Glyphs are
 * keyed by string, so a key may be longer than one character.
 */
using System.Collections.Generic;

namespace SimOs.Core.Led.Fonts
{
    /// <summary>
    /// Provides the built-in matrix font definitions.
    /// </summary>
    internal static class BuiltInMatrixFonts
    {
        /// <summary>
        /// The registry constructor registers this font first. Its standard set holds N, the digits
        /// 1 to 9, R and D, with no 0 key. Its narrow set holds only the digits 0 to 9 and R.
        /// </summary>
        public static MatrixFontDefinition Classic()
        {
            // Id is the key the registry stores this font under, so another font registered with
            // the same Id would replace it there.
            return new MatrixFontDefinition
            {
                Id = "classic",
                Name = "Classic",
                Cols = 5,
                Rows = 7,
                NarrowCols = 2,
                Glyphs = new Dictionary<string, byte[]>
                {
                    ["N"] = new byte[] { 17, 25, 21, 19, 17, 17, 17 },
                    ["1"] = new byte[] { 4, 12, 4, 4, 4, 4, 14 },
                    ["2"] = new byte[] { 14, 17, 1, 2, 4, 8, 31 },
                    ["3"] = new byte[] { 14, 17, 1, 6, 1, 17, 14 },
                    ["4"] = new byte[] { 2, 6, 10, 18, 31, 2, 2 },
                    ["5"] = new byte[] { 31, 16, 30, 1, 1, 17, 14 },
                    ["6"] = new byte[] { 14, 16, 16, 30, 17, 17, 14 },
                    ["7"] = new byte[] { 31, 1, 2, 4, 4, 4, 4 },
                    ["8"] = new byte[] { 14, 17, 17, 14, 17, 17, 14 },
                    ["9"] = new byte[] { 14, 17, 17, 15, 1, 2, 12 },
                    ["R"] = new byte[] { 30, 17, 17, 30, 20, 18, 17 },
                    ["D"] = new byte[] { 28, 18, 17, 17, 17, 18, 28 },
                },
                NarrowGlyphs = new Dictionary<string, byte[]>
                {
                    ["0"] = new byte[] { 3, 3, 3, 3, 3, 3, 3 },
                    ["1"] = new byte[] { 1, 1, 1, 1, 1, 1, 1 },
                    ["2"] = new byte[] { 3, 1, 1, 3, 2, 2, 3 },
                    ["3"] = new byte[] { 3, 1, 1, 3, 1, 1, 3 },
                    ["4"] = new byte[] { 3, 3, 3, 3, 1, 1, 1 },
                    ["5"] = new byte[] { 3, 2, 2, 3, 1, 1, 3 },
                    ["6"] = new byte[] { 2, 2, 2, 3, 3, 3, 3 },
                    ["7"] = new byte[] { 3, 1, 1, 1, 1, 1, 1 },
                    ["8"] = new byte[] { 3, 3, 3, 0, 3, 3, 3 },
                    ["9"] = new byte[] { 3, 3, 3, 3, 1, 1, 1 },
                    ["R"] = new byte[] { 2, 3, 3, 2, 3, 3, 3 },
                },
            };
        }

        /// <summary>
        /// The registry constructor registers this font second. Compared with Classic, its standard
        /// set adds 0 and a two-character R2 key whose rows equal those of R. N, 1, 3, 6 and 7
        /// carry different rows here, while 2, 4, 5, 8, 9, R and D are identical.
        /// </summary>
        public static MatrixFontDefinition SimHub5x7()
        {
            // The narrow keys match Classic's, digits 0 to 9 and R, and the narrow values stay
            // within 0 to 3. Only 1 and 8 differ from Classic's narrow rows.
            return new MatrixFontDefinition
            {
                Id = "simhub-5x7",
                Name = "SimHub 5x7",
                Cols = 5,
                Rows = 7,
                NarrowCols = 2,
                Glyphs = new Dictionary<string, byte[]>
                {
                    ["R2"] = new byte[] { 30, 17, 17, 30, 20, 18, 17 },
                    ["R"] = new byte[] { 30, 17, 17, 30, 20, 18, 17 },
                    ["N"] = new byte[] { 17, 25, 25, 21, 19, 19, 17 },
                    ["0"] = new byte[] { 14, 17, 19, 21, 25, 17, 14 },
                    ["1"] = new byte[] { 4, 12, 20, 4, 4, 4, 31 },
                    ["2"] = new byte[] { 14, 17, 1, 2, 4, 8, 31 },
                    ["3"] = new byte[] { 31, 1, 2, 6, 1, 17, 14 },
                    ["4"] = new byte[] { 2, 6, 10, 18, 31, 2, 2 },
                    ["5"] = new byte[] { 31, 16, 30, 1, 1, 17, 14 },
                    ["6"] = new byte[] { 6, 8, 16, 30, 17, 17, 14 },
                    ["7"] = new byte[] { 31, 1, 2, 4, 8, 8, 8 },
                    ["8"] = new byte[] { 14, 17, 17, 14, 17, 17, 14 },
                    ["9"] = new byte[] { 14, 17, 17, 15, 1, 2, 12 },
                    ["D"] = new byte[] { 28, 18, 17, 17, 17, 18, 28 },
                },
                NarrowGlyphs = new Dictionary<string, byte[]>
                {
                    ["0"] = new byte[] { 3, 3, 3, 3, 3, 3, 3 },
                    ["1"] = new byte[] { 1, 3, 1, 1, 1, 1, 3 },
                    ["2"] = new byte[] { 3, 1, 1, 3, 2, 2, 3 },
                    ["3"] = new byte[] { 3, 1, 1, 3, 1, 1, 3 },
                    ["4"] = new byte[] { 3, 3, 3, 3, 1, 1, 1 },
                    ["5"] = new byte[] { 3, 2, 2, 3, 1, 1, 3 },
                    ["6"] = new byte[] { 2, 2, 2, 3, 3, 3, 3 },
                    ["7"] = new byte[] { 3, 1, 1, 1, 1, 1, 1 },
                    ["8"] = new byte[] { 3, 3, 3, 3, 3, 3, 3 },
                    ["9"] = new byte[] { 3, 3, 3, 3, 1, 1, 1 },
                    ["R"] = new byte[] { 2, 3, 3, 2, 3, 3, 3 },
                },
            };
        }
    }
}
