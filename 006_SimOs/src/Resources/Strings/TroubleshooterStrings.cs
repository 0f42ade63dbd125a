/*
 * Exposes localized text for the troubleshooter screens as static string properties, each read on
 * demand from the embedded resources named SimOs.Resources.Strings.TroubleshooterStrings in this
 * assembly. Every property passes its own name to Get. Get asks the lazily created ResourceManager
 * for that key in Culture and turns a missing key into an empty string. Nothing is cached per
 * property, so a change to Culture shows up on the next read. The class keeps its own manager and
 * Culture, separate from those of the other string classes in this folder.
 */
using System.Globalization;
using System.Resources;

namespace SimOs.Resources.Strings;

/// <summary>
/// Static, so every reader in the process shares one ResourceManager and one Culture; setting
/// Culture from one window changes the text that every other troubleshooter view reads next.
/// </summary>
public static class TroubleshooterStrings
{
    /// <summary>
    /// Backing field for ResourceManager; it stays null until the first property read creates the
    /// manager.
    /// </summary>
    private static ResourceManager? resourceManager;

    /// <summary>
    /// Created on first access with ??= and then reused, so the resource set is located only once.
    /// The base name must match the embedded resource name exactly. If no resources exist under it,
    /// GetString throws MissingManifestResourceException instead of returning null, and the
    /// empty-string fallback in Get does not cover that case.
    /// </summary>
    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("SimOs.Resources.Strings.TroubleshooterStrings", typeof(TroubleshooterStrings).Assembly);

    /// <summary>
    /// When this is null, ResourceManager.GetString uses the current thread's CurrentUICulture at
    /// each lookup; setting it pins every property of this class to one culture. A key absent from
    /// that culture falls back through parent cultures to the neutral resources.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// Returns string.Empty rather than null when the key is missing in every culture, so bound UI
    /// shows blank text instead of failing; for example, a misspelled resource key yields an empty
    /// string, not an exception.
    /// </summary>
    private static string Get(string name) => ResourceManager.GetString(name, Culture) ?? string.Empty;

