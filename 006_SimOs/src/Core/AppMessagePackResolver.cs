/*
 * Supplies MessagePack formatters through a per-type cache: GetFormatter reads FormatterCache<T>,
 * whose static constructor asks the helper once per type. The helper returns null for every type,
 * so each cached Formatter stays null.
 */
using MessagePack;
using MessagePack.Formatters;
using System;

namespace SimOs.Core;

internal class AppMessagePackResolver : IFormatterResolver
{
    public static readonly IFormatterResolver Instance = new AppMessagePackResolver();

    /// <summary>
    /// Private, so Instance is the only object.
    /// </summary>
    private AppMessagePackResolver() { }

    public IMessagePackFormatter<T> GetFormatter<T>()
    {
        return FormatterCache<T>.Formatter;
    }

    private static class FormatterCache<T>
    {
        public static readonly IMessagePackFormatter<T> Formatter;

        /// <summary>
        /// Runs once per closed type T, so the lookup and cast happen only on first use.
        /// </summary>
        static FormatterCache()
        {
            object untyped = AppMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
            if (untyped is not null)
            {
                Formatter = (IMessagePackFormatter<T>)untyped;
            }
        }
    }

    private static class AppMessagePackResolverGetFormatterHelper
    {
        internal static object GetFormatter(Type t)
        {
            // No adapters registered; all types use default MessagePack handling
            return null;
        }
    }
}
