/*
 * Wraps one named memory map created by another process, opening it read-only on demand. It
 * exposes the two reads the snapshot reader needs: the sequence word at its computed offset and a
 * whole-buffer copy from offset zero. Both reads assume TryOpen has succeeded. Close only disposes
 * and nulls the handles, so after Dispose a later TryOpen opens the map again.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace SimOs.Core.GameTelemetry.Ams2
{
    internal sealed class Ams2SharedMemoryFileMapping : IAms2SharedMemorySource, IDisposable
    {
        private readonly string _mapName;
        private readonly int _size;
        private MemoryMappedFile? _map;
        private MemoryMappedViewAccessor? _view;

        public Ams2SharedMemoryFileMapping(string mapName, int size)
        {
            _mapName = mapName;
            _size = size;
        }

        public bool IsOpen => _view != null;

        public bool TryOpen()
        {
            if (IsOpen)
            {
                return true;
            }

            try
            {
                _map = MemoryMappedFile.OpenExisting(_mapName, MemoryMappedFileRights.Read);
                // The view length is the snapshot size passed to the constructor; if the map is
                // smaller, this call throws ArgumentOutOfRangeException, which is caught below.
                _view = _map.CreateViewAccessor(0, _size, MemoryMappedFileAccess.Read);
                return true;
            }
            catch (System.IO.FileNotFoundException)
            {
                Close();
                return false;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or ArgumentOutOfRangeException)
            {
                Close();
                return false;
            }
        }

        public uint ReadSequenceNumber()
        {
            return _view!.ReadUInt32(Ams2SharedMemoryReader.SequenceNumberOffset);
        }

        public void CopySnapshot(byte[] destination)
        {
            // Copies destination.Length bytes starting at the beginning of the map.
            _view!.ReadArray(0, destination, 0, destination.Length);
        }

        public void Dispose()
        {
            Close();
        }

        private void Close()
        {
            _view?.Dispose();
            _map?.Dispose();
            _view = null;
            _map = null;
        }
    }
}
