using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Cached split of a component's flat rules and bands into compiled conditional rules.
/// </summary>
/// <remarks>
/// The split is computed once per ComponentDefinition instance and reused for as long
/// as that instance is alive, so per-frame rendering does no fresh grouping allocation.
/// </remarks>
internal sealed class CompiledComponentRules
{
    /// <summary>
    /// Entries are keyed by definition instance and are collected along with it. If a definition's
    /// rules or bands are changed in place, the stale compiled set is still returned.
    /// </summary>
    private static readonly ConditionalWeakTable<ComponentDefinition, CompiledComponentRules> Cache = new();

    private CompiledComponentRules(IReadOnlyList<ConditionalRule> rules)
    {
        Rules = rules;
    }

    public IReadOnlyList<ConditionalRule> Rules { get; }

    /// <summary>
    /// Returns the compiled rule set for a component, compiling and caching it
    /// on first use.
    /// </summary>
    public static IReadOnlyList<ConditionalRule> For(ComponentDefinition component)
    {
        var compiled = Cache.GetValue(component, definition => new CompiledComponentRules(
            ConditionalRuleBandCompiler.Compile(definition.Rules, definition.Bands)));
        return compiled.Rules;
    }
}
