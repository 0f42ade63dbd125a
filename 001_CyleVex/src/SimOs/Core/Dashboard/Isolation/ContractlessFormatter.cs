using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Serializes a member whose type carries no MessagePack attributes by its public members, as the
/// contractless resolver does, whatever resolver the surrounding message uses.
/// </summary>
public sealed class ContractlessFormatter<T> : IMessagePackFormatter<T>
{
    public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
    {
        options = options.WithResolver(ContractlessStandardResolver.Instance);
        options.Resolver.GetFormatterWithVerify<T>().Serialize(ref writer, value, options);
    }

    public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        options = options.WithResolver(ContractlessStandardResolver.Instance);
        return options.Resolver.GetFormatterWithVerify<T>().Deserialize(ref reader, options);
    }
}
