/*
 * Helper types that hold captured state for DeviceUltraLinkSubPageViewModel. One builds a live
 * telemetry preview source, another keeps only the driven encoders on the scoped encoder whose
 * segments the current map can address, and a handler refreshes lighting after a settings change.
 * A struct groups the values of one connection attempt.
 */
using System;
using System.Runtime.InteropServices;

using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Engine;
using SimOs.ViewModels.Led;

namespace SimOs.ViewModels;
public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
	{
	private sealed partial class wb
		{
		internal IPreviewTelemetrySource CreateLiveSource ()
			{
			return new LiveTelemetrySource (telemetry, opa.oow._lightingTimeProvider);
			}
		}
	private sealed class EncoderSegmentFilter
		{
		public LedMap currentMap;
		public DeviceUltraLinkSubPageViewModel.wa scope;
		public EncoderSegmentFilter ()
			{
			}
		internal bool Matches (UltraLinkDrivenEncoder item)
			{
			// The index test runs first, so the overlay check only runs for encoders on the scoped
			// encoder.
			return item.EncoderIndex == scope.encoder.Index && UltraLinkLightingOverlay.CanAddressSegments (currentMap, item);
			}
		}
	private sealed class DeviceSettingsChangedHandler
		{
		public DeviceUltraLinkSubPageViewModel owner;
		public DeviceSettings settings;
		public DeviceSettingsChangedHandler ()
			{
			}
		internal void OnSettingsChanged ()
			{
			// Ignores changes after disposal or while navigation isn't active.
			if (owner._disposed || !owner._isNavigationActive)
				{
				return;
				}
			// Only changes for the USB adapter's lighting-preference device count.
			if (owner.DeviceAdapter is SimOsUsbDeviceAdapter adapter && settings.DeviceId == adapter.LightingPreferenceDeviceId)
				{
				// Clears the cached lower profile before the refresh runs.
				owner._lightingLowerProfile = null;
				owner.RefreshLightingContext ();
				}
			}
		}
	[StructLayout (LayoutKind.Auto)]
	private struct ConnectionState
		{
		public DeviceUltraLinkSubPageViewModel owner;
		public long navigation;
		public SimOsUsbDeviceAdapter adapter;
		public UltraLinkLightingEditorViewModel editor;
		public Guid identity;
		public DeviceViewModel deviceViewModel;
		public IUsbDeviceApi device;
		public int connectionGeneration;
		public bool connected;
		public bool deviceConnected;
		}

    }
