/*
 * Holds the shared-settings and snapshot records, plus several client and server helpers. After a
 * respawn that a Harmony prefix has flagged, CheckpointRespawn waits three seconds and then sends
 * a "checkpointRespawn" request. SocialIntegrations finds the Guilds and Groups assemblies by
 * reflection, then reads guild membership on the server and the local party on the client. It
 * falls back to null, empty lists or status text whenever a call fails. SpawnerPatrolPlacement is
 * a single-instance component that aims a marker from the screen centre and collects patrol points
 * for a spawner draft. SpawnerPatrolPlacementInput blocks attacks while it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Object = UnityEngine.Object;
using VariantWeaver.Core;

namespace VariantWeaver
{
    [Serializable]
    public sealed class SharedSettings
    {
        public ServerPolicy policy = new();
        public ImageLimits imageLimits = new();
        public int audioMaximumFileMb = 16;
        public Dictionary<string, string> actionMessages = new();
        public Dictionary<string, bool> playerMenuVisibility = new();
    }

    [Serializable]
    public class Snapshot
    {
        public bool isAdmin;
        public double serverTime;
        public PlayerMenuPreviewContext playerMenuPreview = new();
        public WorldData world = new();
        public string[] capabilities = Array.Empty<string>();
        public List<QuestJournal> quests = new();
        public List<NpcConversation> conversations = new();
        public List<ZoneStatus> zoneStatus = new();
        public ServerPolicy policy = new();
        public ImageLimits imageLimits = new();
        public int audioMaximumFileMb = 16;
        public Dictionary<string,string> actionMessages = new();
        public Dictionary<string, bool> playerMenuVisibility = new();
        public AdminPrivacyRoster adminPrivacy = new();
        public Dictionary<string, double> personalClaims = new();
        public List<Person> players = new();
        public List<VariantWeaver.Core.PlayerProfile> profiles = new();
        public CostumeRoster costumes = new();
        public List<CostumeReward> availableCostumes = new();
        public List<CostumeReward> costumeRewardTemplates = new();
        public string[] runs = Array.Empty<string>();
        public int protocol = 2;
    }

    /// <summary>
    /// Uses a per-session counter so that any coroutine started before Reset gives up without
    /// sending its request.
    /// </summary>
    [HarmonyPatch]
    internal static class CheckpointRespawn
    {
        private static bool afterDeath;
        private static int session;

        /// <summary>
        /// Bumping session invalidates every pending ReturnWhenReady coroutine and clears a flag
        /// left over from an earlier respawn request.
        /// </summary>
        internal static void Reset()
        {
            afterDeath = false;
            session++;
        }

        [HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn)), HarmonyPrefix]
        private static void BeforeRespawn(bool __1)
        {
            // Records the second argument of the respawn request so the next local spawn knows
            // whether to run.
            afterDeath = __1;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned)), HarmonyPostfix]
        private static void AfterSpawn(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The flag is consumed on every local spawn, so one respawn request can start at most
            // one return.
            bool death = afterDeath;
            afterDeath = false;
            Plugin plugin = Plugin.Instance;
            if (!death || __instance != Player.m_localPlayer || !plugin) return;
            plugin.StartCoroutine(ReturnWhenReady(plugin, __instance, session, __instance.GetPlayerID()));
        }

        /// <summary>
        /// Sends the request only if, after three seconds, the session, plugin, player object and
        /// character id are all unchanged and the player is alive.
        /// </summary>
        private static System.Collections.IEnumerator ReturnWhenReady(Plugin plugin, Player player, int expectedSession, long character)
        {
            yield return new WaitForSeconds(3f);
            if (session != expectedSession || Plugin.Instance != plugin || Player.m_localPlayer != player || !player || player.IsDead() || player.GetPlayerID() != character)
                yield break;
            plugin.Net.Request(new Packet { op = "social", a = "checkpointRespawn" });
        }
    }

    internal static class SocialIntegrations
    {
        /// <summary>
        /// Time of the next allowed reflection scan, read against Plugin.Now.
        /// </summary>
        private static double nextScan;
        private static Type guildApi;
        private static Type guildReference;
        private static Type guildPlugin;
        private static Type groupsApi;
        private static System.Reflection.MethodInfo getPlayerGuild;
        private static System.Reflection.MethodInfo getOwnGuild;
        private static System.Reflection.MethodInfo getGuildLeader;
        private static System.Reflection.MethodInfo getGuilds;
        private static System.Reflection.MethodInfo guildIsLoaded;
        private static System.Reflection.MethodInfo groupPlayers;
        private static System.Reflection.FieldInfo referenceId, referenceName, guildSync;

        /// <summary>
        /// Looks up the reflection handles again at most once every 10 of Plugin.Now. Every handle
        /// is reassigned on each scan, so a missing assembly or member turns the handle back to
        /// null.
        /// </summary>
        private static void Scan()
        {
            // Without a plugin instance the time reads as 0, so once nextScan has moved past 0 no
            // further scans happen.
            double now = Plugin.Instance?.Now ?? 0;
            if (now < nextScan) return;
            nextScan = now + 10;

            System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            System.Reflection.Assembly guilds = System.Linq.Enumerable.FirstOrDefault(assemblies, assembly => assembly.GetName().Name == "Guilds");
            guildApi = guilds?.GetType("Guilds.API");
            guildReference = guilds?.GetType("Guilds.PlayerReference");
            guildPlugin = guilds?.GetType("Guilds.Guilds");
            getPlayerGuild = guildReference == null ? null : guildApi?.GetMethod("GetPlayerGuild", new[] { guildReference });
            getOwnGuild = guildApi?.GetMethod("GetOwnGuild", Type.EmptyTypes);
            // Looked up by name with public and static flags instead of a parameter list.
            getGuildLeader = guildApi?.GetMethod("GetGuildLeader", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            getGuilds = guildApi?.GetMethod("GetGuilds", Type.EmptyTypes);
            guildIsLoaded = guildApi?.GetMethod("IsLoaded", Type.EmptyTypes);
            referenceId = guildReference?.GetField("id");
            referenceName = guildReference?.GetField("name");
            guildSync = guildPlugin?.GetField("configSync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            Type groups = System.Linq.Enumerable.FirstOrDefault(assemblies, assembly => assembly.GetName().Name == "Groups")?.GetType("Groups.API");
            groupsApi = groups;
            groupPlayers = groups?.GetMethod("GroupPlayers", Type.EmptyTypes);
        }

        /// <summary>
        /// True only on the server, with the integration enabled, with every handle the guild
        /// readers need present, and with Guilds reporting IsLoaded true and its configSync being
        /// the source of truth. Any reflection exception gives false.
        /// </summary>
        internal static bool GuildsReady(Plugin plugin)
        {
            Scan();
            if (!plugin.IsServer || !plugin.GuildsIntegration.Value || getPlayerGuild == null || getGuilds == null ||
                getGuildLeader == null || referenceId == null || referenceName == null || guildSync == null) return false;
            try
            {
                // A missing IsLoaded method gives null, which fails the "is not true" test, so
                // Guilds counts as not ready.
                if (guildIsLoaded?.Invoke(null, null) is not true) return false;
                object sync = guildSync.GetValue(null);
                return sync?.GetType().GetProperty("IsSourceOfTruth")?.GetValue(sync) is true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string GuildsStatus(Plugin plugin)
        {
            Scan();
            if (!plugin.GuildsIntegration.Value) return "Guilds integration is disabled by the server.";
            if (guildApi == null) return "Guilds is not installed on the server.";
            // Reaching this point means the config allows Guilds and its API type was found, so
            // the answer depends only on readiness.
            return GuildsReady(plugin)
                ? "Guilds membership is read from the server. Manage guilds in the original Guilds menu."
                : "Guilds is installed; its server membership API is not ready.";
        }

        internal static string GroupsStatus(Plugin plugin)
        {
            Scan();
            if (!plugin.GroupsIntegration.Value) return "Groups display is disabled by the server.";
            return "Groups uses client-side party data. It cannot authorize server graph rewards.";
        }

        /// <summary>
        /// "Guilds" picks Guilds even when it is not ready, which leaves callers such as ReadGuild
        /// returning null. "Auto" picks it only when GuildsReady holds.
        /// </summary>
        internal static bool UseGuilds(Plugin plugin)
        {
            return plugin.ClanProvider.Value == "Guilds" ||
                plugin.ClanProvider.Value == "Auto" && GuildsReady(plugin);
        }

        /// <summary>
        /// Returns the guild of a peer, or of the local player when peer is 0 and a local player
        /// exists, with whether that player is the leader. Returns null when Guilds is not ready,
        /// when the peer is missing or invalid, or when any call throws.
        /// </summary>
        internal static ExternalGuild ReadGuild(Plugin plugin, long peer)
        {
            if (!GuildsReady(plugin)) return null;
            try
            {
                object guild, reference;
                if (peer == 0 && Player.m_localPlayer)
                {
                    guild = getOwnGuild?.Invoke(null, null);
                    reference = guildReference.GetMethod("forOwnPlayer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.Invoke(null, null);
                }
                else
                {
                    ZNetPeer connection = ZNet.instance?.GetPeer(peer);
                    if (connection == null || !connection.IsReady()) return null;
                    // The socket host name is parsed as a platform user id first; if that fails, a
                    // plain number is taken as a Steam id.
                    string hostName = connection.m_socket.GetHostName();
                    Splatform.PlatformUserID platform;
                    if (!Splatform.PlatformUserID.TryParse(hostName, out platform))
                    {
                        if (!ulong.TryParse(hostName, out ulong steamId)) return null;
                        platform = new Splatform.PlatformUserID("Steam", steamId, true);
                    }
                    if (!platform.IsValid) return null;
                    // Builds a Guilds player reference by hand from the platform id string and the
                    // peer's player name.
                    reference = Activator.CreateInstance(guildReference);
                    referenceId.SetValue(reference, platform.ToString());
                    referenceName.SetValue(reference, connection.m_playerName);
                    guild = getPlayerGuild.Invoke(null, new[] { reference });
                }
                if (guild == null || reference == null) return null;
                object leader = getGuildLeader.Invoke(null, new[] { guild });
                // The leader must match on both id and name; a null leader means not leader.
                bool leaderReference = leader != null && object.Equals(referenceId.GetValue(leader), referenceId.GetValue(reference)) &&
                    object.Equals(referenceName.GetValue(leader), referenceName.GetValue(reference));
                return DescribeGuild(guild, leaderReference);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the name, the id of the General object, and the member count by field name. The id
        /// falls back to the cleaned name, and the count falls back to 0 when Members is not a
        /// dictionary.
        /// </summary>
        private static ExternalGuild DescribeGuild(object guild, bool leader)
        {
            Type type = guild.GetType();
            string name = PlainName(type.GetField("Name")?.GetValue(guild) as string);
            object general = type.GetField("General")?.GetValue(guild);
            string id = general?.GetType().GetField("id")?.GetValue(general)?.ToString() ?? name;
            int members = (type.GetField("Members")?.GetValue(guild) as System.Collections.IDictionary)?.Count ?? 0;
            return new ExternalGuild { id = id, name = name, memberCount = members, leader = leader };
        }

        /// <summary>
        /// Drops control characters and angle brackets, then keeps at most 64 characters;
        /// "&lt;b&gt;Wolves&lt;/b&gt;" becomes "bWolves/b". A null name gives an empty string.
        /// </summary>
        private static string PlainName(string name)
        {
            return new string((name ?? "").Where(letter => !char.IsControl(letter) &&
                letter != '<' && letter != '>').Take(64).ToArray());
        }

        /// <summary>
        /// Lists up to 500 guilds, none of them marked as leader. An exception during the loop
        /// clears the list, so callers get all guilds up to the cap or none.
        /// </summary>
        internal static List<ExternalGuild> GuildSummaries(Plugin plugin)
        {
            List<ExternalGuild> result = new();
            if (!GuildsReady(plugin)) return result;
            try
            {
                if (getGuilds.Invoke(null, null) is not System.Collections.IEnumerable guilds) return result;
                foreach (object guild in guilds)
                {
                    if (guild != null) result.Add(DescribeGuild(guild, false));
                    if (result.Count >= 500) break;
                }
            }
            catch (Exception) { result.Clear(); }
            return result;
        }

        /// <summary>
        /// Builds a status line from the local Groups party, with at most 100 cleaned, non-empty
        /// names joined by commas.
        /// </summary>
        internal static string LocalGroupSummary(bool enabled)
        {
            if (!enabled) return "Groups display is disabled by the server.";
            Scan();
            if (groupPlayers == null) return "Groups is not installed on this client.";
            try
            {
                if (groupPlayers.Invoke(null, null) is not System.Collections.IEnumerable players) return "No Groups party.";
                List<string> names = new();
                foreach (object player in players)
                {
                    string name = PlainName(player?.GetType().GetField("name")?.GetValue(player) as string);
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                    if (names.Count >= 100) break;
                }
                return names.Count == 0 ? "No Groups party." : "Your Groups party: " + string.Join(", ", names);
            }
            catch (Exception) { return "The Groups party API is not ready."; }
        }
    }

    /// <summary>
    /// Added to the plugin's GameObject by Begin and removed by Finish or OnDestroy. The static
    /// instance field allows only one placement session at a time.
    /// </summary>
    internal sealed class SpawnerPatrolPlacement : MonoBehaviour
    {
        private static SpawnerPatrolPlacement instance;
        private Plugin plugin;
        private Spawner draft;
        private Player player;
        private GameObject marker;
        private Material material;
        private Vector3 point;
        private bool valid;
        private bool clickReleased;
        private float height;

        /// <summary>
        /// Active turns false as soon as Finish clears draft, before Unity actually destroys the
        /// component.
        /// </summary>
        internal static bool Active => instance && instance.draft != null;

        internal static void Begin(Plugin plugin, Spawner draft)
        {
            // Refuses to start while another placement or camera mode is running, or while the
            // player is dead or lacks spawner edit permission.
            if (Active || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || !plugin.Can("spawners.edit") ||
                plugin.UI.Placing || SceneCameraPlacement.Active || SceneClient.CameraActive || AdminSpectateClient.Active)
            {
                plugin.Status = "Return to normal play before placing patrol points."; return;
            }
            instance = plugin.gameObject.AddComponent<SpawnerPatrolPlacement>();
            instance.plugin = plugin;
            instance.draft = draft;
            instance.player = Player.m_localPlayer;
            instance.marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // A sphere primitive sits on the Default layer, which the placement raycast includes;
            // without its collider the ray cannot hit the marker itself.
            UnityEngine.Object.Destroy(instance.marker.GetComponent<Collider>());
            instance.marker.transform.localScale = Vector3.one * 0.35f;
            instance.material = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.7f, 0.2f, 0.7f) };
            instance.marker.GetComponent<Renderer>().sharedMaterial = instance.material;
            instance.marker.SetActive(false);
            // The UI is closed here because Update ends the session without reopening it whenever
            // the UI is open.
            plugin.UI.Open = false;
        }

        private void Update()
        {
            if (draft == null) return;
            // Any lost precondition ends placement silently without reopening the UI; Escape is
            // the only exit that reopens it.
            if (!player || player != Player.m_localPlayer || player.IsDead() || !ZNet.instance ||
                plugin.UI.Open || !plugin.Can("spawners.edit") || SceneClient.CameraActive ||
                SceneCameraPlacement.Active || AdminSpectateClient.Active) { Finish(false); return; }
            // While the window is unfocused, the release state is reset so a click that only
            // brings the window back cannot place a point.
            if (!Application.isFocused) { clickReleased = false; return; }
            if (Input.GetKeyDown(KeyCode.Escape)) { Finish(true); return; }
            if (Input.GetKeyDown(KeyCode.R) && draft.patrolPoints.Count > 0) draft.patrolPoints.RemoveAt(draft.patrolPoints.Count - 1);
            // Height offset above the hit point grows by 0.25, or by 1 with Left Shift held, and
            // is kept for the whole session.
            if (Input.GetKeyDown(KeyCode.PageUp)) height += Input.GetKey(KeyCode.LeftShift) ? 1f : .25f;
            if (Input.GetKeyDown(KeyCode.PageDown)) height -= Input.GetKey(KeyCode.LeftShift) ? 1f : .25f;
            Camera camera = Utils.GetMainCamera();
            // Casts from the screen centre up to 150 units against terrain, static, piece and
            // default geometry.
            valid = camera && Physics.Raycast(camera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f)), out RaycastHit hit, 150f,
                LayerMask.GetMask("Default", "static_solid", "piece", "terrain"));
            if (valid)
            {
                point = hit.point + Vector3.up * height;
                // Compares squared distance, 2000 × 2000 = 4,000,000, so a point more than 2000
                // units from the spawner is refused.
                valid = Plugin.Data(point).DistanceSquared(draft.position) <= 2000f * 2000f;
                marker.transform.position = point;
            }
            marker.SetActive(valid);
            // A point is added only for a fresh press after the button has been seen released, so
            // holding the button adds one point at most.
            if (!Input.GetMouseButton(0)) clickReleased = true;
            if (valid && clickReleased && Input.GetMouseButtonDown(0))
            {
                clickReleased = false;
                // Once 64 points exist, further clicks only set a status message.
                if (draft.patrolPoints.Count < 64) draft.patrolPoints.Add(Plugin.Data(point));
                else plugin.Status = "A patrol can have up to 64 points.";
            }
        }

        private void OnGUI()
        {
            if (draft != null) plugin.UI.DrawSpawnerPatrolPlacement(draft, point, valid);
        }

        private void Finish(bool reopen)
        {
            // Clearing draft first stops Update and OnGUI at once, because Destroy only takes
            // effect later.
            draft = null;
            if (reopen && plugin) plugin.UI.Open = true;
            Destroy(this);
        }

        /// <summary>
        /// Frees the marker and its material, and clears the static instance only if it still
        /// points at this component.
        /// </summary>
        private void OnDestroy()
        {
            if (marker) Object.Destroy(marker);
            if (material) Object.Destroy(material);
            if (instance == this) instance = null;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class SpawnerPatrolPlacementInput
    {
        /// <summary>
        /// Runs first among prefixes and clears all attack inputs for the local player while
        /// placement is active, so clicks place points instead of swinging.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance != Player.m_localPlayer || !SpawnerPatrolPlacement.Active) return;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }
    }

    /// <summary>
    /// Serializable storage counters with a limit and a retain count; canPrune is a flag carried
    /// with them.
    /// </summary>
    [Serializable]
    public sealed class StorageSummary
    {
        public int total;
        public int limit;
        public int graphs;
        public int drafts;
        public int history;
        public int other;
        public int revisions;
        public int retain;
        public bool canPrune;
    }
}
