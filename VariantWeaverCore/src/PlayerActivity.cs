/*
 * Records when a player was seen or logged in on the world's PlayerRecord list, and reports last
 * activity and inactivity from those stored times. Observe refuses to write unless the native
 * account, the character's verified account and the account resolved from the identity all agree.
 * Times are kept as UTC round-trip strings, and a stored time only moves forward.
 */
using System;
using System.Globalization;

namespace VariantWeaver.Core {
    public static class PlayerActivity {
        public static bool Observe(WorldData world, string identity,
            string nativeAccount, long character, string name,
            DateTimeOffset observedAt, bool login) {
            // A zero character or blank identity cannot be matched to a verified account, so
            // nothing is recorded.
            if (world == null || character == 0 || string.IsNullOrWhiteSpace(identity))
                return false;
            var account = PlayerProfiles.CanonicalAccount(nativeAccount);
            string verified;
            if (account.Length == 0 || !PlayerProfiles.VerifiedAccounts(world.identities)
                    .TryGetValue(character, out verified) || verified != account ||
                PlayerProfiles.ResolveAccount(identity, world.identities) != account) {
                // Keep the current profile online, but never merge an activity snapshot
                // from a stale joining connection into another account's record.
                return false;
            }
            // A missing record is added before the comparisons below; its empty times fail to
            // parse, so a new record always reports a change.
            var existing = world.players.Find(value => value.identity == identity);
            if (existing == null) {
                existing = new PlayerRecord { identity = identity };
                world.players.Add(existing);
            }
            // The "O" format in UTC is the string that TryTime parses back on later calls, which
            // keeps the comparisons below consistent.
            var observed = observedAt.ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture);
            var changed = false;
            if (!PlayerProfiles.TryTime(existing.lastSeen, out var previousSeen) ||
                observedAt > previousSeen) {
                existing.lastSeen = observed;
                changed = true;
            }
            if (login && (!PlayerProfiles.TryTime(existing.lastLogin, out var previousLogin) ||
                observedAt > previousLogin)) {
                existing.lastLogin = observed;
                changed = true;
            }
            // A null name is stored as an empty string, and a 130-character name keeps its first
            // 100 characters.
            var boundedName = (name ?? "").Length > 100
                ? name.Substring(0, 100)
                : name ?? "";
            if (existing.name != boundedName) {
                existing.name = boundedName;
                changed = true;
            }
            return changed;
        }
        public static DateTimeOffset? LastActive(PlayerProfile profile) {
            DateTimeOffset? seen = PlayerProfiles.TryTime(profile?.lastSeen,
                out var seenTime) ? seenTime : (DateTimeOffset?)null;
            DateTimeOffset? login = PlayerProfiles.TryTime(profile?.lastLogin,
                out var loginTime) ? loginTime : (DateTimeOffset?)null;
            // Returns the later of the two times, either one when only one parses, and null when
            // neither does.
            return seen == null || (login != null && seen.Value < login.Value)
                ? login : seen;
        }
        public static bool InactiveFor(PlayerProfile profile, DateTimeOffset now,
            int days) {
            var last = LastActive(profile);
            // Returns false when there is no activity time or days is negative; with days 7,
            // activity 10 days before now returns true.
            return last != null && days >= 0 &&
                now.ToUniversalTime() - last.Value >= TimeSpan.FromDays(days);
        }
    }
}
