namespace SimOs.Resources.Strings;

public static class CrashStrings
{
    private static System.Resources.ResourceManager resourceManager;
    public static System.Resources.ResourceManager ResourceManager
    {
        get
        {
            if ((resourceManager == null))
            {
                resourceManager = new System.Resources.ResourceManager("SimOs.Resources.Strings.CrashStrings", typeof(CrashStrings).Assembly);
            }
            return resourceManager;
        }
    }
    public static System.Globalization.CultureInfo Culture {
        get;
        set;
    } = null;
    /// <summary>
    /// Resource lookup helper for Crash_Body.
    /// </summary>
    public static string Crash_Body {
        get {
            return ResourceManager.GetString("Crash_Body", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_Details_Description.
    /// </summary>
    public static string Crash_Details_Description {
        get {
            return ResourceManager.GetString("Crash_Details_Description", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_Details_Header.
    /// </summary>
    public static string Crash_Details_Header {
        get {
            return ResourceManager.GetString("Crash_Details_Header", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_FallbackMessage.
    /// </summary>
    public static string Crash_FallbackMessage {
        get {
            return ResourceManager.GetString("Crash_FallbackMessage", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_Headline.
    /// </summary>
    public static string Crash_Headline {
        get {
            return ResourceManager.GetString("Crash_Headline", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_NoticeMessage.
    /// </summary>
    public static string Crash_NoticeMessage {
        get {
            return ResourceManager.GetString("Crash_NoticeMessage", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_NoticeTitle.
    /// </summary>
    public static string Crash_NoticeTitle {
        get {
            return ResourceManager.GetString("Crash_NoticeTitle", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_ReportSent_Message.
    /// </summary>
    public static string Crash_ReportSent_Message {
        get {
            return ResourceManager.GetString("Crash_ReportSent_Message", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_ReportSent_Title.
    /// </summary>
    public static string Crash_ReportSent_Title {
        get {
            return ResourceManager.GetString("Crash_ReportSent_Title", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_ReportSent_TurnOff.
    /// </summary>
    public static string Crash_ReportSent_TurnOff {
        get {
            return ResourceManager.GetString("Crash_ReportSent_TurnOff", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_ReportsOff_Message.
    /// </summary>
    public static string Crash_ReportsOff_Message {
        get {
            return ResourceManager.GetString("Crash_ReportsOff_Message", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_ReportsOff_Title.
    /// </summary>
    public static string Crash_ReportsOff_Title {
        get {
            return ResourceManager.GetString("Crash_ReportsOff_Title", Culture) ?? string.Empty;
        }
    }
    /// <summary>
    /// Resource lookup helper for Crash_RestartButton.
    /// </summary>
    public static string Crash_RestartButton {
        get {
            return ResourceManager.GetString("Crash_RestartButton", Culture) ?? string.Empty;
        }
    }
    public static string Crash_WindowTitle {
        get {
            return ResourceManager.GetString("Crash_WindowTitle", Culture) ?? string.Empty;
        }
    }
    public static string Crash_ButtonClose {
        get {
            return ResourceManager.GetString("Crash_ButtonClose", Culture) ?? string.Empty;
        }
    }
    public static string Crash_ButtonCopyDetails {
        get {
            return ResourceManager.GetString("Crash_ButtonCopyDetails", Culture) ?? string.Empty;
        }
    }
    public static string Crash_ButtonRestart {
        get {
            return ResourceManager.GetString("Crash_ButtonRestart", Culture) ?? string.Empty;
        }
    }
}
