namespace SimOs.Core.GameTelemetry.Detection
{
    /// <summary>
    /// Static registry of telemetry-capable simulators: Steam app id, plugin
    /// references, registry keys, and process names. No I/O; see GameDetectionService.
    /// </summary>
    public record GameDefinition
    {
        /// <summary>
        /// Shared so the rFactor 2 plugin filename has one definition here.
        /// </summary>
        internal const string RFactor2PluginFilename = "rFactor2SharedMemoryMapPlugin64.dll";

        public required string GameKey { get; init; }

        public required string DisplayName { get; init; }

        /// <summary>Steam app whose installed state gates detection; null = process/registry only.</summary>
        public int? SteamAppId { get; init; }

        /// <summary>Subpath from game root to the plugin folder ("Bin64\Plugins"), null when no plugin.</summary>
        public string? PluginSubPath { get; init; }

        /// <summary>Plugin dll file name to look for under the plugin folder.</summary>
        public string? PluginFilename { get; init; }

        /// <summary>
        /// Executable/process names that identify a running instance of the sim;
        /// entries are bare names without the .exe suffix.
        /// </summary>
        public string[]? ProcessNames { get; init; }

        /// <summary>rF2-style registry key whose Path value holds the game folder (HKCU only).</summary>
        public string[]? RegistryKeys { get; init; }

        /// <summary>
        /// True when the sim delivers shared-memory data only while its plugin
        /// is listed as enabled (rF2); games that expose shared memory from
        /// process start leave this false.
        /// </summary>
        public bool RequiresPlugin { get; init; }

        /// <summary>Path from game root to the plugin's own config file (rF2 CustomPluginVariables.json), null when the game has no plugin config.</summary>
        public string? PluginConfigSubPath { get; init; }

        /// <summary>Find a definition by its game key; null for unknown keys.</summary>
        public static GameDefinition? GetByKey(string gameKey) =>
            All.FirstOrDefault(g => g.GameKey == gameKey);

        /// <summary>Every known game.</summary>
        public static IReadOnlyList<GameDefinition> All { get; } =
        [
            new GameDefinition
            {
                // Keys differ in casing ("IRacing", "rFactor2", "lmu"), and GetByKey compares them
                // exactly.
                GameKey = "IRacing",
                DisplayName = "iRacing",
                SteamAppId = 266410,
                ProcessNames = ["iRacingSim64DX11"],
            },

            new GameDefinition
            {
                GameKey = "rFactor2",
                DisplayName = "rFactor 2",
                SteamAppId = 365960,
                PluginSubPath = "Bin64\\Plugins",
                PluginFilename = RFactor2PluginFilename,
                RegistryKeys = ["HKCU\\SOFTWARE\\Image Space Incorporated\\rFactor2"],
                ProcessNames = ["rFactor2"],
                RequiresPlugin = true,
                PluginConfigSubPath = "UserData\\player\\CustomPluginVariables.json",
            },

            new GameDefinition
            {
                GameKey = "lmu",
                DisplayName = "Le Mans Ultimate",
                SteamAppId = 2399420,
                ProcessNames = ["Le Mans Ultimate"],
            },
            new GameDefinition
            {
                GameKey = "ac1",
                DisplayName = "Assetto Corsa",
                SteamAppId = 244210,
                ProcessNames = ["acs"],
            },
            new GameDefinition
            {
                GameKey = "acc",
                DisplayName = "Assetto Corsa Competizione",
                SteamAppId = 805550,
                ProcessNames = ["AC2-Win64-Shipping"],
            },

            new GameDefinition
            {
                GameKey = "acevo",
                DisplayName = "Assetto Corsa Evo",
                SteamAppId = 3058630,
                ProcessNames = ["AssettoCorsaEVO"],
            },
            new GameDefinition
            {
                GameKey = "acrally",
                DisplayName = "Assetto Corsa Rally",
                SteamAppId = 3917090,
                ProcessNames = ["AssettoCorsaRally"],
            },
            new GameDefinition
            {
                GameKey = "ams2",
                DisplayName = "Automobilista 2",
                SteamAppId = 1066890,
                ProcessNames = ["AMS2AVX", "AMS2"],
            }
        ];
    }
}
