using SimOs.Core.Installer.Services;
using SimOs.Resources.Strings;

namespace SimOs.Core.Installer;

/// <summary>
/// The installer steps the app offers, in the order they run.
/// </summary>
public static class InstallationStepsConfiguration
{
    public static void ConfigureSteps(InstallationStepRegistry registry)
    {
        registry.Register(new(InstallerComponentFlags.VoCoreDrivers, "VoCore drivers", "", 0, typeof(VoCoreDriverInstallationService)));
        registry.Register(new(InstallerComponentFlags.Usbd480Drivers, "USBD480 drivers", "", 1, typeof(Usbd480DriverInstallationService)));
        registry.Register(new(InstallerComponentFlags.SimHub, "SimHub", InstallerStrings.Step_SimHub_Description, 2, typeof(SimHubInstallationService), RequiresSimHubClosed: true));
        registry.Register(new(InstallerComponentFlags.LoveCarDataProfiles, "Lovely car data", "", 3, typeof(LovelyCarDataSyncService)));
        registry.Register(new(InstallerComponentFlags.FirmwareUpdate, "Firmware", "", 4, typeof(FirmwareUpdateInstallationService)));
        registry.Register(new(InstallerComponentFlags.AppUpdate, "SimOS", "", 5, typeof(AppUpdateInstallationStepService)));
        registry.Register(new(InstallerComponentFlags.RFactor2Plugin, "rFactor 2 plugin", "", 6, typeof(RFactor2PluginInstallationService)));
        registry.Register(new(InstallerComponentFlags.AtsrPlugin, "ATSR plugin", InstallerStrings.Step_AtsrPlugin_Description, 7, typeof(AtsrPluginInstallationService)));
        registry.Register(new(InstallerComponentFlags.AtsrDeviceProfiles, "ATSR device profiles", InstallerStrings.Step_AtsrDeviceProfiles_Description, 8, typeof(SimHubDeviceProfileInstallationStepService)));
    }
}
