using System.Net;
using System.Net.Sockets;

namespace SimOs.Core.GameTelemetry.AccBroadcasting;

/// <summary>The datagram link to ACC's broadcasting port.</summary>
internal interface IAccBroadcastingTransport : IDisposable
{
    ValueTask SendAsync(byte[] datagram, CancellationToken cancellationToken);

    ValueTask<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken cancellationToken);
}

/// <summary>UDP to ACC's listener on this machine.</summary>
internal sealed class UdpAccBroadcastingTransport : IAccBroadcastingTransport
{
    private readonly UdpClient _client = new(AddressFamily.InterNetwork);

    public UdpAccBroadcastingTransport(int port)
    {
        _client.Connect(IPAddress.Loopback, port);
    }

    public async ValueTask SendAsync(byte[] datagram, CancellationToken cancellationToken)
        => await _client.SendAsync(datagram, cancellationToken);

    public async ValueTask<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken cancellationToken)
        => (await _client.ReceiveAsync(cancellationToken)).Buffer;

    public void Dispose() => _client.Dispose();
}
