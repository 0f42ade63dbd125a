using System.ComponentModel;
using System.Runtime.CompilerServices;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.Devices.DeviceApis;

// Does not look at what the device actually is - an invalid HidDevice only surfaces once the caller asks the device for something
public sealed partial class LegacyUsbDeviceApi : IUsbDeviceApi, INotifyPropertyChanged, IDisposable, IUsbProductStringSource {
	public LegacyUsbDeviceApi( HidApiAdapter.HidDevice device, ILoggerAdapter<LegacyUsbDeviceApi> logger ) {
		Device = device;
		_logger = logger;
		// Both queues are named after the device path, so each thread can be told apart by device.
		_transport = new HidTransportQueue( NameTransport( device ) );
		// A second thread, so a connect managed from the configuration dialog doesn't wait behind touch's continuing
		// control exchanges. The shared lock still makes the device itself see one exchange at a time.
		_writeTransport = new HidTransportQueue( NameTransport( device ) + " writes" );
	}

	private HidApiAdapter.HidDevice Device {
		get => _device;
		init {
			if( Equals( value, _device ) ) {
				return;
			}
			_device = value;
			OnPropertyChanged();
			OnPropertyChanged( nameof( VendorId ) );
			OnPropertyChanged( nameof( ProductId ) );
			OnPropertyChanged( nameof( SerialNumber ) );
			OnPropertyChanged( nameof( DeviceId ) );
		}
	}

	public bool IsConnected {
		get => _isConnected;
		internal set {
			if( value == _isConnected ) {
				return;
			}
			_isConnected = value;
			OnPropertyChanged();
		}
	}

	public uint? VendorId => Device?.VendorId is { } vid ? (uint)vid : null;

	public uint? ProductId => Device?.ProductId is { } pid ? (uint)pid : null;

	public string SerialNumber => Device?.SerialNumber() ?? string.Empty;

	public string DeviceId => Device?.Path() ?? string.Empty;

	public string? ProductString => Device?.Product();

	public Task<bool> ConnectAsync() {
		bool connected;
		// dispose is making its intentions known
		if( this is { _disposed: true } || Device is null ) {
			IsConnected = false;
			_logger.LogInformation( "Connect failed, device unavailable." );
			return Task.FromResult( false );
		}
		// Connect runs on the caller's thread, not a queue. It takes both locks in the same order
		// as disconnect and Dispose (device, then write).
		lock( _deviceLock ) {
			lock( _writeLock ) {
				connected = Device.Connect();
			}
		}

		_logger.LogInformation( $"Connect {( connected ? "Successful" : "Failed" )}." );

		IsConnected = connected;

		return Task.FromResult( IsConnected );
	}

	public Task<bool> DisconnectAsync() {
		// Disconnecting a device that is not connected counts as success.
		if( !IsConnected ) {
			return Task.FromResult( true );
		}
		if( this is { _disposed: true } || Device is null ) {
			IsConnected = false;
			_logger.LogInformation( "Disconnect failed, device unavailable." );
			return Task.FromResult( false );
		}

		return DisconnectCoreAsync();
	}

	private async Task<bool> DisconnectCoreAsync() {
		// Disconnect is queued behind writes already waiting. Like any queued request, it can be
		// evicted as superseded when the write queue is full, and it then returns false.
		var result = await _writeTransport.RunAsync( () => {
			lock( _deviceLock ) {
				lock( _writeLock ) {
					if( this is { _disposed: true } || Device is null ) {
						IsConnected = false;
						_logger.LogInformation( "Disconnect failed, device unavailable." );
						return UsbCommandResult.DeviceUnavailable();
					}

					try {
						Device.Disconnect();
					} catch {
						// lost device on disconnect should not matter
					}

					// IsConnected drops to false even when Disconnect threw.
					IsConnected = false;
					return UsbCommandResult.EmptySuccess();
				}
			}
		} ).ConfigureAwait( false );

		return result.Success;
	}

