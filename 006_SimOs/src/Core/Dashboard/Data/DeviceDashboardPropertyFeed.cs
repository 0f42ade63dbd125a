/*
 * Holds the latest joystick, USB adapter, settings and UltraLink mode tables, and pushes every
 * change to each provider it has created. CreateProvider builds a provider of the requested kind,
 * optionally seeds it with the current context, and adds it to a list so later Set calls reach it.
 * One lock guards all fields and lists, so creation and updates run one at a time. A provider
 * created alongside a Set call therefore sees either the old context followed by the update, or
 * the new context directly. The lists only grow, and the two version counters rise on each
 * SetJoystick or SetDevice call so callers can detect a context change.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SimOs.Core.Dashboard.Data
{
    /// <summary>
    /// Thread-safe owner of the current device/controller hardware contexts and every
    /// dashboard provider created from those feeds.
    /// </summary>
    public sealed class DeviceDashboardPropertyFeed : IDashboardPropertyFeed
    {
        /// <summary>
        /// Guards every field below, including the provider lists during fan-out.
        /// </summary>
        private readonly Lock _gate = new();
        private readonly List<ControllerPropertyProvider> _controllers = [];
        private readonly List<DevicePropertyProvider> _devices = [];
        private readonly List<UltraLinkPropertyProvider> _ultraLinks = [];

        private IJoystickDevice? _joystick;
        private IUsbDeviceAdapter? _adapter;
        private DeviceSettings? _settings;
        /// <summary>
        /// One inner list per UltraLink mode; kept separately so they can be changed without
        /// replacing the settings.
        /// </summary>
        private IReadOnlyList<IReadOnlyList<string>>? _modeNames;
        private IReadOnlyList<IReadOnlyList<string>>? _modeValueLinks;
        /// <summary>
        /// Incremented on every set call, even when the same object is passed again.
        /// </summary>
        private int _joystickVersion;
        private int _deviceVersion;

        public int JoystickVersion
        {
            get
            {
                // Read under the lock so the value matches the most recent completed Set call.
                using (_gate.EnterScope())
                {
                    return _joystickVersion;
                }
            }
        }

        public int DeviceVersion
        {
            get
            {
                using (_gate.EnterScope())
                {
                    return _deviceVersion;
                }
            }
        }

        public IPropertyProvider CreateProvider(
            DashboardPropertyFeedKind kind,
            PropertyRegistry registry,
            bool applyCurrentContext)
        {
            ArgumentNullException.ThrowIfNull(registry);

            // The lock stays held through creation, seeding and registration, so no Set call can
            // slip in between.
            using var _ = _gate.EnterScope();
            switch (kind)
            {
                case DashboardPropertyFeedKind.Controller:
                    {
                        var provider = ControllerPropertyProvider.Create(registry);
                        // When false, the provider starts with no context until the next matching
                        // Set call reaches it.
                        if (applyCurrentContext)
                        {
                            provider.SetJoystick(_joystick);
                        }

                        _controllers.Add(provider);
                        return provider;
                    }

                case DashboardPropertyFeedKind.Device:
                    {
                        var provider = DevicePropertyProvider.Create(registry);
                        if (applyCurrentContext)
                        {
                            provider.SetDevice(_adapter, _settings);
                        }

                        _devices.Add(provider);
                        return provider;
                    }

                case DashboardPropertyFeedKind.UltraLink:
                    {
                        var provider = UltraLinkPropertyProvider.Create(registry);
                        if (applyCurrentContext)
                        {
                            provider.SetDevice(_adapter, _settings);
                            provider.SetModeNames(_modeNames);
                            provider.SetModeValueLinks(_modeValueLinks);
                        }

                        _ultraLinks.Add(provider);
                        return provider;
                    }

                default:
                    // Any value outside the three known kinds throws.
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }
        }

        public void SetJoystick(IJoystickDevice? joystick)
        {
            using var _ = _gate.EnterScope();
            _joystick = joystick;
            _joystickVersion++;

            foreach (ControllerPropertyProvider provider in _controllers)
            {
                provider.SetJoystick(joystick);
            }
        }

        public void SetDevice(IUsbDeviceAdapter? adapter, DeviceSettings? settings = null)
        {
            using var _ = _gate.EnterScope();
            // With null settings the earlier mode tables are kept and still pushed to UltraLink
            // providers below.
            if (settings is not null)
            {
                // Copies each inner list into a new one, so later edits to the settings
                // collections do not show through; two modes give a list of two copied lists.
                _modeNames = [.. settings.UltraLinkModeNames
                    .Select(names => (IReadOnlyList<string>)[.. names])];
                _modeValueLinks = [.. settings.UltraLinkModeValueLinks
                    .Select(links => (IReadOnlyList<string>)[.. links])];
            }

            // Adapter and settings are replaced together, even when settings is null.
            _adapter = adapter;
            _settings = settings;
            _deviceVersion++;

            foreach (DevicePropertyProvider provider in _devices)
            {
                provider.SetDevice(adapter, settings);
            }

            // UltraLink providers get the device plus both mode tables, in the same order
            // CreateProvider uses.
            foreach (UltraLinkPropertyProvider provider in _ultraLinks)
            {
                provider.SetDevice(adapter, settings);
                provider.SetModeNames(_modeNames);
                provider.SetModeValueLinks(_modeValueLinks);
            }
        }

        /// <summary>
        /// Stores the caller's list as given, without copying, and leaves DeviceVersion unchanged.
        /// </summary>
        public void SetUltraLinkModeValueLinks(IReadOnlyList<IReadOnlyList<string>>? modeValueLinks)
        {
            using var _ = _gate.EnterScope();
            _modeValueLinks = modeValueLinks;
            foreach (UltraLinkPropertyProvider provider in _ultraLinks)
            {
                provider.SetModeValueLinks(modeValueLinks);
            }
        }

        public void SetUltraLinkModeNames(IReadOnlyList<IReadOnlyList<string>>? modeNames)
        {
            using var _ = _gate.EnterScope();
            // Like SetUltraLinkModeValueLinks: the list is stored as given and no version changes.
            _modeNames = modeNames;
            foreach (UltraLinkPropertyProvider provider in _ultraLinks)
            {
                provider.SetModeNames(modeNames);
            }
        }
    }
}
