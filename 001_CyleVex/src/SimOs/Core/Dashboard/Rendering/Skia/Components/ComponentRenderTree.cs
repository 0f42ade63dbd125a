namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Tracks per-component render nodes across frames for stable node identity,
/// dirty detection, and cache management. One node per active component+container pair.
/// </summary>
public sealed class ComponentRenderTree : IDisposable
{
    private readonly Dictionary<long, ComponentRenderNode> _nodes = new();

    public ComponentRenderNode GetOrCreateNode(int containerSlot, int componentIndex)
    {
        // Slot in the upper 32 bits, index in the lower. The uint cast stops a negative index from
        // sign-extending over the slot, so (1, -1) gives 0x1_FFFFFFFF.
        long key = ((long)containerSlot << 32) | (uint)componentIndex;
        if (!_nodes.TryGetValue(key, out ComponentRenderNode? node))
        {
            node = new ComponentRenderNode();
            _nodes[key] = node;
        }
        return node;
    }

    /// <summary>
    /// Stale keys are gathered first because removing entries from a dictionary while enumerating
    /// its keys would throw. Removed nodes are disposed, so callers must not keep references to
    /// them.
    /// </summary>
    public void Reconcile(HashSet<long> validKeys)
    {
        List<long>? stale = null;
        foreach (long key in _nodes.Keys)
            if (!validKeys.Contains(key)) (stale ??= []).Add(key);
        if (stale != null)
            foreach (long key in stale)
                if (_nodes.Remove(key, out ComponentRenderNode? node))
                    node.Dispose();
    }

    /// <summary>
    /// Clears retained trace history on all nodes, forcing the next trace block
    /// to re-seed from the first incoming data slice.
    /// </summary>
    internal void ClearTraceHistories()
    {
        foreach (ComponentRenderNode node in _nodes.Values)
            node.ClearTraceHistory();
    }

    public void InvalidateAll()
    {
        foreach (ComponentRenderNode node in _nodes.Values)
            node.Invalidate();
    }

    /// <summary>
    /// Nodes are disposed before the map is cleared, so no cached image or picture outlives the
    /// tree.
    /// </summary>
    public void Dispose()
    {
        foreach (ComponentRenderNode node in _nodes.Values)
            node.Dispose();
        _nodes.Clear();
    }
}
