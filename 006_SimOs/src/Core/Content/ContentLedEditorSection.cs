using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SimOs.Core.Content;

/// <summary>
/// Represents the mutually exclusive top-level LED Editor sections.
/// </summary>
public enum ContentLedEditorSection
{
    /// <summary>
    /// These sections are mutually exclusive, so exactly one is active at a time.
    /// </summary>
    Workspace,
    Rule,
    Flags
}
