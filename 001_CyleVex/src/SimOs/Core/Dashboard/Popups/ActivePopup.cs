using System;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Popups
{
    /// <summary>
    /// Represents an active popup instance being displayed on the dashboard.
    /// </summary>
    public sealed record ActivePopup
    {
        // Warning triangle icon path
        private const string WarningIconPath =
            "M 12,2 L 22,20 L 2,20 Z M 12,8 L 12,14 M 12,16 L 12,18";

        /// <summary>
        /// Gets the unique instance ID for this popup.
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// Gets the definition ID (optional, for popups triggered from config).
        /// </summary>
        public string? DefinitionId { get; init; }

        /// <summary>
        /// Gets the popup type.
        /// </summary>
        public required PopupType Type { get; init; }

        /// <summary>
        /// Gets the priority (higher = shown on top).
        /// </summary>
        public PopupPriority Priority { get; init; } = PopupPriority.Normal;

        /// <summary>
        /// Gets the primary text.
        /// </summary>
        public required string Title { get; init; }

        /// <summary>
        /// Gets the secondary text (optional).
        /// </summary>
        public string? Subtitle { get; init; }

        /// <summary>
        /// Gets the background color.
        /// </summary>
        public ArgbColor BackgroundColor { get; init; } = ArgbColors.Transparent;

        /// <summary>
        /// Gets the accent color.
        /// </summary>
        public ArgbColor AccentColor { get; init; } = ArgbColor.FromRgb(0x00, 0xBF, 0xDB);

        /// <summary>
        /// Gets the text color.
        /// </summary>
        public ArgbColor TextColor { get; init; } = ArgbColors.Transparent;

        /// <summary>
        /// Gets when this popup was created.
        /// </summary>
        public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Gets the duration in milliseconds (null = infinite, manual dismiss required).
        /// </summary>
        public int? DurationMs { get; init; } = 3000;

        /// <summary>
        /// Gets whether this popup should pulse/flash for urgency.
        /// </summary>
        public bool ShouldPulse { get; init; }

        /// <summary>
        /// Gets whether tapping can dismiss this popup.
        /// </summary>
        public bool IsDismissible { get; init; } = true;

        /// <summary>
        /// Gets whether this is an alert banner that takes over the top bar space.
        /// When true, the top bar content (lap info, etc.) is hidden.
        /// </summary>
        public bool IsAlertBanner { get; init; }

        /// <summary>
        /// Gets the icon path data for the popup (SVG path data, optional).
        /// </summary>
        public string? IconPath { get; init; }

        /// <summary>
        /// Creates a flag popup.
        /// </summary>
        /// <param name="flagName">Display name for the flag.</param>
        /// <param name="flagColor">Color associated with the flag.</param>
        /// <returns>A new flag popup.</returns>
        public static ActivePopup CreateFlag(string flagName, ArgbColor flagColor) =>
            new()
            {
                Id = $"flag-{Guid.NewGuid():N}",
                Type = PopupType.Flag,
                Priority = PopupPriority.Critical,
                Title = flagName,
                AccentColor = flagColor,
                BackgroundColor = ArgbColor.FromArgb(0xE6, 0x1E, 0x1E, 0x23), // Dark semi-transparent
                DurationMs = null, // Stays until next flag or manual dismiss
                ShouldPulse = true
            };

        /// <summary>
        /// Creates a penalty popup.
        /// </summary>
        /// <param name="penaltyType">Type of penalty (e.g., "STOP & GO").</param>
        /// <param name="detail">Additional detail text.</param>
        /// <returns>A new penalty popup.</returns>
        public static ActivePopup CreatePenalty(string penaltyType, string? detail = null) =>
            new()
            {
                Id = $"penalty-{Guid.NewGuid():N}",
                Type = PopupType.Penalty,
                Priority = PopupPriority.Critical,
                Title = penaltyType,
                Subtitle = detail,
                AccentColor = ArgbColors.Red,
                BackgroundColor = ArgbColor.FromArgb(0xE6, 0x3C, 0x14, 0x14),
                DurationMs = null,
                ShouldPulse = true
            };

        /// <summary>
        /// Creates a pit limiter popup (persistent while pit limiter is active).
        /// </summary>
        /// <returns>A new pit limiter popup (alert banner style).</returns>
        public static ActivePopup CreatePitLimiter() =>
            new()
            {
                Id = "pit-limiter",
                Type = PopupType.PitLimiter,
                Priority = PopupPriority.High,
                Title = "PIT LIMIT ON",
                AccentColor = ArgbColor.FromRgb(0xFF, 0x32, 0x46), // Bright red
                BackgroundColor = ArgbColor.FromRgb(0xFF, 0x32, 0x46), // Solid red
                TextColor = ArgbColors.White,
                DurationMs = null, // Persistent until limiter off
                IsAlertBanner = true,
                IconPath = WarningIconPath
            };

        /// <summary>
        /// Creates a low fuel warning popup.
        /// </summary>
        /// <param name="lapsRemaining">Estimated laps of fuel remaining.</param>
        /// <returns>A new low fuel popup.</returns>
        public static ActivePopup CreateLowFuel(double lapsRemaining) =>
            new()
            {
                Id = "low-fuel",
                Type = PopupType.LowFuel,
                Priority = PopupPriority.High,
                Title = "LOW FUEL",
                Subtitle = $"{lapsRemaining:F1} laps remaining",
                AccentColor = ArgbColors.Orange,
                BackgroundColor = ArgbColor.FromArgb(0xE6, 0x32, 0x23, 0x0A),
                DurationMs = 5000,
                ShouldPulse = true
            };

        /// <summary>
        /// Creates a fastest lap celebration popup.
        /// </summary>
        /// <param name="lapTime">The fastest lap time.</param>
        /// <returns>A new fastest lap popup.</returns>
        public static ActivePopup CreateFastestLap(TimeSpan lapTime) =>
            new()
            {
                Id = $"fastest-{Guid.NewGuid():N}",
                Type = PopupType.FastestLap,
                Priority = PopupPriority.High,
                Title = "FASTEST LAP",
                Subtitle = lapTime.ToString(@"m\:ss\.fff"),
                AccentColor = ArgbColors.Magenta,
                BackgroundColor = ArgbColor.FromArgb(0xE6, 0x32, 0x14, 0x32),
                DurationMs = 4000
            };

        /// <summary>
        /// Creates a personal best time popup.
        /// </summary>
        /// <param name="lapTime">The personal best lap time.</param>
        /// <returns>A new personal best popup.</returns>
        public static ActivePopup CreatePersonalBest(TimeSpan lapTime) =>
            new()
            {
                Id = $"pb-{Guid.NewGuid():N}",
                Type = PopupType.PersonalBest,
                Priority = PopupPriority.High,
                Title = "PERSONAL BEST",
                Subtitle = lapTime.ToString(@"m\:ss\.fff"),
                AccentColor = ArgbColors.Lime,
                BackgroundColor = ArgbColor.FromArgb(0xE6, 0x14, 0x32, 0x14),
                DurationMs = 4000
            };

        /// <summary>
        /// Creates a position change popup.
        /// </summary>
        /// <param name="newPosition">The new race position.</param>
        /// <param name="gained">True if position was gained, false if lost.</param>
        /// <returns>A new position change popup.</returns>
        public static ActivePopup CreatePositionChange(int newPosition, bool gained) =>
            new()
            {
                Id = $"pos-{Guid.NewGuid():N}",
                Type = gained ? PopupType.PositionGained : PopupType.PositionLost,
                Priority = PopupPriority.Normal,
                Title = gained ? "POSITION GAINED" : "POSITION LOST",
                Subtitle = $"Now P{newPosition}",
                AccentColor = gained ? ArgbColors.Lime : ArgbColors.Red,
                BackgroundColor = gained 
                    ? ArgbColor.FromArgb(0xC8, 0x14, 0x32, 0x14)
                    : ArgbColor.FromArgb(0xC8, 0x32, 0x14, 0x14),
                DurationMs = 2500
            };

        /// <summary>
        /// Creates an UltraLink mode notification popup.
        /// </summary>
        /// <param name="modeName">Display name of the mode.</param>
        /// <param name="valueText">Formatted value text (e.g., "3.5L", "65%").</param>
        /// <param name="durationMs">Display duration in milliseconds.</param>
        /// <returns>A new UltraLink mode popup.</returns>
        public static ActivePopup CreateUltraLinkMode(string modeName, string valueText, int durationMs) =>
            new()
            {
                Id = "ultralink-mode",
                Type = PopupType.UltraLinkMode,
                Priority = PopupPriority.High,
                Title = modeName,
                Subtitle = valueText,
                DurationMs = durationMs
            };

        /// <summary>
        /// Creates a tow in progress popup.
        /// </summary>
        /// <returns>A new tow popup.</returns>
        public static ActivePopup CreateTow() =>
            new()
            {
                Id = "tow",
                Type = PopupType.Tow,
                Priority = PopupPriority.High,
                Title = "TOW IN PROGRESS",
                AccentColor = ArgbColors.Yellow,
                BackgroundColor = ArgbColor.FromArgb(0xE6, 0x32, 0x2D, 0x0A),
                DurationMs = null,
                ShouldPulse = true
            };

        /// <summary>
        /// Creates a required repair popup (with countdown).
        /// </summary>
        /// <param name="timeRemaining">Seconds remaining for repair.</param>
        /// <returns>A new required repair popup.</returns>
        public static ActivePopup CreateRequiredRepair(float timeRemaining) =>
            new()
            {
                Id = "required-repair",
                Type = PopupType.RequiredRepair,
                Priority = PopupPriority.High,
                Title = "REQUIRED REPAIR",
                Subtitle = FormatRepairTime(timeRemaining),
                AccentColor = ArgbColors.Red,
                BackgroundColor = ArgbColor.FromArgb(0xE6, 0x3C, 0x14, 0x14),
                DurationMs = null
            };

        /// <summary>
        /// Creates an optional repair popup (with countdown).
        /// </summary>
        /// <param name="timeRemaining">Seconds remaining for repair.</param>
        /// <returns>A new optional repair popup.</returns>
        public static ActivePopup CreateOptionalRepair(float timeRemaining) =>
            new()
            {
                Id = "optional-repair",
                Type = PopupType.OptionalRepair,
                Priority = PopupPriority.High,
                Title = "OPTIONAL REPAIR",
                Subtitle = FormatRepairTime(timeRemaining),
                AccentColor = ArgbColors.Orange,
                BackgroundColor = ArgbColor.FromArgb(0xE6, 0x32, 0x23, 0x0A),
                DurationMs = null
            };

        /// <summary>
        /// Formats a repair countdown. Zero or a negative value shows "Complete". From one minute
        /// upward it shows m:ss, for example 75.4 gives "1:15". Below one minute it shows seconds
        /// and tenths, for example 7.35 gives "7.3s".
        /// </summary>
        private static string FormatRepairTime(float seconds)
        {
            if (seconds <= 0) return "Complete";

            var ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalMinutes >= 1)
            {
                // TotalMinutes is truncated and not wrapped at 60, so 3725 seconds gives "62:05".
                return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
            }
            // Milliseconds/100 truncates to tenths and does not round, so 9.99 seconds shows
            // "9.9s".
            return $"{ts.Seconds}.{ts.Milliseconds / 100}s";
        }
    }
}