    /// <summary>
    /// Each property passes nameof of itself as the key, so the property name and the resource key
    /// must stay identical: renaming a property without renaming its .resx entry makes it return an
    /// empty string.
    /// </summary>
    public static string App_SimHub => Get(nameof(App_SimHub));
    public static string App_SimOs => Get(nameof(App_SimOs));
    public static string Back_Button => Get(nameof(Back_Button));
    public static string Busy_Status => Get(nameof(Busy_Status));
    public static string Check_Companion => Get(nameof(Check_Companion));
    public static string Check_DeviceProfile => Get(nameof(Check_DeviceProfile));
    public static string Check_Driver => Get(nameof(Check_Driver));
    public static string Check_Failed => Get(nameof(Check_Failed));
    public static string Check_Firmware => Get(nameof(Check_Firmware));
    public static string Check_Game => Get(nameof(Check_Game));
    public static string Check_LedSource => Get(nameof(Check_LedSource));
    public static string Check_Leds => Get(nameof(Check_Leds));
    public static string Check_Screen => Get(nameof(Check_Screen));
    public static string Check_SimHubInstalled => Get(nameof(Check_SimHubInstalled));
    public static string Check_SimHubRunning => Get(nameof(Check_SimHubRunning));
    public static string Check_Telemetry => Get(nameof(Check_Telemetry));
    public static string Companion_Fix => Get(nameof(Companion_Fix));
    public static string Companion_Missing => Get(nameof(Companion_Missing));
    public static string Companion_Ok => Get(nameof(Companion_Ok));
    public static string Companion_Update => Get(nameof(Companion_Update));
    public static string Driver_Fix => Get(nameof(Driver_Fix));
    public static string Driver_Missing => Get(nameof(Driver_Missing));
    public static string Driver_Ok => Get(nameof(Driver_Ok));
    public static string Firmware_Available => Get(nameof(Firmware_Available));
    public static string Firmware_Fix => Get(nameof(Firmware_Fix));
    public static string Firmware_Ok => Get(nameof(Firmware_Ok));
    public static string Firmware_Required => Get(nameof(Firmware_Required));
    public static string Firmware_Unreadable => Get(nameof(Firmware_Unreadable));
    public static string FixAll_Button => Get(nameof(FixAll_Button));
    public static string Fix_Button => Get(nameof(Fix_Button));
    public static string Game_Fix => Get(nameof(Game_Fix));
    public static string Game_None => Get(nameof(Game_None));
    public static string Game_Ok => Get(nameof(Game_Ok));
    public static string Game_StartDetail => Get(nameof(Game_StartDetail));
    public static string Leds_Fix => Get(nameof(Leds_Fix));
    public static string Leds_Held => Get(nameof(Leds_Held));
    public static string Leds_HeldTitle => Get(nameof(Leds_HeldTitle));
    public static string Leds_NotDriven => Get(nameof(Leds_NotDriven));
    public static string Leds_Ok => Get(nameof(Leds_Ok));
    public static string NewWheel_PageDescription => Get(nameof(NewWheel_PageDescription));
    /// <summary>
    /// Keys ending in Format come back unformatted, and the caller fills any placeholders in them;
    /// a placeholder index with no matching argument makes string.Format throw a FormatException.
    /// </summary>
    public static string NewWheel_TitleFormat => Get(nameof(NewWheel_TitleFormat));
    public static string NoWheel_Description => Get(nameof(NoWheel_Description));
    public static string NoWheel_Title => Get(nameof(NoWheel_Title));
    public static string Onboarding_Description => Get(nameof(Onboarding_Description));
    public static string Onboarding_Later => Get(nameof(Onboarding_Later));
    public static string Onboarding_PageDescription => Get(nameof(Onboarding_PageDescription));
    public static string Onboarding_Question => Get(nameof(Onboarding_Question));
    public static string Onboarding_SimHub => Get(nameof(Onboarding_SimHub));
    public static string Onboarding_SimOs => Get(nameof(Onboarding_SimOs));
    public static string Page_Description => Get(nameof(Page_Description));
    public static string Page_Title => Get(nameof(Page_Title));
    public static string PluginPopup_Message => Get(nameof(PluginPopup_Message));
    public static string PluginPopup_Title => Get(nameof(PluginPopup_Title));
    public static string Popup_DontAsk => Get(nameof(Popup_DontAsk));
    public static string Popup_Fix => Get(nameof(Popup_Fix));
    public static string Popup_MessageFormat => Get(nameof(Popup_MessageFormat));
    public static string Popup_MessageOne => Get(nameof(Popup_MessageOne));
    public static string Popup_NotNow => Get(nameof(Popup_NotNow));
    public static string Popup_TitleFormat => Get(nameof(Popup_TitleFormat));
    public static string Problem_Header => Get(nameof(Problem_Header));
    public static string Problem_NotWorking => Get(nameof(Problem_NotWorking));
    public static string Problem_SetUpSimHub => Get(nameof(Problem_SetUpSimHub));
    public static string Problem_SetUpSimOs => Get(nameof(Problem_SetUpSimOs));
    public static string Problem_WhichApp => Get(nameof(Problem_WhichApp));
    public static string Profile_Fix => Get(nameof(Profile_Fix));
    public static string Profile_Missing => Get(nameof(Profile_Missing));
    public static string Profile_NoInstance => Get(nameof(Profile_NoInstance));
    public static string Profile_NotFound => Get(nameof(Profile_NotFound));
    public static string Profile_Ok => Get(nameof(Profile_Ok));
    public static string Profile_PackageFix => Get(nameof(Profile_PackageFix));
    public static string Profile_PackageMissing => Get(nameof(Profile_PackageMissing));
    public static string Profile_PackageOutdated => Get(nameof(Profile_PackageOutdated));
    public static string Profile_PackageUnreadable => Get(nameof(Profile_PackageUnreadable));
    public static string Reconnect_Detail => Get(nameof(Reconnect_Detail));
    public static string Results_AllPassed => Get(nameof(Results_AllPassed));
    public static string Results_ProblemOne => Get(nameof(Results_ProblemOne));
    public static string Results_ProblemsFormat => Get(nameof(Results_ProblemsFormat));
    public static string RunAgain_Button => Get(nameof(RunAgain_Button));
    public static string Run_Button => Get(nameof(Run_Button));
    public static string Running_Status => Get(nameof(Running_Status));
    public static string Screen_EnableInSimHub => Get(nameof(Screen_EnableInSimHub));
    public static string Screen_HeldBySimHub => Get(nameof(Screen_HeldBySimHub));
    public static string Screen_NotSimHub => Get(nameof(Screen_NotSimHub));
    public static string Screen_Ok => Get(nameof(Screen_Ok));
    public static string Screen_ToSimHub => Get(nameof(Screen_ToSimHub));
    public static string Screen_ToSimOs => Get(nameof(Screen_ToSimOs));
    public static string SimHub_Install => Get(nameof(SimHub_Install));
    public static string SimHub_Installed => Get(nameof(SimHub_Installed));
    public static string SimHub_Missing => Get(nameof(SimHub_Missing));
    public static string SimHub_NotRunning => Get(nameof(SimHub_NotRunning));
    public static string SimHub_Running => Get(nameof(SimHub_Running));
    public static string SimHub_Start => Get(nameof(SimHub_Start));
    public static string SimHub_Unreachable => Get(nameof(SimHub_Unreachable));
    public static string Skipped_Detail => Get(nameof(Skipped_Detail));
    public static string Source_Apply => Get(nameof(Source_Apply));
    public static string Source_Auto => Get(nameof(Source_Auto));
    public static string Source_Mismatch => Get(nameof(Source_Mismatch));
    public static string Source_NoAnswer => Get(nameof(Source_NoAnswer));
    public static string Source_Ok => Get(nameof(Source_Ok));
    public static string Source_OtherApp => Get(nameof(Source_OtherApp));
    public static string Source_UseFormat => Get(nameof(Source_UseFormat));
    /// <summary>
    /// Like every property here, these status texts are looked up again on each access, so a view
    /// that stores the returned string keeps the old language after Culture changes.
    /// </summary>
    public static string Status_CantCheck => Get(nameof(Status_CantCheck));
    public static string Status_Fail => Get(nameof(Status_Fail));
    public static string Status_Pass => Get(nameof(Status_Pass));
    public static string Status_Skipped => Get(nameof(Status_Skipped));
    public static string Status_Warn => Get(nameof(Status_Warn));
    public static string Support_TroubleshootButton => Get(nameof(Support_TroubleshootButton));
    public static string Telemetry_Fix => Get(nameof(Telemetry_Fix));
    public static string Telemetry_Off => Get(nameof(Telemetry_Off));
    public static string Telemetry_On => Get(nameof(Telemetry_On));
    public static string Test_Button => Get(nameof(Test_Button));
    public static string WheelCheck_Fail => Get(nameof(WheelCheck_Fail));
    public static string WheelCheck_Pass => Get(nameof(WheelCheck_Pass));
    public static string WheelCheck_Stopped => Get(nameof(WheelCheck_Stopped));
    public static string Wheel_Label => Get(nameof(Wheel_Label));
}
