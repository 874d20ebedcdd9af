/*
 * Parses and rebuilds a compact "key=value" string whose part before the first "|" holds use-case
 * keys and whose part after holds component keys, with dotted keys always filed as component keys.
 * Parse fills a ParsedParame with two dictionaries, two order lists and a flag recording whether
 * "|" appeared. Build walks the order lists to write the string back in first-seen order. Merge
 * chains Parse, case-insensitive updates and Build, and ParseFlatUpdates splits a string the same
 * way into two dictionaries shaped like Merge's update arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SabioAPI.SabioIA.Services
{
    /// <summary>
    /// Helpers for the "parame" format: use-case keys before "|", component keys after it.
    /// Keys containing a dot are treated as component keys wherever they appear.
    /// </summary>
    public static class ParameParser
    {
        /// <summary>true si viene "1" o "true".</summary>
        public static bool EsVerdadero(string valor)
        {
            // Null input trims to null and yields false; surrounding whitespace is ignored, so "
            // TRUE " counts but "yes" or "2" do not.
            var t = valor?.Trim();
            return t == "1" || string.Equals(t, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static ParsedParame Parse(string raw)
        {
            var result = new ParsedParame();

            // Null or blank input gives an empty result with no separator flag, which Build turns
            // back into an empty string.
            if (string.IsNullOrWhiteSpace(raw))
                return result;

            // Only the first "|" splits; any later "|" stays inside the component section text.
            var idx = raw.IndexOf('|');
            // Lets Build reproduce a trailing "|" with an empty component section, so "a=1|"
            // rebuilds as "a=1|" rather than "a=1".
            result.HadSectionSeparator = idx >= 0;

            string useCaseSection, componentsSection;
            if (idx >= 0)
            {
                useCaseSection = raw.Substring(0, idx);
                componentsSection = raw[(idx + 1)..];
            }
            else
            {
                useCaseSection = raw;
                componentsSection = string.Empty;
            }

            ParseSection(useCaseSection, isComponent: false, result);
            ParseSection(componentsSection, isComponent: true, result);

            return result;
        }

        private static void ParseSection(string section, bool isComponent, ParsedParame result)
        {
            if (string.IsNullOrWhiteSpace(section))
                return;

            // Empty entries from ",," or a trailing comma are dropped.
            var pairs = section.Split(',', StringSplitOptions.RemoveEmptyEntries);

            foreach (var rawPair in pairs)
            {
                var pair = rawPair;
                var eq = pair.IndexOf('=');
                // Skips pairs with no "=" (eq is -1) or starting with "=" (eq is 0); only the
                // first "=" splits, so "k=a=b" stores value "a=b".
                if (eq <= 0)
                    continue;

                var key = pair[..eq].Trim();
                var value = pair[(eq + 1)..].Trim();

                if (string.IsNullOrEmpty(key))
                    continue;

                var explicitComponent = key.Contains('.');

                // A dotted key in the use-case section still becomes a component, so "a=1,c.d=2"
                // rebuilds as "a=1|c.d=2".
                if (isComponent || explicitComponent)
                {
                    // A repeated key keeps its first position while the later value overwrites it,
                    // e.g. "a=1,b=2,a=3" rebuilds as "a=3,b=2".
                    if (!result.ComponentParams.ContainsKey(key))
                        result.ComponentOrder.Add(key);
                    result.ComponentParams[key] = value;
                }
                else
                {
                    if (!result.UseCaseParams.ContainsKey(key))
                        result.UseCaseOrder.Add(key);
                    result.UseCaseParams[key] = value;
                }
            }
        }

        public static string Build(ParsedParame parsed)
        {
            // Keys come out in order-list order; the Where skips order entries that have no
            // dictionary value.
            var useCaseSection = string.Join(",",
                parsed.UseCaseOrder
                    .Where(k => parsed.UseCaseParams.ContainsKey(k))
                    .Select(k => $"{k}={parsed.UseCaseParams[k]}"));

            var fields = string.Join(",",
                parsed.ComponentOrder
                    .Where(k => parsed.ComponentParams.ContainsKey(k))
                    .Select(k => $"{k}={parsed.ComponentParams[k]}"));

            // The "|" is dropped only when there are no component fields and the input had none;
            // otherwise it is written, even as in "|x.y=1".
            if (string.IsNullOrEmpty(fields) && !parsed.HadSectionSeparator)
                return useCaseSection;

            return useCaseSection + "|" + fields;
        }

        /// <summary>
        /// Update the UseCase and component/aux dictionaries by merging upcoming key=value dictionaries,
        /// keeping the parsed order (existing keys in place; new keys appended) before rebuilding the "|" format.
        /// </summary>
        public static string Merge(
            string currentRaw,
            IDictionary<string, string> useCaseUpdates,
            IDictionary<string, string> componentUpdates)
        {
            var parsed = Parse(currentRaw);

            if (useCaseUpdates != null)
            {
                foreach (var u in useCaseUpdates)
                {
                    var key = u.Key.Trim();
                    if (string.IsNullOrEmpty(key))
                        continue;

                    // Matching ignores case and reuses the stored spelling, so updating "A" on
                    // parsed "a=1" rewrites "a" in place; unmatched keys are appended. Dotted keys
                    // are not rerouted here.
                    var existingKey = FindExistingKey(parsed.UseCaseParams, key);
                    var canonical = existingKey ?? key;
                    if (existingKey == null)
                        parsed.UseCaseOrder.Add(canonical);

                    // A null update value is written as "key=".
                    parsed.UseCaseParams[canonical] = u.Value ?? string.Empty;
                }
            }

            if (componentUpdates != null)
            {
                foreach (var u in componentUpdates)
                {
                    var key = u.Key.Trim();
                    if (string.IsNullOrEmpty(key))
                        continue;

                    var existingKey = FindExistingKey(parsed.ComponentParams, key);
                    var canonical = existingKey ?? key;
                    if (existingKey == null)
                        parsed.ComponentOrder.Add(canonical);

                    parsed.ComponentParams[canonical] = u.Value ?? string.Empty;
                    // Ensures the rebuilt string carries "|" once any component update is applied.
                    parsed.HadSectionSeparator = true;
                }
            }

            return Build(parsed);
        }

        /// <summary>
        /// Reads comma-separated key=value pairs and splits them: keys after "|" or containing a dot
        /// go to Components, the rest to UseCase.
        /// </summary>
        public static (Dictionary<string, string> UseCase, Dictionary<string, string> Components) ParseFlatUpdates(string raw)
        {
            // Case-insensitive, so keys differing only in case keep one entry with the last value;
            // no order is tracked.
            var uc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var comp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(raw))
                return (uc, comp);

            var idx = raw.IndexOf('|');
            string useCaseSection, componentsSection;
            if (idx >= 0)
            {
                useCaseSection = raw.Substring(0, idx);
                componentsSection = raw[(idx + 1)..];
            }
            else
            {
                useCaseSection = raw;
                componentsSection = string.Empty;
            }

            AddFlat(useCaseSection, uc, comp, forceComponent: false);
            AddFlat(componentsSection, uc, comp, forceComponent: true);

            return (uc, comp);
        }

        private static void AddFlat(string section, Dictionary<string, string> uc, Dictionary<string, string> comp, bool forceComponent)
        {
            if (string.IsNullOrWhiteSpace(section))
                return;

            foreach (var rawPair in section.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = rawPair.IndexOf('=');
                if (eq <= 0)
                    continue;

                var key = rawPair[..eq].Trim();
                var value = rawPair[(eq + 1)..].Trim();
                if (string.IsNullOrEmpty(key))
                    continue;

                if (forceComponent || key.Contains('.'))
                    comp[key] = value;
                else
                    uc[key] = value;
            }
        }

        /// <summary>
        /// Linear scan that returns the key's stored casing, or null when nothing matches ignoring
        /// case.
        /// </summary>
        private static string? FindExistingKey(Dictionary<string, string> dict, string key)
        {
            foreach (var k in dict.Keys)
            {
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                    return k;
            }
            return null;
        }
    }
}
