/*
 * Captures a snapshot of the live navigation, adapter, editor, device and connection state when a
 * lighting edit starts, and later compares that snapshot field by field against the current state
 * before letting the edit proceed. It also keeps a grouped list of edit-related property names,
 * and it resets the encoder mode whenever the actual lighting data is not fresh.
 */
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Led.Encoders;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands.Led;
using SimOs.Shared.Devices;
using SimOs.ViewModels.Led;
using SimOs.Views.Pages.Device;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Runtime.CompilerServices;

namespace SimOs.ViewModels
{
    /// <summary>
    /// ViewModel for Ultra-Link device sub-page.
    /// </summary>
	    public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
	    {
	        /// <summary>
	        /// Holds seventeen property names written with nameof, so renaming a property keeps its
	        /// entry in step.
	        /// </summary>
	        private static readonly string[] EditEncoderProperties =
	        {
	            nameof(EditSubtitle), nameof(EditModesCaption),
	            nameof(EditAdjustGestureText), nameof(EditAdjustLinkText),
	            nameof(EditSelectsWithPushRotate), nameof(EditSelectsWithRotate),
	            nameof(EditAdjustsWithLink), nameof(EditAdjustsWithGesture),
	            nameof(EditCanChooseLink), nameof(ShowsEditLinkedRow),
	            nameof(ShowsEditLinkPrompt), nameof(IsEditLinkCaptureActive),
	            nameof(EditDialPosition), nameof(EditDialLabel),
	            nameof(EditDialSegmentColors), nameof(IsEditLightingOpen),
	            nameof(ShowsEditLightingStatus)
	        };

	        /// <summary>
	        /// Values captured when a lighting edit starts; the edit applies only while all of them
	        /// are still the live ones.
	        /// </summary>
	        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	        private struct LightingContext
	        {
	            /// <summary>
	            /// Matched against _navigationGeneration, so any navigation since capture
	            /// invalidates the snapshot.
	            /// </summary>
	            public long navigation;
	            public SimOsUsbDeviceAdapter adapter;
	            public UltraLinkLightingEditorViewModel editor;
	            public Guid identity;
	            public DeviceViewModel deviceViewModel;
	            public SimOs.Core.Devices.IUsbDeviceApi device;
	            /// <summary>
	            /// Matched against the adapter's ConnectionGeneration, so a reconnect in between
	            /// invalidates the snapshot even when it is connected again.
	            /// </summary>
	            public int connectionGeneration;
	            public bool connected;
	            /// <summary>
	            /// The device's own connection flag, with a null device recorded as false.
	            /// </summary>
	            public bool deviceConnected;
	        }

	        /// <summary>
	        /// Returns the encoder unchanged when _lightingActualFresh is set; otherwise returns a
	        /// copy. For example, an encoder at mode 3 with stale data yields a copy at mode 0.
	        /// </summary>
	        private UltraLinkDrivenEncoder ActualLightingEncoder(UltraLinkDrivenEncoder encoder)
	        {
	            if (_lightingActualFresh)
	                return encoder;
	            return encoder with { CurrentMode = 0 };
	        }

		        private bool CurrentLightingContextAllows(
		            LightingContext context)
		        {
		            // Refuses any snapshot once disposed, or when the page is neither active nor
		            // retaining lighting.
		            if (_disposed || (!_isNavigationActive && !_lightingRetained))
		                return false;
		            // Any change of generation, object identity, device id or adapter connection
		            // flag fails the check.
		            if (context.navigation != _navigationGeneration
		                || !ReferenceEquals(DeviceAdapter, context.adapter)
		                || DeviceViewModel?.AdapterId != context.adapter.Id
		                || !ReferenceEquals(
		                    LightingEditor, context.editor)
		                || context.identity != context.editor.DeviceId
		                || !ReferenceEquals(
		                    this.DeviceViewModel, context.deviceViewModel)
		                || !ReferenceEquals(
		                    context.adapter.Device, context.device)
		                || context.identity
		                    != context.adapter.LightingPreferenceDeviceId
		                || context.connectionGeneration
		                    != context.adapter.ConnectionGeneration
		                || context.connected != context.adapter.IsConnected)
		                return false;
		            // A null device counts as disconnected here.
		            return context.deviceConnected
		                == (context.adapter.Device?.IsConnected ?? false);
		        }
			    }
			}
