/*
 * Copies the attached joystick's readings into numbered slots of a dashboard PropertyBag each time
 * Update runs. Slot indices are looked up by name once, in the constructor, and every write is
 * skipped when its slot is negative. SetJoystick only swaps the device reference, and Update reads
 * that reference once so a whole pass uses one device. With no joystick attached, only the
 * connected flag is written, as 0, and every other slot keeps its previous value in the bag.
 * Instances come from Create, and GetPropertyDefinitions returns the catalog's controller
 * metadata.
 */
using SimOs.Core.Devices.Core;
using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Data
{
    /// <summary>
    /// Pushes joystick input values into the dashboard <see cref="PropertyBag"/>.
    /// </summary>
    public sealed class ControllerPropertyProvider : IPropertyProvider
    {
        /// <summary>
        /// Bag indices resolved once from the registry; each is tested for &gt;= 0 before it is
        /// written.
        /// </summary>
        private readonly int _clutch1Slot;
        private readonly int _clutch2Slot;
        private readonly int _zAxisSlot;
        private readonly int _rotZAxisSlot;
        private readonly int _clutchModeSlot;
        private readonly int _masterClutchSlot;
        private readonly int _connectedSlot;
        private readonly int _buttonCountSlot;

        private IJoystickDevice? _joystick;

        private ControllerPropertyProvider(PropertyRegistry registry)
        {
            _clutch1Slot = registry.GetSlot("Controller.Clutch1");
            _clutch2Slot = registry.GetSlot("Controller.Clutch2");
            _zAxisSlot = registry.GetSlot("Controller.ZAxis");
            _rotZAxisSlot = registry.GetSlot("Controller.RotZAxis");
            _clutchModeSlot = registry.GetSlot("Controller.ClutchMode");
            _masterClutchSlot = registry.GetSlot("Controller.MasterClutch");
            _connectedSlot = registry.GetSlot("Controller.Connected");
            _buttonCountSlot = registry.GetSlot("Controller.ButtonCount");
        }

        /// <summary>Attaches or detaches the current joystick.</summary>
        public void SetJoystick(IJoystickDevice? joystick)
        {
            _joystick = joystick;
        }

        public void Update(PropertyBag bag)
        {
            // Read once into a local so a concurrent SetJoystick cannot change the device partway
            // through this pass.
            IJoystickDevice? joystick = _joystick;

            if (joystick is null)
            {
                if (_connectedSlot >= 0)
                {
                    bag.SetNumeric(_connectedSlot, 0);
                }

                return;
            }

            if (_connectedSlot >= 0)
            {
                // A connected device is written as 1 and a disconnected one as 0.
                bag.SetNumeric(_connectedSlot, joystick.Connected ? 1 : 0);
            }

            if (_clutch1Slot >= 0)
            {
                bag.SetNumeric(_clutch1Slot, joystick.Clutch1Percent);
            }

            if (_clutch2Slot >= 0)
            {
                bag.SetNumeric(_clutch2Slot, joystick.Clutch2Percent);
            }

            if (_zAxisSlot >= 0)
            {
                bag.SetNumeric(_zAxisSlot, joystick.ZPercent);
            }

            if (_rotZAxisSlot >= 0)
            {
                bag.SetNumeric(_rotZAxisSlot, joystick.RotZPercent);
            }

            if (_clutchModeSlot >= 0)
            {
                // Clutch mode goes into the bag as its ToString text, not as a number.
                bag.SetString(_clutchModeSlot, joystick.ClutchMode.ToString());
            }

            if (_masterClutchSlot >= 0)
            {
                bag.SetString(_masterClutchSlot, joystick.MasterClutch.ToString());
            }

            if (_buttonCountSlot >= 0)
            {
                bag.SetNumeric(_buttonCountSlot, joystick.ButtonCount);
            }
        }

        public static IReadOnlyList<PropertyMetadata> GetPropertyDefinitions()
        {
            return DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Controller);
        }

        public static ControllerPropertyProvider Create(PropertyRegistry registry)
        {
            return new ControllerPropertyProvider(registry);
        }
    }
}
