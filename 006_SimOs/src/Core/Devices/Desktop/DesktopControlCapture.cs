using SimOs.Core.Devices.Adapters;
using SimOs.Models.Data;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Desktop;

/// <summary>
/// Lens 3's live report tap: raises <see cref="Captured"/> for each control that is pressed and released until
/// <see cref="CloseAsync"/> is called.
/// </summary>
public sealed class DesktopControlCapture {
	public event EventHandler<DesktopSource>? Captured;

	public static async Task<DesktopControlCapture> OpenAsync( SimOsUsbDeviceAdapter adapter ) {
		ArgumentNullException.ThrowIfNull( adapter );

		int nativeButtonCount = adapter.UltralinkConfig?.MainButtonCount ?? UnknownNativeButtonCount;
		var capture = new DesktopControlCapture( adapter, nativeButtonCount );
		// Subscribed before arming, so frames that arrive as soon as capture is armed are not
		// missed.
		adapter.PropertyChanged += capture.OnAdapterPropertyChanged;

		await adapter.ArmDesktopControlCaptureAsync().ConfigureAwait( false );
		return capture;
	}

	public async Task CloseAsync() {
		// Only the first call unsubscribes and disarms. Later calls return at once.
		if( Interlocked.Exchange( ref _closed, 1 ) != 0 ) {
			return;
		}
		_adapter.PropertyChanged -= OnAdapterPropertyChanged;
		await _adapter.DisarmDesktopControlCaptureAsync().ConfigureAwait( false );
	}

	private DesktopControlCapture( SimOsUsbDeviceAdapter adapter, int nativeButtonCount ) {
		_adapter = adapter;
		_nativeButtonCount = nativeButtonCount;
	}

	private void OnAdapterPropertyChanged( object? sender, System.ComponentModel.PropertyChangedEventArgs e ) {
		if( e.PropertyName != nameof( SimOsUsbDeviceAdapter.LastRawInputFrame ) || _adapter.LastRawInputFrame is not { } frame ) {
			return;
		}
		// Press/release is the Captured event's whole contract, so it owns the state rather than trusting that the
		// device spells a release as an all-zero repeat of its initial report. A source is reported once it no
		// longer appears in a later report.
		DesktopSource? released = null;
		lock( _gate ) {
			// Rechecked under _gate so a frame event already in flight when CloseAsync ran cannot
			// start a new press.
			if( Volatile.Read( ref _closed ) != 0 ) {
				return;
			}

			var current = ResolverFor( frame.ProfileId ).Resolve( frame, _adapter.UltralinkConfig, _adapter.UltralinkStatus );
			if( _pressed is not { } pending ) {
				// Only the first source in a report is tracked. Other controls held at the same
				// time are ignored.
				_pressed = current.Count > 0 ? current[0] : null;
				return;
			}
			// Example: frames [A], [A,B], [B] raise Captured for A on the third frame. That frame
			// does not start tracking B, so B is tracked only from the next frame that contains
			// it.
			if( !Contains( current, pending ) ) {
				released = pending;
				_pressed = null;
			}
		}
		if( released is { } source ) {
			// Raised outside _gate so handlers never run while the lock is held.
			Captured?.Invoke( this, source );
		}
	}

	private DesktopSourceResolver ResolverFor( byte profileId ) {
		// Rebuilt only when the profile changes. A wheel with no known layout gets no push
		// encoders.
		if( _resolver is null || _resolverProfileId != profileId ) {
			IReadOnlyList<int> pushEncoders = WheelControlLayout.ForWheel( profileId )?.PushEncoders ?? Array.Empty<int>();
			_resolver = new DesktopSourceResolver( pushEncoders, _nativeButtonCount );
			_resolverProfileId = profileId;
		}
		return _resolver;
	}

	private static bool Contains( IReadOnlyList<DesktopSource> sources, DesktopSource source ) {
		foreach( var candidate in sources ) {
			if( candidate == source ) {
				return true;
			}
		}
		return false;
	}

	// Used while the wheel's layout is not loaded yet, so the buttons its own report then decides which of carry
	// anything are over-enumerated.
	private const int UnknownNativeButtonCount = 64;

	private readonly SimOsUsbDeviceAdapter _adapter;
	private readonly int _nativeButtonCount;
	private readonly object _gate = new();
	private DesktopSourceResolver? _resolver;
	private byte _resolverProfileId;
	private DesktopSource? _pressed;
	private int _closed;
}
