using SimOs.Core.GameTelemetry;
using SimOs.Core.Installer;
using SimOs.Models.Enums;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// The SimOS route drives the LEDs from a game's telemetry feed, so a telemetry API
/// must be selected. A feed that is not connected yet is still a Pass, with a detail
/// that says so.
/// </summary>
public sealed class GameSourceSetupCheck : SetupCheckBase
{
    private readonly ISetupEnvironment _environment;
    private readonly IGameTelemetryManager _telemetryManager;

    public GameSourceSetupCheck(ISetupEnvironment environment, IGameTelemetryManager telemetryManager)
    {
        _environment = environment;
        _telemetryManager = telemetryManager;
    }

    public override SetupCheckId Id => SetupCheckId.GameSource;

    public override string Name => Resources.Strings.TroubleshooterStrings.Check_Game;

    public override System.Collections.Generic.IReadOnlyList<SetupCheckId> DependsOn { get; }
        = [SetupCheckId.Telemetry];

    public override bool AppliesTo(SetupCheckContext context) => context.Target == LedOwner.SimOs;

    public override System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        var selected = _environment.Configuration.SelectedTelemetryApi;
        // Both an empty value and "None" count as nothing selected. The
        // comparison with "None" is case-sensitive.
        if (string.IsNullOrEmpty(selected) || selected == "None")
        {
            // Nothing selected cannot be repaired by installing anything — the way to
            // select lives in the SimOS app, so the fix navigates rather than installs.
            return System.Threading.Tasks.Task.FromResult(
                Fail(Resources.Strings.TroubleshooterStrings.Game_None, new NavigateFix(Resources.Strings.TroubleshooterStrings.Game_Fix, typeof(SimOs.Views.Pages.SettingsPage), null!)));
        }

        // The detail is null only when the feed is Connected. Any other state still passes, with a
        // hint to start the game.
        var detail = _telemetryManager.ConnectionState == TelemetryConnectionState.Connected
            ? null
            : Resources.Strings.TroubleshooterStrings.Game_StartDetail;
        return System.Threading.Tasks.Task.FromResult(Pass(Resources.Strings.TroubleshooterStrings.Game_Ok, detail));
    }
}
