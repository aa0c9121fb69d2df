/*
 * Holds the saved data for moving players' graves, and GraveRules decides whether a saved move may
 * still be undone or rebound. GraveReference is a snapshot of a grave as it is now;
 * GraveMoveRecord records one move with its before and after positions, spawn points and items
 * hash. CanUndo and CanRebind compare a record with a current snapshot and a current items hash.
 * They stop at the first failed check and return true only when the reason stays empty. Normalize
 * replaces null grave lists on the world data so later code can iterate them.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class GraveReference
    {
        /// <summary>
        /// zdoUser and zdoId together identify the grave object; ValidReference rejects either
        /// being 0, and CanUndo requires both to match the record.
        /// </summary>
        public long zdoUser;
        public uint zdoId;
        public long ownerCharacter;
        public long deathTicks;
        public Vec position;
        public Vec spawnPoint;
        public bool busy;

        /// <summary>
        /// Counts as a usable marker only when it parses as a GUID in "N" format;
        /// UniqueNativeReferences and CanRebind match graves by it.
        /// </summary>
        public string nativeId = "";
        public string ownerName = "";
        public bool hasSpawnPoint = true;
        public string account = "";
        /// <summary>
        /// -1 is the lowest value ValidReference accepts; anything smaller makes the reference
        /// invalid.
        /// </summary>
        public int itemCount = -1;
    }

    [Serializable]
    public sealed class GraveMoveRecord
    {
        public string id = Id.New();

        public long zdoUser;
        public uint zdoId;
        public long ownerCharacter;
        public Vec from;
        public Vec to;
        public Vec spawnPoint;
        public Vec movedSpawnPoint;
        public long deathTicks;
        /// <summary>
        /// CanUndo rejects a record whose movedAt is negative or more than 1 past the current time.
        /// </summary>
        public double movedAt;
        /// <summary>
        /// 0 means not undone; any other value makes CanUndo refuse.
        /// </summary>
        public double undoneAt;

        public string nativeId = "";
        public string ownerName = "";
        public string account = "";
        public string actor = "";
        public bool hasSpawnPoint = true;
        /// <summary>
        /// Compared ordinally with the current contents hash; an empty value on either side blocks
        /// both undo and rebind.
        /// </summary>
        public string itemsHash = "";
        public string undoActor = "";
        /// <summary>
        /// CanUndo accepts only "moved".
        /// </summary>
        public string status = "moved";
    }

    [Serializable]
    public sealed class GraveRecoveryNotice
    {
        public string id = Id.New();
        public string nativeId = "";
        public string world = "";
        public long ownerCharacter;
        public long zdoUser;
        public uint zdoId;
        public Vec from;
        public Vec to;
        public double created;
        public bool undone;
    }

    [Serializable]
    public sealed class GraveRecoveryPoint
    {
        public string id = Id.New();
        public string name = "Recovery point";
        public Vec position;
    }

    [Serializable]
    public sealed class GraveScanBatch
    {
        public List<GraveReference> graves = new List<GraveReference>();
        public int scanned;
        public bool complete;
        public bool truncated;
    }

    [Serializable]
    public sealed class GraveRecoveryState
    {
        public List<GraveMoveRecord> moves = new List<GraveMoveRecord>();
        public List<GraveRecoveryPoint> points = new List<GraveRecoveryPoint>();
    }

    public static class GraveRules
    {
        /// <summary>
        /// WithinSettlement uses the literal 16.81, which is this value squared, as its horizontal
        /// limit.
        /// </summary>
        public const double MaximumUndoHorizontalSettlement = 4.1;
        public const double MaximumUndoVerticalSettlement = 8d;

        /// <summary>
        /// A null world is ignored, and lists that already exist are kept as they are.
        /// </summary>
        public static void Normalize(WorldData world)
        {
            if (world == null) return;
            world.graveRecoveryPoints = world.graveRecoveryPoints ?? new List<GraveRecoveryPoint>();
            world.graveMoves = world.graveMoves ?? new List<GraveMoveRecord>();
            world.graveNotices = world.graveNotices ?? new List<GraveRecoveryNotice>();
        }

        /// <summary>
        /// Returns "" when the owner has no verified account among the world's identities.
        /// </summary>
        public static string ResolveAccount(WorldData world, long ownerCharacter)
        {
            return PlayerProfiles.VerifiedAccounts(world?.identities)
                .TryGetValue(ownerCharacter, out var account) ? account : "";
        }

        /// <summary>
        /// An owner id of 0 marks a grave as "legacy" before any account lookup is done.
        /// </summary>
        public static string Classify(GraveReference grave, WorldData world)
        {
            if (grave == null || grave.ownerCharacter == 0) return "legacy";
            return ResolveAccount(world, grave.ownerCharacter).Length > 0 ? "verified" : "unverified";
        }

        public static bool ValidReference(GraveReference grave)
        {
            return grave != null && grave.zdoUser != 0 && grave.zdoId != 0
                && grave.position.Finite && grave.spawnPoint.Finite && grave.itemCount >= -1;
        }

        /// <summary>
        /// Maps each valid nativeId to its grave and drops ids that are ambiguous. If "A" appears
        /// for two graves with different zdoUser/zdoId pairs, "A" is left out entirely. If the same
        /// pair appears twice, the first entry is kept.
        /// </summary>
        public static Dictionary<string, GraveReference> UniqueNativeReferences(IEnumerable<GraveReference> graves)
        {
            var unique = new Dictionary<string, GraveReference>(StringComparer.Ordinal);
            var ambiguous = new HashSet<string>(StringComparer.Ordinal);
            if (graves == null) return unique;
            foreach (var grave in graves)
            {
                if (grave == null || !ValidNativeId(grave.nativeId)) continue;
                if (unique.TryGetValue(grave.nativeId, out var existing))
                {
                    if (existing.zdoUser != grave.zdoUser || existing.zdoId != grave.zdoId)
                        ambiguous.Add(grave.nativeId);
                    continue;
                }
                unique.Add(grave.nativeId, grave);
            }
            // Removal happens after the loop; removing an id during the loop would let a later
            // grave with that id be added again.
            foreach (var id in ambiguous) unique.Remove(id);
            return unique;
        }

        /// <summary>
        /// Matches by nativeId rather than by zdoUser/zdoId. It requires the same owner and death
        /// time and unchanged contents, and the grave must sit at either the move's destination or
        /// its origin.
        /// </summary>
        public static bool CanRebind(
            GraveMoveRecord move,
            GraveReference current,
            string currentItemsHash,
            out string reason)
        {
            reason = "";
            if (move == null || !ValidNativeId(move.nativeId)
                || current == null || !string.Equals(move.nativeId, current.nativeId, StringComparison.Ordinal))
                reason = "The saved grave marker is unavailable or has changed.";
            else if (!ValidReference(current) || move.ownerCharacter != current.ownerCharacter
                || move.deathTicks != current.deathTicks)
                reason = "The original grave is unavailable or its ownership has changed.";
            else if (!move.from.Finite || !move.to.Finite
                || !move.spawnPoint.Finite || !move.movedSpawnPoint.Finite)
                reason = "This grave move has invalid saved coordinates.";
            else if (string.IsNullOrEmpty(move.itemsHash)
                || string.IsNullOrEmpty(currentItemsHash)
                || !string.Equals(move.itemsHash, currentItemsHash, StringComparison.Ordinal))
                reason = "The grave contents have changed since this move.";
            else
            {
                // At the destination the grave must have a spawn point within 0.01 of the moved
                // spawn point (squared distance 0.0001) and a position within settlement range of
                // move.to.
                bool atDestination = current.hasSpawnPoint && move.movedSpawnPoint.DistanceSquared(current.spawnPoint) <= 0.0001
                    && WithinSettlement(move.to, current.position);
                // At the origin, spawn point presence must match the record; without a spawn point
                // only the position against move.from is compared.
                bool atOrigin = current.hasSpawnPoint == move.hasSpawnPoint
                    && (!current.hasSpawnPoint || move.spawnPoint.DistanceSquared(current.spawnPoint) <= 0.0001)
                    && WithinSettlement(move.from, current.position);
                if (!atDestination && !atOrigin)
                    reason = "The grave no longer matches either saved location.";
            }
            return reason.Length == 0;
        }

        /// <summary>
        /// Throws on the first failure instead of returning a reason; names containing CR, LF or
        /// NUL are rejected.
        /// </summary>
        public static void ValidatePoint(GraveRecoveryPoint point)
        {
            if (point == null || string.IsNullOrWhiteSpace(point.id) || point.id.Length > 100)
                throw new InvalidOperationException("Recovery point is unavailable.");
            if (string.IsNullOrWhiteSpace(point.name)
                || point.name.Length > 100 || point.name.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                throw new InvalidOperationException("Use a recovery point name of 1 to 100 characters.");
            if (!point.position.Finite) throw new InvalidOperationException("Recovery point coordinates must be finite.");
        }

        /// <summary>
        /// The boundary is a circle in x/z around the origin. With radius 10000, x 8000 and z 7000
        /// give 64e6 + 49e6 = 113e6, which exceeds 100e6, so the destination is rejected. Height
        /// must stay within -1000 to 10000.
        /// </summary>
        public static void ValidateDestination(Vec destination, double worldRadius)
        {
            if (!Finite(worldRadius) || worldRadius < 1d || worldRadius > 1000000d)
                throw new InvalidOperationException("The world's recovery boundary is not ready. Try again after it loads.");
            double x = destination.x;
            double z = destination.z;
            if (!destination.Finite || destination.y < -1000f || destination.y > 10000f || x * x + z * z > worldRadius * worldRadius)
                throw new InvalidOperationException("Choose recovery coordinates inside this world's boundary.");
        }


        /// <summary>
        /// Undo is allowed only while the grave is still where the move left it: same object ids,
        /// owner and death time, not busy, unchanged contents, and at move.to with the moved spawn
        /// point.
        /// </summary>
        public static bool CanUndo(
            GraveMoveRecord move,
            GraveReference current,
            string currentItemsHash,
            double now,
            out string reason)
        {
            reason = "";
            if (move == null || string.IsNullOrEmpty(move.id) || move.status != "moved" || move.undoneAt != 0d)
                reason = "This grave move is unavailable or has already been undone.";
            else if (!Finite(now) || !Finite(move.movedAt) || move.movedAt < 0d || move.movedAt > now + 1d
                || !move.from.Finite || !move.to.Finite || !move.spawnPoint.Finite || !move.movedSpawnPoint.Finite)
                reason = "This grave move has invalid saved coordinates or time.";
            else if (!ValidReference(current) || move.zdoUser != current.zdoUser || move.zdoId != current.zdoId
                || move.ownerCharacter != current.ownerCharacter || move.deathTicks != current.deathTicks)
                reason = "The original grave is unavailable or its ownership has changed.";
            else if (!string.IsNullOrEmpty(move.nativeId)
                && (!ValidNativeId(move.nativeId) || !string.Equals(move.nativeId, current.nativeId, StringComparison.Ordinal)))
                reason = "The saved grave marker is unavailable or has changed.";
            else if (current.busy)
                reason = "The grave is being used. Close its inventory before trying again.";
            else if (string.IsNullOrEmpty(move.itemsHash)
                || string.IsNullOrEmpty(currentItemsHash)
                || !string.Equals(move.itemsHash, currentItemsHash, StringComparison.Ordinal))
                reason = "The grave contents have changed since this move.";
            else if (!current.hasSpawnPoint || !WithinSettlement(move.to, current.position)
                || move.movedSpawnPoint.DistanceSquared(current.spawnPoint) > 0.0001)
                reason = "The grave has moved again since this recovery.";
            return reason.Length == 0;
        }

        /// <summary>
        /// Allows drift after placement of up to 4.1 horizontally and 8 vertically. For example, dx
        /// 3 and dz 2.5 give 9 + 6.25 = 15.25, which is within 16.81, but a height difference of 9
        /// fails.
        /// </summary>
        private static bool WithinSettlement(Vec destination, Vec current)
        {
            double dx = (double)destination.x - current.x;
            double dz = (double)destination.z - current.z;
            return dx * dx + dz * dz <= 16.81
                && Math.Abs((double)destination.y - current.y) <= MaximumUndoVerticalSettlement;
        }


        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// "N" format means 32 hex digits without hyphens, the form Id.New produces.
        /// </summary>
        private static bool ValidNativeId(string nativeId) => Guid.TryParseExact(nativeId, "N", out _);
    }
}
