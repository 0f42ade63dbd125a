/*
 * Gives by-name access to one telemetry row. Values set through the indexer go into an ordinal
 * dictionary and take precedence. Any other name is looked up in the variable table, and its
 * descriptor decodes the value from the row bytes. The typed properties read through the indexer
 * and accept an int, float or double. They return 0 when a name is absent or holds any other type.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace SimOs.Core.GameTelemetry.IRacing
{
    public sealed class IRacingTelemetrySample
    {
        private readonly IRacingVariableTable? _table;
        private readonly byte[]? _row;
        private Dictionary<string, object?>? _explicitValues;

        public IRacingTelemetrySample()
        {
        }

        public IRacingTelemetrySample(IRacingVariableTable table, byte[]? row)
        {
            _table = table;
            _row = row;
        }

        /// <summary>
        /// The override dictionary is created on first set. A set value, even null, hides the row's
        /// value for that name.
        /// </summary>
        public object? this[string name]
        {
            get => TryGetValue(name, out var value) ? value : null;
            set => (_explicitValues ??= new Dictionary<string, object?>(StringComparer.Ordinal))[name] = value;
        }

        public TimeSpan SessionTimeSpan => TimeSpan.FromSeconds(GetDouble("SessionTime"));
        public int SessionNum => GetInt32(nameof(SessionNum));
        public float Speed => GetSingle(nameof(Speed));
        public float Rpm => GetSingle("RPM");
        public int Gear => GetInt32(nameof(Gear));
        public float Throttle => GetSingle(nameof(Throttle));
        public float Brake => GetSingle(nameof(Brake));
        public float Clutch => GetSingle(nameof(Clutch));
        public float SteeringWheelAngle => GetSingle(nameof(SteeringWheelAngle));

        /// <summary>
        /// This is true for a table name even when no row was supplied, so a true result does not
        /// mean TryGetValue will succeed.
        /// </summary>
        public bool ContainsKey(string name) =>
            _explicitValues?.ContainsKey(name) == true ||
            _table?.Contains(name) == true;

        public bool TryGetValue(string name, out object? value)
        {
            if (_explicitValues?.TryGetValue(name, out value) == true)
            {
                return true;
            }

            if (_table is not null && _row is not null && _table.TryGetDescriptor(name, out var descriptor))
            {
                value = descriptor.ReadValue(_row);
                // A descriptor that cannot decode its value, for example because its bytes run
                // past the end of the row, counts as not found.
                return value is not null;
            }

            value = null;
            return false;
        }

        private double GetDouble(string name, double defaultValue = 0) =>
            this[name] switch
            {
                double value => value,
                float value => value,
                int value => value,
                _ => defaultValue
            };

        private float GetSingle(string name, float defaultValue = 0) =>
            this[name] switch
            {
                float value => value,
                double value => (float)value,
                int value => value,
                _ => defaultValue
            };

        /// <summary>
        /// Float and double values are cast, which truncates toward zero, so 2.9 becomes 2 and -2.9
        /// becomes -2.
        /// </summary>
        private int GetInt32(string name, int defaultValue = 0) =>
            this[name] switch
            {
                int value => value,
                float value => (int)value,
                double value => (int)value,
                _ => defaultValue
            };
    }
}
