/*
 * Lists the environments the application can run in; Release is zero and so the default.
 */
namespace SimOs.Models.Enums;

public enum ApplicationEnvironmentType
{
    Release,
    Development,
    DevMode,
    Beta
}
