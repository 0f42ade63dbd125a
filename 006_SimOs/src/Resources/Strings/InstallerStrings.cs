/*
 * Exposes installer and task-dialog text as static string properties, each resolved from an
 * embedded resource set at the moment it is read. Every property passes its own name to one shared
 * helper. That helper asks a single lazily built ResourceManager for that key in the culture held
 * by Culture. Setting Culture changes what every later read returns, but strings already read are
 * not updated.
 */
using System.Globalization;
using System.Resources;

namespace SimOs.Resources.Strings;

public static class InstallerStrings
{
    /// <summary>
    /// Stays null until ResourceManager is first read. After that the same instance is returned, so
    /// any resource sets it has loaded are kept for later lookups.
    /// </summary>
    private static ResourceManager? resourceManager;

    /// <summary>
    /// The base name must equal the manifest name of the embedded .resources data in this assembly.
    /// The constructor loads nothing, so a name that matches no embedded resource fails only on the
    /// first lookup, as a MissingManifestResourceException from GetString.
    /// </summary>
    public static ResourceManager ResourceManager =>
        resourceManager ??= new ResourceManager("SimOs.Resources.Strings.InstallerStrings", typeof(InstallerStrings).Assembly);

    /// <summary>
    /// When null, ResourceManager resolves against the thread's CurrentUICulture, so a null here
    /// follows the UI language. Lookups fall back from specific to neutral culture, e.g. de-AT,
    /// then de, then the invariant resources.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// A key absent from every culture in the fallback chain yields null from GetString, which
    /// becomes an empty string. A misspelled or missing entry therefore shows as blank text rather
    /// than raising an exception.
    /// </summary>
    private static string Get(string name) => ResourceManager.GetString(name, Culture) ?? string.Empty;

