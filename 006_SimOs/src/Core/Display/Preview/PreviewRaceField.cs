using System;
using System.Linq;

namespace SimOs.Core.Display.Preview;

/// <summary>
/// Synthetic standings and player inputs for simulator preview; contains no rendering logic.
/// </summary>
internal static class PreviewRaceField
{
    /// <summary>
    /// Nothing in Opponents uses this id, so it cannot collide with an opponent's CarId.
    /// </summary>
    public const int PlayerCarId = 7;

    // Lead is the calm centre track gap; Swing is the peak independent fluctuation around that centre.
    public const string PrototypeClass = "GTP";
    public const string PlayerClass = "GT3";
    public const string PrototypeColor = "#FF5888";
    public const string PlayerClassColor = "#33CEFF";
    public const string PlayerName = "You";
    public const string PlayerNumber = "18";
    public const int PlayerRating = 2875;
    public const string PlayerLicense = "A 3.12";
    /// <summary>
    /// This refers to an opponent in Opponents (R. Lindqvist) rather than the player.
    /// </summary>
    public const int OutLapCarId = 9;
    /// <summary>
    /// B. Holloway has Swing 0, so this car's gap stays fixed at -0.734 seconds.
    /// </summary>
    public const int BackmarkerCarId = 1;

    /// <summary>
    /// Lead is positive for cars ahead of the player and negative for cars behind. CarIds are
    /// unique, and none of them equals PlayerCarId.
    /// </summary>
    public static PreviewOpponent[] Opponents { get; } =
    [
        // ----------------------------------------------------- Prototype (GTP) --- #ff5888 ---
        new( 3,  "L. Brandt",      "LB", "Northline Racing",     "6",  "Porsche 963 GTP",                 true,  1.62,  0.004, 1, 0.30, 4120,  "P 4.21"),
        new(11,  "T. Okonkwo",     "TO", "Apex Forge",           "31", "Cadillac V-Series.R GTP",         true,  1.55,  0.005, 2, 1.90, 3980,  "P 3.87"),
        new( 5,  "E. Marchetti",   "EM", "Scuderia Ventotto",    "25", "BMW M Hybrid V8",                 true,  1.38,  0.004, 1, 4.10, 3655,  "A 4.02"),
        new(14,  "K. Ishida",      "KI", "Kaze Motorsport",      "10", "Acura ARX-06 GTP",                true,  1.22,  0.006, 3, 2.60, 3410,  "A 3.66"),
        new( 9,  "R. Lindqvist",   "RL", "Fjord Speed",          "7",  "Porsche 963 GTP",                 true,  1.15,  0.004, 2, 5.20, 3302,  "A 3.25"),
        // ------------------------------------------------- GT3 traffic (next car up) -------
        new( 2,  "A. Duval",       "AD", "Equipe Lumiere",       "51", "Ferrari 296 GT3",                 false, 0.17,  0.008, 1, 0.80, 3190,  "A 4.44"),
        // ------------------------------------------------- GT3 direct neighbours (target gap) -------
        new(12,  "M. Keller",      "MK", "Keller Brothers",      "75", "Mercedes-AMG GT3 2020",           false, 0.024, 0.006, 2, 2.20, 3044,  "A 3.91"),
        new( 4,  "J. Okafor",      "JO", "Lagos Racing Club",    "92", "Porsche 911 GT3 R (992)",         false, -0.013,0.004, 3, 4.40, 2810,  "A 2.97"),
        // ------------------------------------------------- Slower GT3 traffic (behind) ------
        new(15,  "S. Novak",       "SN", "Vltava Motorsport",    "63", "Lamborghini Huracan GT3 EVO",     false, -0.06, 0.008, 1, 3.10, 2655,  "B 3.48"),
        new( 8,  "D. Ferreira",    "DF", "Atlantico GT",         "23", "Aston Martin Vantage GT3 EVO",    false, -0.11, 0.01,  2, 1.40, 2521,  "B 4.05"),
        new(13,  "H. Yamada",      "HY", "Ridgeline Works",      "59", "McLaren 720S GT3 EVO",            false, -0.17, 0.01,  1, 5.70, 2390,  "B 2.81"),
        new( 6,  "P. Kowalski",    "PK", "Vistula Racing",       "88", "Audi R8 LMS EVO II GT3",          false, -0.25, 0.012, 2, 0.10, 2244,  "C 3.70"),
        new(10,  "C. Adeyemi",     "CA", "Harbor Lane Racing",   "65", "Ford Mustang GT3",                false, -0.33, 0.012, 1, 2.90, 2107,  "C 3.02"),
        new(16,  "N. Aalto",       "NA", "Boreal Motorsport",    "3",  "Chevrolet Corvette Z06 GT3.R",    false, -0.42, 0.014, 3, 4.80, 1950,  "D 3.55"),
        new( 1,  "B. Holloway",    "BH", "Holloway Garage",      "86", "Acura NSX GT3 EVO 22",            false, -0.734,0.000, 1, 0.00, 1688,  "D 2.40"),
    ];
}

/// <summary>
/// Opponents gives these values positionally, so reordering the parameters silently reassigns every
/// row.
/// </summary>
internal sealed record PreviewOpponent(
    int CarId,
    string DriverName,
    string Initials,
    string TeamName,
    string CarNumber,
    string CarModel,
    bool IsPrototype,
    double Lead,      // calm centre track gap, seconds
    double Swing,     // peak independent fluctuation around Lead, seconds
    int Harmonic,     // how many wave lengths fit in one loop
    double Phase,     // starting phase, radians
    int IRating,
    string License)
{
    /// <summary>
    /// This must stay in step with PreviewRaceField.PrototypeClass and PlayerClass; the literals
    /// are repeated here rather than referenced.
    /// </summary>
    public string ClassName => IsPrototype ? "GTP" : "GT3";
    /// <summary>
    /// This must match PreviewRaceField.PrototypeColor and PlayerClassColor, so a class keeps one
    /// colour on both the opponent and player sides.
    /// </summary>
    public string ClassColor => IsPrototype ? "#FF5888" : "#33CEFF";

    /// <summary>
    /// Offset in seconds from the calm <see cref="Lead"/> track position at the given loop fraction.
    /// Zero at every whole loop fraction (0, 1, 2, …), because every harmonic is an integer.
    /// Magnitude never exceeds twice <see cref="Swing"/>. Pure function.
    /// </summary>
    public double Drift(double loopFraction)
        => Swing * (Math.Sin(2 * Math.PI * Harmonic * loopFraction + Phase) - Math.Sin(Phase));
}
