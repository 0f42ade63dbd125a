using System.Collections.Concurrent;

namespace SimOs.Services.Sharing;

/// <summary>
/// The one place loose file paths are collected and given a safe destination.
/// </summary>
public interface IImportCandidateQueue
{
    /// <param name="path">The requested path. Not checked here.</param>
    void Enqueue(string path);

    /// <summary>A path was handed over that names no usable file. Counted here rather than
    /// silently dropped.</summary>
    void ReportRefusedPath();

    /// <summary>
    /// Signals that the destination window exists and its view handlers are ready to receive
    /// candidates.
    /// </summary>
    void MarkShellReady();
}
