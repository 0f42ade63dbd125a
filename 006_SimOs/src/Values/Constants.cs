/*
 * Holds the static lookup data that describes each supported wheel model and how its LEDs are laid
 * out. WheelVersions is a table of Models.Wheel records, and FindWheelById searches it by numeric
 * id. Each record carries a string that matches a LedMapKeys value, or null. RegisterDefaultsInto
 * uses those same keys to fill a LedMapRegistry with the LedMap fields declared in LedMaps. The
 * nested classes hold fixed text constants: device names, image file names, LED map keys, and
 * GUID-form identifiers with matching type names. None of them change at run time.
 */
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Models.Enums;

namespace SimOs.Values;

/// <summary>
/// Every member is static and read-only in practice, so callers share one copy of each table and
/// each map. The field initializers run before first use, which means WheelVersions, the detent
/// arrays it references and the LedMap fields exist before any method here is called.
/// </summary>
internal static class Constants
{
    /// <summary>
    /// Each of these arrays is one instance passed by reference to every wheel entry that names it,
    /// so an element written through one wheel shows up in all the others. For example,
    /// TwelveDetentFiveEncoders is shared by about a dozen entries.
    /// </summary>
    private static readonly int[] TwelveDetentTwoEncoders = [12, 12];
    private static readonly int[] TwelveDetentThreeEncoders = [12, 12, 12];
    private static readonly int[] TwelveDetentFiveEncoders = [12, 12, 12, 12, 12];
    /// <summary>
    /// Used by a single entry, the one with id 16. That is the only row whose detent values differ
    /// from 12.
    /// </summary>
    private static readonly int[] EightDetentThreeEncoders = [8, 8, 8];
    /// <summary>
    /// A three-element permutation of the indexes 0 to 2. It is handed only to the id 16 entry, as
    /// one of the four extra trailing arguments that row supplies.
    /// </summary>
    private static readonly int[] ReversedThreeEncoderOrder = [2, 1, 0];

    // ReSharper disable once StringLiteralTypo
#pragma warning disable CA1861 // Avoid constant arrays as arguments

