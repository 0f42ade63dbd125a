/*
 * Builds the default folder for fuel knowledge files, under the user's documents folder.
 */
using SimOs.Core;

namespace SimOs.Core.GameTelemetry.Fuel.Knowledge;

public static class FuelKnowledgePaths
{
    public static string DefaultDirectory => Path.Combine(
        UserDocuments.Folder,
        "IXTADOR simOS",
        "fuel-knowledge"
    );
}
