/*
 * Provides localized text for the wheel check flow from the embedded
 * SimOs.Resources.Strings.WheelCheckStrings resources. Each property forwards its own name to Get.
 * Get queries the shared, lazily created ResourceManager under Culture and substitutes an empty
 * string for a missing key. Because a lookup happens on every read, switching Culture affects only
 * text read afterwards.
 */
using System.Globalization;
using System.Resources;

namespace SimOs.Resources.Strings;

public static class WheelCheckStrings
{
    /// <summary>
    /// Null until ResourceManager is first read.
    /// </summary>
    private static ResourceManager? resourceManager;

    /// <summary>
    /// Created on first access and kept for the rest of the process; if the named resources are not
    /// embedded in this assembly, lookups throw MissingManifestResourceException.
    /// </summary>
    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("SimOs.Resources.Strings.WheelCheckStrings", typeof(WheelCheckStrings).Assembly);

    /// <summary>
    /// Leaving this null defers to CurrentUICulture on each lookup; a value here overrides it for
    /// this class only.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// The null-coalescing fallback means an absent key shows up as blank text, not as the key name
    /// or an error.
    /// </summary>
    private static string Get(string name) => ResourceManager.GetString(name, Culture) ?? string.Empty;

    /// <summary>
    /// The key is nameof of the property, so the short names here, such as Fail, Pass, Mode or
    /// Skip, must appear verbatim in the .resx file.
    /// </summary>
    public static string Ask_Colors => Get(nameof(Ask_Colors));
    public static string Ask_Led => Get(nameof(Ask_Led));
    public static string Ask_Screen => Get(nameof(Ask_Screen));
    public static string Ask_Sequence => Get(nameof(Ask_Sequence));
    public static string Fail => Get(nameof(Fail));
    public static string FirstConnect => Get(nameof(FirstConnect));
    public static string FirstConnect_Action => Get(nameof(FirstConnect_Action));
    public static string Intro => Get(nameof(Intro));
    public static string Mode => Get(nameof(Mode));
    public static string Next_Firmware => Get(nameof(Next_Firmware));
    public static string Next_Input => Get(nameof(Next_Input));
    public static string Next_Led => Get(nameof(Next_Led));
    public static string Next_Screen => Get(nameof(Next_Screen));
    public static string Pass => Get(nameof(Pass));
    public static string Qc_Fail => Get(nameof(Qc_Fail));
    public static string Qc_Incomplete => Get(nameof(Qc_Incomplete));
    public static string Qc_Interval => Get(nameof(Qc_Interval));
    public static string Qc_Keys => Get(nameof(Qc_Keys));
    public static string Qc_Nav => Get(nameof(Qc_Nav));
    public static string Qc_OpenFolder => Get(nameof(Qc_OpenFolder));
    public static string Qc_Pass => Get(nameof(Qc_Pass));
    public static string Qc_Waiting => Get(nameof(Qc_Waiting));
    public static string Result_Fail => Get(nameof(Result_Fail));
    public static string Result_Pass => Get(nameof(Result_Pass));
    public static string RunAgain => Get(nameof(RunAgain));
    public static string SimHub_Owns => Get(nameof(SimHub_Owns));
    public static string SimHub_Running => Get(nameof(SimHub_Running));
    public static string SimHub_UseSimOs => Get(nameof(SimHub_UseSimOs));
    public static string Skip => Get(nameof(Skip));
    public static string Start => Get(nameof(Start));
    public static string Step_Blue => Get(nameof(Step_Blue));
    public static string Step_Colors => Get(nameof(Step_Colors));
    public static string Step_Firmware => Get(nameof(Step_Firmware));
    public static string Step_Green => Get(nameof(Step_Green));
    public static string Step_Groups => Get(nameof(Step_Groups));
    public static string Step_Input => Get(nameof(Step_Input));
    public static string Step_Progress => Get(nameof(Step_Progress));
    public static string Step_Red => Get(nameof(Step_Red));
    public static string Step_Screen => Get(nameof(Step_Screen));
    public static string Step_Touch => Get(nameof(Step_Touch));
    public static string Step_Warning => Get(nameof(Step_Warning));
    public static string Step_White => Get(nameof(Step_White));
    public static string Stop => Get(nameof(Stop));
    public static string Verdict_Fail => Get(nameof(Verdict_Fail));
    public static string Verdict_Pass => Get(nameof(Verdict_Pass));
    public static string Verdict_Skipped => Get(nameof(Verdict_Skipped));
}
