/*
 * Validates creature spawners, spawns their groups, reports their status and clears their
 * creatures after a restart; it also declares the in-memory state the rest of the partial class
 * works with. TriggerSpawner runs ValidateSpawner, checks the enabled flag, cooldown and room,
 * saves the new cooldown, then creates the creatures. Each creature's ZDOID goes into
 * encounterSpawns under "spawner:" plus the spawner id. LivingSpawns prunes that list and counts
 * survivors for both TriggerSpawner and SpawnerReport. ClearSpawnersAfterRestart finds creatures
 * by their "vw_spawner" tag, destroys them and empties those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver
{
    /// <summary>Server-authoritative encounters, ownership, recovery and persistence.</summary>
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
        /// <summary>
        /// Rejects NaN as well as both infinities. Range checks alone would let NaN through,
        /// because every comparison with NaN is false.
        /// </summary>
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Throws InvalidOperationException at the first failing rule, with a message meant for the
        /// user. Callers rely on the throw to abort, and nothing is returned.
        /// </summary>
        private void ValidateSpawner(Spawner s)
        {
            if (s == null) throw new InvalidOperationException("Spawner is missing.");
            // The cooldown is a double, so NaN and infinity are checked here directly instead of
            // through the float-only Finite helper.
            if (double.IsNaN(s.cooldown) || double.IsInfinity(s.cooldown) || s.cooldown < 0 || s.cooldown > 31536000) throw new InvalidOperationException("Cooldown must be 0–31536000 seconds. Zero means no cooldown.");
            if (s.count < 1 || s.count > 20) throw new InvalidOperationException("Spawn count must be 1–20.");
            // Requiring count ≤ maxAlive means one group can fit when nothing is alive; otherwise
            // TriggerSpawner's room check would always fail. For example, count 5 with maxAlive 4
            // is rejected here.
            if (s.maxAlive < 1 || s.maxAlive > 100 || s.count > s.maxAlive) throw new InvalidOperationException("Maximum alive must be 1–100 and at least the spawn count.");
            if (!Finite(s.radius) || s.radius < 0 || s.radius > 100) throw new InvalidOperationException("Spawn radius must be 0–100 meters.");
            if (!Finite(s.scale) || s.scale < .1f || s.scale > 10) throw new InvalidOperationException("Size must be 0.1–10.");
            // The name must have visible text, while displayName only needs to be non-null. A
            // maxHealth of 0 passes and later keeps the prefab's own maximum health. lootMode must
            // be exactly "Default", "Add" or "Replace", matched case-sensitively.
            if (string.IsNullOrWhiteSpace(s.id) || s.id.Length > 64 || string.IsNullOrWhiteSpace(s.name) || s.name.Length > 100 || s.displayName == null || s.displayName.Length > 100 || !s.position.Finite || !Finite(s.yaw) || !Finite(s.maxHealth) || s.maxHealth < 0 || s.maxHealth > 10000000 || !Finite(s.damage) || s.damage < 0 || s.damage > 100 || s.level < 1 || s.level > 10 || !new[]{"Default","Add","Replace"}.Contains(s.lootMode)) throw new InvalidOperationException("Check the spawner name, position, health, damage, level and loot mode.");
            // A save does not need an enabled patrol zone. This call is meant to throw on
            // invalid patrol settings before anything is stored.
            SpawnerPatrolRules.Capture(s, World.zones, requireActive: false);
            // The prefab is looked up before the registration check. The short-circuit || on the
            // next line stops GetComponent from being reached for unregistered names.
            var prefab = ZNetScene.instance.GetPrefab(s.prefab);
            // A Character component is required because TriggerSpawner calls SetLevel,
            // SetMaxHealth and SetHealth on it.
            if (!p.Catalog.HasPrefab(s.prefab) || !prefab.GetComponent<Character>()) throw new InvalidOperationException("Select a registered creature or boss.");
            // Only "Add" and "Replace" need a kit. Default loot stores no kit data on the
            // creature.
            if (s.lootMode != "Default")
            {
                // Find takes the first kit with a matching id.
                var kit = World.kits.Find(k => k.id == s.lootKit) ?? throw new InvalidOperationException("Select an existing loot kit.");
                // Any item with a costume reward set rejects the whole kit for creature use.
                if (kit.items.Any(i => i.costumeReward != "")) throw new InvalidOperationException("Costume claims belong in player kits or chest rewards, not creature loot.");
                // Every quantity is stored with the spawner.  Bound that
                // stored payload at a 1,000-item ceiling.  This rejects the
                // save instead of returning a modified copy.
                if (kit.items.Sum(i => (long)i.amount) > 1000L) throw new InvalidOperationException("Spawner not saved: loot kit '" + kit.name + "' exceeds 1,000 items per creature. Reduce its quantities, then save the spawner again.");
                // Each item must be a registered item, have an amount of at least 1 and a chance
                // KitRewards accepts. The message names the offending prefab.
                foreach (var item in kit.items) if (item == null || !p.Catalog.HasItem(item.prefab) || item.amount < 1 || !KitRewards.ValidChance(item.chance)) throw new InvalidOperationException("Check the loot item, quantity and chance: " + (item != null ? item.prefab : null));
            }
        }
        /// <summary>
        /// Mutates the stored list: IDs whose ZDO no longer exists are dropped for good. Existing
        /// ZDOs with zero health stay in the list but are not counted. Health falls back to max
        /// health, then to 1, so a ZDO with neither value counts as alive. An unknown spawner gets
        /// a fresh empty list that is not stored.
        /// </summary>
        private List<ZDO> LivingSpawns(Spawner s)
        {
            // Must match the key TriggerSpawner uses when it records spawns.
            var key = "spawner:" + s.id;
            if (!encounterSpawns.TryGetValue(key, out var ids)) return new List<ZDO>();
            ids.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null);
            return ids.Select(id => ZDOMan.instance.GetZDO(id)).Where(z => z != null && z.GetFloat(ZDOVars.s_health, z.GetFloat(ZDOVars.s_maxHealth, 1)) > 0).ToList();
        }
        private void ClearSpawnersAfterRestart()
        {
            // Reads ZDOMan's private m_objectsByID field through Harmony reflection, so every
            // known ZDO is scanned, not only loaded ones.
            var byId = (System.Collections.Generic.Dictionary<ZDOID, ZDO>)HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
            int removed = 0;
            // ToArray snapshots the matches, because destroying ZDOs changes the dictionary being
            // enumerated.
            foreach (var z in byId.Values.Where(z => z.GetString("vw_spawner", "") != "").ToArray())
            {
                var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                // A spawner is an encounter entity, never a player or NPC.
                if (!prefab || !prefab.GetComponent<Character>() || prefab.name == "Player" || prefab.name == "VW_Npc") continue;
                // The server takes ownership before destroying, so the removal is made as the
                // owner.
                z.SetOwner(ZNet.GetUID());
                // A loaded instance is destroyed through ZNetScene, which also removes its
                // GameObject. An unloaded creature only has its ZDO destroyed.
                var live = ZNetScene.instance.FindInstance(z.m_uid);
                if (live) ZNetScene.instance.Destroy(live);
                else ZDOMan.instance.DestroyZDO(z);
                removed++;
            }
            // Only "spawner:" keys are dropped; other encounter lists are kept. ToArray again
            // avoids changing the dictionary while it is enumerated.
            foreach (var key in encounterSpawns.Keys.Where(k => k.StartsWith("spawner:", StringComparison.Ordinal)).ToArray()) encounterSpawns.Remove(key);
            // Quests waiting on a spawner are cancelled, since the creatures they waited for are
            // gone.
            int cancelledWaits = World.quests.RemoveAll(q => q.waitFor == "Spawner");
            // The record and save happen only when something was removed or cancelled, so a clean
            // restart writes nothing.
            if (removed > 0 || cancelledWaits > 0) { Record("server", "Restart cleanup", removed + " spawner creatures removed without loot; " + cancelledWaits + " encounter waits cancelled.", "", ""); Save(); }
        }
        /// <summary>
        /// An actor of -1 means no acting peer, and in that case the cooldown bypass can never
        /// apply.
        /// </summary>
        private void TriggerSpawner(Spawner s, long actor = -1)
        {
            ValidateSpawner(s);
            // Here requireActive is true, so a Zone patrol also needs its zone enabled.
            // ValidateSpawner runs its own capture with requireActive false first.
            var patrol = SpawnerPatrolRules.Capture(s, World.zones, requireActive: true);
            // Admin debug bypass skips only the cooldown check and the cooldown write. The enabled
            // and room checks still apply.
            bool bypass = actor != -1 && CanUseAdminDebugBypass(actor);
            if (!s.enabled) throw new InvalidOperationException("Spawner is disabled.");
            if (!bypass && s.nextAllowed > Now) throw new InvalidOperationException("Spawner cooldown: " + Math.Ceiling(s.nextAllowed - Now) + " seconds.");
            // This is the same room rule SpawnerReport shows. Example: 3 alive, a group of 2 and a
            // maximum of 4 gives 5 > 4, which throws.
            if (LivingSpawns(s).Count + s.count > s.maxAlive) throw new InvalidOperationException("Spawner maximum living count reached.");
            // This runs before the cooldown is written, so a throw here leaves the spawner
            // unchanged.
            ReserveCreatureSpawns(ZNetScene.instance.GetPrefab(s.prefab), s.count);
            // The old value is kept so a failed save can restore it.
            double previousAllowed = s.nextAllowed;
            if (!bypass) s.nextAllowed = Now + s.cooldown;
            // The cooldown is persisted before any creature exists. If Save throws, the in-memory
            // cooldown is rolled back and the exception rethrown, so nothing spawns. With bypass,
            // the save still runs but nextAllowed is unchanged.
            try { dirty = true; Save(); }
            catch { s.nextAllowed = previousAllowed; throw; }
            var key = "spawner:" + s.id;
            // The list is created on first trigger and shared by reference, so adds below land in
            // encounterSpawns.
            if (!encounterSpawns.TryGetValue(key, out var ids)) { ids = new List<ZDOID>(); encounterSpawns[key] = ids; }
            for (int i = 0; i < s.count; i++)
            {
                // Loot is rolled once per creature, so each one in the group gets its own roll of
                // the kit.
                var loot = s.lootMode == "Default" ? null : RollKit(World.kits.Find(k => k.id == s.lootKit)).items;
                // Picks a point within the radius on the horizontal plane. With radius 10, an
                // offset of (3, -4) moves the creature 3 along x and -4 along z; radius 0 stacks
                // the group on the spawner position.
                var offset = UnityEngine.Random.insideUnitCircle * s.radius;
                var pos = Plugin.Unity(s.position) + new Vector3(offset.x, 0, offset.y);
                // Snaps to the ground height when one is found. Otherwise the stored y is kept.
                if (ZoneSystem.instance.GetGroundHeight(pos, out var height)) pos.y = height;
                var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(s.prefab), pos, Quaternion.Euler(0, s.yaw, 0));
                var view = go.GetComponent<ZNetView>();
                var character = go.GetComponent<Character>();
                var zdo = view.GetZDO();
                // The encounter key matches the encounterSpawns key. "vw_spawner" is the tag
                // ClearSpawnersAfterRestart looks for after a restart.
                zdo.Set("vw_encounter", key);
                zdo.Set("vw_spawner", s.id);
                zdo.Set("vw_scale", s.scale);
                // Stores the prefab's unscaled local scale next to the requested scale factor.
                zdo.Set("vw_baseScale", go.transform.localScale);
                zdo.Set("vw_health", s.maxHealth);
                zdo.Set("vw_damage", s.damage);
                zdo.Set("vw_name", s.displayName);
                // Patrol and loot are serialized to JSON only when they apply, so creatures
                // without them carry no such field.
                if (s.patrolMode != "None") zdo.Set("vw_creaturePatrol", Transport.Json(patrol, false));
                zdo.Set("vw_lootMode", s.lootMode);
                if (s.lootMode != "Default") zdo.Set("vw_loot", Transport.Json(loot, false));
                character.SetLevel(s.level);
                // A maxHealth of 0 keeps the prefab's maximum. The next line then sets current
                // health to whatever the maximum now is, so every creature starts at full health.
                if (s.maxHealth > 0) character.SetMaxHealth(s.maxHealth);
                character.SetHealth(character.GetMaxHealth());
                (go.GetComponent<WeaverCreature>() ?? go.AddComponent<WeaverCreature>()).Apply();
                // The ID is recorded so LivingSpawns can count this creature against maxAlive.
                ids.Add(zdo.m_uid);
            }
        }
        /// <summary>
        /// States are chosen in priority order: disabled, then cooldown, then room, then ready.
        /// Example: enabled, no wait, 3 alive, a group of 2 and a maximum of 4 gives "Waiting for
        /// room for the next group". It does not account for the admin cooldown bypass.
        /// </summary>
        private string SpawnerReport(Spawner s, List<Person> people)
        {
            int alive = LivingSpawns(s).Count;
            // A past cooldown is clamped to 0, and the shown seconds are rounded up, so 0.2
            // seconds left reads as 1s.
            double wait = Math.Max(0, s.nextAllowed - Now);
            string state = !s.enabled ? "Disabled" : wait > 0 ? "Waiting for cooldown" : alive + s.count > s.maxAlive ? "Waiting for room for the next group" : "Ready for a graph, zone or manual trigger";
            return state + "\nAlive: " + alive + " / " + s.maxAlive + " · Next group: " + s.count + " · Cooldown: " + Math.Ceiling(wait) + "s\nNearby players and restarts do not trigger this spawner.";
        }
        private readonly Dictionary<long, AdminPrivacySession> adminPrivacy = new Dictionary<long, AdminPrivacySession>();
        private readonly Dictionary<long, double> adminPrivacyRates = new Dictionary<long, double>();
        private readonly Dictionary<string, SkillInspection> skillInspections = new Dictionary<string, SkillInspection>();
        private readonly Dictionary<string, SkillChangeRequest> skillChanges = new Dictionary<string, SkillChangeRequest>();
        private readonly Dictionary<string, string> skillRequestIds = new Dictionary<string, string>();
        private readonly HashSet<string> usedSkillRequestIds = new HashSet<string>();
        private readonly Dictionary<long, double> skillRates = new Dictionary<long, double>();
        private readonly Dictionary<string, SkillUndoRecord> skillUndoRecords = new Dictionary<string, SkillUndoRecord>();
        private readonly Dictionary<long, SpectateSession> spectateSessions = new Dictionary<long, SpectateSession>();
        private readonly Dictionary<long, double> spectateStartRates = new Dictionary<long, double>();
        private readonly Dictionary<long, BuildScan> buildScans = new Dictionary<long, BuildScan>();
        private long lastBuildScanPeer = long.MinValue;
        // Cached answer per prefab: prefab data is immutable for the session.
        private readonly Dictionary<int, bool> buildPrefabs = new Dictionary<int, bool>();
        private List<BuildRecoverySummary> buildSummaries = new List<BuildRecoverySummary>();
        private string buildSummaryWorld = "";
        private readonly HashSet<long> buildSummaryViewers = new HashSet<long>();
        private readonly Dictionary<long, double> contentPackageRequests = new Dictionary<long, double>();
        /// <summary>
        /// Starts at double.MaxValue, which is later than any clock time.
        /// </summary>
        private double nextCostumeExpiry = double.MaxValue;
        private readonly HashSet<string> expiredCostumeAccess = new HashSet<string>();
        private readonly Dictionary<long, WornCostume> costumes = new Dictionary<long, WornCostume>();
        private readonly Dictionary<long, double> costumeRates = new Dictionary<long, double>();
        // A fresh per-load token makes every saved costume identity explicit,
        // so it cannot be compatible with a zone loaded by another server boot.
        private string costumeSession = Id.New();
        private readonly Dictionary<string, CustomEventRound> customEventRounds = new Dictionary<string, CustomEventRound>();
        private readonly Dictionary<string, double> customEventOutside = new Dictionary<string, double>();
        private readonly HashSet<string> customEventHookClaims = new HashSet<string>();
        private readonly Dictionary<long, double> customEventRequests = new Dictionary<long, double>();
        private readonly HashSet<string> paydayOnline = new HashSet<string>();
        private readonly Dictionary<long, (int page, string search)> economyPages = new Dictionary<long, (int, string)>();
        private readonly Dictionary<string, ZDO> graveBindingCandidates = new Dictionary<string, ZDO>(StringComparer.Ordinal);
        private readonly HashSet<string> duplicateGraveIdentities = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> unavailableGraveIdentities = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, GraveScan> graveScans = new Dictionary<string, GraveScan>();
        private readonly Dictionary<string, GraveMove> gravePendingMoves = new Dictionary<string, GraveMove>();
        private readonly Dictionary<string, GraveNoticeDelivery> graveNoticeDeliveries = new Dictionary<string, GraveNoticeDelivery>();
        private readonly Dictionary<long, double> graveRequestRates = new Dictionary<long, double>();
        private readonly HashSet<string> graveCompletedRequests = new HashSet<string>();
        private readonly Dictionary<string, AdminInspection> adminInspections = new Dictionary<string, AdminInspection>();
        private readonly Dictionary<string, AdminInventoryRequest> adminInventoryActions = new Dictionary<string, AdminInventoryRequest>();
        private readonly Dictionary<string, string> adminInventoryRequestIds = new Dictionary<string, string>();
        private readonly HashSet<string> usedAdminInventoryIds = new HashSet<string>();
        private readonly Dictionary<long, double> adminInventoryRates = new Dictionary<long, double>();
        /// <summary>
        /// One shared generator instance is used for kit rolls, instead of a new one per roll.
        /// </summary>
        private readonly System.Random kitRandom = new System.Random();
        private readonly Dictionary<long, MediaUpload> mediaUploads = new Dictionary<long, MediaUpload>();
        private readonly Dictionary<string, MediaRead> mediaReads = new Dictionary<string, MediaRead>();
        private readonly Dictionary<string, double> mediaGrants = new Dictionary<string, double>();
        private readonly Dictionary<long, double> mediaBeginRate = new Dictionary<long, double>();
        private readonly Dictionary<long, double> mediaChunkReady = new Dictionary<long, double>();
        private readonly Dictionary<long, string> playerActivitySessions = new Dictionary<long, string>();
        private readonly Dictionary<long, PlayerMenuPreviewSession> playerMenuPreviews = new Dictionary<long, PlayerMenuPreviewSession>();
        private readonly Dictionary<string, double> playerMenuPreviewRates = new Dictionary<string, double>();
        private readonly Dictionary<string, SizeZoneSession> playerSizeZones = new Dictionary<string, SizeZoneSession>(StringComparer.Ordinal);
        private string playerSizeZoneWorld = "";
        private readonly Dictionary<string, SizeChange> playerSizeChanges = new Dictionary<string, SizeChange>();
        private readonly Dictionary<string, (Packet packet, double expires, long actor, float scale)> playerSizeReceipts = new Dictionary<string, (Packet, double, long, float)>();
        private readonly Dictionary<long, double> playerSizeRates = new Dictionary<long, double>();
        private readonly Dictionary<string, float> savedPlayerSizes = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, PlayerTeleportRequest> playerTeleportRequests = new Dictionary<string, PlayerTeleportRequest>();
        private readonly Dictionary<string, double> playerTeleportCooldowns = new Dictionary<string, double>();
        private readonly Dictionary<string, double> playerTeleportQuietUntil = new Dictionary<string, double>();
        private string lastPropHuntArenaRules = "";
        private readonly Dictionary<string, ZDO> propHuntBoards = new Dictionary<string, ZDO>();
        private readonly Queue<EventGraphJob> eventGraphJobs = new Queue<EventGraphJob>();
        private readonly HashSet<string> propHuntHookClaims = new HashSet<string>();
        private readonly Dictionary<string, PropHuntRound> propHuntRounds = new Dictionary<string, PropHuntRound>();
        private readonly Dictionary<string, double> propHuntOutside = new Dictionary<string, double>();
        private readonly Dictionary<long, double> propHuntRequests = new Dictionary<long, double>();
        private readonly Dictionary<long, (string eventId, double expires)> propHuntViewers = new Dictionary<long, (string, double)>();
        private readonly System.Random propHuntRandom = new System.Random();
        private readonly Dictionary<long, PropHuntSwordLease> propHuntSwords = new Dictionary<long, PropHuntSwordLease>();
        private readonly Dictionary<string, (PropHuntEvent report, long sharedRevision, PropHuntEvent shared)> propHuntRuleCache = new Dictionary<string, (PropHuntEvent, long, PropHuntEvent)>();
        private readonly Dictionary<string, QuestItemReceipt> questItemReceipts = new Dictionary<string, QuestItemReceipt>();
        private readonly HashSet<string> questTurnIns = new HashSet<string>();
        private readonly Dictionary<string, string> dialogueReactions = new Dictionary<string, string>();
        private readonly Dictionary<long, (string Json, double At)> audioWarmups = new Dictionary<long, (string, double)>();
        private readonly Dictionary<long, (string Json, double At)> audioScopes = new Dictionary<long, (string, double)>();
        private readonly Dictionary<string, double> combatUntil = new Dictionary<string, double>();
        private readonly Dictionary<string, (long Peer, ZDOID Character)> combatCharacters = new Dictionary<string, (long, ZDOID)>();
        private readonly Dictionary<long, double> combatReports = new Dictionary<long, double>();
        private readonly Dictionary<long, double> combatNotices = new Dictionary<long, double>();
        private readonly Dictionary<string, string> zoneResults = new Dictionary<string, string>();
        private readonly Dictionary<long, double> layoutRate = new Dictionary<long, double>();
        private readonly Dictionary<string, (KeyIssue key, bool give)> keyReceipts = new Dictionary<string, (KeyIssue, bool)>();
        private readonly Dictionary<string, (long peer, string token, string type, string binding, bool spend)> keyQueries = new Dictionary<string, (long, string, string, string, bool)>();
        private readonly Dictionary<string, PatrolState> patrolStates = new Dictionary<string, PatrolState>();
        // Runtime-only greeting pacing; cleared on restart.
        private readonly Dictionary<string, double> greetingTimes = new Dictionary<string, double>();
        private readonly Dictionary<long, double> spawnerStatusReads = new Dictionary<long, double>();
        /// <summary>
        /// Publicly readable but only replaced from inside the class. The spawner code reads its
        /// kits, zones and quests.
        /// </summary>
        public WorldData World { get; private set; } = new WorldData();
        private string path = "";
        private readonly HashSet<long> connected = new HashSet<long>();
        private readonly Dictionary<long, double> rate = new Dictionary<long, double>();
        private readonly Dictionary<long, double> helloRate = new Dictionary<long, double>();
        private readonly Dictionary<long, double> configurationRequests = new Dictionary<long, double>();
        private readonly Dictionary<long, (ZRpc rpc, int revision)> deliveredConfiguration = new Dictionary<long, (ZRpc, int)>();
        private string configurationJson = "";
        private int configurationJsonRevision = -1;
        private readonly Dictionary<long, double> socialRequests = new Dictionary<long, double>();
        // Server-clocked elapsed play time per player.
        private readonly Dictionary<string, double> socialPlaytime = new Dictionary<string, double>();
        private readonly Dictionary<string, double> socialTravelCooldowns = new Dictionary<string, double>();
        private readonly Dictionary<string, HashSet<string>> occupants = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<string, double> lastStay = new Dictionary<string, double>();
        private readonly Dictionary<string, double> noticeTimes = new Dictionary<string, double>();
        private readonly Dictionary<string, (long peer, string token, string kind, double expires)> pending = new Dictionary<string, (long, string, string, double)>();
        private readonly Dictionary<string, (long target, long requester, string token, double expires)> inventoryRequests = new Dictionary<string, (long, long, string, double)>();
        private readonly Dictionary<string, (long target, long requester, string token, string claim, double claimed, double expires, string kind, string chest)> commandReceipts = new Dictionary<string, (long, long, string, string, double, double, string, string)>();
        private string tradePath = "";
        private readonly Dictionary<long, double> tradeRates = new Dictionary<long, double>();
        private readonly Dictionary<long, int> tradePages = new Dictionary<long, int>();
        private string vendorPath = "";
        private readonly VendorRequestGate vendorRates = new VendorRequestGate();
        private readonly VendorReceiptGate vendorReceiptRates = new VendorReceiptGate();
        private readonly Dictionary<string, (long peer, Packet packet, double expires)> vendorSaveWaits = new Dictionary<string, (long, Packet, double)>();
        private readonly Dictionary<string, long> observers = new Dictionary<string, long>();
        private readonly Dictionary<string, string> latestTrace = new Dictionary<string, string>();
        private readonly ReturnLedger returnTrips = new ReturnLedger();
        private readonly Dictionary<string, double> returnCooldowns = new Dictionary<string, double>();
        private readonly Dictionary<string, Packet> travelProposals = new Dictionary<string, Packet>();
        /// <summary>
        /// Keys are encounter keys such as "spawner:" plus an id, mapping to the ZDOIDs spawned for
        /// them. The map lives only in memory, so after a restart creatures are found by ZDO tag
        /// instead.
        /// </summary>
        private readonly Dictionary<string, List<ZDOID>> encounterSpawns = new Dictionary<string, List<ZDOID>>();
        private readonly Dictionary<string, (WorldDecoration item, string dataHash)> decorationData = new Dictionary<string, (WorldDecoration, string)>();
        private readonly Dictionary<long, double> worldImageRequests = new Dictionary<long, double>();
        private readonly Dictionary<long, Person> lastPeople = new Dictionary<long, Person>();
        private readonly Dictionary<string, Cleanup> cleanupPlans = new Dictionary<string, Cleanup>();
        private string lastZoneEnemyRules = "";
        /// <summary>
        /// Stores the plugin in the field p, which the spawner checks use for catalog lookups, and
        /// builds the engine once per server.
        /// </summary>
        public Server(Plugin plugin) { p = plugin; Engine = NewEngine(); }
    }
}
