/*
 * Serializable player, profile, size and prop-hunt data shapes, together with the static rules
 * that act on them. PlayerProfiles merges stored PlayerRecords, PlayerIdentity
 * character-to-account bindings and live online snapshots into one profile per resolved account.
 * VerifiedAccounts drops any character claimed by two accounts, and ResolveAccount maps "host:"
 * identities to their account. Size helpers keep scales within 0.1 to 10 and adjust footsteps,
 * jumps, falls and walking targets. PlayerSizeZoneLeaseSet tracks temporary per-zone sizes, where
 * the newest committed lease wins, and changes them through a Propose then Commit pair guarded by
 * a revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VariantWeaver.Core {
    /// <summary>
    /// Binds a character id to an account; VerifiedAccounts and Build read these entries.
    /// </summary>
    [Serializable]
    public class PlayerIdentity {
        public long character;
        public string name = "";
        public string account = "";
    }
    [Serializable]
    public sealed class PlayerMenuPreviewContext {
        public bool active;
        public bool generic;
        public bool online;
        public double expires;
        public bool readOnly = true;
        public string token = "";
        public string targetIdentity = "";
        public string targetName = "";
        public string reason = "";
        public string[] roleNames = Array.Empty<string>();
    }
    public static class PlayerMenuPreviewRules {
        public static bool CanBegin(bool actualAdmin) { return actualAdmin; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so "social" counts only with the "browse" action,
        /// while every other listed operation counts whatever the action.
        /// </summary>
        public static bool MenuRead(string operation, string action) {
            return operation == "hello" ||
                operation == "social" && action == "browse" ||
                operation == "economyBrowse" || operation == "tradeBrowse" ||
                operation == "vendorBrowse" || operation == "vendorOpen";
        }
        /// <summary>
        /// Ordinal comparison, so operation names match only with exact case.
        /// </summary>
        static readonly HashSet<string> infrastructure = new HashSet<string>(StringComparer.Ordinal) {
            "adminPrivacy", "combat", "effectResult", "keyInventoryResult",
            "inventoryResult", "inventoryAdminResult", "skillAdminResult",
            "skillAdminSnapshot", "playerSizeResult", "vendorResult",
            "vendorResume", "graveMovePrepared", "graveMoveOwned",
            "graveNoticeAck", "costumeTravelResume", "mediaGet",
            "mediaReadCancel", "mediaCancel", "worldImageGet",
            "spectateStop"
        };
        /// <summary>
        /// A null operation returns false; "costumeRemove" counts only when a non-empty token comes
        /// with it.
        /// </summary>
        public static bool RealInfrastructure(string operation, string token) {
            return operation != null && (infrastructure.Contains(operation) ||
                operation == "costumeRemove" && !string.IsNullOrEmpty(token));
        }
    }
    /// <summary>
    /// Output of Build, keyed by account; recordIdentity comes from the stored record with the
    /// latest lastSeen, while identity may be replaced by the live online identity.
    /// </summary>
    [Serializable]
    public sealed class PlayerProfile {
        public bool online;
        public long peer;
        public Vec position;
        public string identity = "";
        public string recordIdentity = "";
        public string account = "";
        public string name = "";
        public string note = "";
        public string lastSeen = "";
        public string lastLogin = "";
        public List<long> characters = new List<long>();
        public List<string> names = new List<string>();
        public List<string> notes = new List<string>();
    }
    [Serializable]
    public sealed class OnlinePlayerProfile {
        public long character;
        public long peer;
        public Vec position;
        public string identity = "";
        public string name = "";
        public string lastSeen = "";
    }
    public static class PlayerProfiles {
        /// <summary>
        /// Trims the value and strips a case-insensitive "Steam_" prefix; null becomes "", and "
        /// steam_123 " becomes "123".
        /// </summary>
        public static string CanonicalAccount(string account) {
            var value = (account ?? "").Trim();
            return value.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase)
                ? value.Substring(6) : value;
        }

        /// <summary>
        /// Maps each character to its canonical account. Entries with character 0 or a blank
        /// account are skipped. A character listed under two different accounts is removed
        /// entirely: character 5 with "a" and then "b" is absent from the result, while repeated
        /// "a" entries keep it.
        /// </summary>
        public static Dictionary<long, string> VerifiedAccounts(
            IEnumerable<PlayerIdentity> identities) {
            var result = new Dictionary<long, string>();
            var uncertain = new HashSet<long>();
            foreach (var value in identities ?? Enumerable.Empty<PlayerIdentity>()) {
                if (value == null || value.character == 0) continue;
                var account = CanonicalAccount(value.account);
                if (account.Length == 0) continue;
                if (result.TryGetValue(value.character, out var previous) && previous != account)
                    uncertain.Add(value.character);
                else result[value.character] = account;
            }
            foreach (var character in uncertain) result.Remove(character);
            return result;
        }

        /// <summary>
        /// Builds profiles in three passes: stored records, then verified identities, then online
        /// snapshots. Every pass keys profiles by the resolved account, so records, characters and
        /// live connections of one account merge into a single profile.
        /// </summary>
        public static List<PlayerProfile> Build(WorldData world,
            IEnumerable<OnlinePlayerProfile> online) {
            var profiles = new Dictionary<string, PlayerProfile>(StringComparer.Ordinal);
            var accounts = VerifiedAccounts(world?.identities);
            var records = world?.players ?? new List<PlayerRecord>();
            foreach (var value in records) {
                if (value == null) continue;
                // Get returns null when the identity resolves to an empty account, so such records
                // are skipped.
                var profile = Get(profiles, value.identity, accounts);
                if (profile == null) continue;
                Add(profile.names, value.name);
                Add(profile.notes, value.note);
                // lastLogin becomes the latest parseable login across all records of the account.
                if (Later(value.lastLogin, profile.lastLogin))
                    profile.lastLogin = value.lastLogin ?? "";
                // The first record of a profile always sets these fields because recordIdentity is
                // still empty; after that, only a record with a later lastSeen replaces them.
                if (profile.recordIdentity.Length == 0 || Later(value.lastSeen, profile.lastSeen)) {
                    profile.name = value.name ?? "";
                    profile.identity = value.identity ?? "";
                    profile.recordIdentity = value.identity ?? "";
                    profile.note = value.note ?? "";
                    profile.lastSeen = value.lastSeen ?? "";
                } else if (profile.name.Length == 0) profile.name = value.name ?? "";
            }
            var identities = world?.identities ?? new List<PlayerIdentity>();
            foreach (var value in identities) {
                // Only characters that still have a single verified account are added; an entry
                // with a blank account never equals the verified one and is skipped at the next
                // check.
                if (value == null || !accounts.TryGetValue(value.character, out var account)) continue;
                if (CanonicalAccount(value.account) != account) continue;
                // An account with identities but no stored record still gets a profile here.
                var profile = Get(profiles, account, accounts);
                Add(profile.names, value.name);
                if (profile.name.Length == 0) profile.name = value.name ?? "";
                if (!profile.characters.Contains(value.character))
                    profile.characters.Add(value.character);
            }
            foreach (var value in online ?? Enumerable.Empty<OnlinePlayerProfile>()) {
                if (value == null) continue;
                var profile = Get(profiles, value.identity, accounts);
                if (profile == null) continue;
                // The live identity and peer overwrite the stored ones, and a non-empty live name
                // replaces the stored name.
                profile.identity = value.identity ?? "";
                profile.online = true;
                profile.peer = value.peer;
                profile.position = value.position;
                Add(profile.names, value.name);
                if (!string.IsNullOrEmpty(value.name)) profile.name = value.name;
                // An empty stored lastSeen takes the online value even when that value does not
                // parse.
                if (profile.lastSeen.Length == 0 || Later(value.lastSeen, profile.lastSeen))
                    profile.lastSeen = value.lastSeen ?? "";
                // The live character is added only when it is verified to this same profile's
                // account.
                if (value.character != 0 && accounts.TryGetValue(value.character, out var current)
                        && current == profile.account &&
                        !profile.characters.Contains(value.character))
                    profile.characters.Add(value.character);
            }
            foreach (var profile in profiles.Values) {
                profile.characters.Sort();
                // Removing the current note leaves only the other notes in the list.
                profile.notes.RemoveAll(note => note == profile.note);
            }
            // Online profiles come first, then profiles ordered by name ignoring case, with the
            // account as an ordinal tie-break.
            return profiles.Values
                .OrderByDescending(x => x.online)
                .ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.account, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Splits the query on whitespace; every term must match at least one field as a
        /// case-insensitive substring. "bob 42" needs "bob" in some field and "42" in another or
        /// the same one, and an empty query returns every non-null profile.
        /// </summary>
        public static List<PlayerProfile> Search(IEnumerable<PlayerProfile> profiles,
            string query) {
            var terms = (query ?? "").Trim()
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return (profiles ?? Enumerable.Empty<PlayerProfile>()).Where(profile =>
                profile != null && terms.All(term =>
                    Contains(profile.identity, term) ||
                    Contains(profile.recordIdentity, term) ||
                    AccountContains(profile.account, term) ||
                    Contains(profile.name, term) || Contains(profile.note, term) ||
                    Contains(profile.lastSeen, term) || Contains(profile.lastLogin, term) ||
                    profile.names?.Any(name => Contains(name, term)) == true ||
                    profile.notes?.Any(note => Contains(note, term)) == true ||
                    profile.characters?.Any(id => Contains(
                        id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        term)) == true)).ToList();
        }

        internal static bool Contains(string value, string query) {
            return (value ?? "").IndexOf(query ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Both sides are canonicalized, so the query "steam_12" matches account "123"; a term that
        /// canonicalizes to empty never matches here.
        /// </summary>
        internal static bool AccountContains(string value, string query) {
            var wanted = CanonicalAccount(query);
            return wanted.Length > 0 && Contains(CanonicalAccount(value), wanted);
        }

        /// <summary>
        /// Only identities starting with "host:" after canonicalizing need the verified map; any
        /// other identity is its own account.
        /// </summary>
        public static string ResolveAccount(string identity,
            IEnumerable<PlayerIdentity> identities) {
            var account = CanonicalAccount(identity);
            return account.StartsWith("host:", StringComparison.Ordinal)
                ? ResolveAccount(account, VerifiedAccounts(identities))
                : account;
        }
        /// <summary>
        /// "host:42" becomes the verified account of character 42. "host:042", "host:+42" and
        /// unverified characters fail the round-trip or lookup and are returned unchanged.
        /// </summary>
        static string ResolveAccount(string identity, Dictionary<long, string> accounts) {
            var account = CanonicalAccount(identity);
            if (account.StartsWith("host:", StringComparison.Ordinal)) {
                var raw = account.Substring(5);
                if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var character) && character.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) == raw &&
                        accounts.TryGetValue(character, out var verified))
                    return verified;
            }
            return account;
        }

        /// <summary>
        /// Profiles are keyed by resolved account; a new profile keeps the identity it was first
        /// reached through.
        /// </summary>
        static PlayerProfile Get(Dictionary<string, PlayerProfile> profiles, string identity,
            Dictionary<long, string> accounts) {
            var account = ResolveAccount(identity, accounts);
            if (account.Length == 0) return null;
            if (!profiles.TryGetValue(account, out var profile)) {
                profile = new PlayerProfile { identity = identity ?? "", account = account };
                profiles.Add(account, profile);
            }
            return profile;
        }
        /// <summary>
        /// Ignores null, empty and already present values, compared with exact case.
        /// </summary>
        static void Add(List<string> values, string value) {
            if (!string.IsNullOrEmpty(value) && !values.Contains(value))
                values.Add(value);
        }
        /// <summary>
        /// An unparseable candidate is never later; a parseable candidate is later than an
        /// unparseable previous value.
        /// </summary>
        static bool Later(string candidate, string previous) {
            return TryTime(candidate, out var next) &&
                (!TryTime(previous, out var old) || next > old);
        }
        /// <summary>
        /// Text without an offset is read as UTC, and the result is converted to UTC; null or empty
        /// text fails.
        /// </summary>
        internal static bool TryTime(string value, out DateTimeOffset time) {
            return DateTimeOffset.TryParse(value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AllowInnerWhite |
                System.Globalization.DateTimeStyles.AllowLeadingWhite |
                System.Globalization.DateTimeStyles.AllowTrailingWhite,
                out time);
        }
    }
    [Serializable]
    public class PlayerRecord {
        public string identity = "";
        public string name = "";
        public string note = "";
        public string lastSeen = "";
        public string lastLogin = "";
        public float adminScale = 1f;
    }
    public static class PlayerSizeFootstepRules {
        /// <summary>
        /// Zero at or below scale 1; above 1 the gain is sqrt((scale-1)/9) times the volume clamped
        /// to 0 to 100, over 100. Scale 3.25 with volume 80 gives sqrt(0.25) * 0.8 = 0.4.
        /// </summary>
        public static float Gain(float scale, int volume) {
            return !PlayerSizeRules.Valid(scale) || scale <= 1f ? 0f :
                (float)Math.Sqrt((scale - 1f) / 9f) *
                    Math.Max(0, Math.Min(100, volume)) / 100f;
        }
        /// <summary>
        /// Pitch falls linearly from 1 at scale 1 to 0.72 at scale 10; scale 5.5 gives 0.86.
        /// </summary>
        public static float Pitch(float scale) {
            return !PlayerSizeRules.Valid(scale) || scale <= 1f ? 1f :
                1f - (scale - 1f) / 9f * 0.28f;
        }
    }
    [Serializable]
    public sealed class PlayerSizeZoneState {
        public string zone = "";
        public float scale = 1f;
    }
    public static class PlayerSizeGraphRules {
        const double ComparisonTolerance = 0.0001;
        /// <summary>
        /// Same 0.1 to 10 range as PlayerSizeRules.Valid, for the double values read from graphs.
        /// </summary>
        public static bool ValidScale(double scale) {
            return !double.IsNaN(scale) && !double.IsInfinity(scale) &&
                scale >= 0.1 && scale <= 10.0;
        }
        public static bool ValidDuration(string duration) {
            return duration == "Permanent" || duration == "Zone";
        }
        public static bool ValidComparison(string comparison) {
            return comparison == "Equal" || comparison == "AtLeast" ||
                comparison == "AtMost";
        }
        /// <summary>
        /// Invalid scales or an unknown comparison return false. Equal allows 0.0001 either way, so
        /// an actual 2.00005 equals a requested 2.
        /// </summary>
        public static bool Compare(float actual, double requested, string comparison) {
            if (!PlayerSizeRules.Valid(actual) || !ValidScale(requested)) return false;
            var difference = actual - requested;
            switch (comparison) {
                case "Equal": return Math.Abs(difference) <= ComparisonTolerance;
                case "AtLeast": return difference >= -ComparisonTolerance;
                case "AtMost": return difference <= ComparisonTolerance;
                default: return false;
            }
        }
    }
    public static class PlayerSizeMotionRules {
        /// <summary>
        /// Impulse 8 at scale 2 gives 16; an invalid scale or a non-finite input or product returns
        /// the impulse unchanged.
        /// </summary>
        public static float ScaledJumpImpulse(float impulse, float scale) {
            if (!PlayerSizeRules.Valid(scale) || !Finite(impulse)) return impulse;
            var scaled = impulse * scale;
            return Finite(scaled) ? scaled : impulse;
        }
        /// <summary>
        /// Height 10 at scale 2 gives 5, so a larger player treats the same drop as shorter.
        /// </summary>
        public static float RelativeFallHeight(float height, float scale) {
            if (!PlayerSizeRules.Valid(scale) || !Finite(height)) return height;
            var relative = height / scale;
            return Finite(relative) ? relative : height;
        }
        static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// Scales the horizontal walking target by next/previous scale, and moves the physical
        /// offset only along the walking direction. On false both outputs equal the inputs; equal
        /// scales return true unchanged. Walking (4,0,0) with physical (3,0,0) from scale 1 to 2
        /// gives walking (8,0,0) and physical (6,0,0).
        /// </summary>
        public static bool TryRebaseWalking(Vec walking, Vec physical,
            float previousScale, float nextScale, out Vec nextWalking,
            out Vec nextPhysical) {
            nextWalking = walking;
            nextPhysical = physical;
            if (!walking.Finite || !physical.Finite ||
                !PlayerSizeRules.Valid(previousScale) ||
                !PlayerSizeRules.Valid(nextScale)) return false;
            if (previousScale == nextScale) return true;
            var ratio = (double)nextScale / previousScale;
            var scaled = new Vec((float)(walking.x * ratio), walking.y, (float)(walking.z * ratio));
            var actual = physical;
            var walkingLength = Math.Sqrt(walking.x * (double)walking.x +
                walking.z * (double)walking.z);
            // With no horizontal walking there is no direction, so the physical offset stays as it
            // is.
            if (walkingLength > 0) {
                var x = walking.x / walkingLength;
                var z = walking.z / walkingLength;
                var projection = physical.x * x + physical.z * z;
                // Rebase only the component already travelling along the current
                // walking path. A backward or sideways remainder still owes the
                // server distance from the old actual body authority.
                var amount = Math.Min(walkingLength, Math.Max(0, projection)) * (ratio - 1);
                actual.x = (float)(physical.x + x * amount);
                actual.z = (float)(physical.z + z * amount);
            }
            if (!scaled.Finite || !actual.Finite) return false;
            nextWalking = scaled;
            nextPhysical = actual;
            return true;
        }
    }
    public static class PlayerSizeRules {
        public const float Minimum = 0.1f;
        public const float Maximum = 10f;
        public const int MaximumPlayers = 512;
        public static bool Valid(float scale) {
            return !float.IsNaN(scale) && !float.IsInfinity(scale) &&
                scale >= Minimum && scale <= Maximum;
        }
        /// <summary>
        /// An invalid stored scale falls back to normal size 1.
        /// </summary>
        public static float Saved(float scale) {
            return Valid(scale) ? scale : 1f;
        }
    }
    [Serializable]
    public sealed class PlayerSizeEntry {
        public long peer;
        public long characterOwner;
        public uint characterObject;
        public long character;
        public float scale = 1f;
    }
    [Serializable]
    public sealed class PlayerSizeRoster {
        public long revision;
        public string world = "";
        public PlayerSizeEntry[] players = Array.Empty<PlayerSizeEntry>();
    }
    [Serializable]
    public sealed class PlayerSizeAction {
        public long character;
        public double expires;
        public string world = "";
        public string id = "";
        public float scale = 1f;
        public float previous = 1f;
    }
    /// <summary>
    /// Captures the owning set and its revision at proposal time, so Commit can reject proposals
    /// from another set or proposals made before a later change.
    /// </summary>
    public sealed class PlayerSizeZoneProposal {
        internal PlayerSizeZoneLeaseSet Owner { get; }
        public string Zone { get; }
        public float Scale { get; }
        public float EffectiveScale { get; }
        public long Revision { get; }
        public bool Changed { get; }
        internal PlayerSizeZoneProposal(PlayerSizeZoneLeaseSet owner, string zone,
            float scale, float effectiveScale, long revision, bool changed) {
            Owner = owner; Zone = zone; Scale = scale;
            EffectiveScale = effectiveScale; Revision = revision; Changed = changed;
        }
    }
    /// <summary>
    /// Stores zone to (scale, priority); the priority counter rises on each committed change, and
    /// the highest priority decides the effective scale.
    /// </summary>
    public sealed class PlayerSizeZoneLeaseSet {
        readonly Dictionary<string, (float scale, long priority)> leases =
            new Dictionary<string, (float, long)>(StringComparer.Ordinal);
        readonly List<string> removed = new List<string>();
        long priority;
        public long Revision { get; private set; }
        public int Count => leases.Count;
        public System.Collections.Generic.IEnumerable<string> Zones => leases.Keys;
        /// <summary>
        /// Ordered from oldest to newest commit, so the last entry is the one in effect.
        /// </summary>
        public PlayerSizeZoneState[] Snapshot() {
            return leases
                .OrderBy(pair => pair.Value.priority)
                .Select(pair => new PlayerSizeZoneState {
                    zone = pair.Key, scale = pair.Value.scale
                }).ToArray();
        }
        /// <summary>
        /// Rejects an empty or over-256-character zone and an invalid scale, and refuses a 201st
        /// distinct zone. Re-proposing a zone's current scale gives an unchanged proposal whose
        /// EffectiveScale is the present result, because committing it does not make that lease
        /// newest.
        /// </summary>
        public PlayerSizeZoneProposal Propose(string zone, float scale, float baseScale) {
            if (string.IsNullOrEmpty(zone) || zone.Length > 256)
                throw new ArgumentException("Choose a saved zone.", nameof(zone));
            if (!PlayerSizeRules.Valid(scale))
                throw new ArgumentOutOfRangeException(nameof(scale),
                    "Player size must be between 0.1 and 10.");
            var existed = leases.TryGetValue(zone, out var previous);
            if (!existed && leases.Count >= 200)
                throw new InvalidOperationException(
                    "Too many temporary size zones affect this player.");
            var changed = !existed || previous.scale != scale;
            return new PlayerSizeZoneProposal(this, zone, scale,
                changed ? scale : Effective(baseScale), Revision, changed);
        }
        /// <summary>
        /// Returns false for null, foreign or stale proposals. Two proposals made at the same
        /// revision cannot both change the set: the first commit bumps Revision and the second is
        /// refused.
        /// </summary>
        public bool Commit(PlayerSizeZoneProposal proposal) {
            if (proposal == null || proposal.Owner != this || proposal.Revision != Revision)
                return false;
            if (!proposal.Changed) return true;
            leases[proposal.Zone] = (proposal.Scale, ++priority);
            Revision++;
            return true;
        }
        /// <summary>
        /// With base 1.5, lease A at scale 2 with priority 1 and lease B at 0.5 with priority 3,
        /// the result is 0.5; with no leases it is the saved base scale.
        /// </summary>
        public float Effective(float baseScale) {
            var result = PlayerSizeRules.Saved(baseScale);
            long newest = 0;
            foreach (var lease in leases.Values)
                if (lease.priority > newest) { newest = lease.priority; result = lease.scale; }
            return result;
        }
        /// <summary>
        /// Keeps only the leases whose zone is in the given set. Removed zones are collected first
        /// because the dictionary cannot change while it is being enumerated. Revision changes only
        /// when something was removed, which invalidates outstanding proposals.
        /// </summary>
        public bool Retain(ISet<string> zones) {
            if (zones == null) throw new ArgumentNullException(nameof(zones));
            removed.Clear();
            foreach (var zone in leases.Keys)
                if (!zones.Contains(zone)) removed.Add(zone);
            if (removed.Count == 0) return false;
            foreach (var zone in removed) leases.Remove(zone);
            Revision++;
            return true;
        }
    }
    public static class PlayerSizeZoneRules {
        /// <summary>
        /// Needs a non-blank id of at most 64 characters, shape "Sphere" or "Box", finite values,
        /// and each size between 0.5 and 1000.
        /// </summary>
        public static bool Valid(Zone zone) {
            return zone != null && !string.IsNullOrWhiteSpace(zone.id) &&
                zone.id.Length <= 64 &&
                (zone.shape == "Sphere" || zone.shape == "Box") &&
                zone.position.Finite && zone.size.Finite && !float.IsNaN(zone.yaw) &&
                !float.IsInfinity(zone.yaw) && zone.size.x >= 0.5f &&
                zone.size.y >= 0.5f && zone.size.z >= 0.5f &&
                zone.size.x <= 1000f && zone.size.y <= 1000f && zone.size.z <= 1000f;
        }
        public static bool Contains(Zone zone, Vec position) {
            return Valid(zone) && zone.enabled && zone.Contains(position);
        }
    }
    public static class PlayerTargetNames {
        /// <summary>Returns the exact match, otherwise the one contains match;
        /// -1 none and -2 ambiguous.</summary>
        public static int Resolve(System.Collections.Generic.IReadOnlyList<string> names,
            string query) {
            if (names == null) return -1;
            query = (query ?? "").Trim();
            // Surrounding quotes are stripped only when both are present, so "\"Ann Lee\"" is
            // searched as Ann Lee.
            if (query.Length >= 2 && query[0] == '"' &&
                    query[query.Length - 1] == '"')
                query = query.Substring(1, query.Length - 2).Trim();
            if (query.Length == 0 || query.Length > 100) return -1;
            // With names Ann, Anna and Joanna, "ann" returns 0 because an exact match wins over
            // partials, while "nna" matches two partials and returns -2.
            int exact = -1, partial = -1, exactMatches = 0, partialMatches = 0;
            for (int i = 0; i < names.Count; i++) {
                var name = names[i] ?? "";
                if (name.Equals(query, StringComparison.OrdinalIgnoreCase)) {
                    exact = i; exactMatches++;
                } else if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) {
                    partial = i; partialMatches++;
                }
            }
            if (exactMatches > 0) return exactMatches == 1 ? exact : -2;
            return partialMatches <= 1 ? partial : -2;
        }
    }
    public sealed class PreviewWait {
        public Run run; public Node node; public double deadline;
    }
    /// <summary>
    /// Event settings with defaults such as one seeker, 2 to 20 players, hideSeconds 30 and
    /// huntSeconds 180; each new instance gets a fresh id from Id.New.
    /// </summary>
    [Serializable]
    public sealed class PropHuntEvent {
        public string id = Id.New();
        public string name = "Prop hunt";
        public bool enabled = true;
        public bool showBoard = true;
        public bool useServerRules;
        public string zone = "";
        public double readySeconds;
        public Vec boardPosition;
        public float boardYaw;
        public long zdoUser;
        public uint zdoId;
        public List<string> props = new List<string>();
        public int seekers = 1;
        public int maximumPlayers = 20;
        public int minimumPlayers = 2;
        public bool publicStart = true;
        public string lateJoin = "Closed";
        public double hideSeconds = 30;
        public double huntSeconds = 180;
        public double whistleSeconds = -1;
        public double outsideGraceSeconds = 5;
        public string propChanges = "Anytime";
        public double propChangeCooldownSeconds = -1;
        public float propMovementMultiplier = 1f;
        public string seekerWeapons = "Both";
        public double crossbowReloadSeconds = 3;
        public float crossbowRange = 40;
        public bool hideMinimap = true;
        public bool hideMap = true;
        public bool noStamina = true;
        public bool keepEnemiesOut = true;
        public bool protectArena = true;
        public PropHuntBoundaryStyle boundary = new PropHuntBoundaryStyle();
        public string arenaZone = "";
        public string winnerGraph = "";
        public string startGraph = "";
        public string tagGraph = "";
        public string caughtGraph = "";
        public string loseGraph = "";
        public string cancelGraph = "";
        public string cleanupGraph = "";
        public double rewardCooldownSeconds = -1;
    }
    /// <summary>
    /// Per-event counters for one player.
    /// </summary>
    [Serializable]
    public sealed class PropHuntScore {
        public string eventId = "";
        public string player = "";
        public string name = "";
        public int catches;
        public int wins;
        public int rounds;
        public double lastRewardTime;
    }
    [Serializable]
    public sealed class PropHuntView {
        public string eventId = "";
        public string roundId = "";
        public string name = "";
        public string phase = "Lobby";
        public string result = "";
        public double seconds;
        public bool joined;
        public bool seeker;
        public bool found;
        public bool admin;
        public bool canStart;
        public int players;
        public string startHint = "";
        public string[] props = Array.Empty<string>();
        public bool canChangeProp;
        public bool initialPropChosen;
        public double propChangeCooldownRemaining;
        public double propChangeCooldownSeconds = 30;
        public string scoreboard = "";
        public bool canSpectate;
        public bool spectator;
        public int minimumPlayers;
        public int maximumPlayers;
        public bool rulesEnforced;
        public string seekerWeapons = "Both";
        public double crossbowReloadSeconds = 3;
        public float crossbowRange = 40;
        public string currentProp = "";
        public string rules = "";
        public string roster = "";
    }
    /// <summary>
    /// Round state of one player within an event.
    /// </summary>
    [Serializable]
    public sealed class PropHuntMember {
        public long peer;
        public string player = "";
        public string name = "";
        public bool seeker;
        public bool found;
        public bool left;
        public int catches;
        public bool spectator;
        public bool initialPropChosen;
        public double lastPropChangeTime;
        public string currentProp = "";
    }
}
