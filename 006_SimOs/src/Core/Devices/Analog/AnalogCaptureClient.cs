/*
 * Drives a capture on the wheel over an injected transport. ArmAsync sends the request, and
 * WaitForCompleteAsync polls GetStatusAsync until the state is Complete. ReadSamplesAsync then
 * pulls the buffer in chunks, using the status that poll returned. Every request goes through
 * RequestAsync, which turns a missing reply into an AnalogTransportException, and Refused turns
 * replies that fail to parse into exceptions.
 */
using SimOs.Core.Devices.Protocol;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Analog;

/// <summary>
/// The capture RPCs, over whatever transport the app hands it.
/// </summary>
public sealed class AnalogCaptureClient
{
    private const byte CommandArm = 0xE5;
    private const byte CommandStatus = 0xE6;
    private const byte CommandRead = 0xE7;
    private const int ArmPayloadSize = 8;
    private const int ReadChunkSize = 56;

    private readonly IAnalogTransport _transport;
    private readonly TimeProvider _timeProvider;

    public AnalogCaptureClient(IAnalogTransport transport, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _transport = transport;
        _timeProvider = timeProvider;
    }

    public async Task<AnalogCaptureStatus> ArmAsync(AnalogCaptureRequest request, CancellationToken cancellationToken)
        => ParseStatus(await RequestAsync(CommandArm,
                AnalogCaptureProtocol.BuildArmPayload(request), cancellationToken).ConfigureAwait(false),
            CommandArm);

    /// <summary>
    /// Sends the arm command with a zero-filled payload of ArmPayloadSize bytes and discards the
    /// reply, so unlike ArmAsync it parses and checks no status.
    /// </summary>
    public Task CancelAsync(CancellationToken cancellationToken)
        => _transport.RequestAnalogAsync(CommandArm, new byte[ArmPayloadSize],
            cancellationToken);

    public async Task<AnalogCaptureStatus> GetStatusAsync(CancellationToken cancellationToken)
        => ParseStatus(await RequestAsync(CommandStatus,
                Array.Empty<byte>(), cancellationToken).ConfigureAwait(false),
            CommandStatus);

    /// <summary>
    /// Polls until the capture finishes, reporting what each poll saw so callers
    /// can show progress. Cancelling throws OperationCanceledException and leaves
    /// the board to be cancelled by the caller.
    /// </summary>
    public async Task<AnalogCaptureStatus> WaitForCompleteAsync(TimeSpan pollInterval,
        Action<AnalogCaptureStatus>? onStatus, CancellationToken cancellationToken)
    {
        AnalogCaptureStatus status;
        while (true)
        {
            status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
            onStatus?.Invoke(status);
            if (status.State == AnalogCaptureState.Complete)
            {
                return status;
            }

            // Idle before Complete means the capture is gone, so polling would never end; any
            // other state keeps the loop polling.
            if (status.State == AnalogCaptureState.Idle)
            {
                // Someone cancelled it out from under us.
                throw new AnalogTransportException("The wheel no longer holds the capture.");
            }

            // The delay runs on the injected TimeProvider, so a test clock can drive the polling
            // interval.
            await Task.Delay(pollInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the captured buffer in chunks and decodes it into samples.
    /// </summary>
    public async Task<AnalogSample[]> ReadSamplesAsync(AnalogCaptureStatus status, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(status);
        var length = status.ReadBackLength;
        var bytes = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            // Each request asks for at most ReadChunkSize bytes; with a ReadBackLength of 120 the
            // requested counts are 56, 56 and then 8.
            var count = (byte)Math.Min(ReadChunkSize, length - offset);
            var reply = await RequestAsync(CommandRead,
                AnalogCaptureProtocol.BuildReadPayload((ushort)offset, count), cancellationToken).ConfigureAwait(false);

            // A chunk is accepted only if the reply parses, echoes the requested offset and
            // carries exactly count bytes; anything else is handed to Refused.
            if (!AnalogCaptureProtocol.TryParseRead(reply, out var echoedOffset, out var chunk)
                || echoedOffset != offset || chunk.Length != count)
            {
                throw Refused(reply, CommandRead);
            }

            chunk.CopyTo(bytes, offset);
            // Advancing by the full chunk size works because only the last chunk can be shorter,
            // and after it offset reaches or passes length and the loop ends.
            offset += ReadChunkSize;
        }

        return AnalogSampleDecoder.Decode(bytes, status.Sources, false);
    }

    internal static AnalogTransportException Refused(byte[]? reply, byte command)
    {
        // A readable status other than OK becomes a refusal that carries that status; a reply that
        // cannot be read, or reads as OK where a payload was expected, is reported as a mismatch.
        if (!AnalogCaptureProtocol.TryReadStatus(reply, command, out var status) || status == WireStatus.Ok)
        {
            // Either the ack did not match, or it carried OK while a payload was expected.
            return new AnalogTransportException(
                $"The wheel's reply to 0x{command:X2} did not match the request.");
        }

        return new AnalogTransportException(
            $"The wheel refused 0x{command:X2}: {status}.", status);
    }

    private static AnalogCaptureStatus ParseStatus(byte[]? reply, byte command) =>
        AnalogCaptureProtocol.TryParseStatus(reply, command, out var status)
            ? status
            : throw Refused(reply, command);

    /// <summary>
    /// A null reply from the transport is the only case reported here as no answer; parsing the
    /// reply is left to the callers.
    /// </summary>
    private async Task<byte[]> RequestAsync(byte command, byte[] payload, CancellationToken cancellationToken)
        => await _transport.RequestAnalogAsync(command, payload, cancellationToken).ConfigureAwait(false)
            ?? throw new AnalogTransportException($"The wheel did not answer 0x{command:X2}.");
}
