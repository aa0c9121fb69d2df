/*
 * Decides whether an item prefab is restricted for travel, using per-call blocked and allowed
 * lists on top of a built-in name set. Names are trimmed and lose a trailing "(Clone)" before
 * comparison, so instance names match prefab names. A blocked entry wins over everything, then an
 * allowed entry. Only then do the defaults apply: not teleportable, a tool tier of 1000 or more,
 * or a built-in name. ParsePrefabs builds case-insensitive sets for these lists from text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core
{
    public static class RestrictedTravelItems
    {
        private static readonly HashSet<string> vanilla = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BlackMetal", "BlackMetalScrap", "Bronze", "BronzeScrap", "CharredCogwheel", "chest_hildir1",
            "chest_hildir2", "chest_hildir3", "Copper", "CopperOre", "CopperScrap", "DragonEgg", "DvergrNeedle",
            "Flametal", "FlametalNew", "FlametalOre", "FlametalOreNew", "Gold", "GoldOre", "Iron", "IronOre",
            "Ironpit", "IronScrap", "MechanicalSpring", "Silver", "SilverOre", "Tin", "TinOre"
        };

        public static bool IsRestricted(string prefab, bool teleportable, int toolTier) =>
            IsRestricted(prefab, teleportable, toolTier, null, null);

        public static bool IsRestricted(
            string prefab, bool teleportable, int toolTier,
            ISet<string> blockedPrefabs, ISet<string> allowedPrefabs)
        {
            string name = NormalizePrefab(prefab);
            if (ContainsPrefab(blockedPrefabs, name)) return true;
            if (ContainsPrefab(allowedPrefabs, name)) return false;
            // "Iron(Clone)" normalizes to "Iron", a built-in name, so it is restricted unless
            // allowed.
            return !teleportable || toolTier >= 1000 || vanilla.Contains(name);
        }

        public static bool IsExplicitlyAllowed(
            string prefab, ISet<string> blockedPrefabs, ISet<string> allowedPrefabs)
        {
            string name = NormalizePrefab(prefab);
            return !ContainsPrefab(blockedPrefabs, name) && ContainsPrefab(allowedPrefabs, name);
        }

        public static HashSet<string> ParsePrefabs(string text)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return result;
            // Commas, semicolons and line breaks all separate names; blank entries are dropped.
            foreach (string part in text.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = NormalizePrefab(part);
                if (name.Length > 0) result.Add(name);
            }
            return result;
        }

        private static string NormalizePrefab(string prefab)
        {
            string result = (prefab ?? "").Trim();
            if (result.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                result = result.Substring(0, result.Length - "(Clone)".Length).TrimEnd();
            return result;
        }

        private static bool ContainsPrefab(ISet<string> prefabs, string name)
        {
            // An empty name, as from null or whitespace, never matches any list.
            if (prefabs == null || name.Length == 0) return false;
            if (prefabs.Contains(name)) return true;
            // A miss in a case-insensitive HashSet is final. Other sets are scanned with each
            // entry normalized and compared ignoring case, which also finds entries stored with
            // spaces or a (Clone) suffix.
            if (prefabs is HashSet<string> set && set.Comparer.Equals(StringComparer.OrdinalIgnoreCase))
                return false;
            return prefabs.Any(value => string.Equals(NormalizePrefab(value), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
