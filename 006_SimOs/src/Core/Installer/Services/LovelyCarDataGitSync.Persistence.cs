/*
 * Mutable model pairing a commit Sha with the time of the last poll.
 */
using System;

namespace SimOs.Core.Installer.Services;

public sealed class LastCommitFileModel
{
    public string Sha { get; set; }
    public DateTime LastPoll { get; set; }
}