    internal static readonly Models.Wheel[] WheelVersions =
    [
        new(0,
            "FPE V1 / GXL V1 (Rev A)",
            "fpe-gxl-front.png",
            "fpe-gxl-name.png",
            WheelType.Fpe,
            5,
            false,
            false,
            false,
            0,
            null,
            null,
            null,
            36,
            TwelveDetentFiveEncoders),
        new(1,
            "FPE V1 / GXL V1 (Rev A)",
            "fpe-gxl-front.png",
            "fpe-gxl-name.png",
            WheelType.Gxl,
            5,
            false,
            false,
            false,
            0,
            null,
            null,
            null,
            36,
            TwelveDetentFiveEncoders),
        new(2,
            "GT-MAX32 (Rev A)",
            "gtmax-front.png",
            "gtmax-name.png",
            WheelType.GtMax32,
            5,
            true,
            true,
            false,
            0,
            10,
            12,
            "GtMax32",
            36,
            TwelveDetentFiveEncoders),
        new(3,
            "Hyper P1 (Rev A)",
            "hyper-front.png",
            "hyper-name.png",
            WheelType.HyperP1,
            5,
            true,
            true,
            false,
            0,
            15,
            18,
            "HyperP1RevA",
            36,
            TwelveDetentFiveEncoders),
        new(4,
            "X-29",
            "x29-front.png",
            "x29-name.png",
            WheelType.X29,
            3,
            true,
            false,
            false,
            0,
            12,
            14,
            "X29",
            36,
            TwelveDetentThreeEncoders),
        new(5,
            "FPE V2",
            "fpev2-front.png",
            "fpev2-name.png",
            WheelType.FpeV2,
            5,
            true,
            true,
            false,
            0,
            14,
            12,
            "FpeV2",
            36,
            TwelveDetentFiveEncoders),
        new(6,
            "GXL V2",
            "gxlv2-front.png",
            "gxl-v2-name.png",
            WheelType.GxlV2,
            5,
            true,
            false,
            false,
            0,
            14,
            12,
            "GxlV2",
            36,
            TwelveDetentFiveEncoders),
        new(8,
            "Hyper SL",
            "hypersl-front.png",
            "hypersl-name.png",
            WheelType.HyperSl,
            5,
            true,
            false,
            false,
            0,
            15,
            18,
            "HyperSl",
            36,
            TwelveDetentFiveEncoders),
        new(9,
            "Hyper P1 (Rev B)",
            "hyper-front.png",
            "hyper-name.png",
            WheelType.HyperP1RevB,
            5,
            true,
            true,
            false,
            0,
            15,
            18,
            "HyperP1RevB",
            36,
            TwelveDetentFiveEncoders),
        new(11,
            "FPE V1 (Rev B)",
            "fpe-front.png",
            "fpev1-name.png",
            WheelType.FpeV1Usbd480,
            5,
            true,
            true,
            false,
            0,
            14,
            12,
            "FpeV1",
            36,
            TwelveDetentFiveEncoders),
        new(12,
            "FPE V1 (Rev B)",
            "fpe-front.png",
            "fpev1-name.png",
            WheelType.FpeV1VoCore,
            5,
            true,
            true,
            false,
            0,
            14,
            12,
            "FpeV1",
            36,
            TwelveDetentFiveEncoders),
        new(13,
            "GXL V1 (Rev B)",
            "gxl-front.png",
            "gxl-v1-name.png",
            WheelType.GxlV1,
            5,
            false,
            false,
            false,
            0,
            14,
            12,
            null,
            36,
            TwelveDetentFiveEncoders),
        new(14,
            "Interlock",
            "interlock-01-front.png",
            "interlock-01-logo.png",
            WheelType.Interlock,
            2,
            true,
            false,
            false,
            0,
            16,
            14,
            "Interlock",
            double.NaN,
            TwelveDetentTwoEncoders),
        new(15,
            "GT-MAX32 (Rev B)",
            "gtmax-front.png",
            "gtmax-name.png",
            WheelType.GtMax32RevB,
            5,
            true,
            true,
            false,
            0,
            10,
            12,
            "GtMax32RevbB",
            36,
            TwelveDetentFiveEncoders),
        new(16,
            "Artemis",
            "artemis-front.png",
            "artemis-name.png",
            WheelType.Artemis,
            3,
            true,
            true,
            false,
            0,
            53,
            52,
            "Artemis",
            36,
            EightDetentThreeEncoders,
            true,
            ReversedThreeEncoderOrder,
            false),
        new(4114,
            "X-29 Plus+",
            "x29plus-front.png",
            "x29plus-name.png",
            WheelType.X29Plus,
            3,
            true,
            false,
            false,
            0,
            12,
            14,
            "X29Plus",
            36,
            TwelveDetentThreeEncoders)
    ];

#pragma warning restore CA1861 // Avoid constant arrays as arguments

    /// <summary>
    /// Does a linear scan over WheelVersions and returns the first entry whose Id equals wheelId,
    /// or null when nothing matches. Ids are not contiguous (they run 0 to 6, 8, 9, 11 to 16, then
    /// 4114), so the array position cannot stand in for the id. Calling FindWheelById(7) returns
    /// null, and FindWheelById(4114) returns the last row. Callers must handle a null result.
    /// </summary>
    internal static Models.Wheel? FindWheelById(int wheelId)
    {
        // The table is small and fixed, so a scan costs little and no dictionary needs to be kept
        // in step with it. If two rows ever shared an Id, the earlier row would always win.
        foreach (Models.Wheel wheel in WheelVersions)
        {
            if (wheel.Id == wheelId)
            {
                return wheel;
            }
        }

        // Reached for any id that is not in the table, including negative ids and 0 when no row
        // uses it.
        return null;
    }

