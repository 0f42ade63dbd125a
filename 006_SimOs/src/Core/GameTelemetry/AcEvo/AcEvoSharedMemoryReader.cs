/*
 * Polls three read-only shared memory maps opened by fixed names, copying each into a reused byte
 * buffer and unpacking it into its struct. TryConnect must succeed before TryRead returns data.
 * TryConnect opens all three maps or, on any failure, releases every handle it already opened, so
 * IsConnected stays false. TryRead spots a new frame by comparing the physics packetId with the
 * one from the previous successful read. Any read failure drops the connection, so the next
 * TryConnect starts again from scratch.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.AcEvo
{
    internal sealed class AcEvoSharedMemoryReader : IDisposable
    {
        private readonly string _physicsMapName;
        private readonly string _graphicsMapName;
        private readonly string _staticMapName;

        private MemoryMappedFile? _physicsMap;
        private MemoryMappedViewAccessor? _physicsView;
        private MemoryMappedFile? _graphicsMap;
        private MemoryMappedViewAccessor? _graphicsView;
        private MemoryMappedFile? _staticMap;
        private MemoryMappedViewAccessor? _staticView;
        /// <summary>
        /// Together with _hasReadFrame, this remembers the physics packetId of the last successful
        /// read, so TryRead can tell a fresh frame from a repeat.
        /// </summary>
        private int _lastPacketId;
        private bool _hasReadFrame;
        private bool _disposed;

        /// <summary>
        /// Each buffer is sized from its struct layout and reused on every read, so each read
        /// copies exactly one struct's worth of bytes per map.
        /// </summary>
        private readonly byte[] _physicsBuffer = new byte[AcEvoLayout.PhysicsSize];
        private readonly byte[] _graphicsBuffer = new byte[AcEvoLayout.GraphicsSize];
        private readonly byte[] _staticBuffer = new byte[AcEvoLayout.StaticSize];

        public AcEvoSharedMemoryReader()
            : this("Local\\acevo_pmf_physics", "Local\\acevo_pmf_graphics", "Local\\acevo_pmf_static")
        {
        }

        internal AcEvoSharedMemoryReader(string physicsMapName, string graphicsMapName, string staticMapName)
        {
            _physicsMapName = physicsMapName;
            _graphicsMapName = graphicsMapName;
            _staticMapName = staticMapName;
        }

        public bool IsConnected => _physicsView != null && _graphicsView != null && _staticView != null;

        /// <summary>
        /// Returns at once when all three views exist. Otherwise it opens physics, graphics and
        /// static in that order, and a missing map or access error at any step disposes whatever
        /// the earlier steps opened.
        /// </summary>
        public bool TryConnect()
        {
            if (IsConnected)
            {
                return true;
            }

            try
            {
                _physicsMap = MemoryMappedFile.OpenExisting(_physicsMapName, MemoryMappedFileRights.Read);
                _physicsView = _physicsMap.CreateViewAccessor(0, 4096, MemoryMappedFileAccess.Read);

                _graphicsMap = MemoryMappedFile.OpenExisting(_graphicsMapName, MemoryMappedFileRights.Read);
                _graphicsView = _graphicsMap.CreateViewAccessor(0, 8192, MemoryMappedFileAccess.Read);

                _staticMap = MemoryMappedFile.OpenExisting(_staticMapName, MemoryMappedFileRights.Read);
                _staticView = _staticMap.CreateViewAccessor(0, 2048, MemoryMappedFileAccess.Read);

                // A fresh connection has no previous packetId, so the next successful TryRead
                // always reports a new frame.
                _hasReadFrame = false;
                return true;
            }
            catch (FileNotFoundException)
            {
                DisconnectPartial();
                return false;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or ArgumentOutOfRangeException)
            {
                DisconnectPartial();
                return false;
            }
        }

        /// <summary>
        /// All outputs stay default and the method returns false when not connected or when a view
        /// read fails; in the failure case the connection is also dropped.
        /// </summary>
        public bool TryRead(out AcEvoPhysics physics, out AcEvoGraphics graphics, out AcEvoStatic staticData, out bool isNewFrame)
        {
            physics = default;
            graphics = default;
            staticData = default;
            isNewFrame = false;

            if (!IsConnected)
            {
                return false;
            }

            try
            {
                _physicsView!.ReadArray(0, _physicsBuffer, 0, _physicsBuffer.Length);
                _graphicsView!.ReadArray(0, _graphicsBuffer, 0, _graphicsBuffer.Length);
                _staticView!.ReadArray(0, _staticBuffer, 0, _staticBuffer.Length);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or IOException)
            {
                DisconnectPartial();
                return false;
            }

            physics = BytesToStruct<AcEvoPhysics>(_physicsBuffer);
            graphics = BytesToStruct<AcEvoGraphics>(_graphicsBuffer);
            staticData = BytesToStruct<AcEvoStatic>(_staticBuffer);

            // Example: three reads with packetId 7, 7 and 8 give isNewFrame true (first read),
            // then false, then true.
            isNewFrame = !_hasReadFrame || physics.packetId != _lastPacketId;
            _hasReadFrame = true;
            _lastPacketId = physics.packetId;
            return true;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            DisconnectPartial();
        }

        /// <summary>
        /// Pins the array so the garbage collector cannot move it while PtrToStructure reads from
        /// its address; the finally releases the pin even if marshalling throws.
        /// </summary>
        private static T BytesToStruct<T>(byte[] buffer) where T : struct
        {
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Works with any subset of handles open, because each dispose is null-conditional.
        /// Resetting _hasReadFrame makes the first read after a reconnect count as new.
        /// </summary>
        private void DisconnectPartial()
        {
            _physicsView?.Dispose();
            _physicsMap?.Dispose();
            _graphicsView?.Dispose();
            _graphicsMap?.Dispose();
            _staticView?.Dispose();
            _staticMap?.Dispose();

            _physicsView = null;
            _physicsMap = null;
            _graphicsView = null;
            _graphicsMap = null;
            _staticView = null;
            _staticMap = null;
            _hasReadFrame = false;
        }
    }
}
