namespace SimOs.Resources.Strings;
public static class AboutStrings
{
    private static System.Resources.ResourceManager resourceManager;
    public static System.Resources.ResourceManager ResourceManager
    {
        get
        {
            return resourceManager ?? (resourceManager = new System.Resources.ResourceManager("SimOs.Resources.Strings.AboutStrings", typeof(AboutStrings).Assembly));
        }
    }
    public static System.Globalization.CultureInfo Culture { get; set; }
    public static string About_Easter_Phrase01
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase01", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase02
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase02", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase03
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase03", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase04
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase04", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase05
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase05", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase06
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase06", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase07
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase07", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase08
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase08", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase09
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase09", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase10
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase10", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase11
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase11", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase12
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase12", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase13
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase13", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase14
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase14", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase15
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase15", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_Phrase16
    {
        get
        {
            return ResourceManager.GetString("About_Easter_Phrase16", Culture) ?? string.Empty;
        }
    }
    public static string About_Easter_SnackbarTitle
    {
        get
        {
            return ResourceManager.GetString("About_Easter_SnackbarTitle", Culture) ?? string.Empty;
        }
    }
    public static string About_Identity_CheckForUpdates
    {
        get
        {
            return ResourceManager.GetString("About_Identity_CheckForUpdates", Culture) ?? string.Empty;
        }
    }
    public static string About_Identity_CheckingForUpdatesStatus
    {
        get
        {
            return ResourceManager.GetString("About_Identity_CheckingForUpdatesStatus", Culture) ?? string.Empty;
        }
    }
    public static string About_Identity_CopyVersionTooltip
    {
        get
        {
            return ResourceManager.GetString("About_Identity_CopyVersionTooltip", Culture) ?? string.Empty;
        }
    }
    public static string About_Identity_UpdateCheckCompleteMessage
    {
        get
        {
            return ResourceManager.GetString("About_Identity_UpdateCheckCompleteMessage", Culture) ?? string.Empty;
        }
    }
    public static string About_Identity_UpdateCheckCompleteTitle
    {
        get
        {
            return ResourceManager.GetString("About_Identity_UpdateCheckCompleteTitle", Culture) ?? string.Empty;
        }
    }
    public static string About_Identity_UpdatesManaged
    {
        get
        {
            return ResourceManager.GetString("About_Identity_UpdatesManaged", Culture) ?? string.Empty;
        }
    }
    public static string About_Identity_VersionLabelFormat
    {
        get
        {
            return ResourceManager.GetString("About_Identity_VersionLabelFormat", Culture) ?? string.Empty;
        }
    }
    public static string About_Licenses_CardHeader
    {
        get
        {
            return ResourceManager.GetString("About_Licenses_CardHeader", Culture) ?? string.Empty;
        }
    }
    public static string About_Manufacturing_Off
    {
        get
        {
            return ResourceManager.GetString("About_Manufacturing_Off", Culture) ?? string.Empty;
        }
    }
    public static string About_Manufacturing_On
    {
        get
        {
            return ResourceManager.GetString("About_Manufacturing_On", Culture) ?? string.Empty;
        }
    }
    public static string About_Manufacturing_Restart
    {
        get
        {
            return ResourceManager.GetString("About_Manufacturing_Restart", Culture) ?? string.Empty;
        }
    }
    public static string About_Manufacturing_SnackbarTitle
    {
        get
        {
            return ResourceManager.GetString("About_Manufacturing_SnackbarTitle", Culture) ?? string.Empty;
        }
    }
    public static string About_Page_Description
    {
        get
        {
            return ResourceManager.GetString("About_Page_Description", Culture) ?? string.Empty;
        }
    }
    public static string About_Page_Title
    {
        get
        {
            return ResourceManager.GetString("About_Page_Title", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_Empty_Description
    {
        get
        {
            return ResourceManager.GetString("Licenses_Empty_Description", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_Empty_Title
    {
        get
        {
            return ResourceManager.GetString("Licenses_Empty_Title", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_Group_BundledComponents
    {
        get
        {
            return ResourceManager.GetString("Licenses_Group_BundledComponents", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_Group_Packages
    {
        get
        {
            return ResourceManager.GetString("Licenses_Group_Packages", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_NoneAvailable
    {
        get
        {
            return ResourceManager.GetString("Licenses_NoneAvailable", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_NotBundledNote
    {
        get
        {
            return ResourceManager.GetString("Licenses_NotBundledNote", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_Page_Description
    {
        get
        {
            return ResourceManager.GetString("Licenses_Page_Description", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_Page_Title
    {
        get
        {
            return ResourceManager.GetString("Licenses_Page_Title", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_Search_ClearAction
    {
        get
        {
            return ResourceManager.GetString("Licenses_Search_ClearAction", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_Search_Placeholder
    {
        get
        {
            return ResourceManager.GetString("Licenses_Search_Placeholder", Culture) ?? string.Empty;
        }
    }
    public static string Licenses_ViewOnline
    {
        get
        {
            return ResourceManager.GetString("Licenses_ViewOnline", Culture) ?? string.Empty;
        }
    }
}
