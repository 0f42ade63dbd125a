using System.Linq.Expressions;
using System.Reflection;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Publishes every scalar <see cref="TelemetryData"/> property as "Telemetry.&lt;Name&gt;": numbers
/// and flags as numeric slots (true = 1), durations as seconds, text and enums as strings.
/// Callers register the returned metadata first, so the provider's slot i is entry i.
/// </summary>
public sealed class TelemetryPropertyProvider : IPropertyProvider
{
    private sealed record Accessor(PropertyInfo Property, Func<TelemetryData, double>? Numeric, Func<TelemetryData, string?>? Text);

    private static readonly Accessor[] Accessors = typeof(TelemetryData)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(static p => p.CanRead && p.GetIndexParameters().Length == 0)
        .Select(CreateAccessor)
        .OfType<Accessor>()
        .ToArray();

    private TelemetryData? _telemetry;

    private TelemetryPropertyProvider()
    {
    }

    public static (TelemetryPropertyProvider Provider, IReadOnlyList<PropertyMetadata> Registrations) Create()
    {
        var metadata = new PropertyMetadata[Accessors.Length];
        for (var i = 0; i < Accessors.Length; i++)
        {
            var property = Accessors[i].Property;
            DataBindingInfo.Registry.TryGetValue(property.Name, out var info);
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            metadata[i] = new PropertyMetadata
            {
                Name = PropertyRegistry.TelemetryNamespacePrefix + property.Name,
                Label = info?.Label ?? property.Name,
                ShortLabel = info?.ShortLabel ?? property.Name,
                Unit = info?.Unit,
                FormatString = info?.FormatString ?? (type == typeof(float) || type == typeof(double) ? "0.0" : "0"),
                Category = info?.Category.ToString() ?? "Telemetry",
                IsNumeric = Accessors[i].Numeric is not null,
                IsDuration = type == typeof(TimeSpan),
            };
        }

        return (new TelemetryPropertyProvider(), metadata);
    }

    public void SetTelemetry(TelemetryData telemetry)
    {
        _telemetry = telemetry;
    }

    public void Update(PropertyBag bag)
    {
        ArgumentNullException.ThrowIfNull(bag);
        if (_telemetry is not { } telemetry)
            return;

        for (var slot = 0; slot < Accessors.Length; slot++)
        {
            var accessor = Accessors[slot];
            if (accessor.Numeric is not null)
                bag.SetNumeric(slot, accessor.Numeric(telemetry));
            else
                bag.SetString(slot, accessor.Text!(telemetry));
        }
    }

    /// <summary>Null for types with no single value (arrays, sets, nested records).</summary>
    private static Accessor? CreateAccessor(PropertyInfo property)
    {
        var parameter = Expression.Parameter(typeof(TelemetryData));
        Expression value = Expression.Property(parameter, property);
        var type = property.PropertyType;
        var underlying = Nullable.GetUnderlyingType(type);
        if (type == typeof(string) || (underlying ?? type).IsEnum)
        {
            var text = Expression.Call(Expression.Convert(value, typeof(object)), typeof(object).GetMethod(nameof(ToString))!);
            var body = type.IsValueType && underlying is null
                ? (Expression)text
                : Expression.Condition(Expression.Equal(value, Expression.Constant(null, type)), Expression.Constant(null, typeof(string)), text);
            return new Accessor(property, null, Expression.Lambda<Func<TelemetryData, string?>>(body, parameter).Compile());
        }

        // A nullable number without a value reads as NaN, which formats as nothing.
        Expression? number = ToDouble(underlying is null ? value : Expression.Property(value, "Value"), underlying ?? type);
        if (number is null)
            return null;
        if (underlying is not null)
            number = Expression.Condition(Expression.Property(value, "HasValue"), number, Expression.Constant(double.NaN));
        return new Accessor(property, Expression.Lambda<Func<TelemetryData, double>>(number, parameter).Compile(), null);
    }

    private static Expression? ToDouble(Expression value, Type type)
    {
        if (type == typeof(bool))
            return Expression.Condition(value, Expression.Constant(1.0), Expression.Constant(0.0));
        if (type == typeof(TimeSpan))
            return Expression.Property(value, nameof(TimeSpan.TotalSeconds));
        return type.IsPrimitive || type == typeof(decimal) ? Expression.Convert(value, typeof(double)) : null;
    }
}
