/*
 * Declares a read-only list of the update targets that have been checked.
 */
using System.Collections.Generic;

namespace SimOs.Core.Installer.Services;

public interface IUpdateTargetSource
{
    IReadOnlyList<UpdateTarget> CheckedTargets { get; }
}
