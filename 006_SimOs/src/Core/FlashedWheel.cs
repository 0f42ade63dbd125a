/*
 * Records the identifiers of a flashed wheel, read from its USB adapter.
 */
using System;
using SimOs.Core.Devices.Core;

namespace SimOs.Core;

/// <summary>Identity stamp of a wheel that just got firmware successfully flashed.</summary>
internal sealed record FlashedWheel(
	Guid? PersistentId,
	string? ShortSerial,
	string? UsbSerial = null,
	string? UsbTreePath = null)
{
	/// <summary src="docs/SimOs.Core/Devices/FlashedWheel.xml" path="//member[@name='M:SimOs.Core.FlashedWheel.Capture(SimOs.Core.Devices.Core.IUsbDeviceAdapter,System.String)']/*" />
	public static FlashedWheel Capture(IUsbDeviceAdapter adapter, string? shortSerial)
	{
		// A null adapter throws. A missing view model or device leaves its fields null instead,
		// and the short serial is stored as passed in.
		System.ArgumentNullException.ThrowIfNull(adapter);
		return new FlashedWheel(
			PersistentId: adapter.DeviceViewModel?.PersistentId,
			ShortSerial: shortSerial,
			UsbSerial: adapter.Device?.SerialNumber,
			UsbTreePath: adapter.UsbTreePath);
	}
}
