/*
 * Answers which items, blocks and entities may be recolored and picks the configured variant
 * closest to a requested color. The constructor indexes each item and block source code to its
 * family once and rejects any source code listed in two families of the same kind. Entity targets
 * are kept as a sorted, de-duplicated list of code patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Core.Configuration;
using RunicMagic.Casting.Presentation;

namespace RunicMagic.Color
{
    public sealed class RunicColorTargetRegistry
    {
        private readonly Dictionary<string, ColorVariantFamilyDefinition> itemFamilies =
            new(StringComparer.Ordinal);
        private readonly Dictionary<string, ColorVariantFamilyDefinition> blockFamilies =
            new(StringComparer.Ordinal);
        private readonly string[] entityPatterns;

        public RunicColorTargetRegistry(ColorTargetDefinitionSet definitions)
        {
            ArgumentNullException.ThrowIfNull(definitions);
            IndexFamilies(definitions.ItemFamilies, itemFamilies, "item");
            IndexFamilies(definitions.BlockFamilies, blockFamilies, "block");
            // Patterns from all entity targets are flattened, de-duplicated and sorted ordinally,
            // so the resulting order does not depend on definition order.
            entityPatterns = [.. definitions.EntityTargets
                .SelectMany(static target => target.CodePatterns)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(static pattern => pattern, StringComparer.Ordinal)];
        }

        public bool TryResolveItemVariant(
            string sourceCode,
            int rgb,
            out string outputCode) =>
            TryResolveVariant(itemFamilies, sourceCode, rgb, out outputCode);

        public bool TryResolveBlockVariant(
            string sourceCode,
            int rgb,
            out string outputCode) =>
            TryResolveVariant(blockFamilies, sourceCode, rgb, out outputCode);

        public bool CanColorItem(string sourceCode) =>
            itemFamilies.ContainsKey(sourceCode);

        public bool CanColorBlock(string sourceCode) =>
            blockFamilies.ContainsKey(sourceCode);

        public bool CanColorEntity(string entityCode) =>
            entityPatterns.Any(pattern => Matches(pattern, entityCode));

        private static void IndexFamilies(
            IEnumerable<ColorVariantFamilyDefinition> families,
            Dictionary<string, ColorVariantFamilyDefinition> index,
            string kind)
        {
            foreach (var family in families)
            {
                foreach (var source in family.SourceCodes)
                {
                    // Item and block codes are indexed separately, so one code may appear in both
                    // an item family and a block family.
                    if (!index.TryAdd(source, family))
                    {
                        throw new InvalidOperationException(
                            $"RunicMagic {kind} color source '{source}' belongs to more than one family.");
                    }
                }
            }
        }

        private static bool TryResolveVariant(
            IReadOnlyDictionary<string, ColorVariantFamilyDefinition> families,
            string sourceCode,
            int rgb,
            out string outputCode)
        {
            outputCode = string.Empty;
            if (!families.TryGetValue(sourceCode, out var family))
            {
                return false;
            }

            // The nearest variant by squared RGB distance wins, and equal distances fall back to
            // the ordinally smallest code; a family with no variants yields false.
            var variant = family.Variants
                .OrderBy(item => ColorDistanceSquared(rgb, item.Rgb))
                .ThenBy(static item => item.Code, StringComparer.Ordinal)
                .FirstOrDefault();
            if (variant is null)
            {
                return false;
            }

            outputCode = variant.Code;
            return true;
        }

        /// <summary>
        /// Squared Euclidean distance over the three 8-bit channels; comparing 0xFF0000 with
        /// 0x800000 gives a red difference of 127 and a result of 16129.
        /// </summary>
        private static long ColorDistanceSquared(int first, int second)
        {
            long r = (first >> 16 & 255) - (second >> 16 & 255);
            long g = (first >> 8 & 255) - (second >> 8 & 255);
            long b = (first & 255) - (second & 255);
            return r * r + g * g + b * b;
        }

        /// <summary>
        /// A trailing '*' turns the rest of the pattern into a prefix, so "abc-*" matches "abc-1"
        /// and a lone "*" matches every code; any other pattern must equal the code exactly.
        /// </summary>
        private static bool Matches(string pattern, string value) =>
            pattern.EndsWith('*')
                ? value.StartsWith(
                    pattern[..^1],
                    StringComparison.Ordinal)
                : string.Equals(pattern, value, StringComparison.Ordinal);
    }
}
