/*
 * Restarts a Windows device, or resets it through its parent node, using its device instance ID
 * and the Configuration Manager API, and reports the outcome as a UsbOperationResult. Both
 * operations turn the ID string into a devnode handle first, then disable the device, pause, and
 * enable it again. The reset also looks up the parent node and re-enumerates it between the
 * disable and enable steps. Each step stops the call at the first non-success CONFIGRET and
 * returns that code as the error.
 */
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;

namespace SimOs.Helper;

/// <summary>
/// A successful result keeps ErrorCode at 0 and ErrorMessage null; Failed sets ErrorCode to -1
/// unless a CONFIGRET value is passed in.
/// </summary>
internal record UsbOperationResult(
    bool Success,
    string? ErrorMessage = null,
    int ErrorCode = 0)
{
    public static UsbOperationResult Succeeded() => new(Success: true);

    public static UsbOperationResult Failed(string message, int errorCode = -1) =>
        new(Success: false, ErrorMessage: message, ErrorCode: errorCode);
}

internal static class UsbDeviceOperations
{
    public static unsafe UsbOperationResult RestartDevice(string deviceInstanceId)
    {
        uint deviceInstance;
        // The string is pinned only so its characters can be passed as a native wide-string
        // pointer; the located handle is used after the block ends.
        fixed (char* pDeviceInstanceId = deviceInstanceId)
        {
            var locateResult = PInvoke.CM_Locate_DevNode(
                out deviceInstance,
                pDeviceInstanceId,
                CM_LOCATE_DEVNODE_FLAGS.CM_LOCATE_DEVNODE_NORMAL);

            // The CONFIGRET is put in the message and also cast to int as ErrorCode, so callers
            // get the raw numeric code.
            if (locateResult != CONFIGRET.CR_SUCCESS)
                return UsbOperationResult.Failed(
                    $"CM_Locate_DevNode failed: {locateResult}",
                    (int)locateResult);
        }

        var disableResult = PInvoke.CM_Disable_DevNode(deviceInstance, 0);
        if (disableResult != CONFIGRET.CR_SUCCESS)
            return UsbOperationResult.Failed(
                $"CM_Disable_DevNode failed: {disableResult}",
                (int)disableResult);

        // The device stays disabled for 500 ms before it is enabled again.
        Thread.Sleep(500);

        var enableResult = PInvoke.CM_Enable_DevNode(deviceInstance, 0);
        if (enableResult != CONFIGRET.CR_SUCCESS)
            return UsbOperationResult.Failed(
                $"CM_Enable_DevNode failed: {enableResult}",
                (int)enableResult);

        return UsbOperationResult.Succeeded();
    }

    public static unsafe UsbOperationResult ResetPort(string deviceInstanceId)
    {
        uint deviceInstance;
        fixed (char* pDeviceInstanceId = deviceInstanceId)
        {
            var locateResult = PInvoke.CM_Locate_DevNode(
                out deviceInstance,
                pDeviceInstanceId,
                CM_LOCATE_DEVNODE_FLAGS.CM_LOCATE_DEVNODE_NORMAL);

            if (locateResult != CONFIGRET.CR_SUCCESS)
                return UsbOperationResult.Failed(
                    $"CM_Locate_DevNode failed: {locateResult}",
                    (int)locateResult);
        }

        // The parent is looked up before anything is disabled, so a failure here returns without
        // changing the device.
        var parentResult = PInvoke.CM_Get_Parent(out var parentInstance, deviceInstance, 0);
        if (parentResult != CONFIGRET.CR_SUCCESS)
            return UsbOperationResult.Failed(
                $"CM_Get_Parent failed: {parentResult}",
                (int)parentResult);

        var disableResult = PInvoke.CM_Disable_DevNode(deviceInstance, 0);
        if (disableResult != CONFIGRET.CR_SUCCESS)
            return UsbOperationResult.Failed(
                $"CM_Disable_DevNode failed: {disableResult}",
                (int)disableResult);

        Thread.Sleep(200);

        // Re-enumerating the parent, not the device, makes the hub rediscover the child. The
        // device is explicitly re-enabled afterwards.
        var reenumerateResult = PInvoke.CM_Reenumerate_DevNode(
            parentInstance,
            CM_REENUMERATE_FLAGS.CM_REENUMERATE_NORMAL);

        if (reenumerateResult != CONFIGRET.CR_SUCCESS)
        {
            // The device is re-enabled before this error returns so it is not left disabled; the
            // enable result is ignored and the re-enumeration code is reported instead.
            PInvoke.CM_Enable_DevNode(deviceInstance, 0);
            return UsbOperationResult.Failed(
                $"CM_Reenumerate_DevNode failed: {reenumerateResult}",
                (int)reenumerateResult);
        }

        var enableResult = PInvoke.CM_Enable_DevNode(deviceInstance, 0);
        if (enableResult != CONFIGRET.CR_SUCCESS)
            return UsbOperationResult.Failed(
                $"CM_Enable_DevNode failed: {enableResult}",
                (int)enableResult);

        return UsbOperationResult.Succeeded();
    }
}