	public async Task<UsbCommandResult> ReadAsync( CancellationToken cancellationToken = default ) {
		// Checked before queuing and again inside the exchange, because Dispose can land while the
		// request waits. Every failed check also forces IsConnected to false.
		if( this is { _disposed: true } || Device is null || !IsConnected ) {
			IsConnected = false;
			return UsbCommandResult.DeviceUnavailable();
		}
		// Thrown only after the availability check, so an unavailable device returns
		// DeviceUnavailable even when the token is already cancelled.
		cancellationToken.ThrowIfCancellationRequested();

		return await _transport.RunAsync( () => {
			lock( _deviceLock ) {
				if( this is { _disposed: true } || Device is null || !IsConnected ) {
					IsConnected = false;
					return UsbCommandResult.DeviceUnavailable();
				}

				try {
					// A timeout with nothing read is an idle poll, so the exchange returns rather than blocking - sending the
					// next one is what waits out the device's 10 ms hardware timeout.
					var buffer = new byte[HidReportBufferSize];
					int bytesRead = Device.Read( buffer, ReadTimeoutMilliseconds );

					// -1 signals a read error, while 0 is a timeout with no data.
					if( bytesRead == -1 ) {
						string error = Device.GetLastError();
						return UsbCommandResult.Fail( "Receive failure: " + error );
					}

					// Only the bytes read are copied: a 12-byte report yields 12 bytes, not the
					// whole buffer.
					return bytesRead > 0
						? new UsbCommandResult( true, [.. buffer[..bytesRead]] )
						: UsbCommandResult.EmptySuccess();
				} catch( Exception ex ) when( ex is not OperationCanceledException ) {
					return UsbCommandResult.Fail( ex.Message );
				}
			}
		}, cancellationToken ).ConfigureAwait( false );
	}

	public async Task<UsbCommandResult> WriteAsync( byte[] body, bool writeRaw = false, CancellationToken cancellationToken = default ) {
		if( this is { _disposed: true } || Device is null || !IsConnected ) {
			IsConnected = false;
			return UsbCommandResult.DeviceUnavailable();
		}

		return await _writeTransport.RunAsync( () => {
			lock( _writeLock ) {
				if( this is { _disposed: true } || Device is null || !IsConnected ) {
					IsConnected = false;
					return UsbCommandResult.DeviceUnavailable();
				}
				try {
					// Drop the USB protocol's leading zero byte, which the HidApi interface doesn't want
					ReadOnlySpan<byte> bodyMinus1 = body.AsSpan( 1 );
					var numWritten = writeRaw ? Device.WriteRaw( bodyMinus1 ) : Device.Write( bodyMinus1 );
					if( numWritten == -1 ) {
						string error = Device.GetLastError();
						return UsbCommandResult.Fail( "Send failure: " + error );
					}
				} catch( Exception ex ) {
					return UsbCommandResult.Fail( ex.Message );
				}

				return UsbCommandResult.EmptySuccess();
			}
		}, cancellationToken ).ConfigureAwait( false );
	}

	public void Dispose() {
		if( _disposed ) {
			return;
		}
		// The worker is dedicated to this device, so teardown is the transport's just like every write's - not a
		// second mechanism running ahead of the device finishing whatever it is mid-way through.
		_transport.Dispose();
		_writeTransport.Dispose();
		// Taking both locks waits out an exchange already running, so _disposed is set between
		// exchanges. Any exchange that runs afterwards sees it and returns unavailable.
		lock( _deviceLock ) {
			lock( _writeLock ) {
				IsConnected = false;
				_disposed = true;
			}
		}
	}

	private static string NameTransport( HidApiAdapter.HidDevice? device ) {
		string path = device?.Path() ?? string.Empty;
		// Needed because the queue rejects a blank name.
		return path.Length > 0 ? path : UnidentifiedTransportName;
	}

	/// <summary>
	/// A read can hold the read queue's thread for up to this long.
	/// </summary>
	private const int ReadTimeoutMilliseconds = 100;
	private const int HidReportBufferSize = SimOs.Models.Data.Commands.Constants.CommandConstants.CommandPacketSize;
	private const string UnidentifiedTransportName = "unidentified";

	public event PropertyChangedEventHandler? PropertyChanged;
	private void OnPropertyChanged( [CallerMemberName] string? propertyName = null ) => PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
	private readonly ILoggerAdapter<LegacyUsbDeviceApi> _logger;
	private readonly HidTransportQueue _transport;
	private readonly HidTransportQueue _writeTransport;
	private bool _disposed;
	private readonly HidApiAdapter.HidDevice _device;
	private bool _isConnected;
	private readonly object _deviceLock = new object(), _writeLock = new();
}