    /// <summary>
    /// Each LedMap below is built from LedCluster objects that hold named LedGroup lists. Every
    /// group lists LED indexes in a fixed order. The maps are public static fields and are not
    /// readonly, so code outside can reassign them. If that happens before RegisterDefaultsInto
    /// runs, the replacement is what gets registered.
    /// </summary>
    internal static class LedMaps
    {
        /// <summary>
        /// Call this once on a new registry to seed it. It first loads whatever maps are embedded
        /// as resources, then offers the built-in maps under their LedMapKeys. Because resources
        /// load first, the registry's TryRegisterLedMap behavior on a key already present decides
        /// whether the resource map or the built-in one is kept.
        /// </summary>
        public static void RegisterDefaultsInto(LedMapRegistry ledMaps)
        {
            // Must stay ahead of the TryRegisterLedMap calls. Moving it after them would reverse
            // which source gets the first claim on a shared key.
            ledMaps.LoadFromEmbeddedResources();
            // Each key here matches the LED map string on one or more WheelVersions rows. That
            // shared string is how a wheel record is linked to its map.
            ledMaps.TryRegisterLedMap(LedMapKeys.HyperP1RevA, HyperRevALedMap);
            ledMaps.TryRegisterLedMap(LedMapKeys.HyperP1RevB, HyperRevBLedMap);
            ledMaps.TryRegisterLedMap(LedMapKeys.HyperSl, HyperSlLedMap);
            ledMaps.TryRegisterLedMap(LedMapKeys.GtMax32, GtMax32LedMap);
            ledMaps.TryRegisterLedMap(LedMapKeys.X29, X29LedMap);
            ledMaps.TryRegisterLedMap(LedMapKeys.FpeV2, FpeV2LedMap);
            ledMaps.TryRegisterLedMap(LedMapKeys.GxlV2, GxlV2LedMap);
            // One key serves both rows 11 and 12, since both carry the string for this key. Row 13
            // has null in that position and is not linked to any map.
            ledMaps.TryRegisterLedMap(LedMapKeys.FpeV1, FpeV1LedMap);
            ledMaps.TryRegisterLedMap(LedMapKeys.Interlock, InterlockLedMap);
            // LedMapKeys also defines GtMax32RevB and X29Plus, and rows 15 and 4114 carry those
            // strings. Neither key is registered with a built-in map here.
            ledMaps.TryRegisterLedMap(LedMapKeys.Artemis, ArtemisLedMap);
        }
        
        /// <summary>
        /// Uses indexes 0 to 87, each exactly once, for 88 LEDs. Encoders use 0–19 in blocks of
        /// four, left buttons use 44–67, right buttons 20–43, and the SLI groups 68–87. Within a
        /// block the order is rotated on purpose: Encoder 1 is {10, 11, 8, 9}, so it covers 8–11
        /// but lists 10 first. Sorting these arrays would change which LED comes first in each
        /// group.
        /// </summary>
        public static LedMap HyperRevALedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Encoders",
                    new[]
                    {
                        new LedGroup("Encoder 1", new[] { 10, 11, 8, 9 }),
                        new LedGroup("Encoder 2", new[] { 13, 14, 15, 12 }),
                        new LedGroup("Encoder 3", new[] { 17, 18, 19, 16 }),
                        new LedGroup("Encoder 4", new[] { 7, 4, 5, 6 }),
                        new LedGroup("Encoder 5", new[] { 0, 1, 2, 3 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", new[] { 67, 64, 65, 66 }),
                        new LedGroup("Button 2", new[] { 63, 60, 61, 62 }),
                        new LedGroup("Button 3", new[] { 59, 56, 57, 58 }),
                        new LedGroup("Button 4", new[] { 55, 52, 53, 54 }),
                        new LedGroup("Button 5", new[] { 51, 48, 49, 50 }),
                        new LedGroup("Button 6", new[] { 47, 44, 45, 46 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 7", new[] { 43, 42, 41, 40 }),
                        new LedGroup("Button 8", new[] { 39, 38, 37, 36 }),
                        new LedGroup("Button 9", new[] { 35, 34, 33, 32 }),
                        new LedGroup("Button 10", new[] { 31, 30, 29, 28 }),
                        new LedGroup("Button 11", new[] { 27, 26, 25, 24 }),
                        new LedGroup("Button 12", new[] { 23, 22, 21, 20 })
                    }
                ),
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Flags Left", [ 87, 86, 85 ]),
                        new LedGroup("Rev Lights", [ 84, 83, 82, 81, 80, 79, 78, 77, 76, 75, 74, 73, 72, 71 ]),
                        new LedGroup("Flags Right", [ 70, 69, 68 ])
                    }
                )
            }
        );

