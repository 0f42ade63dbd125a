/*
 * Turns enum values into the text shown in the UI, using one extension method per enum. Each
 * method is a single switch over the value. Listed members get a fixed label, and every other
 * value falls back to the enum's own ToString(), so a member added later still shows its name
 * instead of failing. All methods return a new label and change no state, so they can be called
 * from any thread. JoystickOffset comes from Vortice.DirectInput; the other enums come from the
 * application's model enums.
 */
using SimOs.Models.Enums;
using Vortice.DirectInput;

namespace SimOs.Core;

/// <summary>
/// Internal, so these labels are only available inside this assembly. Because they are extension
/// methods, callers write value.ToDisplay().
/// </summary>
internal static class Translate
{
    /// <summary>
    /// Several labels differ from the member names. For example, Auto shows as "Calibration" and
    /// None shows as "Disabled", so the UI text cannot be parsed back to the enum with Enum.Parse.
    /// </summary>
    public static string ToDisplay(this ClutchMode clutchMode) =>
        clutchMode switch
        {
            ClutchMode.Combined => "Dual Clutch",
            ClutchMode.Separate => "Throttle & Brake",
            ClutchMode.Auto => "Calibration",
            ClutchMode.Launch => "Launch Control",
            ClutchMode.Button => "Button Mode",
            ClutchMode.None => "Disabled",
            _ => clutchMode.ToString(),
        };

    /// <summary>
    /// FpeV1Usbd480 and FpeV1VoCore both map to "FPE V1 (Rev B)". The label alone therefore cannot
    /// tell these two members apart. Code that needs the exact wheel must keep the enum value, not
    /// the display string.
    /// </summary>
    public static string ToDisplay(this WheelType wheelType) =>
        wheelType switch
        {
            WheelType.GtMax32 => "GT-MAX32 (Rev A)",
            WheelType.HyperP1 => "Hyper P1 (Rev A)",
            WheelType.X29 => "X-29",
            WheelType.X29Plus => "X-29 Plus+",
            WheelType.HyperSl => "Hyper SL",
            WheelType.FpeV2 => "FPE V2",
            WheelType.GxlV2 => "GXL V2",
            WheelType.HyperP1RevB => "Hyper P1 (Rev B)",
            WheelType.FpeV1Usbd480 => "FPE V1 (Rev B)",
            WheelType.FpeV1VoCore => "FPE V1 (Rev B)",
            WheelType.GxlV1 => "GXL V1 (Rev B)",
            WheelType.Interlock => "Interlock",
            WheelType.GtMax32RevB => "GT-MAX32 (Rev B)",
            _ => wheelType.ToString(),
        };

    /// <summary>
    /// The parameter is named wheelType but holds a ReleaseType. Only ReleaseCandidate and Dev get
    /// spelled-out labels; every other release type shows its member name.
    /// </summary>
    public static string ToDisplay(this ReleaseType wheelType) =>
        wheelType switch
        {
            ReleaseType.ReleaseCandidate => "Release Candidate",
            ReleaseType.Dev => "Development",
            _ => wheelType.ToString(),
        };

    /// <summary>
    /// Maps the two activation modes to short phrases describing when the push button fires. Any
    /// other value shows its member name.
    /// </summary>
    public static string ToDisplay(this EncoderPushButtonActivationMode encoderPushButtonActivationMode) =>
        encoderPushButtonActivationMode switch
        {
            EncoderPushButtonActivationMode.Push => "On Push",
            EncoderPushButtonActivationMode.Release => "On Release",
            _ => encoderPushButtonActivationMode.ToString(),
        };

    /// <summary>
    /// Only one member gets a label different from its name.
    /// </summary>
    public static string ToDisplay(this LedBrightness ledBrightness)
    {
        // Every other brightness value, including any numeric level member, is shown through
        // ToString(), so its name is what the user sees.
        return ledBrightness switch
        {
            LedBrightness.Asetek => "Asetek Mode",
            _ => ledBrightness.ToString(),
        };
    }

