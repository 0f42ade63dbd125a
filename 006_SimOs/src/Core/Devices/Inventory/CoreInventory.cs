using CommunityToolkit.Mvvm.ComponentModel;
using MessagePack;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.State;
using System.Buffers;

namespace SimOs.Core.Devices.Inventory;
