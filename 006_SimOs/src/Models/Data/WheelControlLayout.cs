/*
 * Holds a fixed table of per-wheel control layouts keyed by wheel id, looked up through ForWheel.
 * It also provides helpers that turn a flat input index into a button number. Each layout lists
 * HID button numbers for front and shifter buttons, encoder positions, funky-switch and
 * analog-button descriptions, clutch ADC channels and optional rear buttons. DirectButton and
 * IsRearButton both rely on the same ordering: front buttons first, then shifter buttons. The
 * table is built in a static initializer, so callers asking for the same id share one instance.
 */
using System.Collections.Generic;
using System.Linq;

namespace SimOs.Models.Data
{
    /// <summary>
    /// Describes which physical controls map onto which HID button-bit indices,
    /// encoder deltas and funky-switch states for a given wheel.
    /// </summary>
    public sealed record WheelControlLayout(
        int HatCount,
        IReadOnlyList<int> FrontButtons,
        IReadOnlyList<int> ShifterButtons,
        IReadOnlyList<int> PushEncoders,
        IReadOnlyList<int> ThumbEncoders,
        IReadOnlyList<FunkySwitchLayout> FunkySwitches,
        IReadOnlyList<AnalogButtonLayout> AnalogButtons)
    {
        /// <summary>
        /// Entries are keyed by wheel id, and several ids repeat the same lists: 11, 12 and 13 are
        /// identical, and 8 and 9 match 3 apart from their clutch channels. Ids with no entry, such
        /// as 7 or 10, make ForWheel return null. Only wheel 16 sets RearButtons, and only wheel 16
        /// has a non-empty AnalogButtons list.
        /// </summary>
        private static readonly Dictionary<int, WheelControlLayout> Layouts = new()
        {
            {2, new(3,
                [1, 2, 3, 4, 5, 6, 7, 8],
                [9, 11],
                [22, 27, 32, 37, 42],
                [],
                [new(14, 13), new(20, 19), new(17, 16)],
                [])
            {
                ClutchAdc = new(Left: 1, Right: 0)
            }},

            {3, new(3,
                [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12],
                [13, 17, 14, 16],
                [36, 41, 46, 51, 56],
                [19, 21, 23, 25],
                [new(34, 33), new(31, 30), new(28, 27)],
                [])
            {
                ClutchAdc = new(Left: 1, Right: 0)
            }},

            {4, new(2,
                [1, 2, 3, 4, 5, 6, 7, 8, 9, 10],
                [11, 13],
                [21, 31, 26],
                [],
                [new(19, 18), new(16, 15)],
                [])
            {
                ClutchAdc = new(Left: 5, Right: 6)
            }},

            {5, new(2,
                [1, 2, 3, 4, 5, 6, 7, 8, 9, 10],
                [11, 13],
                [25, 30, 35, 40, 45],
                [17, 15],
                [new(20, 19), new(23, 22)],
                [])
            {
                ClutchAdc = new(Left: 0, Right: 1)
            }},

            {6, new(2,
                [1, 2, 3, 4, 5, 6, 7, 8, 9, 10],
                [11, 13],
                [25, 30, 35, 40, 45],
                [17, 15],
                [new(20, 19), new(23, 22)],
                [])
            {
                ClutchAdc = new(Left: 0, Right: 1)
            }},

            {8, new(3,
                [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12],
                [13, 17, 14, 16],
                [36, 41, 46, 51, 56],
                [19, 21, 23, 25],
                [new(34, 33), new(31, 30), new(28, 27)],
                [])
            {
                ClutchAdc = new(Left: 0, Right: 1)
            }},

            {9, new(3,
                [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12],
                [13, 17, 14, 16],
                [36, 41, 46, 51, 56],
                [19, 21, 23, 25],
                [new(34, 33), new(31, 30), new(28, 27)],
                [])
            {
                ClutchAdc = new(Left: 0, Right: 1)
            }},

            {11, new(1,
                [8, 10, 9, 6, 7, 2, 1, 4, 5, 3],
                [13, 11],
                [22, 27, 32, 37, 42],
                [],
                [new(16, 15)],
                [])
            {
                ClutchAdc = new(Left: 2, Right: 0)
            }},

            {12, new(1,
                [8, 10, 9, 6, 7, 2, 1, 4, 5, 3],
                [13, 11],
                [22, 27, 32, 37, 42],
                [],
                [new(16, 15)],
                [])
            {
                ClutchAdc = new(Left: 2, Right: 0)
            }},

            {13, new(1,
                [8, 10, 9, 6, 7, 2, 1, 4, 5, 3],
                [13, 11],
                [22, 27, 32, 37, 42],
                [],
                [new(16, 15)],
                [])
            {
                ClutchAdc = new(Left: 2, Right: 0)
            }},

            {14, new(2,
                [1, 2, 4, 3, 6, 5, 9, 10, 8, 7, 11, 12],
                [15, 13],
                [27, 32],
                [25, 23],
                [new(18, 17), new(21, 20)],
                [])
            {
                ClutchAdc = new(Left: 2, Right: 0)
            }},

            {15, new(3,
                [1, 2, 3, 4, 5, 6, 7, 8],
                [9, 11],
                [22, 27, 32, 37, 42],
                [],
                [new(14, 13), new(20, 19), new(17, 16)],
                [])
            {
                ClutchAdc = new(Left: 0, Right: 1)
            }},

            {16, new(3,
                [
                    1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14
                ],
                [],
                [33, 38, 43],
                [15, 17, 19, 21, 23, 25],
                [new(27, 29), new(30, 32)],
                [
                    new(48, 55, AnalogButtonRole.TopPaddleLeft, 3, 45, 32),
                    new(49, 55, AnalogButtonRole.ShifterLeft, 4, 45, 32),
                    new(50, 55, AnalogButtonRole.ShifterRight, 2, 45, 32),
                    new(51, 55, AnalogButtonRole.TopPaddleRight, 0, 45, 32)
                ])
            {
                ClutchAdc = new(Left: 5, Right: 1),
                RearButtons = [7, 14]
            }},
        };

        /// <summary>
        /// These explicit backing fields take the positional constructor arguments, which lets the
        /// properties below replace the record's generated ones while keeping init setters, so a
        /// with expression can still override any of them.
        /// </summary>
        private readonly int hatCount = HatCount;
        private readonly IReadOnlyList<int> frontButtons = FrontButtons;
        private readonly IReadOnlyList<int> shifterButtons = ShifterButtons;
        private readonly IReadOnlyList<int> pushEncoders = PushEncoders;
        private readonly IReadOnlyList<int> thumbEncoders = ThumbEncoders;
        private readonly IReadOnlyList<FunkySwitchLayout> funkySwitches = FunkySwitches;
        private readonly IReadOnlyList<AnalogButtonLayout> analogButtons = AnalogButtons;
        /// <summary>
        /// Has no constructor parameter, so it keeps its default unless an entry sets ClutchAdc in
        /// its object initializer.
        /// </summary>
        private readonly ClutchAdcLayout clutchAdc;
        /// <summary>
        /// Defaults to an empty list so that IsRearButton can call Contains on layouts that never
        /// set RearButtons.
        /// </summary>
        private readonly IReadOnlyList<int> rearButtons = [];

        public int HatCount { get => this.hatCount; init => this.hatCount = value; }
        public IReadOnlyList<int> FrontButtons { get => this.frontButtons; init => this.frontButtons = value; }
        public IReadOnlyList<int> ShifterButtons { get => this.shifterButtons; init => this.shifterButtons = value; }
        public IReadOnlyList<int> PushEncoders { get => this.pushEncoders; init => this.pushEncoders = value; }
        public IReadOnlyList<int> ThumbEncoders { get => this.thumbEncoders; init => this.thumbEncoders = value; }
        public IReadOnlyList<FunkySwitchLayout> FunkySwitches { get => this.funkySwitches; init => this.funkySwitches = value; }
        public IReadOnlyList<AnalogButtonLayout> AnalogButtons { get => this.analogButtons; init => this.analogButtons = value; }
        public ClutchAdcLayout ClutchAdc { get => this.clutchAdc; init => this.clutchAdc = value; }
        public IReadOnlyList<int> RearButtons { get => this.rearButtons; init => this.rearButtons = value; }

        /// <summary>
        /// Treats any index past the front list as rear. Within the front list, an index counts as
        /// rear only when the button number it maps to appears in RearButtons.
        /// </summary>
        public bool IsRearButton(int modeIndex)
        {
            // For wheel 16 (front 1 to 14, rear [7, 14]): index 6 maps to 7, so it returns true;
            // index 14 is past the 14 front entries, so it returns true; index 0 maps to 1, so it
            // returns false. A negative index fails both tests and returns false without indexing
            // the list.
            return modeIndex >= this.FrontButtons.Count ||
                (modeIndex >= 0 && this.RearButtons.Contains(this.FrontButtons[modeIndex]));
        }

        /// <summary>
        /// GetValueOrDefault yields null for an unknown id because the record is a reference type,
        /// so callers must handle a missing layout.
        /// </summary>
        public static WheelControlLayout ForWheel(int wheelId) =>
            Layouts.GetValueOrDefault(wheelId);

        /// <summary>
        /// Maps an input index to its button number: front buttons first, then shifter
        /// buttons, otherwise the index plus one.
        /// </summary>
        public int DirectButton(int index)
        {
            // Indices from 0 up to the front count select front buttons in table order, which for
            // wheels 11 to 14 is not ascending.
            if (index < this.FrontButtons.Count)
            {
                return this.FrontButtons[index];
            }

            // Rebases the index so that the first index after the front list selects shifter entry
            // 0.
            int shifterIndex = index - this.FrontButtons.Count;
            if (shifterIndex < this.ShifterButtons.Count)
            {
                // For wheel 11 (10 front buttons, shifter [13, 11]), index 10 gives 13 and index
                // 11 gives 11.
                return this.ShifterButtons[shifterIndex];
            }

            // Indices past both lists fall back to index plus one. For wheel 11, index 12 gives
            // 13; for wheel 16, which has no shifter buttons, index 14 gives 15.
            return index + 1;
        }
    }
}
