namespace SimOs.Resources.Strings;

public static class DeviceDesktopInputStrings
{
    private static global::System.Resources.ResourceManager? resourceManager;

    public static global::System.Resources.ResourceManager ResourceManager =>
        resourceManager ??= new global::System.Resources.ResourceManager("SimOs.Resources.Strings.DeviceDesktopInputStrings", typeof(DeviceDesktopInputStrings).Assembly);

    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    public static string Source_ButtonFormat => ResourceManager.GetString("Source_ButtonFormat", Culture) ?? string.Empty;

    public static string Source_Clockwise => ResourceManager.GetString("Source_Clockwise", Culture) ?? string.Empty;

    public static string Source_CounterClockwise => ResourceManager.GetString("Source_CounterClockwise", Culture) ?? string.Empty;

    public static string Source_EncoderFormat => ResourceManager.GetString("Source_EncoderFormat", Culture) ?? string.Empty;

    public static string Source_FunkyDown => ResourceManager.GetString("Source_FunkyDown", Culture) ?? string.Empty;

    public static string Source_FunkyLeft => ResourceManager.GetString("Source_FunkyLeft", Culture) ?? string.Empty;

    public static string Source_FunkyNumberedFormat => ResourceManager.GetString("Source_FunkyNumberedFormat", Culture) ?? string.Empty;

    public static string Source_FunkyRight => ResourceManager.GetString("Source_FunkyRight", Culture) ?? string.Empty;

    public static string Source_FunkySingleFormat => ResourceManager.GetString("Source_FunkySingleFormat", Culture) ?? string.Empty;

    public static string Source_FunkyUp => ResourceManager.GetString("Source_FunkyUp", Culture) ?? string.Empty;

    public static string Source_ModeFormat => ResourceManager.GetString("Source_ModeFormat", Culture) ?? string.Empty;

    public static string Source_UltraLinkFormat => ResourceManager.GetString("Source_UltraLinkFormat", Culture) ?? string.Empty;
}
