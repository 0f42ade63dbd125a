/*
 * Result of one wheel's SimHub profile switch: device GUID, outcome, message and optional instance
 * id.
 */
using SimOs.Models.Enums;

namespace SimOs.Core.Installer.Services;

public sealed record SimHubDeviceProfileResult(
  WheelType WheelType,
  Guid? DeviceGuid,
  SimHubDeviceProfileOutcome Outcome,
  string Message,
  string? InstanceId = null);
