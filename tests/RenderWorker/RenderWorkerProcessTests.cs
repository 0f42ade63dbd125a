using System.Diagnostics;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Reflection;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Display.Contracts;
using SimOs.RenderWorker;

namespace SimOs.Tests.RenderWorker;

// The render worker as the host starts it, over the real pipe, and one slot serving a frame.
public class RenderWorkerProcessTests
{
    private static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task Hello_gets_ready_open_slot_gets_its_answer_and_shutdown_exits_0()
    {
        var (worker, channel) = await StartAsync(RenderProtocol.Version);
        var ready = Assert.IsType<ReadyMessage>(await channel.ReceiveAsync(Timeout));
        Assert.Equal((RenderProtocol.Version, worker.Id), (ready.ProtocolVersion, ready.ProcessId));

        await channel.SendAsync(new OpenSlotMessage(1, "slot1", "req1", "res1", 64, 32, SharedFramePixelFormat.Bgra32), Timeout);
        var opened = Assert.IsType<SlotOpenedMessage>(await channel.ReceiveAsync(Timeout));
        // No host created the named mapping (and Linux has no named maps), so the slot reports why.
        Assert.Equal(1, opened.SlotId);
        Assert.NotNull(opened.Error);

        await channel.SendAsync(new ShutdownMessage(), Timeout);
        await worker.WaitForExitAsync(Timeout);
        Assert.Equal(0, worker.ExitCode);
    }

    [Fact]
    public async Task Hello_of_another_protocol_version_exits_11()
    {
        var (worker, _) = await StartAsync(RenderProtocol.Version + 1);
        await worker.WaitForExitAsync(Timeout);
        Assert.Equal(11, worker.ExitCode);
    }

    // A slot laid out as the host lays it (in an unnamed map: named ones are Windows-only) serves
    // one request: the frame it publishes is its IsolatedFrameRenderer's.
    [Fact]
    public void Slot_publishes_the_frame_its_renderer_draws()
    {
        const int frameBytes = 8 * 4 * 4;
        var map = MemoryMappedFile.CreateNew(null, RenderSlotLayout.TotalBytes(frameBytes));
        var area = map.CreateViewAccessor();
        var added = false;
        area.SafeMemoryMappedViewHandle.DangerousAddRef(ref added);
        var pointer = area.SafeMemoryMappedViewHandle.DangerousGetHandle() + (nint)area.PointerOffset;
        var view = typeof(RenderSlotView).GetConstructors()[0].Invoke([pointer]);
        typeof(RenderSlotView).GetMethod("InitializeHeader")!.Invoke(view, [8, 4, SharedFramePixelFormat.Bgra32, frameBytes]);
        var renderer = new IsolatedFrameRenderer(new SkiaPodRendererRegistry());
        Assert.True(renderer.Initialize(8, 4, SharedFramePixelFormat.Bgra32));
        var result = new EventWaitHandle(false, EventResetMode.AutoReset);
        using var slot = (WorkerSlot)typeof(WorkerSlot).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0].Invoke(
            [1, map, area, pointer, new EventWaitHandle(false, EventResetMode.AutoReset), result, renderer,
             new WorkerLogger(new ControlChannel(Stream.Null, RenderProtocol.TrustedOptions)), new StartupHeapSettler()]);
        Assert.Null(slot.ApplyLayout(1, """{"schemaVersion":2,"id":"t","name":"T","theme":{"backgroundColor":"#102030"}}"""));

        // The request as RenderSlotView.PublishRequest writes it: payload, length, frame number, even sequence.
        var request = new byte[RenderProtocol.MaxRequestBytes];
        var length = FrameRequestCodec.Write(new FrameRequest { LayoutVersion = 1, Scene = new() { Device = DeviceSnapshot.CreateAbsent() } }, request);
        area.WriteArray(RenderSlotLayout.RequestOffset, request, 0, length);
        area.Write(RenderSlotLayout.RequestLength, length);
        area.Write(RenderSlotLayout.RequestFrameNumber, 1L);
        area.Write(RenderSlotLayout.RequestSeq, 2L);
        slot.Render();

        Assert.True(result.WaitOne(0));
        Assert.Equal(1L, area.ReadInt64(RenderSlotLayout.ResultFrameNumber));
        Assert.Equal((int)ResultFlags.FullFrame, area.ReadInt32(RenderSlotLayout.ResultFlags) & ~(int)ResultFlags.ActiveAnimations);
        var pixel = area.ReadUInt32(RenderSlotLayout.FrameOffset(area.ReadInt32(RenderSlotLayout.ResultBuffer), frameBytes));
        Assert.Equal(0x102030u, pixel & 0xFFFFFF);
    }

    private static async Task<(Process, ControlChannel)> StartAsync(int protocolVersion)
    {
        var name = "SimOsTest_" + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var worker = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "SimOS.RenderWorker.dll"), "--pipe", name]);
        await pipe.WaitForConnectionAsync(Timeout);
        var channel = new ControlChannel(pipe, RenderProtocol.UntrustedOptions);
        await channel.SendAsync(new HelloMessage(protocolVersion, "de-DE", "en-US", [], [], NumberFormatSnapshot.From(CultureInfo.InvariantCulture.NumberFormat)), Timeout);
        return (worker, channel);
    }
}