    /// <summary>
    /// With the default shortName of true, the five listed directions shrink to one letter. For
    /// example, Up becomes "U".
    /// </summary>
    public static string ToDisplay(this PovDirection povDirection, bool shortName = true)
    {
        // Each letter arm is guarded by "when shortName", so passing false skips all of them. The
        // value then reaches the discard arm and shows its full member name; Up with false gives
        // "Up".
        return povDirection switch
        {
            PovDirection.Up when shortName => "U",
            PovDirection.Right when shortName => "R",
            PovDirection.Down when shortName => "D",
            PovDirection.Left when shortName => "L",
            PovDirection.Center when shortName => "C",
            _ => povDirection.ToString(),
        };
    }

    /// <summary>
    /// Hat switches and buttons are numbered from 1 for display. PointOfViewControllers0 shows as
    /// "Hat 1", and ButtonsN shows as N + 1; for example, Buttons0 is "1" and Buttons127 is "128".
    /// Button labels are plain numbers without a "Button" prefix, so callers that need context must
    /// add it themselves.
    /// </summary>
    public static string ToDisplay(this JoystickOffset joystickOffset)
    {
        // Axes, sliders and any other offsets have no arm here. They fall through to the discard
        // arm and show their JoystickOffset member name.
        return joystickOffset switch
        {
            JoystickOffset.PointOfViewControllers0 => "Hat 1",
            JoystickOffset.PointOfViewControllers1 => "Hat 2",
            JoystickOffset.PointOfViewControllers2 => "Hat 3",
            JoystickOffset.PointOfViewControllers3 => "Hat 4",
            JoystickOffset.Buttons0 => "1",
            JoystickOffset.Buttons1 => "2",
            JoystickOffset.Buttons2 => "3",
            JoystickOffset.Buttons3 => "4",
            JoystickOffset.Buttons4 => "5",
            JoystickOffset.Buttons5 => "6",
            JoystickOffset.Buttons6 => "7",
            JoystickOffset.Buttons7 => "8",
            JoystickOffset.Buttons8 => "9",
            JoystickOffset.Buttons9 => "10",
            JoystickOffset.Buttons10 => "11",
            JoystickOffset.Buttons11 => "12",
            JoystickOffset.Buttons12 => "13",
            JoystickOffset.Buttons13 => "14",
            JoystickOffset.Buttons14 => "15",
            JoystickOffset.Buttons15 => "16",
            JoystickOffset.Buttons16 => "17",
            JoystickOffset.Buttons17 => "18",
            JoystickOffset.Buttons18 => "19",
            JoystickOffset.Buttons19 => "20",
            JoystickOffset.Buttons20 => "21",
            JoystickOffset.Buttons21 => "22",
            JoystickOffset.Buttons22 => "23",
            JoystickOffset.Buttons23 => "24",
            JoystickOffset.Buttons24 => "25",
            JoystickOffset.Buttons25 => "26",
            JoystickOffset.Buttons26 => "27",
            JoystickOffset.Buttons27 => "28",
            JoystickOffset.Buttons28 => "29",
            JoystickOffset.Buttons29 => "30",
            JoystickOffset.Buttons30 => "31",
            JoystickOffset.Buttons31 => "32",
            JoystickOffset.Buttons32 => "33",
            JoystickOffset.Buttons33 => "34",
            JoystickOffset.Buttons34 => "35",
            JoystickOffset.Buttons35 => "36",
            JoystickOffset.Buttons36 => "37",
            JoystickOffset.Buttons37 => "38",
            JoystickOffset.Buttons38 => "39",
            JoystickOffset.Buttons39 => "40",
            JoystickOffset.Buttons40 => "41",
            JoystickOffset.Buttons41 => "42",
            JoystickOffset.Buttons42 => "43",
            JoystickOffset.Buttons43 => "44",
            JoystickOffset.Buttons44 => "45",
            JoystickOffset.Buttons45 => "46",
            JoystickOffset.Buttons46 => "47",
            JoystickOffset.Buttons47 => "48",
            JoystickOffset.Buttons48 => "49",
            JoystickOffset.Buttons49 => "50",
            JoystickOffset.Buttons50 => "51",
            JoystickOffset.Buttons51 => "52",
            JoystickOffset.Buttons52 => "53",
            JoystickOffset.Buttons53 => "54",
            JoystickOffset.Buttons54 => "55",
            JoystickOffset.Buttons55 => "56",
            JoystickOffset.Buttons56 => "57",
            JoystickOffset.Buttons57 => "58",
            JoystickOffset.Buttons58 => "59",
            JoystickOffset.Buttons59 => "60",
            JoystickOffset.Buttons60 => "61",
            JoystickOffset.Buttons61 => "62",
            JoystickOffset.Buttons62 => "63",
            JoystickOffset.Buttons63 => "64",
            JoystickOffset.Buttons64 => "65",
            JoystickOffset.Buttons65 => "66",
            JoystickOffset.Buttons66 => "67",
            JoystickOffset.Buttons67 => "68",
            JoystickOffset.Buttons68 => "69",
            JoystickOffset.Buttons69 => "70",
            JoystickOffset.Buttons70 => "71",
            JoystickOffset.Buttons71 => "72",
            JoystickOffset.Buttons72 => "73",
            JoystickOffset.Buttons73 => "74",
            JoystickOffset.Buttons74 => "75",
            JoystickOffset.Buttons75 => "76",
            JoystickOffset.Buttons76 => "77",
            JoystickOffset.Buttons77 => "78",
            JoystickOffset.Buttons78 => "79",
            JoystickOffset.Buttons79 => "80",
            JoystickOffset.Buttons80 => "81",
            JoystickOffset.Buttons81 => "82",
            JoystickOffset.Buttons82 => "83",
            JoystickOffset.Buttons83 => "84",
            JoystickOffset.Buttons84 => "85",
            JoystickOffset.Buttons85 => "86",
            JoystickOffset.Buttons86 => "87",
            JoystickOffset.Buttons87 => "88",
            JoystickOffset.Buttons88 => "89",
            JoystickOffset.Buttons89 => "90",
            JoystickOffset.Buttons90 => "91",
            JoystickOffset.Buttons91 => "92",
            JoystickOffset.Buttons92 => "93",
            JoystickOffset.Buttons93 => "94",
            JoystickOffset.Buttons94 => "95",
            JoystickOffset.Buttons95 => "96",
            JoystickOffset.Buttons96 => "97",
            JoystickOffset.Buttons97 => "98",
            JoystickOffset.Buttons98 => "99",
            JoystickOffset.Buttons99 => "100",
            JoystickOffset.Buttons100 => "101",
            JoystickOffset.Buttons101 => "102",
            JoystickOffset.Buttons102 => "103",
            JoystickOffset.Buttons103 => "104",
            JoystickOffset.Buttons104 => "105",
            JoystickOffset.Buttons105 => "106",
            JoystickOffset.Buttons106 => "107",
            JoystickOffset.Buttons107 => "108",
            JoystickOffset.Buttons108 => "109",
            JoystickOffset.Buttons109 => "110",
            JoystickOffset.Buttons110 => "111",
            JoystickOffset.Buttons111 => "112",
            JoystickOffset.Buttons112 => "113",
            JoystickOffset.Buttons113 => "114",
            JoystickOffset.Buttons114 => "115",
            JoystickOffset.Buttons115 => "116",
            JoystickOffset.Buttons116 => "117",
            JoystickOffset.Buttons117 => "118",
            JoystickOffset.Buttons118 => "119",
            JoystickOffset.Buttons119 => "120",
            JoystickOffset.Buttons120 => "121",
            JoystickOffset.Buttons121 => "122",
            JoystickOffset.Buttons122 => "123",
            JoystickOffset.Buttons123 => "124",
            JoystickOffset.Buttons124 => "125",
            JoystickOffset.Buttons125 => "126",
            JoystickOffset.Buttons126 => "127",
            JoystickOffset.Buttons127 => "128",
            _ => joystickOffset.ToString(),
        };
    }
}
