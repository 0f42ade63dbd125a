namespace SimOs.Resources.Strings;
public static class CatalogStrings
{
    private static System.Resources.ResourceManager resourceManager;
    public static System.Resources.ResourceManager ResourceManager
    {
        get
        {
            return resourceManager ?? (resourceManager = new System.Resources.ResourceManager("SimOs.Resources.Strings.CatalogStrings", typeof(CatalogStrings).Assembly));
        }
    }
    public static System.Globalization.CultureInfo Culture { get; set; }
    public static string Action_Failed
    {
        get
        {
            return ResourceManager.GetString("Action_Failed", Culture) ?? string.Empty;
        }
    }
    public static string Back
    {
        get
        {
            return ResourceManager.GetString("Back", Culture) ?? string.Empty;
        }
    }
    public static string BasedOnFormat
    {
        get
        {
            return ResourceManager.GetString("BasedOnFormat", Culture) ?? string.Empty;
        }
    }
    public static string BasedOnRemoved
    {
        get
        {
            return ResourceManager.GetString("BasedOnRemoved", Culture) ?? string.Empty;
        }
    }
    public static string Closed_Description
    {
        get
        {
            return ResourceManager.GetString("Closed_Description", Culture) ?? string.Empty;
        }
    }
    public static string Detail_BasedOn
    {
        get
        {
            return ResourceManager.GetString("Detail_BasedOn", Culture) ?? string.Empty;
        }
    }
    public static string Detail_Description
    {
        get
        {
            return ResourceManager.GetString("Detail_Description", Culture) ?? string.Empty;
        }
    }
    public static string Detail_License
    {
        get
        {
            return ResourceManager.GetString("Detail_License", Culture) ?? string.Empty;
        }
    }
    public static string Detail_Versions
    {
        get
        {
            return ResourceManager.GetString("Detail_Versions", Culture) ?? string.Empty;
        }
    }
    public static string Empty_Description
    {
        get
        {
            return ResourceManager.GetString("Empty_Description", Culture) ?? string.Empty;
        }
    }
    public static string Empty_Title
    {
        get
        {
            return ResourceManager.GetString("Empty_Title", Culture) ?? string.Empty;
        }
    }
    public static string FitsMyWheel
    {
        get
        {
            return ResourceManager.GetString("FitsMyWheel", Culture) ?? string.Empty;
        }
    }
    public static string FitsMyWheel_NoWheel
    {
        get
        {
            return ResourceManager.GetString("FitsMyWheel_NoWheel", Culture) ?? string.Empty;
        }
    }
    public static string HandleFormat
    {
        get
        {
            return ResourceManager.GetString("HandleFormat", Culture) ?? string.Empty;
        }
    }
    public static string Install
    {
        get
        {
            return ResourceManager.GetString("Install", Culture) ?? string.Empty;
        }
    }
    public static string InstallToRate
    {
        get
        {
            return ResourceManager.GetString("InstallToRate", Culture) ?? string.Empty;
        }
    }
    public static string Installed
    {
        get
        {
            return ResourceManager.GetString("Installed", Culture) ?? string.Empty;
        }
    }
    public static string Installed_Message
    {
        get
        {
            return ResourceManager.GetString("Installed_Message", Culture) ?? string.Empty;
        }
    }
    public static string Item_Official
    {
        get
        {
            return ResourceManager.GetString("Item_Official", Culture) ?? string.Empty;
        }
    }
    public static string Item_Profile
    {
        get
        {
            return ResourceManager.GetString("Item_Profile", Culture) ?? string.Empty;
        }
    }
    public static string Item_RuleSet
    {
        get
        {
            return ResourceManager.GetString("Item_RuleSet", Culture) ?? string.Empty;
        }
    }
    public static string Kind_All
    {
        get
        {
            return ResourceManager.GetString("Kind_All", Culture) ?? string.Empty;
        }
    }
    public static string Kind_Label
    {
        get
        {
            return ResourceManager.GetString("Kind_Label", Culture) ?? string.Empty;
        }
    }
    public static string Kind_Profiles
    {
        get
        {
            return ResourceManager.GetString("Kind_Profiles", Culture) ?? string.Empty;
        }
    }
    public static string Kind_RuleSets
    {
        get
        {
            return ResourceManager.GetString("Kind_RuleSets", Culture) ?? string.Empty;
        }
    }
    public static string License_Arr
    {
        get
        {
            return ResourceManager.GetString("License_Arr", Culture) ?? string.Empty;
        }
    }
    public static string License_CcBy
    {
        get
        {
            return ResourceManager.GetString("License_CcBy", Culture) ?? string.Empty;
        }
    }
    public static string License_CcByNc
    {
        get
        {
            return ResourceManager.GetString("License_CcByNc", Culture) ?? string.Empty;
        }
    }
    public static string License_CcByNd
    {
        get
        {
            return ResourceManager.GetString("License_CcByNd", Culture) ?? string.Empty;
        }
    }
    public static string License_Unknown
    {
        get
        {
            return ResourceManager.GetString("License_Unknown", Culture) ?? string.Empty;
        }
    }
    public static string Like_Name
    {
        get
        {
            return ResourceManager.GetString("Like_Name", Culture) ?? string.Empty;
        }
    }
    public static string Likes_Name
    {
        get
        {
            return ResourceManager.GetString("Likes_Name", Culture) ?? string.Empty;
        }
    }
    public static string NeedsWheel
    {
        get
        {
            return ResourceManager.GetString("NeedsWheel", Culture) ?? string.Empty;
        }
    }
    public static string OwnItem
    {
        get
        {
            return ResourceManager.GetString("OwnItem", Culture) ?? string.Empty;
        }
    }
    public static string RatingFormat
    {
        get
        {
            return ResourceManager.GetString("RatingFormat", Culture) ?? string.Empty;
        }
    }
    public static string Rating_Name
    {
        get
        {
            return ResourceManager.GetString("Rating_Name", Culture) ?? string.Empty;
        }
    }
    public static string Report
    {
        get
        {
            return ResourceManager.GetString("Report", Culture) ?? string.Empty;
        }
    }
    public static string Report_Broken
    {
        get
        {
            return ResourceManager.GetString("Report_Broken", Culture) ?? string.Empty;
        }
    }
    public static string Report_Copyright
    {
        get
        {
            return ResourceManager.GetString("Report_Copyright", Culture) ?? string.Empty;
        }
    }
    public static string Report_Inappropriate
    {
        get
        {
            return ResourceManager.GetString("Report_Inappropriate", Culture) ?? string.Empty;
        }
    }
    public static string Report_Sent
    {
        get
        {
            return ResourceManager.GetString("Report_Sent", Culture) ?? string.Empty;
        }
    }
    public static string Report_TooMany
    {
        get
        {
            return ResourceManager.GetString("Report_TooMany", Culture) ?? string.Empty;
        }
    }
    public static string Reported
    {
        get
        {
            return ResourceManager.GetString("Reported", Culture) ?? string.Empty;
        }
    }
    public static string Retry
    {
        get
        {
            return ResourceManager.GetString("Retry", Culture) ?? string.Empty;
        }
    }
    public static string Search_Placeholder
    {
        get
        {
            return ResourceManager.GetString("Search_Placeholder", Culture) ?? string.Empty;
        }
    }
    public static string SignIn
    {
        get
        {
            return ResourceManager.GetString("SignIn", Culture) ?? string.Empty;
        }
    }
    public static string SignInToLike
    {
        get
        {
            return ResourceManager.GetString("SignInToLike", Culture) ?? string.Empty;
        }
    }
    public static string SignInToRate
    {
        get
        {
            return ResourceManager.GetString("SignInToRate", Culture) ?? string.Empty;
        }
    }
    public static string Sort_Downloads
    {
        get
        {
            return ResourceManager.GetString("Sort_Downloads", Culture) ?? string.Empty;
        }
    }
    public static string Sort_Label
    {
        get
        {
            return ResourceManager.GetString("Sort_Label", Culture) ?? string.Empty;
        }
    }
    public static string Sort_Newest
    {
        get
        {
            return ResourceManager.GetString("Sort_Newest", Culture) ?? string.Empty;
        }
    }
    public static string Sort_Rating
    {
        get
        {
            return ResourceManager.GetString("Sort_Rating", Culture) ?? string.Empty;
        }
    }
    public static string Unavailable_Description
    {
        get
        {
            return ResourceManager.GetString("Unavailable_Description", Culture) ?? string.Empty;
        }
    }
    public static string Unavailable_Title
    {
        get
        {
            return ResourceManager.GetString("Unavailable_Title", Culture) ?? string.Empty;
        }
    }
    public static string Update
    {
        get
        {
            return ResourceManager.GetString("Update", Culture) ?? string.Empty;
        }
    }
    public static string UpdateAvailable
    {
        get
        {
            return ResourceManager.GetString("UpdateAvailable", Culture) ?? string.Empty;
        }
    }
    public static string UpdatesAvailable
    {
        get
        {
            return ResourceManager.GetString("UpdatesAvailable", Culture) ?? string.Empty;
        }
    }
    public static string VersionFormat
    {
        get
        {
            return ResourceManager.GetString("VersionFormat", Culture) ?? string.Empty;
        }
    }
}
