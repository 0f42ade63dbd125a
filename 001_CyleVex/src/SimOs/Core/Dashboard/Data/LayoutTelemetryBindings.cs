/*
 * Walks a dashboard layout and builds a bitmask with one bit per registry slot, 64 slots to each
 * ulong word, for every property name the layout reads. The public builders allocate a fresh mask
 * and pass it down the Collect methods, and each method descends one level of the layout tree. All
 * names end up in AddName, which filters out non-property names, resolves the rest and ORs their
 * bit in. Because bits are only ever ORed, the order of traversal does not matter, and a name
 * bound in many places sets the same bit once. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Data
{
    /// <summary>
    /// Resolves the telemetry property names a layout can read into a mask of registry slots, so
    /// that work runs only when telemetry the layout actually reads has changed.
    /// </summary>
    public static class LayoutTelemetryBindings
    {
        /// <summary>
        /// Slot mask over every name the layout can read: the base pods, every screen's layers,
        /// layer visibility rules, switch rules, overlays and popups, the free-form components,
        /// and the layout's own overlays and popups. Within components it covers the data
        /// bindings, conditions, format-template placeholders, rules, bands, zone-marker rules
        /// and child components.
        /// </summary>
        public static ulong[] BuildBoundSlotMask(DashboardLayout layout, PropertyRegistry registry)
        {
            ArgumentNullException.ThrowIfNull(layout);
            ArgumentNullException.ThrowIfNull(registry);

            // Rounds up to whole words: 130 slots give (130 + 63) / 64 = 3 words, and 0 slots give
            // an empty array.
            var mask = new ulong[(registry.SlotCount + 63) / 64];

            // The layout's base pods come first, then each screen in turn.
            CollectPods(layout.Pods, mask, registry);

            foreach (var screen in layout.Screens)
            {
                foreach (var layer in screen.Layers)
                {
                    // A null visibility rule matches no case in CollectCondition's switch and adds
                    // nothing.
                    CollectCondition(layer.VisibilityRule, mask, registry);
                    CollectPods(layer.Pods, mask, registry);
                }

                // SwitchRules may be null, while Layers is iterated without a check.
                if (screen.SwitchRules is { } switchRules)
                {
                    foreach (var rule in switchRules)
                    {
                        CollectCondition(rule.Condition, mask, registry);
                    }
                }

                CollectOverlays(screen.ScreenOverlays, mask, registry);
                CollectPopups(screen.ScreenPopups, mask, registry);
            }

            // CollectComponents takes a non-null list, so a null free-form list is screened out
            // here.
            if (layout.FreeformComponents is { } freeform)
            {
                CollectComponents(freeform, mask, registry);
            }

            CollectOverlays(layout.OverlayDefinitions, mask, registry);
            CollectPopups(layout.Popups, mask, registry);

            return mask;
        }

        /// <summary>
        /// Slot mask for when nothing renders (no layout yet, or a rebuild failed): speed, RPM
        /// and gear.
        /// </summary>
        public static ulong[] BuildFallbackSlotMask(PropertyRegistry registry)
        {
            ArgumentNullException.ThrowIfNull(registry);

            // Same word count as the bound mask, so either mask can be handed to the same change
            // check. Any of the three names the registry cannot resolve leaves its bit clear.
            var fallback = new ulong[(registry.SlotCount + 63) / 64];
            AddName("Telemetry.Speed", fallback, registry);
            AddName("Telemetry.Rpm", fallback, registry);
            AddName("Telemetry.Gear", fallback, registry);
            return fallback;
        }

        private static void CollectOverlays(
            IReadOnlyList<OverlayDefinition>? overlays,
            ulong[] mask,
            PropertyRegistry registry)
        {
            // A null list adds nothing; the same guard pattern applies to popups, pods, rules,
            // bands and name lists.
            if (overlays is null) return;

            foreach (var overlay in overlays)
            {
                CollectComponents(overlay.Components, mask, registry);
                // A missing ShowTrigger gives a null condition, which CollectCondition ignores.
                CollectCondition(overlay.ShowTrigger?.Condition, mask, registry);
            }
        }

        private static void CollectPopups(
            IReadOnlyList<PopupDefinition>? popups,
            ulong[] mask,
            PropertyRegistry registry)
        {
            if (popups is null) return;

            foreach (var popup in popups)
            {
                CollectComponents(popup.Components, mask, registry);
                CollectCondition(popup.ShowTrigger?.Condition, mask, registry);
            }
        }

        private static void CollectPods(
            IReadOnlyList<PodPlacement>? pods,
            ulong[] mask,
            PropertyRegistry registry)
        {
            if (pods is null) return;

            foreach (var pod in pods)
            {
                // The pod's own bindings are collected, then its configuration's, then its rules,
                // bands and nested components.
                AddName(pod.PrimaryBinding, mask, registry);
                AddNames(pod.Bindings, mask, registry);
                AddNames(pod.CycleBindings, mask, registry);

                var config = pod.Configuration;
                AddName(config.DataBinding, mask, registry);
                AddNames(config.SecondaryBindings, mask, registry);
                AddNames(config.CycleBindings, mask, registry);

                CollectRules(pod.Rules, mask, registry);
                CollectBands(pod.Bands, mask, registry);

                if (pod.Components is { } podComponents)
                {
                    CollectComponents(podComponents, mask, registry);
                }
            }
        }

        /// <summary>
        /// Callers check for a null list before calling. The method recurses through Children, so
        /// nested components of any depth are covered.
        /// </summary>
        private static void CollectComponents(
            IReadOnlyList<ComponentDefinition> components,
            ulong[] mask,
            PropertyRegistry registry)
        {
            foreach (var component in components)
            {
                AddName(component.DataBinding, mask, registry);
                AddNames(component.CycleBindings, mask, registry);
                AddName(component.ValueBinding, mask, registry);
                AddName(component.MinBinding, mask, registry);
                AddName(component.MaxBinding, mask, registry);
                AddName(component.MarkerBinding, mask, registry);
                AddName(component.IconBinding, mask, registry);
                AddName(component.VisibilityBinding, mask, registry);
                CollectCondition(component.VisibilityCondition, mask, registry);
                // Only the binding part of each placeholder in the template is added.
                AddTemplatePlaceholders(component.FormatTemplate, mask, registry);
                CollectRules(component.Rules, mask, registry);
                CollectBands(component.Bands, mask, registry);

                // Zone markers carry rules of their own.
                if (component.ZoneMarkers is { } markers)
                {
                    foreach (var marker in markers)
                    {
                        // Each zone marker's rules feed the same mask as the component's rules.
                        CollectRules(marker.Rules, mask, registry);
                    }
                }

                if (component.Children is { } children)
                {
                    CollectComponents(children, mask, registry);
                }
            }
        }

        private static void CollectRules(IReadOnlyList<ConditionalRule>? rules, ulong[] mask, PropertyRegistry registry)
        {
            if (rules is null) return;

            foreach (var rule in rules)
            {
                // Both sides of a rule go through AddName. A threshold such as "7500" parses as a
                // number and sets no bit, while a threshold naming a property sets that property's
                // bit.
                AddName(rule.Property, mask, registry);
                AddName(rule.PropertyThreshold, mask, registry);
            }
        }

        private static void CollectBands(IReadOnlyList<ConditionalRuleBand>? bands, ulong[] mask, PropertyRegistry registry)
        {
            if (bands is null) return;

            foreach (var band in bands)
            {
                AddName(band.Property, mask, registry);
                AddName(band.PropertyThreshold, mask, registry);
            }
        }

        private static void CollectCondition(ConditionExpression? expression, ulong[] mask, PropertyRegistry registry)
        {
            // A simple condition adds its property, a compound one recurses through all its
            // children, and a negation recurses into its inner condition. Null or any other type
            // adds nothing.
            switch (expression)
            {
                case SimpleCondition simple:
                    AddName(simple.Property, mask, registry);
                    break;

                case CompoundCondition compound:
                    foreach (var child in compound.Conditions)
                    {
                        CollectCondition(child, mask, registry);
                    }
                    break;

                case NotCondition not:
                    CollectCondition(not.Inner, mask, registry);
                    break;
            }
        }

        private static void AddNames(IReadOnlyList<string>? names, ulong[] mask, PropertyRegistry registry)
        {
            if (names is null) return;

            foreach (var name in names)
            {
                AddName(name, mask, registry);
            }
        }

        /// <summary>
        /// FormatTemplate placeholders name a binding between the '{' and the first ':' that is
        /// not escaped by a backslash.
        /// </summary>
        private static void AddTemplatePlaceholders(string? template, ulong[] mask, PropertyRegistry registry)
        {
            if (template is null) return;

            // Traced on "Spd {Telemetry.Speed:0} G{Telemetry.Gear}": the first placeholder gives
            // "Telemetry.Speed:0", which becomes "Telemetry.Speed"; scanning resumes after its
            // '}', and the second gives "Telemetry.Gear".
            var index = 0;
            while (index < template.Length)
            {
                var open = template.IndexOf('{', index);
                if (open < 0) break;

                // The nearest '}' closes the placeholder. An unclosed '{' ends the scan, so
                // anything after it is not read.
                var close = template.IndexOf('}', open);
                if (close < 0) break;

                AddName(BindingOfPlaceholder(template.Substring(open + 1, close - open - 1)), mask, registry);
                index = close + 1;
            }
        }

        /// <summary>First ':' not preceded by a backslash.</summary>
        private static string BindingOfPlaceholder(string placeholder)
        {
            for (var i = 0; i < placeholder.Length; i++)
            {
                // For "a\:b:0", the ':' at index 2 follows a backslash and is skipped, so the one
                // at index 4 cuts and "a\:b" is returned with the backslash kept.
                if (placeholder[i] == ':' && (i == 0 || placeholder[i - 1] != '\\'))
                {
                    return placeholder.Substring(0, i);
                }
            }

            // With no unescaped ':', the whole text is the binding. An empty "{}" yields "", which
            // AddName skips.
            return placeholder;
        }

        /// <summary>
        /// Sets the slot of a name the registry resolves. Empty names, "$1(...)" placeholder
        /// clusters and numeric literals name no slot; scaled terms resolve by their property part.
        /// </summary>
        private static void AddName(string name, ulong[] mask, PropertyRegistry registry)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (name[0] == '$') return;
            // NumberStyles.Any also accepts thousands separators and surrounding whitespace, so
            // "1,000" counts as a literal and sets no bit.
            if (double.TryParse(name, NumberStyles.Any, CultureInfo.InvariantCulture, out _)) return;

            // A negative slot means the registry did not resolve the name, and no bit is set.
            var slot = registry.ResolveSlot(ScaledBinding.Split(name).Item1);
            if (slot >= 0)
            {
                // The high bits pick the word and the low six bits pick the bit: slot 70 sets bit
                // 6 of word 1.
                mask[slot >> 6] |= 1UL << (slot & 63);
            }
        }
    }
}
