/*
 * Registers the plugin's BepInEx settings, builds the networking, server and menu objects, and
 * drives the client and server subsystems from Unity's per-frame callbacks. Awake binds every
 * settings group first, then starts watching the config file, and only then creates Transport,
 * Server and AdminUI and applies the Harmony patches. Update polls the settings, starts a fresh
 * world session when ZNet.instance changes, and ticks each subsystem while a world is loaded;
 * ReceiveClient passes each incoming packet along a fixed chain of handlers. On remote clients,
 * settings the server shares overwrite the local entries while the local values are remembered.
 * Admin edits to those settings are batched and sent under a token, and the local values are
 * written back when the session resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver {
    [BepInPlugin(Guid, "WeaverEditor", "1.4.1")]
    [BepInDependency("org.bepinex.plugins.servercharacters", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.groups", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.guilds", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("server_devcommands", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.MultiUserChest", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.FirstPersonMode", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id, so OnDestroy's
        /// UnpatchAll(harmony.Id) removes only the patches registered under this id.
        /// </summary>
        public const string Guid = "com.zenberel.weaver";
        /// <summary>
        /// Assigned first thing in Awake and cleared at the end of OnDestroy; static code reaches
        /// the live plugin through it.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// ResetWorldSession replaces Net with a new Transport, so a reference held across a world
        /// change still points at the previous session's transport. Server and UI are created once
        /// in Awake and are reset or closed rather than replaced.
        /// </summary>
        public Transport Net; public Server Server; public AdminUI UI;
        public Catalog Catalog = new Catalog();
        /// <summary>
        /// Last state received from the server. A "snapshot" packet replaces it,
        /// ApplySharedSettings overwrites its policy, limits, messages and menu visibility, and
        /// each world session starts from an empty Snapshot. Can and the admin bypass properties
        /// read their permissions from here.
        /// </summary>
        public Snapshot View = new Snapshot();
        private string status = "Join a world to use WeaverEditor.";
        /// <summary>
        /// Filled by BindPlayerMenuSettings with one bool entry per option key; read back by
        /// ExportPlayerMenuVisibility and PlayerMenuVisibilitySetting.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<bool>> playerMenuVisibilitySettings =
            new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Each key is used as the config key in the "Player menu visibility" section and as the
        /// dictionary key in the exported visibility map. Each label only fills in the setting's
        /// description text.
        /// </summary>
        internal static readonly (string key, string label)[] PlayerMenuVisibilityOptions = {
            ("page.travel", "Travel"),
            ("page.kits", "Kits"),
            ("page.quests", "Quests"),
            ("page.appearance", "Appearance"),
            ("page.vendors", "My Vendors"),
            ("page.community", "Community"),
            ("page.costumes", "Costumes"),
            ("community.clans", "Community: Clans"),
            ("community.homes", "Community: Homes"),
            ("community.checkpoint", "Community: Checkpoint"),
            ("community.ranks", "Community: Ranks"),
            ("community.trade", "Community: Trade"),
            ("community.wallet", "Community: Wallet"),
            ("community.events", "Community: Events")
        };
        /// <summary>
        /// Read each frame in Update; pressing it toggles UI.Open when no camera, spectate or modal
        /// window is active.
        /// </summary>
        private ConfigEntry<KeyCode> hotkey;
        internal ConfigEntry<bool> BuildCleanupEnabled;
        internal ConfigEntry<int> BuildScanBudget, BuildBatchSize, BuildPieceLimit, BuildBackupLimit;
        internal ConfigEntry<float> BuildCellSize;
        public ConfigEntry<double> CostumeRewardHours;
        public ConfigEntry<bool> TravelWithCompanions;
        public ConfigEntry<float> CompanionTravelRange;
        public ConfigEntry<int> CompanionTravelLimit;
        internal ConfigEntry<int>
            CustomEventMaximumPlayers, CustomEventMaximumPhases, CustomEventMaximumMinutes;
        internal ConfigEntry<bool> CustomEventPublicStart, CustomEventGraphs;
        public ConfigEntry<int> MediaDownloadSlots, MediaDownloadsPerPlayer,
            MediaUploadSlots, MediaChunkInterval, AudioDecodedClips, AudioIdleSeconds,
            AudioUrlTimeout, AudioDecodeTimeout, MediaReplyTimeout, MediaQueueTimeout;
        public ConfigEntry<string> MenuTheme, MenuTypeface;
        public ConfigEntry<bool> MenuGrain, MenuButtonBorders, QuestHudEnabled, QuestHudDragWithEscape,
            QuestMapEnabled, QuestHudCompact;
        public ConfigEntry<float> QuestHudX, QuestHudY, QuestHudScale, QuestHudOpacity;
        public ConfigEntry<int> QuestHudWidth, QuestHudMax;
        public ConfigEntry<bool> HideSummonedItemWarning;
        private ConfigEntry<bool> hideSummonedItemWarningForEveryone;
        public ConfigEntry<int> GiantFootstepVolume;
        public ConfigEntry<bool> ShowNpcPreview, ShowKitContents, ShowTravelDetails, ShowGraphMinimap,
            GraphInspectorDefaultOpen, ShowGraphSelectionTools, ShowGraphValidation, ShowDependencies,
            ShowEntityDistances, RememberSections, GraphAutosaveEnabled, GraphAutosaveToServer;
        public ConfigEntry<int> EntityBrowserRows, KitListRows;
        public ConfigEntry<float> ZoneWallOpacity;
        public ConfigEntry<bool> HideOwnCostumeBar;
        public ConfigEntry<int> GraphInspectorWidth, RecentGraphCount;
        public ConfigEntry<int> MenuFontSize, GraphAutosaveSeconds;
        public ConfigEntry<string> MenuAccent;
        public ConfigEntry<bool> UniformNodeSize;
        public ConfigEntry<int> NodeCardHeight;
        public ConfigEntry<int> NodeCardWidth;

        /// <summary>
        /// These private server-rule entries are read only when Policy builds a ServerPolicy; other
        /// code gets their values from that object.
        /// </summary>
        private ConfigEntry<bool> publicTravel;
        private ConfigEntry<bool> blockTravelWhenEncumbered;
        private ConfigEntry<bool> blockTravelWithRestrictedItems;
        public ConfigEntry<string> BlockedTravelItems;
        public ConfigEntry<string> AllowedTravelItems;
        private ConfigEntry<bool> publicKits, npcTalk, allowPreview, allowAdminPowers, allowDevcommands;
        public ConfigEntry<bool> AdminDebugBypass;
        public ConfigEntry<bool> AdminBuildBypass, AdminMysticalBuildBypass;
        private ConfigEntry<bool> allowInspect, allowHistoryCleanup, allowDraftAutosave;
        private ConfigEntry<int> maxKitEntries, maxKitAmount, historyLimit, cleanupRetain;
        private Harmony harmony;
        /// <summary>
        /// ZNet instance seen on the previous frame. When ZNet.instance differs from it under
        /// Unity's object comparison, Update calls ResetWorldSession, which stores the new instance
        /// here.
        /// </summary>
        private ZNet currentNet;
        /// <summary>
        /// Unscaled time at which Server.Tick may next run; Update moves it forward 0.25 s on each
        /// run, so the server tick runs at most four times a second.
        /// </summary>
        private float nextServerTick;
        private ConfigEntry<int> creatureLimit;
        /// <summary>
        /// Holds ConfigEntry&lt;T&gt; objects under the base type, keyed by prop hunt key.
        /// HuntSetting casts back to ConfigEntry&lt;T&gt;, so the type argument has to match the
        /// type of the bound default or the cast throws; an unknown key throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string,ConfigEntryBase> propHuntSettings=new Dictionary<string,ConfigEntryBase>();
        private ConfigEntry<int> spawnBurstLimit;
        private ConfigEntry<int> contentLimit;
        public ConfigEntry<bool> DirectTradeEnabled, EconomyEnabled, EconomyPaydayEnabled, EconomyTaxEnabled;
        public ConfigEntry<float> DirectTradeDistance;
        public ConfigEntry<int> DirectTradeTimeout, EconomyDecimalPlaces, EconomyPaydayMinutes, EconomyTaxMinutes;
        public ConfigEntry<string> EconomyLabel, EconomyItemPrefab, EconomyItemValue, EconomyPaydayAmount, EconomyTaxPercent;
        public ConfigEntry<bool> VendorsEnabled;
        public ConfigEntry<int> VendorsPerPlayer, VendorsPerWorld, VendorListings, VendorPriceLimit;
        internal ConfigEntry<int> PropHuntWhistleSeconds, PropHuntMaximumMinutes;
        public ConfigEntry<bool> AllowCameraCues, AllowRemoteAudio;
        public ConfigEntry<float> RemoteAudioVolume;
        public ConfigEntry<bool> CameraScriptsEnabled, AudioScriptsEnabled, AllowServerAudio,
            MediaUploadsEnabled, ClansEnabled, HomesEnabled, CheckpointsEnabled, RankPromotionsEnabled,
            HomesRequireOwnedWard;
        public ConfigEntry<int> AudioMaximumFileMb, MediaStorageMb, MediaCacheMb, HomesPerPlayer, ClanMembersLimit, ClansPerWorld;
        public ConfigEntry<bool> GuildsIntegration, GroupsIntegration;
        public ConfigEntry<string> ClanProvider;
        /// <summary>
        /// While applyingServerConfiguration is true, ServerConfigurationChanged ignores setting
        /// events, so writes made by this code are not treated as user edits.
        /// remoteConfigurationReady becomes true on a client's first server settings reply.
        /// savedConfigAutosave keeps the SaveOnConfigSet value that was in place before that reply
        /// turned autosave off.
        /// </summary>
        private bool applyingServerConfiguration, remoteConfigurationReady, savedConfigAutosave;
        /// <summary>
        /// Increased on each change to a shared setting and, on the server, when the message
        /// catalog reloads. Policy copies it into TravelRulesRevision.
        /// </summary>
        internal int ServerConfigurationRevision { get; private set; }
        /// <summary>
        /// Last serialized value the server sent for each shared entry.
        /// RestoreServerConfigurationValue reads it back, and a queued edit carries it as its
        /// expected value.
        /// </summary>
        private Dictionary<ConfigDefinition, string> serverConfigurationValues =
            new Dictionary<ConfigDefinition, string>();
        /// <summary>
        /// The value each shared entry had locally before the first server value replaced it.
        /// SaveLocalConfiguration writes these values to the file, and
        /// ResetServerConfigurationSession puts them back into the entries.
        /// </summary>
        private Dictionary<ConfigDefinition, object> localServerConfiguration =
            new Dictionary<ConfigDefinition, object>();
        /// <summary>
        /// Admin edits that have not been sent yet, one per definition. A later edit to the same
        /// entry replaces the earlier one before the batch goes out.
        /// </summary>
        private Dictionary<ConfigDefinition, ServerConfigurationValue> queuedServerConfiguration =
            new Dictionary<ConfigDefinition, ServerConfigurationValue>();
        /// <summary>
        /// Token of the settings request in flight; an empty string means no request is waiting for
        /// a reply.
        /// </summary>
        private string serverConfigurationToken = "";
        /// <summary>
        /// Sections changed on the server since the last once-per-second check; handed to the UI
        /// and then cleared.
        /// </summary>
        private readonly HashSet<string> changedServerConfigurationSections = new HashSet<string>();
        /// <summary>
        /// Both hold times in Now seconds: when the queued edits may be sent, and when an
        /// unconfirmed request is given up.
        /// </summary>
        private double sendConfigurationAt, configurationRequestDeadline;
        /// <summary>
        /// Set by the SettingChanged handler and by the message catalog check, and read and cleared
        /// once per second in TickConfigurationUpdates. It is volatile because the SettingChanged
        /// handler can run on another thread.
        /// </summary>
        private volatile bool sharedSettingsChanged;
        private float nextConfigCheck;
        /// <summary>
        /// The loaded stamp is the file's write time and length at the last reload. The observed
        /// stamp is what the previous poll saw. A reload waits until the two polls agree.
        /// </summary>
        private DateTime loadedConfigTime, observedConfigTime;
        private long loadedConfigLength, observedConfigLength;
        /// <summary>
        /// False without a local player or ZNet. Admin duty counts as on when the Weaver duty flag,
        /// Valheim debug mode or devcommands cheat mode is set. On a server or host, Server makes
        /// the decision. On a client, AdminBuildRules.Allows combines the admin flag, the
        /// world.edit and admin.powers capabilities, the policy switch and duty. A missing policy
        /// gives false.
        /// </summary>
        internal bool LocalAdminBuildBypass {
            get {
                if (!Player.m_localPlayer || !ZNet.instance) return false;
                bool duty = ClientActions.Duty || Player.m_debugMode || Terminal.m_cheat;
                if (IsServer) return Server?.CanUseAdminBuildBypass(duty) ?? false;
                return View != null && View.policy != null && AdminBuildRules.Allows(
                    View.isAdmin, Can("world.edit"), Can("admin.powers"),
                    View.policy.AdminBuildBypass, duty);
            }
        }

        /// <summary>
        /// Follows the same path as LocalAdminBuildBypass but reads the mystical-force switch from
        /// the policy and the matching Server check.
        /// </summary>
        internal bool LocalAdminMysticalBuildBypass {
            get {
                if (!Player.m_localPlayer || !ZNet.instance) return false;
                bool duty = ClientActions.Duty || Player.m_debugMode || Terminal.m_cheat;
                if (IsServer)
                    return Server?.CanUseAdminMysticalBuildBypass(duty) ?? false;
                return View != null && View.policy != null && AdminBuildRules.Allows(
                    View.isAdmin, Can("world.edit"), Can("admin.powers"),
                    View.policy.AdminMysticalBuildBypass, duty);
            }
        }

        /// <summary>
        /// On a server or host it asks Server with argument 0. On a client every condition must
        /// hold, checked in order: a local player, debug mode itself (duty and devcommands do not
        /// count here), admin status, the admin.powers capability and both policy switches.
        /// </summary>
        internal bool LocalAdminDebugBypass {
            get {
                if (IsServer) return Server?.CanUseAdminDebugBypass(0) ?? false;
                return Player.m_localPlayer && Player.m_debugMode && View.isAdmin &&
                    Can("admin.powers") && View.policy.AdminDebugBypass &&
                    View.policy.AllowDevcommands;
            }
        }

        /// <summary>
        /// Binds the build recovery limits. BepInEx clamps each value to its AcceptableValueRange,
        /// so for example a saved batch size of 100 is read as 32.
        /// </summary>
        private void BindBuildRecovery() {
            BuildCleanupEnabled = Config.Bind("Build recovery", "Enabled", true,
                "Allow native server admins to inspect and recover player builds.");
            BuildScanBudget = Config.Bind("Build recovery", "Scan objects per frame", 500,
                new ConfigDescription("Maximum native records checked per frame. Scans also have a shared 2 ms time budget.", new AcceptableValueRange<int>(50, 2000)));
            BuildBatchSize = Config.Bind("Build recovery", "Pieces per batch", 8,
                new ConfigDescription("Pieces removed or restored per server tick.", new AcceptableValueRange<int>(1, 32)));
            BuildPieceLimit = Config.Bind("Build recovery", "Pieces per operation", 10000,
                new ConfigDescription("A truncated scan cannot be removed. Use an area filter for larger builds.", new AcceptableValueRange<int>(100, 50000)));
            BuildBackupLimit = Config.Bind("Build recovery", "Backup limit MB", 32,
                new ConfigDescription("Maximum uncompressed recovery archive size.", new AcceptableValueRange<int>(1, 128)));
            BuildCellSize = Config.Bind("Build recovery", "Heatmap cell metres", 64f,
                new ConfigDescription("Size of each build density cell.", new AcceptableValueRange<float>(8f, 256f)));
        }

        /// <summary>
        /// Binds one double entry in hours. Zero means unlimited access, and the upper bound of
        /// 8760 equals 365 × 24 hours.
        /// </summary>
        private void BindCostumeAccess() {
            CostumeRewardHours = Config.Bind("Costume rewards", "Default access hours", 12.0,
                new ConfigDescription("Real hours of player costume access after claiming. Offline time counts. 0 gives unlimited access. Saved rewards can override this duration.",
                    new AcceptableValueRange<double>(0, 8760)));
        }

        /// <summary>
        /// Binds the companion travel switch, range and limit. These sit in "Server rules"
        /// alongside the other travel entries, and Policy copies all three.
        /// </summary>
        private void BindCreatureTravelSettings() {
            TravelWithCompanions = Config.Bind("Server rules", "Travel with tame companions", true,
                "Bring nearby tame creatures following the traveller, or their ridden mount, through WeaverEditor travel. Standing livestock and other players' followers stay behind. Normal portals keep their own rules.");
            CompanionTravelRange = Config.Bind("Server rules", "Companion travel range", 10f,
                new ConfigDescription("Maximum distance in metres from the traveller before departure. Changes sync live.", new AcceptableValueRange<float>(1f, 30f)));
            CompanionTravelLimit = Config.Bind("Server rules", "Companion travel limit", 8,
                new ConfigDescription("Maximum companions per WeaverEditor journey. Unsafe landings and restricted cargo stay behind.", new AcceptableValueRange<int>(1, 20)));
        }

        /// <summary>
        /// Binds limits for custom events. Maximum players is capped at 32 here, the same ceiling
        /// the prop hunt player ranges use.
        /// </summary>
        private void BindCustomEvents() {
            CustomEventMaximumPlayers = Config.Bind("Custom events", "Maximum players", 32,
                new ConfigDescription("Maximum players and spectators in any custom event.", new AcceptableValueRange<int>(1, 32)));
            CustomEventMaximumPhases = Config.Bind("Custom events", "Maximum phases", 16,
                new ConfigDescription("Maximum phases in a custom event.", new AcceptableValueRange<int>(1, 16)));
            CustomEventMaximumMinutes = Config.Bind("Custom events", "Maximum minutes", 60,
                new ConfigDescription("Maximum total play time for a custom event.", new AcceptableValueRange<int>(1, 240)));
            CustomEventPublicStart = Config.Bind("Custom events", "Allow public start", true,
                "Allow joined players to start events whose own rules allow public start.");
            CustomEventGraphs = Config.Bind("Custom events", "Allow phase graphs", true,
                "Run published graphs attached to custom event phases and results.");
        }

        /// <summary>
        /// The "Server media" entries limit server transfer slots and throttling. The "Media
        /// performance" entries set this device's cache sizes and wait limits.
        /// </summary>
        private void BindMediaPerformance() {
            MediaDownloadSlots = Config.Bind("Server media", "Download slots", 32,
                new ConfigDescription("Simultaneous shared-media downloads on the server.", new AcceptableValueRange<int>(1, 64)));
            MediaDownloadsPerPlayer = Config.Bind("Server media", "Downloads per player", 2,
                new ConfigDescription("Simultaneous downloads for one player, within the server slot limit.", new AcceptableValueRange<int>(1, 4)));
            MediaUploadSlots = Config.Bind("Server media", "Upload slots", 2,
                new ConfigDescription("Simultaneous admin uploads. Existing files stay available.", new AcceptableValueRange<int>(1, 4)));
            MediaChunkInterval = Config.Bind("Server media", "Download chunk interval ms", 0,
                new ConfigDescription("Minimum gap between chunks sent to one player. 0 keeps normal transfer speed. Increase this to reduce media traffic.", new AcceptableValueRange<int>(0, 250)));
            // The clip cache allows 2 to 16 entries. The idle timeout treats zero as "keep until
            // the cache fills or the world closes".
            AudioDecodedClips = Config.Bind("Media performance", "Decoded audio cache clips", 4,
                new ConfigDescription("Local streamed clips kept ready to play. More clips can reduce repeat loading and use more memory. Playing clips are kept until released.", new AcceptableValueRange<int>(2, 16)));
            AudioIdleSeconds = Config.Bind("Media performance", "Audio cache idle seconds", 0,
                new ConfigDescription("Release unused decoded clips after this many seconds. 0 keeps them until the cache fills or the world closes.", new AcceptableValueRange<int>(0, 3600)));
            AudioUrlTimeout = Config.Bind("Media performance", "Internet audio timeout seconds", 12,
                new ConfigDescription("Local wait limit for downloading URL audio.", new AcceptableValueRange<int>(5, 120)));
            AudioDecodeTimeout = Config.Bind("Media performance", "Audio decode timeout seconds", 15,
                new ConfigDescription("Local wait limit while Unity opens a streamed audio clip. This changes the timeout, not the decoder's speed.", new AcceptableValueRange<int>(5, 120)));
            MediaReplyTimeout = Config.Bind("Media performance", "Server reply timeout seconds", 60,
                new ConfigDescription("Local wait limit for a shared-media download response.", new AcceptableValueRange<int>(15, 300)));
            MediaQueueTimeout = Config.Bind("Media performance", "Server queue timeout seconds", 120,
                new ConfigDescription("Local wait limit when server media transfer slots are busy.", new AcceptableValueRange<int>(30, 600)));
        }
        /// <summary>
        /// Binds one bool per visibility option, defaulting to shown. Binding an existing
        /// definition again returns the same BepInEx entry, so repeat calls refill the dictionary
        /// without creating duplicates.
        /// </summary>
        internal void BindPlayerMenuSettings() {
            foreach (var option in PlayerMenuVisibilityOptions) {
                playerMenuVisibilitySettings[option.key] = Config.Bind(
                    "Player menu visibility", option.key, true,
                    $"Show {option.label} in the regular player menu. Hiding a page keeps its features, saved data and commands available. Admins keep every page.");
            }
        }

        /// <summary>
        /// Builds a new key→visible map from PlayerMenuVisibilityOptions. A key with no bound
        /// setting counts as visible because the negated TryGetValue short-circuits to true. With
        /// page.kits bound and set false, the map holds page.kits=false and every other bound key
        /// at its own value.
        /// </summary>
        internal Dictionary<string, bool> ExportPlayerMenuVisibility() {
            var values = new Dictionary<string, bool>();
            foreach (var option in PlayerMenuVisibilityOptions)
                values[option.key] = !playerMenuVisibilitySettings.TryGetValue(option.key, out var setting) ||
                                     setting.Value;
            return values;
        }

        /// <summary>
        /// Returns null for a key that is not among the bound options.
        /// </summary>
        internal ConfigEntry<bool> PlayerMenuVisibilitySetting(string key) =>
            playerMenuVisibilitySettings.TryGetValue(key, out var setting) ? setting : null;

        /// <summary>
        /// Assigning Status goes through SetStatus without the presented flag, so the text passes
        /// through ActionMessages.Present.
        /// </summary>
        public string Status { get => status; set => SetStatus(value); }
        /// <summary>
        /// alreadyPresented skips ActionMessages.Present and stores the text as given; packet
        /// handlers use it for text the server marked as presented or authored.
        /// </summary>
        internal void SetStatus(string message, bool alreadyPresented = false) =>
            status = alreadyPresented ? message : ActionMessages.Present(message);
        public int HistoryCleanupRetain => cleanupRetain.Value;
        /// <summary>
        /// Builds a new ServerPolicy from the current entry values on each access. Callers get a
        /// snapshot, and later setting changes do not alter it. TravelRulesRevision carries the
        /// shared-settings counter along with the travel rules.
        /// </summary>
        public ServerPolicy Policy => new ServerPolicy { HideSummonedItemWarning = hideSummonedItemWarningForEveryone.Value,
            GiantFootstepVolume = GiantFootstepVolume.Value,
            PublicTravel = publicTravel.Value, BlockTravelWhenEncumbered = blockTravelWhenEncumbered.Value,
            BlockTravelWithRestrictedItems = blockTravelWithRestrictedItems.Value,
            BlockedTravelItems = BlockedTravelItems.Value, AllowedTravelItems = AllowedTravelItems.Value, TravelRulesRevision = ServerConfigurationRevision,
            TravelWithCompanions = TravelWithCompanions.Value,
            CompanionTravelRange = CompanionTravelRange.Value,
            CompanionTravelLimit = CompanionTravelLimit.Value,
            PublicKits = publicKits.Value,
            NpcTalk = npcTalk.Value, AllowPreview = allowPreview.Value, AllowAdminPowers = allowAdminPowers.Value,
            AllowDevcommands = allowDevcommands.Value, AdminDebugBypass = AdminDebugBypass.Value,
            AdminBuildBypass = AdminBuildBypass.Value, AdminMysticalBuildBypass = AdminMysticalBuildBypass.Value,
            AllowInspect = allowInspect.Value, AllowHistoryCleanup = allowHistoryCleanup.Value,
            AllowDraftAutosave = allowDraftAutosave.Value,
            MaxKitEntries = maxKitEntries.Value, MaxKitAmount = maxKitAmount.Value, HistoryLimit = historyLimit.Value };
        /// <summary>
        /// Converts the megabyte setting to bytes: 8 MB gives 8 × 1024 × 1024 = 8,388,608. The 16
        /// MB ceiling, 16,777,216 bytes, fits easily in an int.
        /// </summary>
        public int ContentLimitBytes => contentLimit.Value * 1024 * 1024;
        public int CreatureLimit => creatureLimit.Value;
        public int SpawnBurstLimit => spawnBurstLimit.Value;
        /// <summary>
        /// Uses Unity's implicit bool on ZNet.instance, so this is false while no network object
        /// exists and true wherever ZNet reports itself as the server.
        /// </summary>
        public bool IsServer => ZNet.instance && ZNet.instance.IsServer();
        /// <summary>
        /// Unix time in seconds, with millisecond resolution, as a double. It is used only for the
        /// settings send delay and the request deadline.
        /// </summary>
        public double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        /// <summary>
        /// Binds the appearance, quest tracker and editor preference entries, together with several
        /// server rule and storage entries. The theme choices come from InterfaceThemes.All, so the
        /// accepted list follows that table.
        /// </summary>
        private void BindMenuSettings() {
            MenuTheme = Config.Bind("Menu appearance", "Theme", "Valheim",
                new ConfigDescription("Device-local theme for all WeaverEditor menus and the quest tracker.",
                    new AcceptableValueList<string>(InterfaceThemes.All.Select(t => t.Name).ToArray())));
            MenuTypeface = Config.Bind("Menu appearance", "Lettering", "Valheim",
                new ConfigDescription("Valheim lettering or a plain readable font.",
                    new AcceptableValueList<string>("Valheim", "Readable")));
            MenuGrain = Config.Bind("Menu appearance", "Carved texture", true,
                "Subtle grain on WeaverEditor's panels. High Contrast stays flat.");
            MenuButtonBorders = Config.Bind("Menu appearance", "Button borders", true,
                "Show outlines around ordinary buttons. Fields and selected controls keep clear borders.");
            HideSummonedItemWarning = Config.Bind("Menu appearance", "Hide summoned-item warning",
                false, "Hide Valheim's summoned-item line in tooltips. Item flags and anti-cheat checks stay unchanged.");
            // Shares its key with the entry above but sits in a different section, so BepInEx
            // treats it as a separate definition. This one feeds Policy and the one above stays on
            // the device.
            hideSummonedItemWarningForEveryone = Config.Bind(
                "Server presentation", "Hide summoned-item warning", false,
                "Hide this tooltip line for everyone using WeaverEditor. Item data and anti-cheat checks stay unchanged.");
            // Range limits the volume to 0 to 100 percent; Policy copies the value as-is.
            GiantFootstepVolume = Config.Bind("Server presentation", "Giant footstep volume (%)",
                50, Range("Volume of the heavy footsteps added as players grow. Shared by the server. Zero keeps ordinary footsteps.", 0, 100));
            QuestHudEnabled = Config.Bind("Quest tracker", "Enabled", true, "Show tracked quests during gameplay.");
            QuestHudDragWithEscape = Config.Bind("Quest tracker", "Drag with Escape", true,
                "Unlock the tracker for dragging while the regular pause menu is open.");
            QuestMapEnabled = Config.Bind("Quest tracker", "Map destinations", false,
                "Show tracked quest destinations on your map.");
            QuestHudCompact = Config.Bind("Quest tracker", "Compact rows", false,
                "Shorter quest rows. Full instructions remain in the journal.");
            QuestHudX = Config.Bind("Quest tracker", "Horizontal position", .02f,
                new ConfigDescription("Saved position across the available screen area.", new AcceptableValueRange<float>(0, 1)));
            QuestHudY = Config.Bind("Quest tracker", "Vertical position", .65f,
                new ConfigDescription("Saved position down the available screen area.", new AcceptableValueRange<float>(0, 1)));
            QuestHudScale = Config.Bind("Quest tracker", "Scale", 1f,
                new ConfigDescription("Tracker size; automatically constrained to fit the screen.", new AcceptableValueRange<float>(.65f, 1.6f)));
            QuestHudOpacity = Config.Bind("Quest tracker", "Opacity", .94f,
                new ConfigDescription("Panel opacity. Text stays readable.", new AcceptableValueRange<float>(.35f, 1f)));
            QuestHudWidth = Config.Bind("Quest tracker", "Width", 360, Range("Tracker width before scaling.", 280, 520));
            QuestHudMax = Config.Bind("Quest tracker", "Maximum quests", 3,
                Range("Maximum active quests shown on the tracker.", 1, 6));
            ShowNpcPreview = Config.Bind("Menu appearance", "NPC appearance preview", true,
                "Show a rotatable preview while editing NPC appearance.");
            ShowKitContents = Config.Bind("Menu appearance", "Show kit contents", true,
                "Players can expand a kit to see its items.");
            ShowTravelDetails = Config.Bind("Menu appearance", "Show travel details", true,
                "Show distance and coordinates for travel destinations.");
            ShowEntityDistances = Config.Bind("Menu appearance", "Show object distances", true,
                "Show your distance from saved NPCs, zones, spawners and chests.");
            ShowDependencies = Config.Bind("Menu appearance", "Show linked content", true,
                "Show where a graph or world object is used.");
            RememberSections = Config.Bind("Menu appearance", "Remember collapsed sections", true,
                "Keep your expanded and collapsed sections between sessions.");
            EntityBrowserRows = Config.Bind("Menu appearance", "Object browser rows", 6,
                Range("Number of visible object rows before scrolling.", 3, 15));
            KitListRows = Config.Bind("Menu appearance", "Kit item rows", 8,
                Range("Number of visible kit item rows before scrolling.", 3, 20));
            ZoneWallOpacity = Config.Bind("Menu appearance", "Zone wall opacity", .16f,
                new ConfigDescription("Transparency of admin zone walls. Set to 0 for outlines only.", new AcceptableValueRange<float>(0, .4f)));
            HideOwnCostumeBar = Config.Bind("Costume", "Hide own name and health bar", true,
                "Default for newly worn admin costumes. Use the Costume page to show or hide the NPC bar for everyone.");
            MenuFontSize = Config.Bind("Menu appearance", "Text size", 13, Range("Menu text size. Applies immediately.", 11, 18));
            MenuAccent = Config.Bind("Menu appearance", "Accent colour", "Theme",
                new ConfigDescription("Use the theme accent or choose an override.",
                    new AcceptableValueList<string>("Theme", "Gold", "Teal", "Blue", "Copper", "Silver", "Ember")));
            ShowGraphMinimap = Config.Bind("Editor preferences", "Show graph minimap", true,
                "Show a small graph overview for navigation.");
            UniformNodeSize = Config.Bind("Editor preferences", "Equal node sizes", true,
                "Keep every node the same size. Longer settings scroll inside the card.");
            NodeCardWidth = Config.Bind("Editor preferences", "Node width", 320,
                Range("Width of all cards with equal node sizes enabled.", 280, 440));
            NodeCardHeight = Config.Bind("Editor preferences", "Node height", 300,
                Range("Height of all cards with equal node sizes enabled.", 220, 500));
            GraphInspectorDefaultOpen = Config.Bind("Editor preferences", "Open node inspector", false,
                "Start with the inspector expanded. Node settings stay inside the nodes.");
            GraphInspectorWidth = Config.Bind("Editor preferences", "Inspector width", 280,
                Range("Width of the expanded node inspector in pixels.", 180, 420));
            ShowGraphSelectionTools = Config.Bind("Editor preferences", "Show selection tools", true,
                "Show tools for selecting, duplicating and aligning groups of nodes.");
            ShowGraphValidation = Config.Bind("Editor preferences", "Show validation hints", true,
                "Display clickable validation results in WeaverEditor.");
            RecentGraphCount = Config.Bind("Editor preferences", "Recent graphs", 8,
                Range("Number of graphs in the recent list.", 3, 20));
            GraphAutosaveEnabled = Config.Bind("Editor preferences", "Draft recovery", true,
                "Save a local recovery copy while you edit. Recovery does not publish or change NPC links.");
            GraphAutosaveSeconds = Config.Bind("Editor preferences", "Recovery interval (seconds)", 5,
                Range("Seconds between local draft recovery writes.", 2, 120));
            GraphAutosaveToServer = Config.Bind("Editor preferences", "Autosave drafts to server", false,
                "Also save valid drafts to the server after editing pauses. The server can disable this. Publishing stays manual.");
            // The entries from here on feed Policy through their private fields, apart from the
            // travel item lists and bypass switches, which are public.
            publicTravel = Config.Bind("Server rules", "Public travel", true,
                "Allow everyone, including new players without a role, to use public saved destinations with /warp or /warp <name>. Private destinations stay restricted; this does not grant /tp, Bring, editing or admin powers. Normal portals are unchanged.");
            blockTravelWhenEncumbered = Config.Bind("Server rules", "Block travel while encumbered", false,
                "Block WeaverEditor warps, /return, player teleports, bring requests and graph teleports while the travelling player is over their carry limit. Server/host setting; applies to admins too. Normal portals are unchanged.");
            blockTravelWithRestrictedItems = Config.Bind("Server rules", "Block travel with non-teleportable items", true,
                "Block all WeaverEditor travel with restricted items, including carried backpack contents. Vanilla metals, dragon eggs and other restricted items stay blocked even if a portal mod changes their flags. Modded items use their teleport flags. Server setting; applies to admins too.");
            // Both item lists are free text parsed elsewhere. Their descriptions say a blocked
            // entry wins over an allowed one; this file only copies both strings into Policy.
            BlockedTravelItems = Config.Bind("Server rules", "Extra blocked travel items", "",
                "Extra item prefab IDs to block during WeaverEditor travel, such as Wood or a modded item ID. Separate IDs with commas, semicolons or new lines. Changes sync while the server is running. Requires item blocking to be enabled. A blocked entry wins over an allowed entry. Normal portals are unchanged.");
            AllowedTravelItems = Config.Bind("Server rules", "Allowed travel items", "",
                "Item prefab IDs allowed through WeaverEditor travel despite their normal restriction, such as BlackMetalScrap. Separate IDs with commas, semicolons or new lines. Remove an entry to restore its normal rule. Changes sync while the server is running. Other travel checks and normal portals are unchanged.");
            publicKits = Config.Bind("Server rules", "Public kits", true, "Allow players to claim public kits from the WeaverEditor menu.");
            npcTalk = Config.Bind("Server rules", "NPC conversations", true, "Allow players to talk to WeaverEditor NPCs.");
            allowPreview = Config.Bind("Server rules", "Graph previews", true, "Allow permitted editors to request isolated graph previews.");
            allowAdminPowers = Config.Bind("Server rules", "Admin powers", true, "Allow permitted admins to use WeaverEditor god, ghost, fly and camera controls.");
            allowDevcommands = Config.Bind("Server rules", "Debug and devcommands", true, "Allow permitted admins to toggle these through WeaverEditor. Other mods keep their own controls.");
            AdminBuildBypass = Config.Bind("Server rules", "Admin build bypass", true,
                "Let verified server admins bypass ward access checks during local building, removal and repair. Requires admin powers, world editing permission and Weaver admin duty, debug mode or devcommands. Other mods remain optional and keep their own commands and additional protection rules.");
            AdminMysticalBuildBypass = Config.Bind("Server rules", "Admin mystical-force bypass", false,
                "Let verified server admins build or remove pieces in vanilla protected locations, including the spawn stones. Requires world editing, admin powers and Weaver admin duty, debug mode or devcommands. Does not change ordinary players, ward ownership or another mod's protection settings.");
            AdminDebugBypass = Config.Bind("Server rules", "Admin debug bypass", true,
                "Server admins in debug mode skip action cooldowns and player teleport approval. One-time rewards, travel item rules and server limits still apply.");
            allowInspect = Config.Bind("Server rules", "Inspection", true, "Allow permitted admins to inspect objects and players through WeaverEditor.");
            allowHistoryCleanup = Config.Bind("Server rules", "History cleanup", true, "Allow the server owner to prune old revisions after a full backup.");
            allowDraftAutosave = Config.Bind("Server rules", "Draft autosave", true,
                "Allow valid editor drafts to be autosaved to the server. This never publishes them.");
            maxKitEntries = Config.Bind("Server rules", "Kit item limit", 60,
                Range("Maximum distinct item rows in a kit. Existing kits are kept.", 1, 256));
            maxKitAmount = Config.Bind("Server rules", "Kit quantity limit", 1000,
                Range("Maximum quantity per kit item row.", 1, 1000));
            historyLimit = Config.Bind("Storage", "Saved revision limit", 100,
                Range("Maximum earlier graph revisions to retain when publishing.", 10, 1000));
            cleanupRetain = Config.Bind("Storage", "Revisions per graph after cleanup", 5,
                Range("Earlier revisions per graph to keep when the owner runs history cleanup.", 0, 50));
        }
        /// <summary>
        /// Shorthand for an int ConfigDescription with an inclusive range.
        /// </summary>
        private static ConfigDescription Range(string text, int min, int max) =>
            new ConfigDescription(text, new AcceptableValueRange<int>(min, max));
        public void LogWarning(string text) => Logger.LogWarning(text);
        /// <summary>
        /// Instance is set before anything else. All settings are bound before
        /// StartConfigurationUpdates records the config file stamp and subscribes to
        /// SettingChanged. Transport, Server and AdminUI are built only after every entry they
        /// might read exists, and Harmony patches are applied last.
        /// </summary>
        private void Awake() {
            Instance = this;
            hotkey = Config.Bind("Interface", "Menu key", KeyCode.F8, "Open admin tools or the player's Travel & Kits menu.");
            creatureLimit = Config.Bind("Server performance", "Active creature limit", 200,
                new ConfigDescription("Maximum living creatures from all WeaverEditor spawns on this server.", new AcceptableValueRange<int>(20, 1000)));
            spawnBurstLimit = Config.Bind("Server performance", "Spawns per second", 40,
                new ConfigDescription("Limit new WeaverEditor creatures per second. Blocked spawner actions follow False.", new AcceptableValueRange<int>(20, 200)));
            contentLimit = Config.Bind("Storage", "World content limit (MB)", 8,
                new ConfigDescription("Maximum saved WeaverEditor content per world. Change this on the server or host. Transfers are compressed; clients do not need matching settings.", new AcceptableValueRange<int>(1, 16)));
            BindMenuSettings();
            BindCostumeAccess();
            BindBuildRecovery();
            BindCreatureTravelSettings();
            BindPropHuntSettings();
            BindPlayerMenuSettings();
            BindVendorSettings();
            BindTradingSettings();
            BindSocialSettings();
            InitSceneFeatures();
            InitImageSettings();
            MessageSettings.Bind(Config);
            StartConfigurationUpdates();
            ExportStorage.Prepare(BepInEx.Paths.ConfigPath, LogWarning);
            Net = new Transport(this); Server = new Server(this); UI = new AdminUI(this);
            harmony = new Harmony(Guid); harmony.PatchAll();
            Logger.LogInfo("WeaverEditor 1.4.1 loaded. F8 opens the menu.");
        }
        /// <summary>
        /// Settings polling runs every frame, even outside a world. Everything after the ZNet and
        /// ZNetScene guard runs only inside a loaded world, and the try block means one failing
        /// subsystem puts its message in Status and skips the rest of that frame's ticks.
        /// </summary>
        private void Update() {
            TickConfigurationUpdates();
            if (currentNet != ZNet.instance) ResetWorldSession();
            if (!ZNet.instance || !ZNetScene.instance) return;
            try {
                if (Player.m_localPlayer) MediaClient.Ensure(this);
                Net.Tick();
                VendorClient.Tick(this);
                Catalog.Tick();
                WeaverOptionalModels.Tick();
                if (IsServer) {
                    // The server path loads its data before pumping build recovery, and both run
                    // each frame. The heavier Server.Tick below is throttled.
                    Server.EnsureLoaded(); Server.PumpBuildRecovery();
                }
                CombatTravel.Tick();
                // Example: if the last tick ran at unscaled time 10.00, the next one is allowed at
                // 10.25 whatever the frame rate.
                if (IsServer && Time.unscaledTime >= nextServerTick) { nextServerTick = Time.unscaledTime + .25f; Server.Tick(); }
                // The menu key is ignored during scene cameras, camera placement, spectating,
                // dialogues, teleport requests, vendors and world notes, so those views keep the
                // key. Opening the menu sends a "hello" request to the server.
                if (!SceneClient.CameraActive && !SceneCameraPlacement.Active &&
                    !AdminSpectateClient.Active && !AdminSpectateClient.Pending &&
                    Input.GetKeyDown(hotkey.Value) && Player.m_localPlayer &&
                    UI.Dialogue == null && !UI.HasTeleportRequest && !UI.HasVendor && !UI.HasWorldNote) {
                    UI.Open = !UI.Open;
                    if (UI.Open) Net.Request(new Packet { op = "hello", number = 9 });
                }
                CostumeClient.Tick(this); PlayerSizeClient.Tick(this); PropHuntClient.Tick(this);
                AdminPrivacyClient.Tick(this); AdminSpectateClient.Tick(this);
                GraveRecoveryClient.Tick(this); UI.Update();
            } catch (Exception e) { Status = e.Message; Logger.LogError(e); }
        }
        /// <summary>
        /// Catches a failure in Server.Close so it is reported and logged while the rest of the
        /// session reset or shutdown continues.
        /// </summary>
        private void CloseServerForCleanup() {
            try { Server?.Close(); }
            catch (Exception e) {
                Status = "World cleanup: " + e.GetBaseException().Message;
                Logger.LogError(e);
            }
        }
        /// <summary>
        /// Restores the local values of shared settings first, then resets the client subsystems
        /// and closes the server side. It then records the new ZNet instance, starts from an empty
        /// Snapshot and pushes that snapshot's image limits. A new Transport replaces the old one,
        /// so packets from the previous session have nowhere to go.
        /// </summary>
        private void ResetWorldSession() {
            ResetServerConfigurationSession();
            PropHuntClient.Reset();
            ZoneEnemyProtection.Reset();
            PropHuntWhistleClient.Reset();
            CloseServerForCleanup();
            AdminSpectateClient.Reset(); ClientActions.RestoreDuty();
            AdminPrivacyClient.Reset(); VendorClient.Reset(); InventoryAdminClient.Reset();
            AdminSkillsClient.Reset(); PlayerSizeClient.Reset(); CostumeClient.Reset();
            GraveRecoveryClient.Reset(); SceneCameraPlacement.Reset(); SceneClient.Reset();
            WeaverTeleport.Reset(); WorldImageCache.Reset(); MediaClient.Reset(); CombatTravel.Reset();
            currentNet = ZNet.instance; View = new Snapshot();
            ActionMessages.ResetClient(); WorldImageRules.SetServerLimits(View.imageLimits);
            Net = new Transport(this); UI.Reset();
        }
        /// <summary>
        /// Draws only while a local player exists. The admin menu is hidden while the prop hunt
        /// seeker view is held, but the prop hunt overlay is drawn either way.
        /// </summary>
        private void OnGUI() { if (Player.m_localPlayer) { if (!PropHuntClient.HoldingSeeker) UI.Draw(); PropHuntClient.Draw(); } }
        private void OnApplicationFocus(bool focused) => UI?.OnFocusChanged(focused);
        /// <summary>
        /// Runs the same cleanup as a world reset, and also unsubscribes from setting changes,
        /// disposes the UI, removes this plugin's Harmony patches and clears Instance.
        /// </summary>
        private void OnDestroy() {
            ResetServerConfigurationSession();
            PropHuntClient.Reset();
            ZoneEnemyProtection.Reset();
            PropHuntWhistleClient.Reset();
            StopConfigurationUpdates();
            AdminSpectateClient.Reset(); ClientActions.RestoreDuty(); AdminPrivacyClient.Reset();
            CostumeClient.Reset(); PlayerSizeClient.Reset(); GraveRecoveryClient.Reset();
            SceneCameraPlacement.Reset();
            SceneClient.Reset(); WeaverTeleport.Reset(); WorldImageCache.Reset(); MediaClient.Reset();
            CloseServerForCleanup();
            UI?.Dispose(); harmony?.UnpatchAll(harmony.Id); Instance = null;
        }
        /// <summary>
        /// Handlers are tried in order, and the first one that returns true consumes the packet.
        /// ActionMessages.Prepare therefore sees only packets the teleport, size, zone protection
        /// and menu preview handlers declined. Moving a handler changes which handler sees a packet
        /// first.
        /// </summary>
        public void ReceiveClient(Packet p) {
            if (WeaverTeleport.Receive(this, p)) return;
            if (PlayerSizeClient.Receive(this, p) || UI.ReceivePlayerSizeStatus(p)) return;
            if (ZoneEnemyProtection.Receive(p)) return;
            if (UI.ReceivePlayerMenuPreview(p)) return;
            ActionMessages.Prepare(p);
            if (AdminSkillsClient.Receive(this, p) || UI.ReceiveAdminSkills(p)) return;
            if (BuildRecoverySupport.ReceiveClock(this, p)) return;
            // Server configuration packets are handled here, ahead of the generic op checks below.
            if (ReceiveServerConfiguration(p)) return;
            if (PropHuntWhistleClient.Receive(p) || PropHuntClient.Receive(this, p) || UI.ReceiveCustomEvent(p)) return;
            if (AdminSpectateClient.Receive(this, p)) return;
            if (AdminPrivacyClient.Receive(p)) return;
            if (p.op == "playerMenuVisibilityStatus") { UI.ReceivePlayerMenuVisibility(p); return; }
            if (GraveRecoveryClient.Receive(this, p)) return;
            if (CostumeClient.Receive(this, p)) return;
            if (MediaClient.Receive(this, p)) return;
            if (UI.ReceiveContentWorkshop(p)) return;
            if (p.op == "sceneSetupCreated" || p.op == "objectGroupCreated") { UI.ReceiveSceneWorkshop(p); return; }
            // Audio preloading happens only if the player allows internet audio or shared server
            // audio; otherwise the packet is consumed and ignored.
            if (p.op == "audioZoneScopes") { SceneClient.UpdateZoneScopes(this, Transport.Parse<string[]>(p.json)); return; }
            if (p.op == "preloadAudio") {
                if (AllowRemoteAudio.Value || AllowServerAudio.Value)
                    SceneClient.Preload(this, Transport.Parse<AudioTrack[]>(p.json));
                return;
            }
            // Live shared-settings update; it goes through the same path as the settings embedded
            // in a snapshot.
            if (p.op == "settings") {
                ApplySharedSettings(Transport.Parse<SharedSettings>(p.json));
                return;
            }
            if (p.op == "buildRecoveryView" || p.op == "buildRecoveryStatus") { UI.ReceiveBuildRecovery(p); return; }
            if (p.op == "tradeView" || p.op == "tradeStatus") { UI.ReceiveTrade(p); return; }
            if (p.op == "economyView" || p.op == "economyStatus") { UI.ReceiveEconomy(p); return; }
            if (p.op == "lightPlacementResult") { UI.ReceiveLightPlacement(p); return; }
            if (p.op == "worldNote") { UI.ShowWorldNote(p); return; }
            if (p.op == "worldImageData") { WorldImageCache.Receive(p); return; }
            if (p.op == "socialView" || p.op == "socialStatus") { UI.ReceiveSocial(p); return; }
            if (InventoryAdminClient.Handle(this, p)) return;
            if (p.op == "inventoryAdminStatus") { UI.ShowInventoryAdminStatus(p); return; }
            // Any op starting with "vendor" stops here. Packets VendorClient does not handle open
            // the vendor window instead.
            if (p.op != null && p.op.StartsWith("vendor", StringComparison.Ordinal)) {
                if (!VendorClient.Handle(this, p)) UI.ShowVendor(p); return;
            }
            if (p.op == "teleportRequest") { UI.ShowTeleportRequest(p); return; }
            if (p.op == "teleportRequestClosed") { UI.CloseTeleportRequest(p); return; }
            switch (p.op) {
                case "snapshot":
                    // The previous View is kept so UI.OnSnapshot can compare the two, and a packet
                    // that parses to null leaves an empty Snapshot. Passing the snapshot's own
                    // settings through ApplySharedSettings turns null fields into defaults, clamps
                    // the audio size and updates the image, message and audio subsystems.
                    var previous = View; View = Transport.Parse<Snapshot>(p.json) ?? new Snapshot();
                    ApplySharedSettings(new SharedSettings { policy = View.policy,
                        imageLimits = View.imageLimits,
                        audioMaximumFileMb = View.audioMaximumFileMb,
                        actionMessages = View.actionMessages,
                        playerMenuVisibility = View.playerMenuVisibility });
                    CostumeClient.ReceiveRoster(this, View.costumes);
                    AdminPrivacyClient.ReceiveRoster(View.adminPrivacy);
                    UI.OnSnapshot(previous); break;
                case "dialogue": UI.ShowDialogue(p); break;
                case "dialogueClosed": UI.EndConversation(p.id); break;
                case "notice": Player.m_localPlayer?.Message(MessageHud.MessageType.Center, p.text); break;
                // p.flag marks an editor save result; it is forwarded to the editor and also shows
                // the text in the centre of the screen.
                case "status": SetStatus(p.text, p.textPresented ||
                    p.authoredText); UI.EditorSaveStatus(p.flag); if (p.flag) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, p.text); break;
                case "trace": UI.Highlight(p.a, p.b); break;
                case "effect": ClientActions.Execute(this, p); break;
                case "world": ClientActions.World(p); break;
                case "combatState": CombatTravel.Receive(p.value); break;
                case "cleanupPreview": UI.CleanupPreview = p; break;
                case "inventory":
                    // Inventory packets for "player" open the player inventory view; other
                    // inventory packets only replace the UI's inventory text.
                    if (p.a == "player") UI.ShowPlayerInventory(p); else UI.Inventory = p.text;
                    break;
                case "inspection": UI.ShowInspection(p.id, p.text); break;
                case "spawnerStatus": UI.ShowSpawnerStatus(p.id, p.text); break;
                case "encounterCreated": UI.EncounterCreated(p.id, p.text); break;
                case "previewState": UI.LoadPreview(p.json, p.token); break;
                case "layoutSaved": UI.LayoutSaved(p.id, p.json, p.flag); break;
                case "storageSummary": UI.ShowStorageSummary(p.json); break;
            }
        }
        /// <summary>
        /// Both must agree: the server granted the capability in the snapshot, and the current
        /// policy still allows it.
        /// </summary>
        public bool Can(string cap) => View.capabilities.Contains(cap) && View.policy.AllowsCapability(cap);
        /// <summary>
        /// Converts between the serializable Vec and Unity's Vector3, field by field.
        /// </summary>
        public static Vector3 Unity(Vec v) => new Vector3(v.x, v.y, v.z);
        public static Vec Data(Vector3 v) => new Vec(v.x, v.y, v.z);
        /// <summary>
        /// The economy amounts are bound as strings such as "1.00" and "10.00"; this file does not
        /// parse or check them.
        /// </summary>
        private void BindTradingSettings() {
            DirectTradeEnabled = Config.Bind("Player trading", "Enabled", true,
                "Allow nearby players to invite each other to an item trade.");
            DirectTradeDistance = Config.Bind("Player trading", "Maximum distance", 10f,
                new ConfigDescription("Players must stay this close until they confirm the trade.", new AcceptableValueRange<float>(2f, 50f)));
            DirectTradeTimeout = Config.Bind("Player trading", "Timeout seconds", 180,
                new ConfigDescription("Cancel inactive trades after this long. Deposited items are returned safely.", new AcceptableValueRange<int>(30, 1800)));
            EconomyEnabled = Config.Bind("Economy", "Enabled", false,
                "Enable server wallets and wallet payments in player trades.");
            EconomyLabel = Config.Bind("Economy", "Currency name", "Coins", "Name shown beside wallet amounts.");
            EconomyDecimalPlaces = Config.Bind("Economy", "Decimal places", 2,
                new ConfigDescription("Currency precision for a new world wallet file. Existing wallets keep their saved precision.", new AcceptableValueRange<int>(0, 4)));
            EconomyItemPrefab = Config.Bind("Economy", "Currency item", "",
                "Optional item exchanged for wallet funds. Leave empty for wallet payments only.");
            EconomyItemValue = Config.Bind("Economy", "Currency item value", "1.00", "Wallet value of one ordinary currency item.");
            EconomyPaydayEnabled = Config.Bind("Economy", "PayDay enabled", false, "Give online players a periodic wallet payment.");
            EconomyPaydayAmount = Config.Bind("Economy", "PayDay amount", "10.00", "Wallet amount awarded at each PayDay.");
            EconomyPaydayMinutes = Config.Bind("Economy", "PayDay interval minutes", 60,
                new ConfigDescription("Time between payments to an online account. Offline time does not accumulate payments.", new AcceptableValueRange<int>(1, 10080)));
            EconomyTaxEnabled = Config.Bind("Economy", "TaxMan enabled", false, "Periodically tax available wallet balances.");
            EconomyTaxPercent = Config.Bind("Economy", "TaxMan percent", "1.00",
                "Percentage of available funds taken each tax interval, from 0 to 100.");
            EconomyTaxMinutes = Config.Bind("Economy", "TaxMan interval minutes", 1440,
                new ConfigDescription("Time between taxes. Funds reserved in a trade are excluded.", new AcceptableValueRange<int>(1, 10080)));
        }
        /// <summary>
        /// The vendor counts include packed vendors, as their descriptions state; enforcement
        /// happens elsewhere.
        /// </summary>
        private void BindVendorSettings() {
            VendorsEnabled = Config.Bind("Player vendors", "Enabled", true,
                "Allow players to place vendors and trade. Owners can still recover stock when disabled.");
            VendorsPerPlayer = Config.Bind("Player vendors", "Vendors per player", 3,
                new ConfigDescription("Placed and packed vendors count. Removed vendors do not.", new AcceptableValueRange<int>(1, 16)));
            VendorsPerWorld = Config.Bind("Player vendors", "Vendors per world", 100,
                new ConfigDescription("Maximum active vendors, including packed vendors. Removed archives do not count.", new AcceptableValueRange<int>(1, 500)));
            VendorListings = Config.Bind("Player vendors", "Listings per vendor", 32,
                new ConfigDescription("Each listing sells one stocked lot.", new AcceptableValueRange<int>(1, 64)));
            VendorPriceLimit = Config.Bind("Player vendors", "Maximum asking price", 100000,
                new ConfigDescription("Maximum number of payment items for one lot.", new AcceptableValueRange<int>(1, 100000)));
        }

        /// <summary>
        /// Every rule goes through BindHunt into the "Prop hunt" section. The type of each default
        /// sets the entry's type, so "Ready countdown" (0f) is a float entry and "Default seekers"
        /// (1) an int entry, and HuntSetting calls have to use that type.
        /// </summary>
        private void BindPropHuntRules() {
            BindHunt("Enforce server defaults", false,
                "Use the shared rules for every event, including events with custom rules.");
            BindHunt("Default seekers", 1, "Seekers in a new event.",
                new AcceptableValueRange<int>(1, 8));
            BindHunt("Default minimum players", 2,
                "Players needed before a round starts.",
                new AcceptableValueRange<int>(2, 32));
            BindHunt("Default player limit", 20,
                "Players and spectators allowed in an event.",
                new AcceptableValueRange<int>(2, 32));
            BindHunt("Maximum players", 32, "Server limit for any event.",
                new AcceptableValueRange<int>(2, 32));
            BindHunt("Public start", true,
                "Joined players can start a ready lobby. Editing remains admin only.");
            BindHunt("Ready countdown", 0f,
                "Seconds before players receive their roles.",
                new AcceptableValueRange<float>(0, 60));
            BindHunt("Late arrivals", "Closed",
                "Close a running round or allow spectators.",
                new AcceptableValueList<string>("Closed", "Spectate"));
            BindHunt("Hide time", 30f, "Seconds for hiders to find a spot.",
                new AcceptableValueRange<float>(0, 300));
            BindHunt("Hunt time", 180f, "Seconds for the hunt.",
                new AcceptableValueRange<float>(10, 1200));
            BindHunt("Boundary grace", 5f, "Seconds allowed outside the arena or disconnected before forfeiting.",
                new AcceptableValueRange<float>(0, 30));
            BindHunt("Show boundary", true,
                "Show the running arena perimeter for events using server rules. Enforce server defaults applies it to every event.");
            // Uses the custom PropHuntBoundaryColorValues validator rather than a range or list.
            BindHunt("Boundary color", "#E8BF6B", "Color of the player-visible arena edge.",
                new PropHuntBoundaryColorValues());
            BindHunt("Boundary height", .3f, "Height of the perimeter line above ground or water, in metres.",
                new AcceptableValueRange<float>(0, 3));
            BindHunt("Boundary width", .14f, "Thickness of the perimeter line, in metres.",
                new AcceptableValueRange<float>(.03f, 1f));
            BindHunt("Boundary opacity", .75f, "Opacity of the perimeter. Zero hides it.",
                new AcceptableValueRange<float>(0, 1));
            BindHunt("Boundary view distance", 80f, "Show nearby perimeter outlines within this distance, in metres.",
                new AcceptableValueRange<float>(10, 200));
            BindHunt("Boundary detail", 96, "Points used for each perimeter. Higher values make curves smoother.",
                new AcceptableValueRange<int>(32, 128));
            BindHunt("Change props", "Anytime", "After the first choice, allow random changes throughout the round, only while hiding, or keep the first choice.",
                new AcceptableValueList<string>("Anytime", "Hiding", "Fixed"));
            BindHunt("Prop change cooldown", 30f, "Seconds between prop changes after the initial choice.",
                new AcceptableValueRange<float>(0, 300));
            BindHunt("Prop change cooldown message", "Wait {seconds} seconds before changing your prop.",
                "Message shown during the prop change cooldown. {seconds} shows the remaining time.");
            BindHunt("Prop movement multiplier", 1f,
                "Movement speed for unfound props inside the arena. Seekers and ordinary costume rewards keep their own speed.",
                new AcceptableValueRange<float>(.1f, 3f));
            BindHunt("Seeker weapons", "Both", "Equipment issued to seekers.",
                new AcceptableValueList<string>("Sword", "Crossbow", "Both"));
            BindHunt("Crossbow reload", 3f, "Seconds between crossbow shots, including misses.",
                new AcceptableValueRange<float>(1, 10));
            BindHunt("Crossbow range", 40f, "Crossbow range in metres.",
                new AcceptableValueRange<float>(5, 80));
            BindHunt("Minimum crossbow reload", 1f, "Fastest reload an event can use.",
                new AcceptableValueRange<float>(1, 10));
            BindHunt("Maximum crossbow range", 80f, "Longest crossbow range an event can use.",
                new AcceptableValueRange<float>(5, 80));
            BindHunt("Hide minimap", true, "Hide the minimap for active participants.");
            BindHunt("Hide world map", true, "Prevent active participants from opening the map.");
            BindHunt("No stamina cost", true, "Remove stamina costs only for active participants inside the event zone.");
            BindHunt("Keep enemies out", true, "Keep hostile creatures outside running event zones.");
            BindHunt("Protect arena", true,
                "Protect buildings, trees, rocks and pickable props during a round.");
            BindHunt("Show scoreboard", true, "Show the physical board for new events.");
            BindHunt("Allow event graphs", true, "Run published graphs attached to event phases and results.");
            BindHunt("Reward cooldown", 0f, "Seconds between winner rewards for the same player and event.",
                new AcceptableValueRange<float>(0, 604800));
            BindHunt("Minimum reward cooldown", 0f, "Shortest winner reward cooldown allowed on the server.",
                new AcceptableValueRange<float>(0, 604800));
            BindHunt("Graph starts per tick", 8, "Maximum queued event graphs started each second.",
                new AcceptableValueRange<int>(1, 16));
            BindHunt("Queued graph limit", 512, "Maximum queued phase and reward graphs.",
                new AcceptableValueRange<int>(64, 1024));
            // Binds seven string entries defaulting to empty, which ApplyPropHuntDefaults copies
            // into the matching graph fields.
            foreach (string graphSetting in new[] { "Start graph", "Tag graph", "Caught graph",
                "Win graph", "Loss graph", "Cancel graph", "Cleanup graph"}) {
                BindHunt(graphSetting, "",
                    "Published graph ID used by events following the server rules. Empty leaves this phase unused.");
            }
        }

        /// <summary>
        /// allowed may be null, giving an entry with no value restriction. Binding a key again
        /// replaces the dictionary slot with the entry Config.Bind returns.
        /// </summary>
        private void BindHunt<T>(string key, T value, string description,
            AcceptableValueBase allowed = null) {
            propHuntSettings[key] = Config.Bind("Prop hunt", key, value,
                new ConfigDescription(description, allowed));
        }
        /// <summary>
        /// Throws if the key was never bound or if T differs from the bound entry's type.
        /// </summary>
        internal T HuntSetting<T>(string key) => ((ConfigEntry<T>)propHuntSettings[key]).Value;

        /// <summary>
        /// Setting useServerRules makes SharedPropHuntRules apply the server defaults. showBoard is
        /// set first, and ApplyPropHuntDefaults does not touch it, so it keeps the scoreboard
        /// setting.
        /// </summary>
        internal PropHuntEvent NewPropHunt() {
            var value = new PropHuntEvent { useServerRules = true };
            value.showBoard = HuntSetting<bool>("Show scoreboard");
            return SharedPropHuntRules(value);
        }

        /// <summary>
        /// Overwrites the event's rules with the server values. Whistle interval, prop change
        /// cooldown and reward cooldown are set to the -1 marker instead, so SharedPropHuntRules
        /// fills them from their own settings.
        /// </summary>
        private void ApplyPropHuntDefaults(PropHuntEvent value) {
            value.maximumPlayers = HuntSetting<int>("Default player limit");
            value.minimumPlayers = HuntSetting<int>("Default minimum players");
            value.seekers = HuntSetting<int>("Default seekers");
            value.publicStart = HuntSetting<bool>("Public start");
            value.readySeconds = HuntSetting<float>("Ready countdown");
            value.lateJoin = HuntSetting<string>("Late arrivals");
            value.hideSeconds = HuntSetting<float>("Hide time");
            value.huntSeconds = HuntSetting<float>("Hunt time");
            value.whistleSeconds = -1;
            value.outsideGraceSeconds = HuntSetting<float>("Boundary grace");
            value.boundary = new PropHuntBoundaryStyle {
                enabled = HuntSetting<bool>("Show boundary"),
                color = HuntSetting<string>("Boundary color"),
                height = HuntSetting<float>("Boundary height"),
                width = HuntSetting<float>("Boundary width"),
                opacity = HuntSetting<float>("Boundary opacity"),
                distance = HuntSetting<float>("Boundary view distance"),
                detail = HuntSetting<int>("Boundary detail")};
            value.propChanges = HuntSetting<string>("Change props");
            value.propChangeCooldownSeconds = -1;
            value.propMovementMultiplier = HuntSetting<float>("Prop movement multiplier");
            value.seekerWeapons = HuntSetting<string>("Seeker weapons");
            value.crossbowReloadSeconds = HuntSetting<float>("Crossbow reload");
            value.crossbowRange = HuntSetting<float>("Crossbow range");
            value.hideMinimap = HuntSetting<bool>("Hide minimap");
            value.hideMap = HuntSetting<bool>("Hide world map");
            value.noStamina = HuntSetting<bool>("No stamina cost");
            value.keepEnemiesOut = HuntSetting<bool>("Keep enemies out");
            value.protectArena = HuntSetting<bool>("Protect arena");
            value.startGraph = HuntSetting<string>("Start graph");
            value.tagGraph = HuntSetting<string>("Tag graph");
            value.caughtGraph = HuntSetting<string>("Caught graph");
            value.winnerGraph = HuntSetting<string>("Win graph");
            value.loseGraph = HuntSetting<string>("Loss graph");
            value.cancelGraph = HuntSetting<string>("Cancel graph");
            value.cleanupGraph = HuntSetting<string>("Cleanup graph");
            value.rewardCooldownSeconds = -1;
        }

        /// <summary>
        /// The JSON round trip works on a copy, so the caller's event is not modified. The server
        /// limits are applied in order: players, then minimum players, seekers, crossbow bounds,
        /// time limits, the -1 markers and the boundary check. Example: with the "Maximum players"
        /// setting at 32 and an event at 40, maximumPlayers becomes 32, and seekers is capped at
        /// 31.
        /// </summary>
        internal PropHuntEvent SharedPropHuntRules(PropHuntEvent settings) {
            var value = Transport.Parse<PropHuntEvent>(Transport.Json(settings))!;
            if (value.useServerRules || HuntSetting<bool>("Enforce server defaults"))
                ApplyPropHuntDefaults(value);
            value.maximumPlayers = Math.Min(value.maximumPlayers, HuntSetting<int>("Maximum players"));
            value.minimumPlayers = Math.Min(value.minimumPlayers, value.maximumPlayers);
            value.seekers = Math.Min(value.seekers, value.maximumPlayers - 1);
            value.crossbowReloadSeconds = Math.Max(value.crossbowReloadSeconds,
                HuntSetting<float>("Minimum crossbow reload"));
            value.crossbowRange = Math.Min(value.crossbowRange,
                HuntSetting<float>("Maximum crossbow range"));
            // Keep the established global time limit authoritative; individual event
            // timers remain shorter than that limit.
            double maximumSeconds = PropHuntMaximumMinutes.Value * 60;
            value.hideSeconds = Math.Min(value.hideSeconds, maximumSeconds - 10);
            value.huntSeconds = Math.Min(value.huntSeconds, maximumSeconds - value.hideSeconds);
            // A negative interval means "use the server default". With the default of 30, a -1
            // becomes 30, while an event value of 0 stays 0.
            value.whistleSeconds = value.whistleSeconds < 0
                ? PropHuntWhistleSeconds.Value : value.whistleSeconds;
            value.propChangeCooldownSeconds = value.propChangeCooldownSeconds < 0
                ? HuntSetting<float>("Prop change cooldown") : value.propChangeCooldownSeconds;
            // A negative value first takes the default, and the result can never be below the
            // server minimum. Example: default 0 and minimum 60 turn -1 into 60, and an event's
            // 120 stays 120.
            value.rewardCooldownSeconds = Math.Max(
                value.rewardCooldownSeconds < 0
                    ? HuntSetting<float>("Reward cooldown")
                    : value.rewardCooldownSeconds,
                HuntSetting<float>("Minimum reward cooldown"));
            // A non-empty result from Check counts as an invalid style and is replaced by a
            // disabled boundary rather than sent on.
            if (PropHuntBoundaryStyle.Check(value.boundary) != "")
                value.boundary = new PropHuntBoundaryStyle { enabled = false };
            return value;
        }

        /// <summary>
        /// Binds the prop hunt and custom event rules, then the whistle interval and time ceiling
        /// that SharedPropHuntRules reads.
        /// </summary>
        private void BindPropHuntSettings() {
            BindPropHuntRules(); BindCustomEvents();
            PropHuntWhistleSeconds = Config.Bind("Server rules", "Prop hunt whistle interval", 30,
                new ConfigDescription("Seconds between prop whistles. Events can override this. Zero disables default whistles.",
                    new AcceptableValueRange<int>(0, 300)));
            PropHuntMaximumMinutes = Config.Bind("Server rules", "Prop hunt maximum minutes", 20,
                new ConfigDescription("Maximum hunt duration. Each event has its own shorter timer.",
                    new AcceptableValueRange<int>(1, 20)));
        }

        /// <summary>
        /// Binds the media performance group first, then the scene switches. The "Server scenes"
        /// and "Server media" entries are the server's limits; the "Scenes" and "Media" entries are
        /// each player's own choices.
        /// </summary>
        private void InitSceneFeatures() {
            BindMediaPerformance();
            CameraScriptsEnabled = Config.Bind("Server scenes", "Camera scripts enabled", true, "Allow graph camera shots. Saved shots are kept when disabled.");
            AudioScriptsEnabled = Config.Bind("Server scenes", "Audio scripts enabled", true, "Allow graph audio tracks. Players still choose whether to hear internet audio.");
            AudioMaximumFileMb = Config.Bind("Server scenes", "Maximum audio file MiB", 16,
                new ConfigDescription("Maximum downloaded audio size. Changes apply to connected players without a restart.", new AcceptableValueRange<int>(1, 16)));
            MediaUploadsEnabled = Config.Bind("Server media", "Allow admin imports", true,
                "Allow authenticated server admins to import images and music. Files are kept in the world's media folder.");
            MediaStorageMb = Config.Bind("Server media", "Storage budget MiB", 256,
                new ConfigDescription("Budget for shared media files, including replaced files retained for backups.", new AcceptableValueRange<int>(32, 2048)));
            MediaCacheMb = Config.Bind("Media", "Local cache budget MiB", 256,
                new ConfigDescription("Disk budget for downloaded shared media. In-use files are kept until released.", new AcceptableValueRange<int>(32, 1024)));
            AllowServerAudio = Config.Bind("Scenes", "Shared server audio", true,
                "Allow music imported into this host/server's media library. Internet URL audio is a separate opt-in.");
            AllowCameraCues = Config.Bind("Scenes", "Camera shots", true,
                "Allow scripted camera shots. Escape always returns to your own camera.");
            AllowRemoteAudio = Config.Bind("Scenes", "Internet audio", false,
                "Allow audio from URLs supplied by the server. Turn this on to hear its audio tracks.");
            RemoteAudioVolume = Config.Bind("Scenes", "Audio volume", .5f,
                new ConfigDescription("Your volume for scripted audio.", new AcceptableValueRange<float>(0, 1f)));
        }
        /// <summary>
        /// True while a sent request awaits its status reply or edits are still queued.
        /// </summary>
        internal bool ServerConfigurationPending =>
            serverConfigurationToken.Length > 0 || queuedServerConfiguration.Count > 0;

        /// <summary>
        /// On the server or host, an edit is simply the file value. On a client, shared entries are
        /// edited before the first server reply only raise a warning. An edit to a non-shared entry
        /// rewrites the file, with local values kept for shared entries. A player-menu preview or a
        /// non-admin gets the server value put back. An admin's edit is queued with the last server
        /// value as its expected value, and sending waits 0.35 s so quick successive edits go out
        /// in one batch.
        /// </summary>
        internal void ServerConfigurationChanged(ConfigEntryBase entry) {
            if (applyingServerConfiguration || IsServer) return;
            if (!remoteConfigurationReady) {
                if (ZNet.instance && ServerConfigurationRules.Shared(entry.Definition))
                    Status = "Wait for the server settings to load before changing them.";
                return;
            }
            if (!ServerConfigurationRules.Shared(entry.Definition)) {
                SaveLocalConfiguration();
                return;
            }
            if (UI?.PlayerMenuPreviewActive == true ||
                UI?.PlayerMenuPreviewPending == true) {
                RestoreServerConfigurationValue(entry);
                UI?.RefusePlayerMenuPreviewAction();
                return;
            }
            if (!View.isAdmin) {
                RestoreServerConfigurationValue(entry); Status = "Only server admins can change server settings."; return;
            }
            serverConfigurationValues.TryGetValue(entry.Definition, out string revision);
            queuedServerConfiguration[entry.Definition] = new ServerConfigurationValue {
                section = entry.Definition.Section, key = entry.Definition.Key,
                value = entry.GetSerializedValue(), expected = revision ?? ""
            };
            sendConfigurationAt = Now + .35;
            Status = "Saving server settings…";
        }

        /// <summary>
        /// Runs each frame and allows one request in flight. A reply missing after 15 s drops the
        /// token and the queue, and puts the server values back in every shared entry. When nothing
        /// is in flight and the 0.35 s delay has passed, all queued edits are sent together under a
        /// new token.
        /// </summary>
        internal void TickServerConfiguration() {
            if (!remoteConfigurationReady || IsServer) return;
            if (serverConfigurationToken.Length > 0) {
                if (Now < configurationRequestDeadline) return;
                serverConfigurationToken = "";
                queuedServerConfiguration.Clear();
                RestoreServerConfigurationValues();
                Status = "The server did not confirm those settings. Please try again.";
            }
            if (queuedServerConfiguration.Count == 0 || Now < sendConfigurationAt) return;
            serverConfigurationToken = Id.New();
            configurationRequestDeadline = Now + 15;
            var updates = queuedServerConfiguration.Values.ToList();
            queuedServerConfiguration.Clear();
            Net.Request(new Packet { op = "serverConfigurationSet",
                token = serverConfigurationToken, json = Transport.Json(updates) });
        }

        /// <summary>
        /// Returns true for both settings ops, so ReceiveClient stops there. A status reply
        /// carrying another token is ignored on clients; a matching one clears the token and shows
        /// its text. Hosts stop at that point. On the first accepted list, autosave is switched off
        /// so server values are not written into this device's file.
        /// </summary>
        internal bool ReceiveServerConfiguration(Packet packet) {
            if (packet.op != "serverConfiguration" && packet.op != "serverConfigurationStatus")
                return false;
            bool status = packet.op == "serverConfigurationStatus";
            if (status && !IsServer && packet.token != serverConfigurationToken) return true;
            if (status) { serverConfigurationToken = ""; SetStatus(packet.text, packet.textPresented || packet.authoredText); }
            if (IsServer) return true;
            var changedSections = new HashSet<string>();
            try {
                var values = Transport.Parse<List<ServerConfigurationValue>>(packet.json);
                // Rejects more than 512 entries or more than 256 × 1024 = 262,144 UTF-8 bytes. The
                // throw lands in the catch below, so no entry is changed.
                if (values == null || values.Count > 512 || Encoding.UTF8.GetByteCount(packet.json) > 256 * 1024)
                    throw new InvalidOperationException("The server settings reply is too large.");
                applyingServerConfiguration = true;
                if (!remoteConfigurationReady) {
                    savedConfigAutosave = Config.SaveOnConfigSet;
                    Config.SaveOnConfigSet = false;
                    remoteConfigurationReady = true;
                }
                // Unknown section and key pairs are skipped. The local value is recorded only the
                // first time an entry is seen, a section counts as changed only when its
                // serialized value differs, and queued edits take the new value as their expected
                // base. An entry with a queued edit keeps the admin's pending value instead of the
                // server's.
                foreach (var received in values) {
                    var entry = ServerConfigurationRules.Find(Config, received.section, received.key);
                    if (entry == null) continue;
                    if (!localServerConfiguration.ContainsKey(entry.Definition))
                        localServerConfiguration[entry.Definition] = entry.BoxedValue;
                    var value = ServerConfigurationRules.ReadValue(entry, received.value);
                    if (!serverConfigurationValues.TryGetValue(entry.Definition, out string previous) ||
                        previous != received.value)
                        changedSections.Add(entry.Definition.Section);
                    serverConfigurationValues[entry.Definition] = received.value;
                    if (queuedServerConfiguration.TryGetValue(entry.Definition, out var queued))
                        queued.expected = received.value;
                    if (!queuedServerConfiguration.ContainsKey(entry.Definition))
                        entry.BoxedValue = value;
                }
            } catch (Exception error) {
                Status = "Server settings could not be read: " + error.GetBaseException().Message;
                LogWarning(Status);
            } finally { applyingServerConfiguration = false; }
            // Runs even after a read error, with whatever sections changed before the failure.
            UI?.ServerConfigurationUpdated(changedSections);
            return true;
        }

        /// <summary>
        /// Does nothing unless a server reply was applied. Otherwise it writes the remembered local
        /// values back and saves them. The finally block restores the saved autosave flag and
        /// clears the token, the cached values and the queued edits, even if the save throws.
        /// </summary>
        internal void ResetServerConfigurationSession() {
            if (!remoteConfigurationReady) return;
            applyingServerConfiguration = true;
            try {
                foreach (var pair in localServerConfiguration) {
                    if (ServerConfigurationRules.TryGet(Config, pair.Key, out var entry))
                        entry.BoxedValue = pair.Value;
                }
                Config.Save();
            } catch (Exception error) {
                LogWarning("Local settings could not be restored: " + error.GetBaseException().Message);
            } finally {
                Config.SaveOnConfigSet = savedConfigAutosave;
                applyingServerConfiguration = false;
                remoteConfigurationReady = false;
                serverConfigurationValues.Clear();
                localServerConfiguration.Clear();
                queuedServerConfiguration.Clear();
                serverConfigurationToken = "";
            }
        }
        /// <summary>
        /// Entries with queued edits are captured before Reload, which reads file values into every
        /// entry. On a remote client the server values are then put back for unqueued entries and
        /// the queued edits are reapplied, so a file reload changes only local-only settings there.
        /// </summary>
        internal void ReloadConfiguration() {
            applyingServerConfiguration = true;
            Dictionary<ConfigEntryBase, object> queued = Config
                .Where(entry => queuedServerConfiguration.ContainsKey(entry.Key))
                .ToDictionary(entry => entry.Value, entry => entry.Value.BoxedValue);
            try {
                Config.Reload();
                // Remote servers must not let a local reload erase view-only values.
                // Hosts still read their own server files normally.
                if (remoteConfigurationReady) {
                    RestoreServerConfigurationValues();
                    foreach (var pair in queued) pair.Key.BoxedValue = pair.Value;
                }
            } finally { applyingServerConfiguration = false; }
        }

        /// <summary>
        /// Skips entries with queued edits, so pending admin changes are not overwritten.
        /// </summary>
        private void RestoreServerConfigurationValues() {
            foreach (var pair in serverConfigurationValues) {
                if (!queuedServerConfiguration.ContainsKey(pair.Key) &&
                    ServerConfigurationRules.TryGet(Config, pair.Key, out var entry))
                    RestoreServerConfigurationValue(entry);
            }
        }

        /// <summary>
        /// Entries without a received server value are left as they are. The guard's previous state
        /// is restored, so a call made while another restore is running keeps that outer guard on.
        /// </summary>
        private void RestoreServerConfigurationValue(ConfigEntryBase entry) {
            if (!serverConfigurationValues.TryGetValue(entry.Definition, out string value))
                return;
            bool saved = applyingServerConfiguration;
            applyingServerConfiguration = true;
            try {
                entry.BoxedValue = ServerConfigurationRules.ReadValue(entry, value);
            } finally { applyingServerConfiguration = saved; }
        }

        /// <summary>
        /// Puts the remembered local values into the shared entries, saves the file, then puts the
        /// displayed server values back in the finally block. The file thus keeps this device's own
        /// values while the entries keep showing the server's.
        /// </summary>
        private void SaveLocalConfiguration() {
            applyingServerConfiguration = true;
            var previous = new Dictionary<ConfigEntryBase, object>();
            try {
                foreach (var pair in localServerConfiguration) {
                    if (!ServerConfigurationRules.TryGet(Config, pair.Key, out var entry)) continue;
                    previous[entry] = entry.BoxedValue;
                    entry.BoxedValue = pair.Value;
                }
                Config.Save();
            } finally {
                foreach (var pair in previous) pair.Key.BoxedValue = pair.Value;
                applyingServerConfiguration = false;
            }
        }

        /// <summary>
        /// A missing file leaves the stamps at DateTime.MinValue and 0, so once the file appears
        /// the polling loop sees it as changed.
        /// </summary>
        private void StartConfigurationUpdates() {
            var info = new FileInfo(Config.ConfigFilePath);
            if (info.Exists) {
                loadedConfigTime = observedConfigTime = info.LastWriteTimeUtc;
                loadedConfigLength = observedConfigLength = info.Length;
            }
            Config.SettingChanged += ConfigurationChanged;
        }

        private void StopConfigurationUpdates() =>
            Config.SettingChanged -= ConfigurationChanged;

        /// <summary>
        /// Runs for every changed setting, including writes made by this code; only
        /// ServerConfigurationChanged checks the applying guard. Any change marks shared settings
        /// for the next check. A shared one also raises the revision, and on the server it records
        /// its section.
        /// </summary>
        private void ConfigurationChanged(object sender, SettingChangedEventArgs args) {
            sharedSettingsChanged = true;
            if (ServerConfigurationRules.Shared(args.ChangedSetting.Definition)) {
                ServerConfigurationRevision++;
                if (IsServer) changedServerConfigurationSections.Add(
                    args.ChangedSetting.Definition.Section);
            }
            ServerConfigurationChanged(args.ChangedSetting);
        }

        /// <summary>
        /// The file is reloaded only when its stamp differs from the one loaded and matches the
        /// previous poll. Example: a write lands at t; the poll at t+0.4 records the new stamp, and
        /// the poll at t+1.4 sees the same stamp and reloads. A file still being written keeps
        /// changing stamp and is not read yet.
        /// </summary>
        private void TickConfigurationUpdates() {
            TickServerConfiguration();
            if (Time.unscaledTime < nextConfigCheck) return;
            nextConfigCheck = Time.unscaledTime + 1f;
            try {
                if (MessageCatalog.Tick(Time.unscaledTimeAsDouble)) {
                    MessageSettings.Invalidate();
                    sharedSettingsChanged = true;
                    if (IsServer) {
                        ServerConfigurationRevision++;
                        changedServerConfigurationSections.Add("Action messages");
                    }
                }
                var info = new FileInfo(Config.ConfigFilePath);
                if (info.Exists && (info.LastWriteTimeUtc != loadedConfigTime || info.Length != loadedConfigLength)) {
                    if (info.LastWriteTimeUtc == observedConfigTime && info.Length == observedConfigLength) {
                        ReloadConfiguration();
                        info.Refresh(); loadedConfigTime = info.LastWriteTimeUtc; loadedConfigLength = info.Length;
                    }
                    observedConfigTime = info.LastWriteTimeUtc; observedConfigLength = info.Length;
                }
                // After any setting change, the audio limit is rechecked, and on the server the
                // changed sections go to the UI and the shared settings are broadcast to clients.
                if (!sharedSettingsChanged) return; sharedSettingsChanged = false;
                if (IsServer && changedServerConfigurationSections.Count > 0) {
                    UI?.ServerConfigurationUpdated(changedServerConfigurationSections);
                    changedServerConfigurationSections.Clear();
                }
                SceneClient.AudioLimitChanged(this);
                if (IsServer && ZNetScene.instance) Server.BroadcastSharedSettings();
            } catch (Exception error) { LogWarning("Settings could not be reloaded: " + error.Message); }
        }

        /// <summary>
        /// A null packet is ignored, and missing parts become empty defaults. The audio limit is
        /// clamped to 1–16 MiB, so 0 becomes 1 and 40 becomes 16. The image limits, action messages
        /// and audio limit are then passed to their subsystems.
        /// </summary>
        private void ApplySharedSettings(SharedSettings settings) {
            if (settings == null) return;
            View.policy = settings.policy ?? new ServerPolicy();
            View.imageLimits = settings.imageLimits ?? new ImageLimits();
            View.audioMaximumFileMb = Math.Max(1, Math.Min(16, settings.audioMaximumFileMb));
            View.actionMessages = settings.actionMessages ?? new Dictionary<string, string>();
            View.playerMenuVisibility = settings.playerMenuVisibility ??
                                        new Dictionary<string, bool>();
            WorldImageRules.SetServerLimits(View.imageLimits);
            ActionMessages.ApplySnapshot(View.actionMessages);
            SceneClient.AudioLimitChanged(this);
        }

        /// <summary>
        /// Binds the integration switches first, then the clan, home, checkpoint and rank entries.
        /// </summary>
        private void BindSocialSettings() {
            BindSocialIntegrations();
            ClansEnabled = Config.Bind("Community", "Clans enabled", true,
                "Players can create clans and invite members. Clans do not grant admin permissions.");
            ClanMembersLimit = Config.Bind("Community", "Members per clan", 20,
                new ConfigDescription("Maximum members, including the leader.", new AcceptableValueRange<int>(2, 100)));
            ClansPerWorld = Config.Bind("Community", "Clans per world", 100,
                new ConfigDescription("Maximum saved clans.", new AcceptableValueRange<int>(1, 500)));
            HomesEnabled = Config.Bind("Personal travel", "Homes enabled", true,
                "Allow players to save and visit personal homes. Existing homes are kept when disabled.");
            HomesRequireOwnedWard = Config.Bind("Personal travel", "Require owned ward for homes",
                true, "Saving or moving a home requires an active ward owned by that character or bound to their guild in Protective Wards. Applies to /sethome and the Homes menu, including admins. Ordinary permitted access does not qualify.");
            HomesPerPlayer = Config.Bind("Personal travel", "Homes per player", 3,
                new ConfigDescription("Existing homes are kept if this limit is lowered.", new AcceptableValueRange<int>(1, 20)));
            CheckpointsEnabled = Config.Bind("Personal travel", "Checkpoints enabled", true,
                "Graphs can save personal checkpoints. Returning after death is the player's choice.");
            RankPromotionsEnabled = Config.Bind("Community", "Automatic ranks enabled", true,
                "Apply saved playtime and quest rules. Only ranks with no permissions can be granted automatically.");
        }

        /// <summary>
        /// ClanProvider accepts only Auto, Weaver or Guilds; the choice is resolved elsewhere.
        /// </summary>
        private void BindSocialIntegrations() {
            GuildsIntegration = Config.Bind("Integrations", "Guilds membership", true,
                "Read Guilds membership on the server for graphs and the community page. Guilds remains optional.");
            GroupsIntegration = Config.Bind("Integrations", "Groups display", true,
                "Show the player's Groups party when its optional API is available. Client-only membership cannot unlock server graph rewards.");
            ClanProvider = Config.Bind("Integrations", "Clan provider", "Auto",
                new ConfigDescription("Auto uses Guilds when its server API is ready, otherwise WeaverEditor clans. Existing clans are always kept.", new AcceptableValueList<string>("Auto", "Weaver", "Guilds")));
        }

        /// <summary>
        /// Image settings are bound by WorldImageRules into this plugin's config file.
        /// </summary>
        internal void InitImageSettings() => WorldImageRules.BindSettings(Config);
    }
}
