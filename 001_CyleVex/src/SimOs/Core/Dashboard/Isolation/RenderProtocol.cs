using MessagePack;
using MessagePack.Resolvers;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Constants shared by the host and the <c>CyleVex.RenderWorker</c> process. They travel inside
/// MessagePack messages and shared-memory slots whose formats must agree byte for byte.
/// </summary>
public static class RenderProtocol
{
    /// <summary>
    /// Incremented whenever the slot layout, the control-channel message shapes or the serialized
    /// <c>SetLayout</c> layout document change.
    /// </summary>
    public const int Version = 3;

    /// <summary>
    /// Sub-folder the worker and its runtime are deployed into, beside the entry assembly, so they sit
    /// next to — but off — the guest's DLL search paths.
    /// </summary>
    public const string WorkerFolderName = "renderworker";

    /// <summary>The worker executable the supervisor launches from <see cref="WorkerFolderName"/>.</summary>
    public const string WorkerFileName = "SimOS.RenderWorker.exe";

    /// <summary>
    /// Largest message accepted on the dashboard's own pipe; a message larger than this is an error even
    /// from the trusted parent.
    /// </summary>
    public const int MaxControlMessageBytes = 64 * 1024 * 1024;

    /// <summary>Largest message accepted back from the worker.</summary>
    public const int MaxWorkerMessageBytes = 1024 * 1024;

    /// <summary>Largest serialized <c>FrameRequest</c>.</summary>
    public const int MaxRequestBytes = 512 * 1024;

    /// <summary>Largest serialized hit-region list carried beside the pixels in a slot.</summary>
    public const int MaxHitRegionBytes = 64 * 1024;

    /// <summary>The most regions recorded per frame; later ones are dropped.</summary>
    public const int MaxHitRegions = 512;

    /// <summary>Dirty rectangles carried in a slot; a frame beyond it is reported as full.</summary>
    public const int MaxDirtyRegions = 16;

    /// <summary>
    /// Most distinct system-font families a single <c>SetLayout</c> may carry. Per-message bytes are
    /// capped by <see cref="MaxBrokeredFontBytesPerMessage"/>.
    /// </summary>
    public const int MaxSystemFontFamiliesPerLayout = 8;

    /// <summary>
    /// Most families in one broker reply/request — the unit a worker font batch is capped at.
    /// </summary>
    public const int MaxBrokeredFacesPerMessage = 136;

    /// <summary>
    /// Largest single brokered font blob; a declared length beyond this is refused before any allocation,
    /// so the guest cannot turn it into memory pressure on the host.
    /// </summary>
    public const int MaxBrokeredFontBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Caps the sum of all font blobs in one broker message, independently of the per-blob limit.
    /// </summary>
    public const long MaxBrokeredFontBytesPerMessage = 32L * 1024 * 1024;

    /// <summary>
    /// Options for messages between the trusted parent and its worker, which are built by code in this
    /// build and may use any standard contractless type.
    /// </summary>
    public static MessagePackSerializerOptions TrustedOptions { get; } =
        ContractlessStandardResolver.Options;

    /// <summary>
    /// Everything that crosses a process boundary from a guest is <see cref="MessagePackSecurity.UntrustedData"/>.
    /// A message that does not fit the protocol's schema then fails closed instead of controlling
    /// deserialization.
    /// </summary>
    public static MessagePackSerializerOptions UntrustedOptions { get; } =
        ContractlessStandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);
}