        /// <summary>
        /// Also covers indexes 0 to 87, each exactly once, but arranged differently from the map
        /// above. Encoders stay at 0–19, left buttons use 20–43, right buttons 64–87 in descending
        /// runs, and SLI takes 44–63. The encoder and left-button clusters are identical to
        /// HyperSlLedMap.
        /// </summary>
        public static LedMap HyperRevBLedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Encoders",
                    new[]
                    {
                        new LedGroup("Encoder 1", new[] { 3, 0, 1, 2 }),
                        new LedGroup("Encoder 2", new[] { 5, 6, 7, 4 }),
                        new LedGroup("Encoder 3", new[] { 9, 10, 11, 8 }),
                        new LedGroup("Encoder 4", new[] { 19, 16, 17, 18 }),
                        new LedGroup("Encoder 5", new[] { 12, 13, 14, 15 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", new[] { 43, 40, 41, 42 }),
                        new LedGroup("Button 2", new[] { 39, 36, 37, 38 }),
                        new LedGroup("Button 3", new[] { 35, 32, 33, 34 }),
                        new LedGroup("Button 4", new[] { 31, 28, 29, 30 }),
                        new LedGroup("Button 5", new[] { 27, 24, 25, 26 }),
                        new LedGroup("Button 6", new[] { 23, 20, 21, 22 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 7", new[] { 87, 86, 85, 84 }),
                        new LedGroup("Button 8", new[] { 83, 82, 81, 80 }),
                        new LedGroup("Button 9", new[] { 79, 78, 77, 76 }),
                        new LedGroup("Button 10", new[] { 75, 74, 73, 72 }),
                        new LedGroup("Button 11", new[] { 71, 70, 69, 68 }),
                        new LedGroup("Button 12", new[] { 67, 66, 65, 64 })
                    }
                ),
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Flags Left", new[] { 63, 62, 61 }),
                        new LedGroup("Rev Lights", [ 60, 59, 58, 57, 56, 55, 54, 53, 52, 51, 50, 49, 48, 47 ]),
                        new LedGroup("Flags Right", [ 46, 45, 44 ])
                    }
                )
            }
        );
        
        /// <summary>
        /// Covers indexes 0 to 85, each exactly once, for 86 LEDs. It matches HyperRevBLedMap for
        /// encoders and left buttons. The rest differ: right buttons sit at 62–85, and the SLI
        /// cluster is two LEDs shorter, with 12 rev lights spanning 47–58.
        /// </summary>
        public static LedMap HyperSlLedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Encoders",
                    new[]
                    {
                        new LedGroup("Encoder 1", new[] { 3, 0, 1, 2 }),
                        new LedGroup("Encoder 2", new[] { 5, 6, 7, 4 }),
                        new LedGroup("Encoder 3", new[] { 9, 10, 11, 8 }),
                        new LedGroup("Encoder 4", new[] { 19, 16, 17, 18 }),
                        new LedGroup("Encoder 5", new[] { 12, 13, 14, 15 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", new[] { 43, 40, 41, 42 }),
                        new LedGroup("Button 2", new[] { 39, 36, 37, 38 }),
                        new LedGroup("Button 3", new[] { 35, 32, 33, 34 }),
                        new LedGroup("Button 4", new[] { 31, 28, 29, 30 }),
                        new LedGroup("Button 5", new[] { 27, 24, 25, 26 }),
                        new LedGroup("Button 6", new[] { 23, 20, 21, 22 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 7", new[] { 85, 84, 83, 82 }),
                        new LedGroup("Button 8", new[] { 81, 80, 79, 78 }),
                        new LedGroup("Button 9", new[] { 77, 76, 75, 74 }),
                        new LedGroup("Button 10", new[] { 73, 72, 71, 70 }),
                        new LedGroup("Button 11", new[] { 69, 68, 67, 66 }),
                        new LedGroup("Button 12", new[] { 65, 64, 63, 62 })
                    }
                ),
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Flags Left", new[] { 59, 60, 61 }),
                        new LedGroup("Rev Lights", [ 58, 57, 56, 55, 54, 53, 52, 51, 50, 49, 48, 47 ]),
                        new LedGroup("Flags Right", [ 46, 45, 44 ])
                    }
                )
            }
        );
        
        /// <summary>
        /// Covers indexes 0 to 75, each exactly once, with four buttons per side instead of six.
        /// Encoders use 0–19 in the same rotated order as HyperRevALedMap. Right buttons use 20–35,
        /// left buttons 36–51, and SLI uses 52–75: four flag LEDs on each side around 16 rev
        /// lights.
        /// </summary>
        public static LedMap GtMax32LedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Encoders",
                    new[]
                    {
                        new LedGroup("Encoder 1", new[] { 10, 11, 8, 9 }),
                        new LedGroup("Encoder 2", new[] { 13, 14, 15, 12 }),
                        new LedGroup("Encoder 3", new[] { 17, 18, 19, 16 }),
                        new LedGroup("Encoder 4", new[] { 7, 4, 5, 6 }),
                        new LedGroup("Encoder 5", new[] { 0, 1, 2, 3 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", [ 37, 36, 39, 38 ]),
                        new LedGroup("Button 2", [ 40, 43, 42, 41 ]),
                        new LedGroup("Button 3", [ 44, 47, 46, 45 ]),
                        new LedGroup("Button 4", [ 48, 51, 50, 49 ])
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 5", [ 21, 22, 23, 20 ]),
                        new LedGroup("Button 6", [ 24, 25, 26, 27 ]),
                        new LedGroup("Button 7", [ 28, 29, 30, 31 ]),
                        new LedGroup("Button 8", [ 32, 33, 34, 35 ])
                    }
                ),
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Flags Left", [ 75, 74, 73, 72 ]),
                        new LedGroup("Rev Lights",
                        [
                            71, 70, 69, 68, 67, 66, 65, 64, 63, 62, 61, 60, 59, 58, 57, 56
                        ]),
                        new LedGroup("Flags Right", [ 55, 54, 53, 52 ])
                    }
                )
            }
        );
        
        /// <summary>
        /// Has only the two button clusters, with no encoder or SLI cluster, and two indexes per
        /// button for 20 LEDs in total. The left side counts down from 19 to 10, while the right
        /// side counts up from 0 to 9.
        /// </summary>
        public static LedMap X29LedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", new[] { 19, 18 }),
                        new LedGroup("Button 2", new[] { 17, 16 }),
                        new LedGroup("Button 3", new[] { 15, 14 }),
                        new LedGroup("Button 4", new[] { 13, 12 }),
                        new LedGroup("Button 5", new[] { 11, 10 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 6", new[] { 0, 1 }),
                        new LedGroup("Button 7", new[] { 2, 3 }),
                        new LedGroup("Button 8", new[] { 4, 5 }),
                        new LedGroup("Button 9", new[] { 6, 7 }),
                        new LedGroup("Button 10", new[] { 8, 9 })
                    }
                )
            }
        );
        
        /// <summary>
        /// Encoder groups do not all have the same length. Encoder 2 has four LEDs (5–8) and the
        /// others have five, so the 24 encoder indexes run 0–23. Each button cluster has a
        /// single-LED group (M1 at 28, M2 at 59) placed between its buttons. SLI sits between the
        /// two button clusters at 35–54, which puts right buttons at 55–65, for a total of 0 to 65.
        /// </summary>
        public static LedMap FpeV2LedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Encoders",
                    new[]
                    {
                        new LedGroup("Encoder 1", [ 3, 4, 0, 1, 2 ]),
                        new LedGroup("Encoder 2", [ 6, 7, 8, 5 ]),
                        new LedGroup("Encoder 3", [ 10, 11, 12, 13, 9 ]),
                        new LedGroup("Encoder 4", [ 22, 23, 19, 20, 21 ]),
                        new LedGroup("Encoder 5", [ 14, 15, 16, 17, 18 ])
                    }
                ),
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", new[] { 24, 25 }),
                        new LedGroup("Button 2", new[] { 26, 27 }),
                        new LedGroup("M1", new[] { 28 }),
                        new LedGroup("Button 3", new[] { 29, 30 }),
                        new LedGroup("Button 4", new[] { 31, 32 }),
                        new LedGroup("Button 5", new[] { 33, 34 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 6", new[] { 55, 56 }),
                        new LedGroup("Button 7", new[] { 57, 58 }),
                        new LedGroup("M2", new[] { 59 }),
                        new LedGroup("Button 8", new[] { 60, 61 }),
                        new LedGroup("Button 9", new[] { 62, 63 }),
                        new LedGroup("Button 10", new[] { 64, 65 })
                    }
                ),
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Flags Left", [ 35, 36, 37 ]),
                        new LedGroup("Rev Lights",
                        [
                            38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51
                        ]),
                        new LedGroup("Flags Right", [ 52, 53, 54 ])
                    }
                )
            }
        );
        
        /// <summary>
        /// Shares its encoder and left-button clusters with FpeV2LedMap. The rev light group here
        /// is 10 LEDs (38–47) instead of 14, so Flags Right and every right-button index move down
        /// by four. For example, M2 sits at 55 here rather than 59. The map ends at index 61.
        /// </summary>
        public static LedMap GxlV2LedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Encoders",
                    new[]
                    {
                        new LedGroup("Encoder 1", [ 3, 4, 0, 1, 2 ]),
                        new LedGroup("Encoder 2", [ 6, 7, 8, 5 ]),
                        new LedGroup("Encoder 3", [ 10, 11, 12, 13, 9 ]),
                        new LedGroup("Encoder 4", [ 22, 23, 19, 20, 21 ]),
                        new LedGroup("Encoder 5", [ 14, 15, 16, 17, 18 ])
                    }
                ),
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", new[] { 24, 25 }),
                        new LedGroup("Button 2", new[] { 26, 27 }),
                        new LedGroup("M1", new[] { 28 }),
                        new LedGroup("Button 3", new[] { 29, 30 }),
                        new LedGroup("Button 4", new[] { 31, 32 }),
                        new LedGroup("Button 5", new[] { 33, 34 })
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 6", new[] { 51, 52 }),
                        new LedGroup("Button 7", new[] { 53, 54 }),
                        new LedGroup("M2", new[] { 55 }),
                        new LedGroup("Button 8", new[] { 56, 57 }),
                        new LedGroup("Button 9", new[] { 58, 59 }),
                        new LedGroup("Button 10", new[] { 60, 61 })
                    }
                ),
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Flags Left", [ 35, 36, 37 ]),
                        new LedGroup("Rev Lights",
                        [
                            38, 39, 40, 41, 42, 43, 44, 45, 46, 47
                        ]),
                        new LedGroup("Flags Right", [ 48, 49, 50 ])
                    }
                )
            }
        );
        
        /// <summary>
        /// Contains one cluster with one 16-LED group. The indexes run in descending order, so the
        /// first element of the group is index 15.
        /// </summary>
        public static LedMap FpeV1LedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Rev Lights", [ 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 ])
                    }
                )
            }
        );
        
        /// <summary>
        /// All indexes ascend without gaps from 0 to 89, for 90 LEDs. Two encoders take four each,
        /// twelve buttons take two each, and SLI adds flags of four on each side, 15 rev lights,
        /// and a 35-entry LED Matrix group at 55–89.
        /// </summary>
        public static LedMap InterlockLedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Encoders",
                    new[]
                    {
                        new LedGroup("Encoder 1", [ 0, 1, 2, 3 ]),
                        new LedGroup("Encoder 2", [ 4, 5, 6, 7 ])
                    }
                ),
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", [ 8, 9 ]),
                        new LedGroup("Button 2", [ 10, 11 ]),
                        new LedGroup("Button 3", [ 12, 13 ]),
                        new LedGroup("Button 4", [ 14, 15 ]),
                        new LedGroup("Button 5", [ 16, 17 ]),
                        new LedGroup("Button 6", [ 18, 19 ])
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 7", [ 20, 21 ]),
                        new LedGroup("Button 8", [ 22, 23 ]),
                        new LedGroup("Button 9", [ 24, 25 ]),
                        new LedGroup("Button 10", [ 26, 27 ]),
                        new LedGroup("Button 11", [ 28, 29 ]),
                        new LedGroup("Button 12", [ 30, 31 ])
                    }
                ),
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Flags Left", [ 32, 33, 34, 35 ]),
                        new LedGroup("Rev Lights",
                        [
                                36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50
                        ]),
                        new LedGroup("Flags Right", [ 51, 52, 53, 54 ]),
                        new LedGroup("LED Matrix",
                        [
                            55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80, 81, 82, 83, 84, 85, 86, 87, 88, 89
                        ])
                    }
                )
            }
        );
        
        /// <summary>
        /// The only map that sets the third LedGroup argument (to null) and a role on every group.
        /// Roles are Encoder, Button, Flag and Rpm. Indexes ascend from 0 to 73 with no gaps. Three
        /// four-LED encoders come first, then seven two-LED buttons per side, then four-LED flags
        /// on each side around 26 rev lights at 44–69.
        /// </summary>
        public static LedMap ArtemisLedMap = new
        (
            new[]
            {
                new LedCluster
                (
                    "Encoders",
                    new[]
                    {
                        new LedGroup("Encoder 1", [ 0, 1, 2, 3 ], null, role: LedGroupRole.Encoder),
                        new LedGroup("Encoder 2", [ 4, 5, 6, 7 ], null, role: LedGroupRole.Encoder),
                        new LedGroup("Encoder 3", [ 8, 9, 10, 11 ], null, role: LedGroupRole.Encoder)
                    }
                ),
                new LedCluster
                (
                    "Buttons Left",
                    new[]
                    {
                        new LedGroup("Button 1", [ 12, 13 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 2", [ 14, 15 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 3", [ 16, 17 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 4", [ 18, 19 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 5", [ 20, 21 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 6", [ 22, 23 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 7", [ 24, 25 ], null, role: LedGroupRole.Button)
                    }
                ),
                new LedCluster
                (
                    "Buttons Right",
                    new[]
                    {
                        new LedGroup("Button 8", [ 26, 27 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 9", [ 28, 29 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 10", [ 30, 31 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 11", [ 32, 33 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 12", [ 34, 35 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 13", [ 36, 37 ], null, role: LedGroupRole.Button),
                        new LedGroup("Button 14", [ 38, 39 ], null, role: LedGroupRole.Button)
                    }
                ),
                new LedCluster
                (
                    "SLI",
                    new[]
                    {
                        new LedGroup("Flags Left", [ 40, 41, 42, 43 ], null, role: LedGroupRole.Flag),
                        new LedGroup("Rev Lights", [ 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69 ], null, role: LedGroupRole.Rpm),
                        new LedGroup("Flags Right", [ 70, 71, 72, 73 ], null, role: LedGroupRole.Flag)
                    }
                )
            }
        );
    }

    /// <summary>
    /// Fixed device name strings, one per hardware variant, plus three entries for the DFU,
    /// bootloader and recovery states and a generic fallback. Some values differ in wording from
    /// the matching SimhubDeviceTypeName entries, so the two sets are not interchangeable.
    /// </summary>
    internal static class DeviceIdentifiers
    {
        public const string IxtadorPic = "IXTADOR PIC based wheel";
        public const string IxtadorStm = "IXTADOR STM based wheel";
        public const string Gxl = "IXTADOR GXL Pro";
        public const string Fpe = "IXTADOR Formula Pro Elite";
        public const string FpeVoCore = "IXTADOR Formula Pro Elite - Vocore";
        public const string GtMax32 = "IXTADOR GT-MAX32";
        public const string FpeOemLed = "IXTADOR Formula Pro Elite - OEM LED";
        public const string GtMax32SimOs = "IXTADOR GT-MAX32 - simOS";
        public const string HypeP1 = "IXTADOR Hyper P1";
        public const string X29 = "IXTADOR X-29";
        public const string HyperSl = "IXTADOR Hyper SL";
        public const string Fpev2 = "IXTADOR Formula Pro Elite V2";
        public const string HypeP1RevB = "IXTADOR Hyper P1 Rev B";
        /// <summary>
        /// Together with the next two constants, this names a device state rather than a wheel
        /// model.
        /// </summary>
        public const string DfuDevice = "Device in DFU Mode";
        public const string BootloaderDevice = "Device in Bootloader Mode";
        public const string RecoveryDevice = "Device in Recovery Mode";
        public const string FpeSimOsUsbd480 = "IXTADOR Formula Pro Elite v1 simOS";
        public const string FpeSimOsVoCore = "IXTADOR Formula Pro Elite v1 simOS";
        public const string GxlV2 = "IXTADOR GXL Pro V2";
        public const string GxlV1SimOS = "IXTADOR GXL V1 simOS";
        public const string Interlock = "IXTADOR Interlock 01";
        public const string Artemis = "IXTADOR Artemis";
        public const string X29Plus = "IXTADOR X-29 Plus+";
        /// <summary>
        /// The broadest name in the list.
        /// </summary>
        public const string GenericSimOs = "IXTADOR simOS device";
    }

    /// <summary>
    /// Image file names. Several of them also appear as the image arguments of WheelVersions rows,
    /// so renaming a file means updating both places. DfuDevice is the one name here that is not
    /// used by any wheel row.
    /// </summary>
    internal static class DeviceImageResource
    {
        public const string FpeDevice = "fpe-front.png";
        public const string GxlDevice = "gxl-front.png";
        public const string GtMax32Device = "gtmax-front.png";
        public const string HyperP1Device = "hyper-front.png";
        public const string X29Device = "x29-front.png";
        public const string HyperSlDevice = "hyper-front.png";
        public const string DfuDevice = "dfu-button.png";
    }
    
    /// <summary>
    /// Each value is the shared beginning of two display names in WheelVersions, namely the text
    /// before " (Rev A)" and " (Rev B)". That makes these values a match for both revisions of the
    /// same model.
    /// </summary>
    internal static class WheelRevisionlessNames
    {
        public const string HyperP1 = "Hyper P1";
        public const string GtMax32 = "GT-MAX32";
    }

    /// <summary>
    /// The values equal the LED map strings written literally into WheelVersions, not referenced
    /// through these constants. Changing a value here without changing the matching row breaks the
    /// link between a wheel and its map. The names do not always match the values: GtMax32RevB
    /// holds "GtMax32RevbB", which is exactly what row 15 carries.
    /// </summary>
    internal static class LedMapKeys
    {
        public const string HyperP1RevA = "HyperP1RevA";
        public const string HyperP1RevB = "HyperP1RevB";
        public const string HyperSl = "HyperSl";
        public const string GtMax32 = "GtMax32";
        public const string GtMax32RevB = "GtMax32RevbB";
        public const string X29 = "X29";
        public const string FpeV2 = "FpeV2";
        public const string GxlV2 = "GxlV2";
        public const string FpeV1 = "FpeV1";
        public const string Interlock = "Interlock";
        public const string Artemis = "Artemis";
        public const string X29Plus = "X29Plus";
    }

    /// <summary>
    /// GUID-form strings, one per wheel family, with no separate entries for revisions or Plus
    /// variants. The ten names match the ten in SimhubDeviceTypeName one to one.
    /// </summary>
    internal static class SimhubDeviceId
    {
        public const string GtMax32 = "F3D8503D-9234-4A44-B842-802C9A8552ED";
        public const string HyperP1 = "8562E400-8AC8-4A35-98B2-AD05B17339DD";
        public const string FormulaProElite = "7DDA28D7-70B8-4AD5-9A62-ED4F7E011EBA";
        public const string FormulaProEliteV2 = "EFC17674-559A-44DB-8D24-C6CFD203384D";
        public const string FormulaProEliteUsbd480 = "416312A1-7E0C-4286-A9F5-DCDB790926EE";
        public const string GxlV2 = "DEC2C70A-4AA1-4E78-A022-2EEFE13C8A9A";
        public const string HyperSl = "9BFB0C71-BAC9-4442-95E0-A2B3C9914401";
        public const string X29 = "C9AC6C57-151A-4DFE-AB20-8CED12F48D63";
        public const string Interlock = "E059A683-A907-49FE-9F10-9D9D0E62149D";
        public const string Artemis = "01A01639-0D00-72B2-B448-44B982B27326";
    }

    /// <summary>
    /// Display type names paired by member name with SimhubDeviceId. Several match
    /// DeviceIdentifiers text exactly, but some do not. For example, GxlV2 here omits a word that
    /// DeviceIdentifiers.GxlV2 includes, and FormulaProEliteUsbd480 adds a parenthesized suffix.
    /// </summary>
    internal static class SimhubDeviceTypeName
    {
        public const string GtMax32 = "IXTADOR GT-MAX32";
        public const string HyperP1 = "IXTADOR Hyper P1";
        public const string FormulaProElite = "IXTADOR Formula Pro Elite";
        public const string FormulaProEliteV2 = "IXTADOR Formula Pro Elite V2";
        public const string FormulaProEliteUsbd480 = "IXTADOR Formula Pro Elite (USBD480)";
        public const string GxlV2 = "IXTADOR GXL V2";
        public const string HyperSl = "IXTADOR Hyper SL";
        public const string X29 = "IXTADOR X-29";
        public const string Interlock = "IXTADOR Interlock";
        public const string Artemis = "IXTADOR Artemis";
    }
}
