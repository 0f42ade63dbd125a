namespace SimOs.Resources.Strings;
public static class AccountStrings
{
    private static System.Resources.ResourceManager resourceManager;
    public static System.Resources.ResourceManager ResourceManager
    {
        get
        {
            return resourceManager ?? (resourceManager = new System.Resources.ResourceManager("SimOs.Resources.Strings.AccountStrings", typeof(AccountStrings).Assembly));
        }
    }
    public static System.Globalization.CultureInfo Culture { get; set; }
    public static string Backup_Header
    {
        get
        {
            return ResourceManager.GetString("Backup_Header", Culture) ?? string.Empty;
        }
    }
    public static string Photo_DragHint
    {
        get
        {
            return ResourceManager.GetString("Photo_DragHint", Culture) ?? string.Empty;
        }
    }
    public static string Photo_NotAvailable
    {
        get
        {
            return ResourceManager.GetString("Photo_NotAvailable", Culture) ?? string.Empty;
        }
    }
    public static string Photo_PickerFilter
    {
        get
        {
            return ResourceManager.GetString("Photo_PickerFilter", Culture) ?? string.Empty;
        }
    }
    public static string Photo_PickerTitle
    {
        get
        {
            return ResourceManager.GetString("Photo_PickerTitle", Culture) ?? string.Empty;
        }
    }
    public static string Photo_Save
    {
        get
        {
            return ResourceManager.GetString("Photo_Save", Culture) ?? string.Empty;
        }
    }
    public static string Photo_TooLargeFormat
    {
        get
        {
            return ResourceManager.GetString("Photo_TooLargeFormat", Culture) ?? string.Empty;
        }
    }
    public static string Photo_TooSmallFormat
    {
        get
        {
            return ResourceManager.GetString("Photo_TooSmallFormat", Culture) ?? string.Empty;
        }
    }
    public static string Photo_Unreadable
    {
        get
        {
            return ResourceManager.GetString("Photo_Unreadable", Culture) ?? string.Empty;
        }
    }
    public static string Photo_UnsupportedType
    {
        get
        {
            return ResourceManager.GetString("Photo_UnsupportedType", Culture) ?? string.Empty;
        }
    }
    public static string Photo_UploadRefused
    {
        get
        {
            return ResourceManager.GetString("Photo_UploadRefused", Culture) ?? string.Empty;
        }
    }
    public static string Photo_Zoom
    {
        get
        {
            return ResourceManager.GetString("Photo_Zoom", Culture) ?? string.Empty;
        }
    }
    public static string Profile_AddPhoto
    {
        get
        {
            return ResourceManager.GetString("Profile_AddPhoto", Culture) ?? string.Empty;
        }
    }
    public static string Profile_ChangePhoto
    {
        get
        {
            return ResourceManager.GetString("Profile_ChangePhoto", Culture) ?? string.Empty;
        }
    }
    public static string Profile_PhotoName
    {
        get
        {
            return ResourceManager.GetString("Profile_PhotoName", Culture) ?? string.Empty;
        }
    }
    public static string Profile_RemovePhoto
    {
        get
        {
            return ResourceManager.GetString("Profile_RemovePhoto", Culture) ?? string.Empty;
        }
    }
}
