using SimOs.Core.Dashboard.Validation;

namespace SimOs.Content.Led.Sharing;

/// <summary>
/// Why an LED package was refused entirely.
/// </summary>
public enum LedImportRefusal
{
    NotAPackage,
    TooLarge,
    NewerVersion,

    /// <summary>The package depends on a feature this release lacks.</summary>
    MissingCapability,
    WrongKind,
    Unreadable,
    /// <summary>
    /// The package names a wheel or LED map this release does not recognise.
    /// </summary>
    UnknownWheel,
    IncompatibleMap,
    TooComplex,
}

public enum LedImportWarning
{
    /// <summary>
    /// The payload carried logical groups this map does not define.
    /// </summary>
    UnknownGroups,

    /// <summary>
    /// Values were clamped to the allowed bounds. Informational.
    /// </summary>
    AdjustedValues,
}

/// <summary>
/// Problems found while reading a LED payload.
/// </summary>
internal enum LedPayloadIssue
{
    /// <summary>
    /// None means the payload read without a problem.
    /// </summary>
    None,
    Malformed,
    NewerSchema,
    UnknownCondition,
}
