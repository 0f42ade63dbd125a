namespace SimOs.Core.Devices.Drivers;
