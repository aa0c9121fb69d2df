/*
 * Holds serializable records for a build recovery screen: heat-map cells, recovery summaries and
 * the view that carries them. BuildRecoveryRules places positions on a horizontal grid and in a
 * circular area using only x and z. It also finds the character ids verified to the account that a
 * given account text resolves to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core {
    // Data structures and rules for build recovery.
    [Serializable] public sealed class BuildHeatCell {
        public Vec position;
        public int count;
    }

    [Serializable] public sealed class BuildRecoverySummary {
        public string id = "", player = "", name = "", state = "";
        public double created;
        public int pieces, removed, restored, skipped;
    }

    [Serializable] public sealed class BuildRecoveryView {
        public string token = "", player = "", name = "", message = "", phase = "";
        public bool complete, truncated, busy, allPlayers;
        public Vec center;
        public float radius;
        public int pieces, unknown, checkedObjects, totalObjects;
        public List<BuildHeatCell> cells = new();
        public List<BuildRecoverySummary> recoveries = new();
    }

    public static class BuildRecoveryRules {
        /// <summary>
        /// Floor keeps negative coordinates in the lower cell: with cellSize 16, x = -1 falls in -1
        /// and z = 15 in 0, giving "-1:0". The y coordinate is ignored.
        /// </summary>
        public static string CellKey(Vec position, float cellSize) {
            if (!CostumeRules.Finite(position.x) || !CostumeRules.Finite(position.z) ||
                !CostumeRules.Finite(cellSize) || cellSize < 8f || cellSize > 256f)
                throw new InvalidOperationException("Invalid build map position or cell size.");
            return Math.Floor(position.x / cellSize) + ":" +
                Math.Floor(position.z / cellSize);
        }

        public static bool InArea(Vec position, Vec center, float radius) {
            // Invalid radii or radii above 5000 match nothing, while radius 0 matches everywhere.
            // Example: radius 10 with offsets (6, 8) gives 100 ≤ 100, which is inside.
            if (!CostumeRules.Finite(radius) || radius < 0 || radius > 5000) return false;
            if (radius == 0) return true;
            double x = position.x - center.x, z = position.z - center.z;
            return x * x + z * z <= radius * radius;
        }

        public static HashSet<long> Characters(IEnumerable<PlayerIdentity> records,
            string account) {
            // Null records act as an empty list; the same list is used both to resolve the account
            // and to read verified owners.
            var list = records?.ToList() ?? new List<PlayerIdentity>();
            string resolved = PlayerProfiles.ResolveAccount(account, list);
            return PlayerProfiles.VerifiedAccounts(list)
                .Where(entry => entry.Value == resolved)
                .Select(entry => entry.Key).ToHashSet();
        }
    }
}
