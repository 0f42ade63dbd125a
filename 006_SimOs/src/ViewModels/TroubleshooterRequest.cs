using SimOs.Core.Troubleshooting;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SimOs.ViewModels;

/// <summary>
/// Everything the dialog needs to troubleshoot one controller.
///
/// <para>
/// <see cref="Findings"/> is the list of problems the asking screen already knows about.
/// </para>
///
/// <para>
/// <see cref="Left"/> is passed through with the request so the caller can be signalled
/// across the async boundary.
/// </para>
/// </summary>
public sealed record TroubleshooterRequest(
    System.Guid AdapterId,
    LedOwner Target,
    IReadOnlyList<SetupFinding>? Findings = null,
    TaskCompletionSource? Left = null);
