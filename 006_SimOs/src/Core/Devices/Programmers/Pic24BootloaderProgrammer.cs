/*
 * Drives a HID bootloader by writing command packets with WriteStructure and reading replies with
 * ReadStructure. Query must run first: it fills the memory regions, device family, bytes per
 * address and bytes per packet that programming depends on. Program writes config regions only on
 * request, then every other region, reporting percentage progress after each region. Erase blocks
 * until the device answers a follow-up query, while Reset only sends its command.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core.Logging;
using SimOs.Core.Native;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands.Bootloader;
using SimOs.Models.Data.Commands.Bootloader.Results;
using SimOs.Models.Data.Hex;
using SimOs.Models.Enums;
using SimOs.Models.Exceptions;

namespace SimOs.Core.Devices.Programmers;

[ServiceRegistration(Lifetime.Transient)]
[DeviceProgrammerName("Pic24Bootloader")]
public class Pic24BootloaderProgrammer : DeviceProgrammerBase
{
    private readonly BootloaderHidDevice _hidDevice;
    private byte _bytesPerAddress;
    private byte _bytesPerPacket;
    private DeviceFamilyType _deviceFamily;
    private MemoryRegion[] _memoryRegions = [];
    
    public MemoryRegion[] MemoryRegions => _memoryRegions;

    public DeviceFamilyType DeviceFamily => _deviceFamily;

    public bool IsDeviceFound => _hidDevice.FoundDevice;
    
    public Pic24BootloaderProgrammer(ILoggerAdapter<Pic24BootloaderProgrammer> logger) : base(logger)
    {
        ShouldPreprocessFile = true;
        _hidDevice = new BootloaderHidDevice("Vid_04d8&Pid_003C");
    }
    
    public override void Query()
    {
        Logger.LogDebug("Bootloader - Scanning for HID device");
        try
        {
            _hidDevice.Scan();
        }
        catch (HidDeviceException)
        {
            // A scan failure reaches callers as BootloaderException, the same type thrown when no
            // path is found.
            throw new BootloaderException("Bootloader device not connected");
        }
        
        if (_hidDevice.DevicePath == null)
        {
            Logger.LogError("Bootloader - Device not connected");
            throw new BootloaderException("HID device not connected");
        }
        
        using var writeFile = _hidDevice.GetWriteFile();
        using var readFile = _hidDevice.GetReadFile();
        
        Logger.LogDebug("Bootloader - Sending Query command");
        writeFile.WriteStructure(new QueryDeviceCommand
        {
            WindowsReserved = 0x00,
            Command = 0x02 // Query Device Command
        });

        Logger.LogDebug("Bootloader - Reading Query response");
        var queryResult = readFile.ReadStructure<QueryResults>();

        // TakeWhile stops at the first End entry, so any entries after it are dropped; if there is
        // no End entry, every region is kept.
        _memoryRegions = queryResult.MemoryRegions
            .TakeWhile(r => r.Type != MemoryRegionType.End)
            .ToArray();

        // Pic24 gets two bytes per address and every other family gets one. ProgramMemoryRegion
        // uses this both to step addresses and to size the data it takes from the hex file.
        _bytesPerAddress = queryResult.DeviceFamily == DeviceFamilyType.Pic24 ? (byte)0x02 : (byte)0x01;
        _deviceFamily = queryResult.DeviceFamily;
        _bytesPerPacket = queryResult.BytesPerPacket;
        
        Logger.LogDebug("Bootloader - Query complete: Family={0}, BytesPerPacket={1}, Regions={2}",
            _deviceFamily, _bytesPerPacket, _memoryRegions.Length);
    }

    public override void Erase()
    {
        Logger.LogDebug("Bootloader - Erasing device");
        using (var writeFile = _hidDevice.GetWriteFile())
        {
            writeFile.WriteStructure(new EraseDeviceCommand
            {
                WindowsReserved = 0x00,
                Command = 0x04 // Erase Command
            });
        }
        // Blocks until the device replies to a follow-up query, so Erase returns only after the
        // device has answered.
        WaitForCommand();
        Logger.LogDebug("Bootloader - Erase complete");
    }

    public override void Program(HexFile hexFile, bool programConfigs = false)
    {
        OnProgressChanged(0, isIndeterminate: true);
        
        if (programConfigs)
        {
            var configRegions = _memoryRegions
                .Where(r => r.Type == MemoryRegionType.Config)
                .ToArray();
            var totalConfigSize = configRegions.Sum(x => x.Size);
            long configProgress = 0;
            
            foreach (var memoryRegion in configRegions)
            {
                ProgramMemoryRegion(hexFile, memoryRegion);
                configProgress += memoryRegion.Size;
                // Skips the division when the config regions total zero; for example, regions of
                // 0x100 and 0x300 report 25 and then 100.
                if (totalConfigSize > 0)
                    OnProgressChanged(Math.Round(100.0 * configProgress / totalConfigSize));
            }
        }
        
        // Progress restarts at zero here, so this percentage covers only the non-config pass.
        var nonConfigRegions = _memoryRegions
            .Where(r => r.Type != MemoryRegionType.Config)
            .ToArray();
        var totalSize = nonConfigRegions.Sum(x => x.Size);
        long progress = 0;
        
        foreach (var memoryRegion in nonConfigRegions)
        {
            ProgramMemoryRegion(hexFile, memoryRegion);
            progress += memoryRegion.Size;
            
            if (totalSize > 0)
                OnProgressChanged(Math.Round(100.0 * progress / totalSize));
        }
        
        OnProgressChanged(0, isIndeterminate: true);
        Logger.LogDebug("Bootloader - Programming complete");
    }

    public override void Reset()
    {
        Logger.LogDebug("Bootloader - Resetting device");
        using var writeFile = _hidDevice.GetWriteFile();
        
        writeFile.WriteStructure(new ResetDeviceCommand
        {
            WindowsReserved = 0x00,
            Command = 0x08 // Reset Command
        });
    }

    private void ProgramMemoryRegion(HexFile hexFile, MemoryRegion memoryRegion)
    {
        using var writeFile = _hidDevice.GetWriteFile();
        // Counts which byte of the current address is being filled; it is separate from the
        // device-wide _bytesPerAddress field.
        byte bytesPerAddress = 0x01;
        var doesNeedCommandComplete = false;
        
        var data = hexFile.GetMemoryRegion(memoryRegion.Address, memoryRegion.Size, this._bytesPerAddress);
        var dataIndex = 0;
        
        var address = memoryRegion.Address;
        var end = memoryRegion.Address + memoryRegion.Size;
        
        while (address < end)
        {
            var cmd = new ProgramDeviceCommand
            {
                WindowsReserved = 0x00,
                Command = 0x05, // Program Command
                Address = address,
                Data = new byte[0x3A]
            };

            var isDataSkippable = true;
            byte i = 0;
            for (; i < _bytesPerPacket; i++)
            {
                var b = data[dataIndex++];
                // Bytes fill the tail of the 0x3A-byte buffer. With 56 bytes per packet, byte i
                // goes to index i + 2.
                cmd.Data[i + (cmd.Data.Length - _bytesPerPacket)] = b;
                if (b != 0xFF)
                {
                    // A byte other than 0xFF makes the packet worth writing, except on
                    // two-byte-address devices when it is the second byte of an odd address.
                    if (_bytesPerAddress != 0x02 || address % 0x02 == 0x00 || bytesPerAddress != 0x02)
                    {
                        isDataSkippable = false;
                    }
                }

                // The address advances only after _bytesPerAddress bytes. On Pic24, four bytes
                // therefore move the address by 2.
                if (bytesPerAddress == _bytesPerAddress)
                {
                    address++;
                    bytesPerAddress = 0x01;
                }
                else
                {
                    bytesPerAddress++;
                }

                // The region ends partway through a packet. i++ counts the byte just stored, and
                // the loop then moves the i stored bytes so they end at the last buffer slot,
                // zeroing everything before them. For example, with 56 bytes per packet and i =
                // 10, bytes at 2..11 move to 48..57 and 0..47 become zero.
                if (address >= end)
                {
                    i++;
                    var len = cmd.Data.Length;
                    for (byte k = 0; k < len; k++)
                    {
                        cmd.Data[len - k - 1] = k < i ? cmd.Data[i + (len - _bytesPerPacket) - k - 1] : (byte)0;
                    }
                    break;
                }
            }
            // This is the number of bytes actually taken, which is smaller than _bytesPerPacket
            // only in the region's final packet.
            cmd.BytesPerPacket = i;

            // Packets judged all-0xFF are not written. Skipping one sets a flag, so a
            // ProgramComplete goes out before the next packet that is written.
            if (!isDataSkippable)
            {
                if (doesNeedCommandComplete)
                {
                    SendCommand(writeFile, new ProgramCompleteCommand
                    {
                        WindowsReserved = 0x00,
                        Command = 0x06 // ProgramComplete Command
                    });
                    doesNeedCommandComplete = false;
                }

                writeFile.WriteStructure(cmd);
            }
            else
            {
                doesNeedCommandComplete = true;
            }
        }
        
        // A ProgramComplete always closes the region, even when every packet was skipped.
        SendCommand(writeFile, new ProgramCompleteCommand
        {
            WindowsReserved = 0x00,
            Command = 0x06 // ProgramComplete Command
        });
    }
    
    private void SendCommand<T>(WinApiFile writeFile, T packet) where T : struct
    {
        writeFile.WriteStructure(packet);
    }
    
    private void WaitForCommand()
    {
        // The write handle is opened before the read handle, and the reply is read and discarded;
        // only its arrival matters.
        using var writeFile = _hidDevice.GetWriteFile();

        // Trigger a Get Query command to check prior command status
        writeFile.WriteStructure(new QueryDeviceCommand
        {
            WindowsReserved = 0x00,
            Command = 0x02 // GetQuery Command
        });

        using var readFile = _hidDevice.GetReadFile();
        readFile.ReadStructure<QueryResults>();
    }
}
