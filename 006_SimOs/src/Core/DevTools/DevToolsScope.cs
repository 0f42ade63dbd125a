namespace SimOs.Core.DevTools;

/// <summary>Effective startup tooling scope applied to developer-tools instances.</summary>
public enum DevToolsScope
{
    /// <summary>Every local tool and all local daily controls.</summary>
    Full = 0,

    /// <summary>Interactive remapping editors with local device writes locked.</summary>
    Partner = 1,

    /// <summary>The guided expo surface and the reading surfaces it borrows.</summary>
    Expo = 2
}
