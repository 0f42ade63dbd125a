/*
 * Holds bitmap glyphs for gear display on an LED matrix: a full set of 5-column by 7-row glyphs
 * and a narrow 2-column set. DecodeGear turns a gear number into a one-or-two glyph choice and
 * indices into these tables, leaving rendering to callers.
 */
namespace SimOs.Core.Led.Profiles
{
    internal static class MatrixGlyphFont
    {
        public const int MatrixCols = 5;
        public const int MatrixRows = 7;
        public const int NarrowCols = 2;

        /// <summary>
        /// Each entry has MatrixRows row values written as MatrixCols-bit literals. Entries follow
        /// their labels: index 0 is labeled N, 1 to 9 are digits, 10 is R and 11 is D.
        /// </summary>
        public static readonly byte[][] FullGlyphs =
        [
            /* N */ [0b10001, 0b11001, 0b10101, 0b10011, 0b10001, 0b10001, 0b10001],
            /* 1 */ [0b00100, 0b01100, 0b00100, 0b00100, 0b00100, 0b00100, 0b01110],
            /* 2 */ [0b01110, 0b10001, 0b00001, 0b00010, 0b00100, 0b01000, 0b11111],
            /* 3 */ [0b01110, 0b10001, 0b00001, 0b00110, 0b00001, 0b10001, 0b01110],
            /* 4 */ [0b00010, 0b00110, 0b01010, 0b10010, 0b11111, 0b00010, 0b00010],
            /* 5 */ [0b11111, 0b10000, 0b11110, 0b00001, 0b00001, 0b10001, 0b01110],
            /* 6 */ [0b01110, 0b10000, 0b10000, 0b11110, 0b10001, 0b10001, 0b01110],
            /* 7 */ [0b11111, 0b00001, 0b00010, 0b00100, 0b00100, 0b00100, 0b00100],
            /* 8 */ [0b01110, 0b10001, 0b10001, 0b01110, 0b10001, 0b10001, 0b01110],
            /* 9 */ [0b01110, 0b10001, 0b10001, 0b01111, 0b00001, 0b00010, 0b01100],
            /* R */ [0b11110, 0b10001, 0b10001, 0b11110, 0b10100, 0b10010, 0b10001],
            /* D */ [0b11100, 0b10010, 0b10001, 0b10001, 0b10001, 0b10010, 0b11100],
        ];

        /// <summary>
        /// Each entry has MatrixRows row values written as NarrowCols-bit literals. Index equals
        /// the digit for 0 to 9, and index 10 is labeled R.
        /// </summary>
        public static readonly byte[][] NarrowGlyphs =
        [
            /* 0 */ [0b11, 0b11, 0b11, 0b11, 0b11, 0b11, 0b11],
            /* 1 */ [0b01, 0b01, 0b01, 0b01, 0b01, 0b01, 0b01],
            /* 2 */ [0b11, 0b01, 0b01, 0b11, 0b10, 0b10, 0b11],
            /* 3 */ [0b11, 0b01, 0b01, 0b11, 0b01, 0b01, 0b11],
            /* 4 */ [0b11, 0b11, 0b11, 0b11, 0b01, 0b01, 0b01],
            /* 5 */ [0b11, 0b10, 0b10, 0b11, 0b01, 0b01, 0b11],
            /* 6 */ [0b10, 0b10, 0b10, 0b11, 0b11, 0b11, 0b11],
            /* 7 */ [0b11, 0b01, 0b01, 0b01, 0b01, 0b01, 0b01],
            /* 8 */ [0b11, 0b11, 0b11, 0b00, 0b11, 0b11, 0b11],
            /* 9 */ [0b11, 0b11, 0b11, 0b11, 0b01, 0b01, 0b11],
            /* R */ [0b10, 0b11, 0b11, 0b10, 0b11, 0b11, 0b11],
        ];

        /// <summary>
        /// For single-glyph gears hiIndex is 0 and loIndex carries the glyph: 0 gives 0, -1 gives
        /// 10, and 1 to 9 give the gear itself. Gears 10 to 18 give hi 1 and lo gear-10, so 12
        /// gives 1 and 2. Gear -2 gives two-digit with hi 10 and lo 2. Any other value, such as 19
        /// or -3, returns -1 for both indices, so callers must check before indexing.
        /// </summary>
        public static void DecodeGear(int gear, out bool isTwoDigit, out int hiIndex, out int loIndex)
        {
            switch (gear)
            {
                case -2:
                    isTwoDigit = true;
                    hiIndex = 10;
                    loIndex = 2;
                    break;
                case -1:
                    isTwoDigit = false;
                    hiIndex = 0;
                    loIndex = 10;
                    break;
                case 0:
                    isTwoDigit = false;
                    hiIndex = 0;
                    loIndex = 0;
                    break;
                default:
                    if (gear is >= 1 and <= 9)
                    {
                        isTwoDigit = false;
                        hiIndex = 0;
                        loIndex = gear;
                    }
                    else if (gear is >= 10 and <= 18)
                    {
                        isTwoDigit = true;
                        hiIndex = 1;
                        loIndex = gear - 10;
                    }
                    else
                    {
                        isTwoDigit = false;
                        hiIndex = -1;
                        loIndex = -1;
                    }
                    break;
            }
        }
    }
}
