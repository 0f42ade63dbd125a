/*
 * Decides whether an update check is skipped.
 */
using System;
using SimOs.Models.Enums;

namespace SimOs.Core;

internal static class FirmwareUpdateCheckPolicy
{
	/// <summary src="docs/SimOs.Core/FirmwareUpdateCheckPolicy.xml" path="//member[@name='M:SimOs.Core.FirmwareUpdateCheckPolicy.SuppressesAutomaticCheck(System.Version,SimOs.Models.Enums.UpdateCheckTrigger)']/*" />
	internal static bool SuppressesAutomaticCheck(Version? referenceVersion, UpdateCheckTrigger trigger)
	{
		// True only for an automatic trigger whose fourth version part is 4. For 1.8.4, Revision
		// is -1, and a null version gives false.
		return trigger == UpdateCheckTrigger.Automatic && referenceVersion?.Revision == 4;
	}
}
