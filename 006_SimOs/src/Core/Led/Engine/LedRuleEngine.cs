/*
 * Evaluates an LED profile's conditional rules once per frame and composes their rendered effects
 * into one colour buffer. The frame starts with each group's base colour, then adds every enabled
 * rule in layer, priority and target-specificity order. A rule is drawn only if its condition
 * holds, any flag it maps is presented, its display window is open, and it wins its co-display
 * turn. Frame state is kept between calls and guarded by one lock: the frame counter, display
 * windows, flag presence, cached rule order and cached authoring. Entries for rules that were not
 * visited in a frame are pruned at its end. After the lock is released, callers receive a match
 * summary and, when someone subscribes, per-LED diagnostics.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SimOs.Core;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Engine;

/// <summary>
/// One engine per process keeps the per-rule windows and flag presence across frames. Previews that
/// must not disturb that state should work on a copy from CreateIsolated.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class LedRuleEngine
{
    /// <summary>
    /// Length of one co-display turn in milliseconds. Rules that share LEDs and allow co-display
    /// take turns, one rule per slice of wall-clock time.
    /// </summary>
    public const int DefaultCoDisplaySliceMs = 750;

    /// <summary>
    /// Called once for each displaying rule. CreateIsolated clones it only when it is the concrete
    /// LedEffectRenderer; any other implementation is shared by both engines.
    /// </summary>
    private readonly ILedEffectRenderer _renderer;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Optional. When it is present, each authored LED id must also resolve through it to the same
    /// hardware index, and its Version takes part in the authoring cache check.
    /// </summary>
    private readonly LedMapRegistry? _mapRegistry;
    private readonly ILogger<LedRuleEngine> _logger;

    // Presented-flag changes are logged at most once per second; the ones in between are counted.
    private int _suppressedPresentedFlagLogs;

    // Effect time is monotonic within the process.
    private long _effectClockStart;
    /// <summary>
    /// The largest elapsed effect time returned so far. GetClockEffectTime never hands out a
    /// smaller value.
    /// </summary>
    private TimeSpan _clockEffectTime;
    /// <summary>
    /// Incremented once per Apply. Display windows and flag states record the frame that last
    /// touched them, and PruneDisplayWindows drops any entry whose stamp is older.
    /// </summary>
    private long _frameNumber;
    /// <summary>
    /// Sorted rule arrays for the last profile rule list seen. They are rebuilt only when that
    /// list's element references change.
    /// </summary>
    private RuleOrder? _ruleOrder;
    /// <summary>
    /// The last published result, returned again as-is when the matched and unavailable ids are
    /// unchanged.
    /// </summary>
    private LedRuleEvaluationResult? _lastEvaluationResult;
    /// <summary>
    /// The scratch collections are cleared and refilled on every frame so that no per-frame
    /// allocation is needed. Published results copy them, so callers never see them change later.
    /// </summary>
    private List<string>? _matchedScratch;
    private List<ConditionalRule<ILedEffect>>? _displayingScratch;
    private Dictionary<string, LedRenderAuthoring>? _authoringScratch;
    /// <summary>
    /// The disabled-LED mask is handed out by RentDisabledMask and put back at the end of Apply
    /// through Interlocked.Exchange, so only one frame at a time holds the buffer.
    /// </summary>
    private bool[]? _disabledMaskScratch;
    /// <summary>
    /// Used as a set of rule ids whose render has failed, so each rule's failure is logged once.
    /// Entries are only added, never removed, in this class.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _failedRenderRuleIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by rule id, with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, DisplayWindow> _displayWindows = new(StringComparer.Ordinal);
    /// <summary>
    /// Flag presence for each flag-mapping rule, kept across frames so that presentation timing can
    /// continue from one frame to the next.
    /// </summary>
    private readonly Dictionary<string, FlagRuleState> _flagStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the frame counter, the scratch buffers, the display windows, the flag states, the
    /// effect clock and the presented-flag log throttle.
    /// </summary>
    private readonly Lock _frameStateLock = new();
    /// <summary>
    /// Keyed by rule id plus the presented flag name. The flag name is null for rules that do not
    /// map flags.
    /// </summary>
    private readonly ConcurrentDictionary<(string RuleId, string? FlagContext), AuthoringEntry> _authoringCache = new();
    /// <summary>
    /// Shared by every FlagPresence this engine creates. CreateIsolated clones it and rebinds the
    /// cloned presences to the clone.
    /// </summary>
    private FlagAppearances _flagAppearances = new();
    /// <summary>
    /// False only on isolated copies, so that previews do not add presented-flag log lines.
    /// </summary>
    private bool _logsPresentedFlags = true;
    /// <summary>
    /// Starts at MinValue, so the first presented-flag change is always logged.
    /// </summary>
    private DateTimeOffset _lastPresentedFlagLogAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Values below 1 are treated as 1 when the turns are computed.
    /// </summary>
    public int CoDisplaySliceMs { get; set; } = DefaultCoDisplaySliceMs;

    /// <summary>
    /// Creates an engine with its own renderer copy and a snapshot of the current frame state
    /// (display windows, flag presence and failed rules). The copy does not log presented-flag changes.
    /// </summary>
    public LedRuleEngine CreateIsolated(TimeProvider? timeProvider = null)
    {
        // Copies made here start with no cached rule order, authoring or last result. Those are
        // rebuilt lazily on the copy's first frame.
        var isolated = new LedRuleEngine(
            _renderer is LedEffectRenderer owned ? owned.CreateIsolated() : _renderer,
            timeProvider ?? _timeProvider,
            _mapRegistry,
            _logger)
        {
            CoDisplaySliceMs = CoDisplaySliceMs,
            _logsPresentedFlags = false,
        };

        // Holding the source's lock gives a consistent snapshot while Apply may be running on
        // another thread.
        lock (_frameStateLock)
        {
            isolated._frameNumber = _frameNumber;
            isolated._flagAppearances = _flagAppearances.Clone();
            // Copying the failed ids keeps the copy from logging again for rules the source has
            // already reported.
            foreach (string id in _failedRenderRuleIds.Keys)
            {
                isolated._failedRenderRuleIds.TryAdd(id, 0);
            }

            // Effect-clock timestamps are only comparable when both engines read the same time provider.
            if (ReferenceEquals(isolated._timeProvider, _timeProvider))
            {
                // When the time providers differ, the copy keeps the clock start its constructor
                // read from its own provider.
                isolated._effectClockStart = _effectClockStart;
                isolated._clockEffectTime = _clockEffectTime;
            }

            // Each window is deep-copied, so the two engines open and close windows independently.
            foreach (var (id, window) in _displayWindows)
            {
                isolated._displayWindows.Add(id, new DisplayWindow
                {
                    ShownAt = window.ShownAt,
                    HiddenAt = window.HiddenAt,
                    FrameNumber = window.FrameNumber,
                    Subject = window.Subject
                });
            }

            // Each presence is cloned against the copy's own appearances, so the copy's flag
            // timing cannot change the source's.
            foreach (var (id, state) in _flagStates)
            {
                isolated._flagStates.Add(id, new FlagRuleState
                {
                    Presence = state.Presence.Clone(isolated._flagAppearances),
                    FrameNumber = state.FrameNumber
                });
            }
        }
        return isolated;
    }

    /// <summary>
    /// Raised after every Apply, outside the lock.
    /// </summary>
    public event EventHandler<LedRuleEvaluationResult>? RulesEvaluated;
    /// <summary>
    /// Only subscribed listeners cause Apply to build contributions, owners, stale ids and waiting
    /// ids. With no subscriber those lists stay null.
    /// </summary>
    public event EventHandler<LedRuleFrameDiagnostics>? FrameDiagnosed;
    /// <summary>
    /// Set to the wall-clock time of the most recent Apply.
    /// </summary>
    public DateTimeOffset LastEvaluatedAt { get; private set; }
    public LedRuleEngine(
        ILedEffectRenderer renderer,
        TimeProvider? timeProvider = null,
        LedMapRegistry? mapRegistry = null,
        ILogger<LedRuleEngine>? logger = null)
    {
        _renderer = renderer;
        _logger = logger ?? NullLogger<LedRuleEngine>.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _mapRegistry = mapRegistry;
        // The effect clock counts from construction, so an engine's first frame sees an effect
        // time near zero.
        _effectClockStart = _timeProvider.GetTimestamp();
    }

    /// <summary>
    /// Evaluates one frame: the base state first, then every displaying rule in layer order, each
    /// rendered into <paramref name="layer"/> and mixed over <paramref name="output"/>.
    /// </summary>
    public void Apply(
        LedProfile profile,
        LedMap map,
        TelemetryData telemetry,
        PropertyBag? bag,
        PropertyRegistry? registry,
        RgbColor[] output,
        RgbColor[] layer,
        bool[] touched,
        bool expressModeOnly,
        TimeSpan? effectTime,
        LedPreviewInputState inputState,
        Action<LedRuleEvaluationResult>? onEvaluated = null)
    {
        // Wall-clock time drives display windows, flag presence and co-display slices. The effect
        // time drives animation, and a caller can pin it through effectTime, for example to
        // preview a frame.
        var now = _timeProvider.GetUtcNow();
        var time = effectTime ?? GetClockEffectTime();
        // LEDs beyond the profile's count, or beyond the output buffer, are never written. For
        // example, a 24-LED buffer used with a 20-LED profile gives a count of 20.
        int count = Math.Min(output.Length, map.ProfileLedCount);
        // The whole buffer is cleared, so any LED that no base state or rule paints stays at the
        // default colour.
        Array.Clear(output);
        LedRuleEvaluationResult result;
        LedRuleFrameDiagnostics? diagnostics = null;
        lock (_frameStateLock)
        {
            // Bumped first, so every stamp written during this frame matches the value that
            // PruneDisplayWindows compares against at the end.
            _frameNumber++;
            // The mask is sized to at least ProfileLedCount because TargetsOverlap indexes it
            // across the whole profile, not just the written count.
            var disabled = RentDisabledMask(Math.Max(count, map.ProfileLedCount));
            foreach (var cluster in map.Clusters)
            {
                foreach (var group in cluster.Groups ?? [])
                {
                    // Base states are looked up by "cluster.group". Groups with no entry keep the
                    // cleared colour.
                    if (!profile.BaseState.TryGetValue($"{cluster.Name}.{group.Name}", out var baseState) || baseState is null)
                    {
                        continue;
                    }
                    // The range is inclusive of LogicalEnd and clamped to 0 and count.
                    for (int i = Math.Max(0, group.LogicalStart); i <= group.LogicalEnd && i < count; i++)
                    {
                        // A disabled group's LEDs are only marked here. Every rule skips them, and
                        // the final pass forces them dark.
                        if (!baseState.IsEnabled)
                        {
                            disabled[i] = true;
                            continue;
                        }
                        int offset = i - group.LogicalStart;
                        // Per-LED colours are used in order from the group start. LEDs past the
                        // end of that list fall back to the group colour. Example: a group
                        // starting at 10 with two per-LED colours gives LEDs 10 and 11 their own
                        // colours, and LED 12 gets Color.
                        output[i] = offset < baseState.PerLedColors.Count ? baseState.PerLedColors[offset] : baseState.Color;
                    }
                }
            }

            var matched = _matchedScratch ??= [];
            matched.Clear();
            List<string>? unavailable = null;
            var displaying = _displayingScratch ??= [];
            displaying.Clear();
            var authoring = _authoringScratch ??= new Dictionary<string, LedRenderAuthoring>(StringComparer.Ordinal);
            authoring.Clear();
            Dictionary<string, (FlagType Flag, DateTimeOffset At)>? presentedFlags = null;
            List<string>? stale = null;
            foreach (var rule in GetOrderedRules(profile, expressModeOnly))
            {
                // Without current telemetry only rules that do not read it can be judged.
                if (inputState != LedPreviewInputState.Available
                    && rule.When is not SimpleCondition { Operator: ComparisonOp.Always })
                {
                    (unavailable ??= []).Add(rule.Id);
                    // Only Stale input is recorded separately, so diagnostics can tell old
                    // telemetry from missing telemetry. Both cases still count as unavailable.
                    if (inputState == LedPreviewInputState.Stale && FrameDiagnosed is not null)
                    {
                        (stale ??= []).Add(rule.Id);
                    }
                    continue;
                }

                bool active;
                try
                {
                    // A condition that throws one of the listed exception types makes the rule
                    // unavailable for this frame instead of aborting the frame. Other exception
                    // types still propagate.
                    active = EvaluateCondition(rule.When, telemetry, bag, registry);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException or FormatException)
                {
                    (unavailable ??= []).Add(rule.Id);
                    continue;
                }

                string? flag = null;
                // A flag-mapping rule whose condition holds counts as active only while some flag
                // is actually presented.
                if (active && rule.Then is FlagColorMapEffect flagMap)
                {
                    var presence = ResolveFlagPresence(rule, flagMap, telemetry, now);
                    active = presence.Presented != FlagType.None;
                    if (active)
                    {
                        flag = FlagColorMapRenderer.NameOf(presence.Presented);
                        (presentedFlags ??= new(StringComparer.Ordinal))[rule.Id] = (presence.Presented, presence.PresentedSince);
                    }
                }

                if (!active)
                {
                    continue;
                }

                // Matched is recorded before the window check, so a rule hidden by its display cap
                // still shows up as matched.
                matched.Add(rule.Id);
                // Only matched rules reach this check. That keeps their window and flag stamps
                // current, and a rule that stops matching for one frame loses its window and
                // starts fresh the next time it matches.
                if (!IsDisplayWindowOpen(rule, now, flag))
                {
                    continue;
                }

                displaying.Add(rule);
                // Authoring is null when the profile has no state for the rule that applies to
                // this map. The renderer and the mixing step then fall back to plain target
                // coverage at full weight.
                authoring[rule.Id] = ResolveAuthoring(profile, map, rule, flag)!;
            }

            List<string>? waiting = null;
            // Runs before rendering, because it removes rules from displaying that are waiting for
            // their co-display turn.
            SuppressCoDisplayOffTurns(profile, map, displaying, authoring, disabled, now, ref waiting);

            // Built only while someone listens for frame diagnostics: one entry per LED a rule
            // touches, in layer order.
            List<LedRuleContribution>? contributions = FrameDiagnosed is null ? null : [];
            // Likewise only while someone listens: the rule that last wrote each LED.
            string?[]? owners = contributions is null ? null : new string?[count];
            // Rules are drawn in sorted order, so a later rule's layer paints over an earlier one
            // on the same LED.
            foreach (var rule in displaying)
            {
                var ruleAuthoring = authoring[rule.Id];
                var flagName = PresentedFlagName(presentedFlags, rule.Id);
                // The layer and touched buffers are reused for every rule, so they are cleared
                // first; otherwise one rule's pixels would leak into the next.
                Array.Clear(layer);
                Array.Clear(touched);
                BlendInfo blend;
                try
                {
                    // The renderer fills layer and touched for this rule. The returned BlendInfo
                    // decides whether the layer replaces the output or is alpha-blended over it.
                    blend = _renderer.Render(rule.Then, new EffectRenderContext
                    {
                        Map = map,
                        Target = rule.Target,
                        Telemetry = telemetry,
                        Bag = bag,
                        Registry = registry,
                        TimeDelta = time,
                        Authoring = ruleAuthoring,
                        PresentedFlag = presentedFlags is not null && presentedFlags.TryGetValue(rule.Id, out var presented) ? presented.Flag : null,
                    }, layer, touched);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IndexOutOfRangeException or NullReferenceException)
                {
                    // A failing rule is logged once and skipped, so the other rules still render.
                    if (_failedRenderRuleIds.TryAdd(rule.Id, 0))
                    {
                        _logger.LogWarning(ex, "LED rule {RuleId} ({Flag}) failed to render", rule.Id, flagName);
                    }
                    // The LEDs it had touched before failing are listed as render failures.
                    for (int i = 0; i < count && i < touched.Length; i++)
                    {
                        if (touched[i])
                        {
                            contributions?.Add(new LedRuleContribution(rule.Id, i, layer[i], output[i], output[i], 0f, LedContributionReason.RenderFailed));
                        }
                    }
                    continue;
                }

                // The mix weight is 1 unless the rule's authored state uses Mix layering.
                float mix = ResolveMix(profile, rule.Id, ruleAuthoring);
                for (int i = 0; i < count && i < touched.Length; i++)
                {
                    if (!touched[i])
                    {
                        continue;
                    }
                    // Disabled groups and LEDs that the authoring excludes are skipped, but they
                    // are still recorded in diagnostics with the reason they were left untouched.
                    if (disabled[i] || (ruleAuthoring is not null && !ruleAuthoring.Includes(i)))
                    {
                        contributions?.Add(new LedRuleContribution(rule.Id, i, layer[i], output[i], output[i], 0f,
                            disabled[i] ? LedContributionReason.DisabledGroup : LedContributionReason.Excluded));
                        continue;
                    }
                    // When blending, the base alpha is multiplied by the per-LED intrinsic alpha
                    // if one covers this index. A non-blending render is fully opaque. Example: an
                    // Alpha of 0.8 and an intrinsic value of 0.5, at a mix of 0.5, give an alpha
                    // of 0.2.
                    float rawOpacity = blend.Blend
                        ? blend.Alpha * (blend.IntrinsicAlpha is { } perLed && i < perLed.Length ? perLed[i] : 1f)
                        : 1f;
                    float alpha = rawOpacity * mix;
                    var before = output[i];
                    // At full alpha the layer colour is copied directly. Below that it is blended,
                    // and an alpha of 0 leaves the colour unchanged.
                    output[i] = alpha >= 1f ? layer[i] : BlendColors(output[i], layer[i], alpha);
                    // Alpha 0 (a muted rule, an unpainted LED) leaves the LED unchanged, so it isn't owned.
                    if (owners is not null && alpha > 0f)
                    {
                        owners[i] = rule.Id;
                    }
                    // The reason separates a transparent render (raw opacity 0) from a rule that
                    // rendered but was muted by a mix of 0.
                    contributions?.Add(new LedRuleContribution(rule.Id, i, layer[i], before, output[i], alpha,
                        rawOpacity <= 0f ? LedContributionReason.Transparent
                            : alpha > 0f ? LedContributionReason.Applied : LedContributionReason.ZeroMix,
                        rawOpacity));
                }
            }

            // Guarantees that disabled LEDs end the frame dark, whatever was written to them.
            for (int i = 0; i < count; i++)
            {
                if (disabled[i])
                {
                    output[i] = default;
                }
            }

            // Returns the mask buffer so the next frame can rent it without allocating.
            Interlocked.Exchange(ref _disabledMaskScratch, disabled);
            // Drops windows and flag states that were not stamped this frame, that is, those of
            // rules that did not match.
            PruneDisplayWindows();
            LastEvaluatedAt = now;
            // Must follow the rule loop, because it snapshots the scratch lists that the next
            // frame will clear.
            result = BuildEvaluationResult(matched, unavailable);
            if (contributions is not null && owners is not null)
            {
                // Each LED's owning rule and the flag it presents; empty where no rule wrote it.
                diagnostics = new LedRuleFrameDiagnostics(
                    Array.AsReadOnly(Array.ConvertAll(owners, id => id ?? string.Empty)),
                    Array.AsReadOnly(Array.ConvertAll(owners, id => id is not null ? PresentedFlagName(presentedFlags, id) ?? string.Empty : string.Empty)))
                {
                    Colors = Array.AsReadOnly((RgbColor[])output.Clone()),
                    Contributions = contributions.AsReadOnly(),
                    MatchedRuleIds = result.MatchedRuleIds,
                    UnavailableRuleIds = result.UnavailableRuleIds,
                    StaleRuleIds = stale is null ? Array.Empty<string>() : stale.AsReadOnly(),
                    WaitingRuleIds = waiting is null ? Array.Empty<string>() : waiting.AsReadOnly(),
                    ProfileId = profile.Id,
                    MapId = map.Id ?? string.Empty,
                    EvaluatedAt = now,
                    EffectTime = time,
                };
            }
        }

        // Callbacks and events run after the lock is released, so handlers never run while the
        // frame state is locked.
        onEvaluated?.Invoke(result);
        RulesEvaluated?.Invoke(this, result);
        if (diagnostics is not null)
        {
            FrameDiagnosed?.Invoke(this, diagnostics);
        }
    }

    /// <summary>
    /// Order-sensitive, ordinal comparison. A null current list counts as empty, so an empty
    /// published list matches it.
    /// </summary>
    private static bool SameIds(IReadOnlyList<string> published, List<string>? current)
    {
        int count = current?.Count ?? 0;
        if (published.Count != count)
        {
            return false;
        }
        for (int i = 0; i < count; i++)
        {
            if (!string.Equals(published[i], current![i], StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Copies the list, because the scratch list it comes from is reused on the next frame.
    /// </summary>
    private static string[] SnapshotIds(List<string>? ids) =>
        ids is { Count: > 0 } ? ids.ToArray() : [];

    private bool[] RentDisabledMask(int count)
    {
        // Taking the buffer out of the field leaves null behind, so a concurrent renter allocates
        // its own buffer instead of sharing this one.
        var rented = Interlocked.Exchange(ref _disabledMaskScratch, null);
        if (rented is null || rented.Length < count)
        {
            return new bool[count];
        }
        // Only the first count entries are reset, which is all that the caller reads or writes.
        Array.Clear(rented, 0, count);
        return rented;
    }

    /// <summary>
    /// Rule order is a property of the profile, not the frame. Sorting it is an allocation and a
    /// comparison over every rule the profile carries, and nothing about it can change until the
    /// profile itself is replaced — which happens on a markedly longer timescale than a frame.
    /// </summary>
    private ConditionalRule<ILedEffect>[] GetOrderedRules(LedProfile profile, bool expressModeOnly)
    {
        var rules = profile.Rules;
        var cached = _ruleOrder;
        // The check compares rule object references at each position, so any replaced, added or
        // reordered rule rebuilds the order.
        if (cached is null || !cached.Matches(rules))
        {
            cached = RuleOrder.Build(rules);
            _ruleOrder = cached;
        }
        // Express mode uses the same sorted order with driving-alert rules left out.
        return expressModeOnly ? cached.Express : cached.All;
    }

    /// <summary>
    /// Reuse the previous result when the matched and unavailable ids are unchanged, so an
    /// unchanged frame allocates no new snapshot.
    /// </summary>
    private LedRuleEvaluationResult BuildEvaluationResult(List<string>? matchedIds, List<string>? unavailableIds)
    {
        // Reusing the object lets subscribers detect an unchanged frame by reference.
        var previous = _lastEvaluationResult;
        if (previous is not null && SameIds(previous.MatchedRuleIds, matchedIds) && SameIds(previous.UnavailableRuleIds, unavailableIds))
        {
            return previous;
        }

        var result = new LedRuleEvaluationResult(
            Array.AsReadOnly(SnapshotIds(matchedIds)),
            Array.AsReadOnly(SnapshotIds(unavailableIds)));
        _lastEvaluationResult = result;
        return result;
    }

    // Effect time never runs backwards: the latest elapsed value is kept under `_frameStateLock`.
    private TimeSpan GetClockEffectTime()
    {
        // The elapsed time is read outside the lock, and only the compare-and-store is guarded.
        var now = _timeProvider.GetTimestamp();
        var elapsed = _timeProvider.GetElapsedTime(_effectClockStart, now);
        lock (_frameStateLock)
        {
            // If a later reading came back smaller, for example on another thread, the larger
            // earlier value is kept.
            if (elapsed > _clockEffectTime)
            {
                _clockEffectTime = elapsed;
            }
            return _clockEffectTime;
        }
    }

    /// <summary>
    /// Returns whether the rule may be drawn now, under its display cap. The window opens when the
    /// rule is first seen, closes once the cap has elapsed, and may reopen after RedisplayAfterMs.
    /// </summary>
    private bool IsDisplayWindowOpen(ConditionalRule<ILedEffect> rule, DateTimeOffset now, string? flag)
    {
        // A rule with no cap, or a cap of zero or less, is always shown, and no window is kept for
        // it.
        var (maxDisplayMs, subject) = ResolveDisplayCap(rule, flag);
        if (maxDisplayMs is not > 0)
        {
            return true;
        }

        if (!_displayWindows.TryGetValue(rule.Id, out var window))
        {
            window = new DisplayWindow { ShownAt = now, Subject = subject };
            _displayWindows[rule.Id] = window;
        }
        else if (!string.Equals(window.Subject, subject, StringComparison.Ordinal))
        {
            // A flag rule switching to a different flag restarts the full display time for the new
            // flag.
            window.ShownAt = now;
            window.HiddenAt = null;
            window.Subject = subject;
        }
        // The stamp keeps this window alive through PruneDisplayWindows at the end of the frame.
        window.FrameNumber = _frameNumber;

        if (window.HiddenAt is { } hiddenAt)
        {
            // A hidden rule reappears only once RedisplayAfterMs has passed since it was hidden.
            // Without that setting it stays hidden until it stops matching and its window is
            // pruned.
            if (rule.RedisplayAfterMs is > 0
                && (now - hiddenAt).TotalMilliseconds >= rule.RedisplayAfterMs.Value)
            {
                window.ShownAt = now;
                window.HiddenAt = null;
                return true;
            }
            return false;
        }

        // Example: with MaxDisplayMs of 3000, the rule shows for 3 s and is then hidden. With
        // RedisplayAfterMs of 5000 it shows again 8 s after it first appeared.
        if ((now - window.ShownAt).TotalMilliseconds >= maxDisplayMs.Value)
        {
            window.HiddenAt = now;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the cap and the subject that the display window tracks. The subject is the presented
    /// flag name, or null for a rule that does not map flags.
    /// </summary>
    private static (int? MaxDisplayMs, string? Subject) ResolveDisplayCap(ConditionalRule<ILedEffect> rule, string? flag)
    {
        if (rule.Then is not FlagColorMapEffect flagMap)
        {
            return (rule.MaxDisplayMs, null);
        }

        // A flag that persists as state stays shown for as long as it is raised.
        if (flag is not null && FlagVisualCatalog.All.Any(config => config.PersistsAsState && config.Name == flag))
        {
            return (null, flag);
        }

        // A per-flag presentation cap takes precedence over the rule's own cap.
        return (FlagColorMapRenderer.ResolvePresentation(flagMap, flag)?.MaxDisplayMs ?? rule.MaxDisplayMs, flag);
    }

    private FlagPresence ResolveFlagPresence(
        ConditionalRule<ILedEffect> rule,
        FlagColorMapEffect flagMap,
        TelemetryData telemetry,
        DateTimeOffset now)
    {
        // Presence state is created lazily for each rule and reused across frames, so flag timing
        // carries over between frames.
        if (!_flagStates.TryGetValue(rule.Id, out var state))
        {
            state = new FlagRuleState { Presence = new FlagPresence(_flagAppearances) };
            _flagStates[rule.Id] = state;
        }
        state.FrameNumber = _frameNumber;

        var previous = state.Presence.Presented;
        // FlagPresence receives two callbacks. One gives each flag type's display duration: the
        // presentation's cap if it is positive, else the rule's, else none. The other reports
        // whether this effect maps that flag at all.
        state.Presence.Resolve(
            telemetry,
            now,
            type =>
            {
                int? maxDisplayMs = FlagColorMapRenderer.ResolvePresentation(flagMap, FlagColorMapRenderer.NameOf(type))?.MaxDisplayMs;
                maxDisplayMs = maxDisplayMs is > 0 ? maxDisplayMs : rule.MaxDisplayMs;
                if (maxDisplayMs is not > 0)
                {
                    return null;
                }
                return TimeSpan.FromMilliseconds(maxDisplayMs.Value);
            },
            type =>
            {
                var name = FlagColorMapRenderer.NameOf(type);
                // A flag counts as mapped when it has a colour entry or a presentation entry under
                // its name.
                return name is not null
                    && (flagMap.FlagColors.ContainsKey(name) || (flagMap.FlagPresentations?.ContainsKey(name) ?? false));
            });

        // Only a change in the presented flag is logged.
        if (state.Presence.Presented != previous)
        {
            LogPresentedFlagChange(rule.Id, previous, state.Presence.Presented, telemetry, now);
        }
        return state.Presence;
    }

    private void LogPresentedFlagChange(
        string ruleId,
        FlagType previous,
        FlagType presented,
        TelemetryData telemetry,
        DateTimeOffset now)
    {
        if (!_logsPresentedFlags)
        {
            return;
        }
        // Changes within one second of the last logged line are only counted. The count is
        // included in the next logged line and then reset.
        if (now - _lastPresentedFlagLogAt < TimeSpan.FromSeconds(1))
        {
            _suppressedPresentedFlagLogs++;
            return;
        }

        _logger.LogInformation(
            "[LED flags] Rule {RuleId} presents {Flag} (was {Previous}; sim {SimId}; raised green={Green} yellow={Yellow} blue={Blue} white={White} red={Red} checkered={Checkered}; {Skipped} change(s) not logged)",
            ruleId,
            presented,
            previous,
            telemetry.SimId,
            telemetry.FlagGreen,
            telemetry.FlagYellow,
            telemetry.FlagBlue,
            telemetry.FlagWhite,
            telemetry.FlagRed,
            telemetry.FlagCheckered,
            _suppressedPresentedFlagLogs);
        _lastPresentedFlagLogAt = now;
        _suppressedPresentedFlagLogs = 0;
    }

    /// <summary>
    /// Returns null when the rule presented no flag this frame.
    /// </summary>
    private static string? PresentedFlagName(
        Dictionary<string, (FlagType Flag, DateTimeOffset At)>? presentedFlags,
        string ruleId)
    {
        if (presentedFlags is null || !presentedFlags.TryGetValue(ruleId, out var entry))
        {
            return null;
        }
        return FlagColorMapRenderer.NameOf(entry.Flag);
    }

    private void ForgetRuleState(string ruleId)
    {
        _displayWindows.Remove(ruleId);
        _flagStates.Remove(ruleId);
    }

    /// <summary>
    /// Removing entries while enumerating is allowed for Dictionary on current .NET. Only entries
    /// whose stamp differs from the current frame are removed.
    /// </summary>
    private void PruneDisplayWindows()
    {
        foreach (var (id, window) in _displayWindows)
        {
            if (window.FrameNumber != _frameNumber)
            {
                _displayWindows.Remove(id);
            }
        }
        foreach (var (id, state) in _flagStates)
        {
            if (state.FrameNumber != _frameNumber)
            {
                _flagStates.Remove(id);
            }
        }
    }

    /// <summary>
    /// Rules that allow co-display and share visible LEDs take turns. In each time slice one member
    /// of each overlapping group is drawn, and the others are removed from displaying.
    /// </summary>
    private void SuppressCoDisplayOffTurns(
        LedProfile profile,
        LedMap map,
        List<ConditionalRule<ILedEffect>> displaying,
        IReadOnlyDictionary<string, LedRenderAuthoring> authoring,
        bool[] disabledMask,
        DateTimeOffset now,
        ref List<string>? waiting)
    {
        List<int>? coDisplaying = null;
        for (int i = 0; i < displaying.Count; i++)
        {
            if (displaying[i].AllowCoDisplay)
            {
                (coDisplaying ??= []).Add(i);
            }
        }
        // A single co-displaying rule has no one to share with.
        if (coDisplaying is null || coDisplaying.Count <= 1)
        {
            return;
        }

        // Group ids are indexed by position in coDisplaying and computed once, before any removal.
        var groups = BuildOverlapGroups(profile, map, displaying, coDisplaying, authoring, disabledMask);
        int sliceMs = Math.Max(1, CoDisplaySliceMs);
        // Slice number since the DateTimeOffset epoch. Example: with 750 ms slices, each group
        // changes leader every 750 ms of wall-clock time.
        long slice = now.Ticks / (TimeSpan.TicksPerMillisecond * sliceMs);

        // The walk runs backwards, so RemoveAt on a later displaying index cannot shift the
        // earlier indices that are still to be checked.
        for (int i = coDisplaying.Count - 1; i >= 0; i--)
        {
            // positionInGroup counts group members that come before this one in displaying, which
            // is draw order.
            int groupSize = 0, positionInGroup = 0;
            for (int j = 0; j < coDisplaying.Count; j++)
            {
                if (groups[j] != groups[i])
                {
                    continue;
                }
                if (j < i)
                {
                    positionInGroup++;
                }
                groupSize++;
            }
            if (groupSize <= 1)
            {
                continue;
            }
            // Example: three rules in one group at slice 7 gives leader 7 % 3 = 1, so only the
            // middle rule is drawn.
            long leader = slice % groupSize;
            if (leader != positionInGroup)
            {
                // The rule waits for its turn; while someone listens for frame diagnostics it is
                // listed so they can tell it from one that is not active.
                if (FrameDiagnosed is not null)
                {
                    (waiting ??= []).Add(displaying[coDisplaying[i]].Id);
                }
                displaying.RemoveAt(coDisplaying[i]);
            }
        }
    }

    /// <summary>
    /// Partitions the co-displaying rules into connected groups of rules that share visible LEDs,
    /// using union-find. The result maps each peer position to a root id, and equal ids mean the
    /// same group.
    /// </summary>
    private static int[] BuildOverlapGroups(
        LedProfile profile,
        LedMap map,
        List<ConditionalRule<ILedEffect>> displaying,
        List<int> peers,
        IReadOnlyDictionary<string, LedRenderAuthoring> authoring,
        bool[] disabledMask)
    {
        var parent = new int[peers.Count];
        for (int i = 0; i < parent.Length; i++)
        {
            parent[i] = i;
        }
        // Find with path halving, which shortens the chains as it walks them.
        int Root(int index)
        {
            while (parent[index] != index)
            {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }
            return index;
        }
        // All pairs are compared, so overlap is transitive. If A overlaps B and B overlaps C, all
        // three take turns even when A and C share no LED.
        for (int i = 0; i < peers.Count; i++)
        {
            for (int j = i + 1; j < peers.Count; j++)
            {
                var first = displaying[peers[i]];
                var second = displaying[peers[j]];

                // A rule rendering at zero weight contributes nothing visible, so it cannot hold the
                // others hidden.
                if (ResolveMix(profile, first.Id, authoring[first.Id]) <= 0
                    || ResolveMix(profile, second.Id, authoring[second.Id]) <= 0)
                {
                    continue;
                }
                // Each rule's coverage is its authoring's inclusion when it has authoring, and its
                // plain target coverage otherwise.
                if (TargetsOverlap(map, first, authoring[first.Id], second, authoring[second.Id], disabledMask))
                {
                    // Merges the two sets by attaching one root under the other.
                    int a = Root(i), b = Root(j);
                    if (a != b)
                    {
                        parent[b] = a;
                    }
                }
            }
        }
        // Roots are resolved again after all merges, so every member reports its final root.
        var groups = new int[peers.Count];
        for (int i = 0; i < peers.Count; i++)
        {
            groups[i] = Root(i);
        }
        return groups;
    }

    /// <summary>
    /// Whether two rules reach a common LED that is not disabled.
    /// </summary>
    private static bool TargetsOverlap(
        LedMap map,
        ConditionalRule<ILedEffect> first,
        LedRenderAuthoring? firstAuthoring,
        ConditionalRule<ILedEffect> second,
        LedRenderAuthoring? secondAuthoring,
        bool[]? disabledMask)
    {
        var firstCoverage = ResolveTargetCoverage(map, first);
        var secondCoverage = ResolveTargetCoverage(map, second);
        // Scans only up to ProfileLedCount, which is why Apply sizes the mask to at least that
        // length.
        for (int i = 0; i < map.ProfileLedCount; i++)
        {
            if (disabledMask is not null && disabledMask[i])
            {
                continue;
            }
            if ((firstAuthoring?.Includes(i) ?? firstCoverage[i])
                && (secondAuthoring?.Includes(i) ?? secondCoverage[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The explicit symbol and colour choices are evaluation input, exactly like the rule target.
    /// Keeping that input immutable on the frame lets the renderer reason about "lit" and "present"
    /// without knowing where the saved rule came from or how the editor stored it.
    /// </summary>
    private LedRenderAuthoring? ResolveAuthoring(LedProfile profile, LedMap map,
        ConditionalRule<ILedEffect> rule, string? flag)
    {
        // Authoring applies only when the profile has a state for the rule that is applicable to
        // the current map id. Otherwise the rule renders with its plain target.
        if (profile.RuleAuthoringStates is null ||
            !profile.RuleAuthoringStates.TryGetValue(rule.Id, out var state) ||
            state is null || !LedRuleAuthoringStateEditor.IsApplicableToMap(state, map.Id))
        {
            return null;
        }
        // A flag presentation with its own applicable state replaces the rule's state for that flag;
        // the rule's own state still supplies the map id used to resolve LED identities.
        var assignmentState = state;
        // Only flag-mapping rules look up a per-flag presentation state.
        if (rule.Then is FlagColorMapEffect &&
            flag is not null &&
            state.Presentations.TryGetValue(flag, out var presentation) &&
            LedRuleAuthoringStateEditor.IsApplicableToMap(presentation, map.Id))
        {
            state = presentation;
        }

        // The result only changes with the rule, its states, the map or the registry, so it is
        // cached per rule and flag.
        long registryVersion = _mapRegistry?.Version ?? 0L;
        // Rules that do not map flags always use a null flag in the key, so all their frames share
        // one entry.
        var key = (rule.Id, rule.Then is FlagColorMapEffect ? flag : null);
        if (_authoringCache.TryGetValue(key, out var cached) &&
            cached.Matches(rule, state, assignmentState, map, profile.WheelKey, registryVersion))
        {
            return cached.Authoring;
        }

        // Starts from the target coverage. Authored choices below can only change the LEDs whose
        // ids resolve.
        var included = ResolveTargetCoverage(map, rule);
        var unresolved = new bool[included.Length];
        var withoutContribution = new bool[included.Length];
        var assignments = new LedColorAssignment[included.Length];
        var ledIdsByIndex = new string?[included.Length];

        // The active bank, together with the LED ids named in any phase, decides which LEDs carry
        // authored choices.
        var bank = LedRuleAuthoringStateEditor.ActiveBank(state);
        var phaseLedIds = new HashSet<string>(StringComparer.Ordinal);
        LedEffectModeSettings? contributingMode = null;
        // The phases come from the Custom or Automatic settings of the active effect, depending on
        // the authoring mode.
        if (state.ActiveEffectKey is not null &&
            state.EffectSettings.TryGetValue(state.ActiveEffectKey, out var active))
        {
            contributingMode = state.ActiveMode == LedAuthoringMode.Custom ? active.Custom : active.Automatic;
            foreach (var phase in contributingMode.Phases)
            {
                phaseLedIds.UnionWith(phase.Assignments.Keys);
            }
        }

        // Pulse is recognised by key, case-insensitively, and only counts when it has at least two
        // phases.
        bool isPulse = string.Equals(state.ActiveEffectKey, "Pulse", StringComparison.OrdinalIgnoreCase)
            && contributingMode?.Phases is { Count: >= 2 };

        // Each LED id must resolve to the same hardware index through the map and, when present,
        // the registry. An unknown, missing, conflicting, or mismatched identifier remains unresolved.
        var unresolvedIds = new HashSet<string>(StringComparer.Ordinal);
        // Walks every id-bearing LED in the map, pairing ids and indices by position up to the
        // shorter array.
        foreach (var cluster in map.Clusters)
            foreach (var group in cluster.Groups)
            {
                for (int li = 0; li < group.LedIds.Length && li < group.Indices.Length; li++)
                {
                    var id = group.LedIds[li];
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }
                    // Outside Pulse, an id that the bank and the phases never mention keeps its
                    // target coverage and stays out of the identity checks.
                    if (!isPulse
                        && !bank.Coverage.ContainsKey(id)
                        && !bank.Assignments.ContainsKey(id)
                        && !phaseLedIds.Contains(id))
                    {
                        continue;
                    }

                    // The id is resolved against the map recorded on the rule's own state, not a
                    // flag presentation's, so a swapped-in state cannot change LED identity.
                    var identity = LedMapIdentityResolver.Resolve(map, assignmentState.MapId, id);
                    var registryIdentity = _mapRegistry is null
                        ? identity
                        : _mapRegistry.ResolveLed(profile.WheelKey, assignmentState.MapId, id);
                    // Any failed status, an out-of-range logical index, or a map and registry
                    // disagreement on the hardware index makes the id unresolved.
                    if (identity.Status != LedIdentityResolutionStatus.Resolved ||
                        identity.LogicalIndex < 0 ||
                        identity.LogicalIndex >= included.Length ||
                        registryIdentity.Status != LedIdentityResolutionStatus.Resolved ||
                        registryIdentity.HardwareIndex != identity.HardwareIndex)
                    {
                        unresolvedIds.Add(id);
                        continue;
                    }

                    var index = identity.LogicalIndex;
                    // This is the shipped LED id, not an assumption that group LED order is its
                    // stable identity.
                    ledIdsByIndex[index] = id;
                    // The authored inclusion is applied with the target coverage as its default.
                    included[index] = LedRuleAuthoringStateEditor.IsIncluded(state, id, included[index]);
                    assignments[index] = LedRuleAuthoringStateEditor.EffectiveAssignment(state, id);
                    // An LED that is included but that no phase colours is dropped, and it is
                    // flagged separately so it can be told apart from an excluded LED.
                    if (included[index] && !HasContributingPhase(state, id, contributingMode))
                    {
                        included[index] = false;
                        withoutContribution[index] = true;
                    }
                }
            }

        // For Pulse, a covered LED without a known id stays lit only if some phase contributes to it.
        if (isPulse)
        {
            // Only LEDs without a resolved id are checked here; LEDs with an id were handled in
            // the loop above.
            for (int i = 0; i < included.Length; i++)
            {
                if (included[i] && ledIdsByIndex[i] is null && !HasContributingPhase(state, null, contributingMode))
                {
                    included[i] = false;
                }
            }
        }

        // LEDs whose id did not resolve are masked out and marked unresolved wherever the map places them.
        if (unresolvedIds.Count > 0)
        {
            // Masking runs after the per-id pass, so an unresolved id overrides any inclusion set
            // above for another id that shares its hardware index.
            MaskUnresolvedEntries(map, unresolvedIds, included, unresolved);
        }

        var result = new LedRenderAuthoring(included, unresolved, withoutContribution, assignments, ledIdsByIndex, state);
        // The entry stores the exact references it was built from. Any replaced rule, state or
        // cluster list, or a changed map id, wheel key or registry version, forces a rebuild.
        _authoringCache[key] = new AuthoringEntry(rule, state, assignmentState, map, profile.WheelKey, registryVersion, result);
        return result;
    }

    /// <summary>
    /// Reports whether an LED receives any visible colour from the active mode. A null ledId stands
    /// for a covered LED with no known id.
    /// </summary>
    private static bool HasContributingPhase(
        LedRuleAuthoringState state,
        string? ledId,
        LedEffectModeSettings? mode)
    {
        bool isPulse = string.Equals(state.ActiveEffectKey, "Pulse", StringComparison.OrdinalIgnoreCase);
        // Without usable phases (none, or Pulse with fewer than two), an LED with an id counts
        // when its effective assignment is not Transparent. An LED without an id always counts.
        if (mode is not { Phases.Count: > 0 } ||
            (isPulse && mode.Phases.Count < 2))
        {
            return ledId is null
                || LedRuleAuthoringStateEditor.EffectiveAssignment(state, ledId).Kind != LedColorAssignmentKind.Transparent;
        }

        var bank = LedRuleAuthoringStateEditor.ActiveBank(state);
        bank.Assignments.TryGetValue(ledId ?? string.Empty, out var baseline);
        // The first phase that gives the LED a non-transparent colour makes it count. Phases that
        // leave it transparent are skipped.
        foreach (var phase in mode.Phases)
        {
            var kind = ledId is null
                ? LedColorAssignmentKind.EffectColor
                : LedRuleAuthoringStateEditor.EffectiveAssignment(state, ledId, phase.Id).Kind;
            if (kind == LedColorAssignmentKind.Transparent)
            {
                continue;
            }

            // A transparent Pulse phase, or a base phase that pulses from an excluded colour, only
            // contributes where it assigns this LED a colour at least as recent as the bank's own.
            if (isPulse &&
                (phase.GeneratedVariant == "Transparent" ||
                 (phase.GeneratedVariant == "Base" && mode.PulseFrom?.Kind == LedColorAssignmentKind.Transparent)))
            {
                // The phase counts only if it gives this LED its own or the effect's colour whose
                // revision is not older than the bank's baseline.
                if (ledId is null ||
                    !phase.Assignments.TryGetValue(ledId, out var genAssignment) ||
                    (genAssignment.Kind != LedColorAssignmentKind.Color && genAssignment.Kind != LedColorAssignmentKind.EffectColor) ||
                    (baseline is not null && genAssignment.Revision < baseline.Revision))
                    continue;
                return true;
            }

            // An ordinary phase with a non-transparent assignment is enough. Example: in a Pulse
            // whose Transparent-variant phase assigns Color at revision 3 while the bank's
            // baseline is at revision 5, that phase is skipped.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Masks out every LED that shares a hardware index with an unresolved id and marks it unresolved.
    /// </summary>
    private static void MaskUnresolvedEntries(
        LedMap map,
        HashSet<string> unresolvedIds,
        bool[] included,
        bool[] unresolved)
    {
        // The first pass collects the hardware indices of unresolved ids. The second masks every
        // logical LED that maps to one of them, including LEDs listed under a different id or
        // group.
        var unresolvedIndices = new HashSet<int>();
        foreach (var group in map.GetAllGroups())
        {
            for (int i = 0; i < group.Indices.Length; i++)
            {
                if (i < group.LedIds.Length)
                {
                    var id = group.LedIds[i];
                    if (id is not null && unresolvedIds.Contains(id))
                    {
                        unresolvedIndices.Add(group.Indices[i]);
                    }
                }
            }
        }

        foreach (var group in map.GetAllGroups())
        {
            for (int i = 0; i < group.Indices.Length; i++)
            {
                if (unresolvedIndices.Contains(group.Indices[i]))
                {
                    // The logical position is the group's LogicalStart plus the entry's offset
                    // within the group.
                    included[group.LogicalStart + i] = false;
                    unresolved[group.LogicalStart + i] = true;
                }
            }
        }
    }

    /// <summary>
    /// Returns a fresh per-LED array of the LEDs a rule's target reaches. Ranges are inclusive and
    /// clamped to the profile's LED count.
    /// </summary>
    private static bool[] ResolveTargetCoverage(LedMap map, ConditionalRule<ILedEffect> rule)
    {
        var touched = new bool[map.ProfileLedCount];
        foreach (var (start, end) in SimOs.Core.Led.Effects.Rendering.TargetResolver.Resolve(map, rule.Target))
        {
            for (int i = Math.Max(0, start); i <= end && i < touched.Length; i++)
                touched[i] = true;
        }

        // When SliProtectedGroups reports the rule's source and target as shielded, its protected
        // LEDs are removed from the coverage.
        if (SimOs.Core.Led.Profiles.Defaults.SliProtectedGroups.IsShieldedFrom(rule.Source, rule.Target))
        {
            SimOs.Core.Led.Profiles.Defaults.SliProtectedGroups.ExcludeProtectedLeds(map, touched);
        }
        return touched;
    }

    /// <summary>Per-rule additive weight, read from the authored state's <c>Layering</c> property.
    /// Missing authoring or a non-additive rule keeps full weight.</summary>
    private static float ResolveMix(LedProfile profile, string ruleId, LedRenderAuthoring? authoring)
    {
        // Partial weight applies only when the rule has resolved authoring and its state's
        // Layering mode is Mix.
        if (authoring is null
            || profile.RuleAuthoringStates is null
            || !profile.RuleAuthoringStates.TryGetValue(ruleId, out var state)
            || state is null
            || state.Layering?.Mode != LedRuleLayeringMode.Mix)
        {
            return 1f;
        }
        // Out-of-range percentages are clamped. Example: 40 gives 0.4, and 150 gives 1.0.
        int percent = Math.Clamp(state.Layering.MixPercent, 0, 100);
        return percent / 100f;
    }

    /// <summary>
    /// A cached authoring result, with the inputs it was built from. Matches compares them so that
    /// stale results are never reused.
    /// </summary>
    private sealed class AuthoringEntry
    {
        private readonly ConditionalRule<ILedEffect> _rule;
        private readonly LedRuleAuthoringState _state;
        private readonly LedRuleAuthoringState _assignmentState;
        private readonly IReadOnlyList<LedCluster> _clusters;
        private readonly string? _mapId;
        private readonly string? _wheelKey;
        private readonly long _registryVersion;

        public AuthoringEntry(
            ConditionalRule<ILedEffect> rule,
            LedRuleAuthoringState state,
            LedRuleAuthoringState assignmentState,
            LedMap map,
            string? wheelKey,
            long registryVersion,
            LedRenderAuthoring authoring)
        {
            _rule = rule;
            _state = state;
            _assignmentState = assignmentState;
            _clusters = map.Clusters;
            _mapId = map.Id;
            _wheelKey = wheelKey;
            _registryVersion = registryVersion;
            Authoring = authoring;
        }

        public LedRenderAuthoring Authoring { get; }

        /// <summary>
        /// References are compared for the rule, both states and the cluster list. Values are
        /// compared for the map id, the wheel key and the registry version.
        /// </summary>
        public bool Matches(ConditionalRule<ILedEffect> rule, LedRuleAuthoringState state, LedRuleAuthoringState assignmentState, LedMap map, string? wheelKey, long registryVersion)
            => ReferenceEquals(_rule, rule) && ReferenceEquals(_state, state) &&
               ReferenceEquals(_assignmentState, assignmentState) && ReferenceEquals(_clusters, map.Clusters) &&
               _registryVersion == registryVersion &&
               string.Equals(_mapId, map.Id, StringComparison.Ordinal) &&
               string.Equals(_wheelKey, wheelKey, StringComparison.Ordinal);
    }
    /// <summary>
    /// One rule's display-cap timing. HiddenAt is set while the cap has run out and the rule is
    /// waiting to be shown again.
    /// </summary>
    private sealed class DisplayWindow
    {
        public DateTimeOffset ShownAt { get; set; }
        public DateTimeOffset? HiddenAt { get; set; }
        /// <summary>
        /// The frame that last checked this window. PruneDisplayWindows removes the window when
        /// this is older than the current frame.
        /// </summary>
        public long FrameNumber { get; set; }

        // A flag rule presents several flags under one rule id, so the window follows the presented
        // subject: a new subject restarts it.
        public string? Subject { get; set; }
    }

    /// <summary>
    /// A rule's flag presence, together with the frame it was last resolved in, for pruning.
    /// </summary>
    private sealed class FlagRuleState
    {
        public required FlagPresence Presence { get; init; }
        public long FrameNumber { get; set; }
    }

    /// <summary>
    /// Topology, priority order and target specificity are immutable until the profile is replaced.
    /// Conditions and effects remain the live references from the original list, so the per-frame
    /// query is unchanged while the frame stops copying and sorting every rule.
    /// </summary>
    private sealed class RuleOrder
    {
        /// <summary>
        /// The rule list the order was built from. Matches compares against it element by element.
        /// </summary>
        private readonly ConditionalRule<ILedEffect>[] _source;

        private RuleOrder(
            ConditionalRule<ILedEffect>[] source,
            ConditionalRule<ILedEffect>[] all,
            ConditionalRule<ILedEffect>[] express)
        {
            _source = source;
            All = all;
            Express = express;
        }

        public ConditionalRule<ILedEffect>[] All { get; }
        public ConditionalRule<ILedEffect>[] Express { get; }

        public static RuleOrder Build(IReadOnlyList<ConditionalRule<ILedEffect>> rules)
        {
            // The snapshot is kept so that later frames can check identity against it.
            var source = rules.ToArray();
            // Disabled rules and rules with an opaque effect are dropped once, here. The ordering
            // is by source layer, then priority, then target specificity. OrderBy is stable, so
            // rules that are equal on all keys keep their profile order.
            var all = source
                .Where(r => r.IsEnabled && r.Then is not OpaqueLedEffect)
                .OrderBy(r => SourceLayerOrder(r.Source))
                .ThenBy(r => r.Priority)
                .ThenBy(r => TargetSpecificityOrder(r.Target.Kind))
                .ToArray();
            // The express set is filtered from the already sorted array, so it keeps the same
            // relative order.
            return new RuleOrder(
                source,
                all,
                all.Where(r => r.Source != RuleSource.DrivingAlert).ToArray());
        }

        public bool Matches(IReadOnlyList<ConditionalRule<ILedEffect>> rules)
        {
            if (rules.Count != _source.Length)
            {
                return false;
            }
            for (int i = 0; i < _source.Length; i++)
            {
                // Rules are rebuilt whenever authored topology or order changes, so identity comparison
                // is a version check rather than a partial conditional/effect comparison.
                if (!ReferenceEquals(_source[i], rules[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }

    // Default rules run first so that later layers paint over them. For same-source rules we keep
    // the user's explicit priority order, then target specificity, so narrower targets paint last.
    private static int SourceLayerOrder(RuleSource source) => source switch
    {
        RuleSource.SystemDefault => 0,
        RuleSource.User => 2,
        RuleSource.DrivingAlert => 4,
        _ => 4,
    };

    /// <summary>
    /// Broader targets sort first. Example: two User rules of equal priority, one targeting the
    /// whole device and one a group, draw the group rule last, on top.
    /// </summary>
    private static int TargetSpecificityOrder(RuleTargetKind kind) => kind switch
    {
        RuleTargetKind.WholeDevice => 0,
        RuleTargetKind.Selection => 1,
        RuleTargetKind.Cluster or RuleTargetKind.Group => 2,
        _ => 0,
    };

    private static bool EvaluateCondition(
        ConditionExpression expression,
        TelemetryData telemetry,
        PropertyBag? bag,
        PropertyRegistry? registry)
    {
        // A property bag with its registry takes precedence. Without both, the condition reads
        // TelemetryData properties through reflection.
        if (bag is not null && registry is not null)
        {
            return ConditionEvaluator.Evaluate(expression, bag, registry);
        }

        return EvaluateByReflection(expression, telemetry);
    }

    /// <summary>
    /// The names the condition uses are resolved to TelemetryData property values: numeric names
    /// through ReflectNumeric and string names through ReflectString.
    /// </summary>
    private static bool EvaluateByReflection(ConditionExpression expression, TelemetryData telemetry)
    {
        return ConditionEvaluator.Evaluate(
            expression,
            name => ReflectNumeric(telemetry, StripPrefix(name)),
            name => ReflectString(telemetry, StripPrefix(name)));
    }

    /// <summary>
    /// Example: "Telemetry.Speed" becomes "Speed". The prefix is matched case-insensitively, and
    /// names without it are passed through unchanged.
    /// </summary>
    private static string StripPrefix(string name) =>
        name.StartsWith("Telemetry.", StringComparison.OrdinalIgnoreCase)
            ? name[("Telemetry.".Length)..]
            : name;

    private static double? ReflectNumeric(TelemetryData telemetry, string fieldName)
    {
        // Looks up a public property by its exact name. An unknown name yields null rather than an
        // error.
        var prop = typeof(TelemetryData).GetProperty(fieldName);
        if (prop is null)
        {
            return null;
        }

        var value = prop.GetValue(telemetry);
        if (value is null)
        {
            return null;
        }

        // Only IConvertible values convert. For example, a bool true becomes 1.0, and a string
        // that does not parse as a number throws and returns null.
        if (value is not IConvertible conv)
        {
            return null;
        }

        try
        {
            return conv.ToDouble(null);
        }
        catch
        {
            return null;
        }
    }

    private static string? ReflectString(TelemetryData telemetry, string fieldName)
    {
        var prop = typeof(TelemetryData).GetProperty(fieldName);
        if (prop is null)
        {
            return null;
        }
        // A property that is not a string yields null, not its text form.
        return prop.GetValue(telemetry) as string;
    }

    /// <summary>
    /// Linear interpolation per channel from bg toward fg. Example: bg 200 and fg 100 at an alpha
    /// of 0.25 gives 100 × 0.25 + 200 × 0.75 = 175.
    /// </summary>
    private static RgbColor BlendColors(RgbColor bg, RgbColor fg, float alpha)
    {
        // Clamped before the cast, so rounding drift cannot wrap the byte.
        byte r = (byte)Math.Clamp(fg.R * alpha + bg.R * (1f - alpha), 0, 255);
        byte g = (byte)Math.Clamp(fg.G * alpha + bg.G * (1f - alpha), 0, 255);
        byte b = (byte)Math.Clamp(fg.B * alpha + bg.B * (1f - alpha), 0, 255);
        return new RgbColor(r, g, b);
    }
}