    /// <summary>
    /// nameof ties each key to its property name, so renaming a property without renaming its
    /// resource entry makes it return an empty string. Nothing is cached here; each read performs a
    /// fresh lookup.
    /// </summary>
    public static string Onboarding_SelectionMessage => Get(nameof(Onboarding_SelectionMessage));
    public static string Onboarding_SetupCompleteMessage => Get(nameof(Onboarding_SetupCompleteMessage));
    public static string Onboarding_SetupCompleteTelemetryOn => Get(nameof(Onboarding_SetupCompleteTelemetryOn));
    public static string Onboarding_SetupCompleteTitle => Get(nameof(Onboarding_SetupCompleteTitle));
    public static string Onboarding_SuccessMessage => Get(nameof(Onboarding_SuccessMessage));
    public static string Onboarding_SuccessTitle => Get(nameof(Onboarding_SuccessTitle));
    public static string Onboarding_Title => Get(nameof(Onboarding_Title));
    public static string Step_AtsrDeviceProfiles_Description => Get(nameof(Step_AtsrDeviceProfiles_Description));
    public static string Step_AtsrPlugin_ChecksumMismatchError => Get(nameof(Step_AtsrPlugin_ChecksumMismatchError));
    public static string Step_AtsrPlugin_Description => Get(nameof(Step_AtsrPlugin_Description));
    public static string Step_AtsrPlugin_FileAccessError => Get(nameof(Step_AtsrPlugin_FileAccessError));
    public static string Step_AtsrPlugin_PackageContentError => Get(nameof(Step_AtsrPlugin_PackageContentError));
    public static string Step_AtsrPlugin_ReleaseInfoError => Get(nameof(Step_AtsrPlugin_ReleaseInfoError));
    public static string Step_AtsrPlugin_TimedOutError => Get(nameof(Step_AtsrPlugin_TimedOutError));
    public static string Step_AtsrPlugin_UnexpectedError => Get(nameof(Step_AtsrPlugin_UnexpectedError));
    public static string Step_AtsrPlugin_UnreachableError => Get(nameof(Step_AtsrPlugin_UnreachableError));
    public static string Step_DevicePackage_Failed => Get(nameof(Step_DevicePackage_Failed));
    public static string Step_SimHub_Description => Get(nameof(Step_SimHub_Description));
    public static string TaskDialog_AllStepsSucceeded => Get(nameof(TaskDialog_AllStepsSucceeded));
    public static string TaskDialog_AlreadyUpToDate => Get(nameof(TaskDialog_AlreadyUpToDate));
    /// <summary>
    /// Properties ending in Format return their text exactly as stored, with no formatting applied
    /// here. Filling any placeholders is left to the caller.
    /// </summary>
    public static string TaskDialog_BackgroundTitleFormat => Get(nameof(TaskDialog_BackgroundTitleFormat));
    public static string TaskDialog_BackgroundUpdateErrorMessage => Get(nameof(TaskDialog_BackgroundUpdateErrorMessage));
    public static string TaskDialog_BackgroundUpdateErrorTitle => Get(nameof(TaskDialog_BackgroundUpdateErrorTitle));
    public static string TaskDialog_BackgroundUpdateSuccessMessage => Get(nameof(TaskDialog_BackgroundUpdateSuccessMessage));
    public static string TaskDialog_BackgroundUpdateSuccessTitle => Get(nameof(TaskDialog_BackgroundUpdateSuccessTitle));
    public static string TaskDialog_BackgroundUpdateTitle => Get(nameof(TaskDialog_BackgroundUpdateTitle));
    public static string TaskDialog_CancelAction => Get(nameof(TaskDialog_CancelAction));
    public static string TaskDialog_Canceled => Get(nameof(TaskDialog_Canceled));
    public static string TaskDialog_CanceledFormat => Get(nameof(TaskDialog_CanceledFormat));
    public static string TaskDialog_CanceledMessage => Get(nameof(TaskDialog_CanceledMessage));
    public static string TaskDialog_CanceledTitle => Get(nameof(TaskDialog_CanceledTitle));
    public static string TaskDialog_CompletedFormat => Get(nameof(TaskDialog_CompletedFormat));
    public static string TaskDialog_CompletedWithErrorsFormat => Get(nameof(TaskDialog_CompletedWithErrorsFormat));
    public static string TaskDialog_ContinueInBackgroundButton => Get(nameof(TaskDialog_ContinueInBackgroundButton));
    public static string TaskDialog_DefaultErrorMessage => Get(nameof(TaskDialog_DefaultErrorMessage));
    public static string TaskDialog_DefaultErrorTitle => Get(nameof(TaskDialog_DefaultErrorTitle));
    public static string TaskDialog_DefaultSuccessMessage => Get(nameof(TaskDialog_DefaultSuccessMessage));
    public static string TaskDialog_DefaultSuccessTitle => Get(nameof(TaskDialog_DefaultSuccessTitle));
    public static string TaskDialog_DefaultTitle => Get(nameof(TaskDialog_DefaultTitle));
    public static string TaskDialog_Done => Get(nameof(TaskDialog_Done));
    public static string TaskDialog_FailedStepBulletFormat => Get(nameof(TaskDialog_FailedStepBulletFormat));
    public static string TaskDialog_FailedStepsSummaryFormat => Get(nameof(TaskDialog_FailedStepsSummaryFormat));
    public static string TaskDialog_NetworkUnreachableError => Get(nameof(TaskDialog_NetworkUnreachableError));
    public static string TaskDialog_Preparing => Get(nameof(TaskDialog_Preparing));
    public static string TaskDialog_RetryFailedButton => Get(nameof(TaskDialog_RetryFailedButton));
    public static string TaskDialog_ShowDetailsAction => Get(nameof(TaskDialog_ShowDetailsAction));
    public static string TaskDialog_SimHubCloseButton => Get(nameof(TaskDialog_SimHubCloseButton));
    public static string TaskDialog_SimHubRunningStatus => Get(nameof(TaskDialog_SimHubRunningStatus));
    public static string TaskDialog_SimHubSkipButton => Get(nameof(TaskDialog_SimHubSkipButton));
    public static string TaskDialog_SimHubSkippedStatus => Get(nameof(TaskDialog_SimHubSkippedStatus));
    public static string TaskDialog_SkippedStepDescription => Get(nameof(TaskDialog_SkippedStepDescription));
    public static string TaskDialog_SomeStepsFailed => Get(nameof(TaskDialog_SomeStepsFailed));
    public static string TaskDialog_StepCounterFormat => Get(nameof(TaskDialog_StepCounterFormat));
    public static string TaskDialog_StepErrorFormat => Get(nameof(TaskDialog_StepErrorFormat));
    public static string TaskDialog_StepProgressDetailFormat => Get(nameof(TaskDialog_StepProgressDetailFormat));
    public static string TaskDialog_TitleWithStepFormat => Get(nameof(TaskDialog_TitleWithStepFormat));
    public static string TaskDialog_UnknownError => Get(nameof(TaskDialog_UnknownError));
    /// <summary>
    /// This group reads from the same resource set as the others. The name prefix is only part of
    /// the key, not a separate resource file.
    /// </summary>
    public static string TaskOperation_DefaultErrorMessage => Get(nameof(TaskOperation_DefaultErrorMessage));
    public static string TaskOperation_DefaultErrorTitle => Get(nameof(TaskOperation_DefaultErrorTitle));
    public static string TaskOperation_DefaultSuccessTitle => Get(nameof(TaskOperation_DefaultSuccessTitle));
}
