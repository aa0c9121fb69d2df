/*
 * Holds the admin menu's per-session state as plain fields that the other parts of this partial
 * class read and write while drawing, and manages the lifecycle around that state. Reset returns
 * the state to its starting values and closes the menu through a chain of per-feature reset
 * helpers, while Dispose also destroys the Unity objects the menu created. Setup runs lazily from
 * GUI code: its first call builds one-pixel theme textures and a cloned GUI skin, and KeepUiAsset
 * records each of them so Dispose can destroy them later. OnSnapshot reacts to each incoming
 * snapshot, and Send stamps every outgoing packet with the current world revision before
 * requesting it.
 */
using System;

using System.Collections.Generic;





using BepInEx;

using UnityEngine;

using UnityEngine.Networking;

using UnityEngine.TextCore.LowLevel;

using UnityEngine.UI;

using TMPro;

using VariantWeaver.Core;



namespace VariantWeaver

{
    public sealed partial class AdminUI

    {

        /// <summary>
        /// Readonly, so the same specification object lives for the whole session and only its
        /// contents change.
        /// </summary>
        readonly AdminItemSpecification inventoryGiveSpecification = new AdminItemSpecification();

        readonly Dictionary<string, string> inventoryEffectValues = new Dictionary<string, string>();

        string inventoryGiveQuality = "1";

        string inventoryEffectSearch = "";

        string inventorySpecificationPrefab = "";

        string inventoryEffectOptionsKey = "";

        string inventoryValidatedSpecification = "";

        string inventorySpecificationError = "";

        List<EpicLootAdminBridge.EffectOption> inventoryEffectOptions = new List<EpicLootAdminBridge.EffectOption>();

        string inventoryCopiedItemNote = "";

        string playerMenuPreviewToken = "";

        string playerMenuPreviewPendingToken = "";

        string playerMenuPreviewTarget = "";

        string playerMenuPreviewTargetLabel = "Regular player";

        string playerMenuPreviewReturnTab = "Dashboard";

        string playerMenuPreviewMessage = "";

        string playersPage = "Online";

        string onlinePlayerSearch = "";

        string profileSearch = "";

        string selectedProfileIdentity = "";

        string profileNote = "";

        /// <summary>
        /// Starts at long.MinValue rather than 0, so the unset state stays distinct from a zero id;
        /// skillTarget uses the same starting value.
        /// </summary>
        long onlineNotePeer = long.MinValue;

        string onlineNoteIdentity = "";

        string onlineStaffNote = "";

        string cachedProfileSearch = "";

        /// <summary>
        /// Keys compare ordinally, so identities that differ only in letter case are stored as
        /// separate entries.
        /// </summary>
        readonly Dictionary<string, VariantWeaver.Core.PlayerProfile> cachedProfileIdentities = new Dictionary<string, VariantWeaver.Core.PlayerProfile>(StringComparer.Ordinal);

        readonly Dictionary<long, VariantWeaver.Core.PlayerProfile> cachedOnlineProfiles = new Dictionary<long, VariantWeaver.Core.PlayerProfile>();

        long skillTarget = long.MinValue;

        string skillTargetIdentity = "";

        string skillSearch = "";

        string skillAmount = "1";

        string skillMessage = "";

        string skillOperation = "add";

        string skillActionToken = "";

        /// <summary>
        /// ReleaseInput sets this to the next frame number. The starting value of -10 lies behind
        /// any real Time.frameCount, which counts up from 0.
        /// </summary>
        int inputReleaseFrame = -10;

        /// <summary>
        /// Public and cleared to an empty string by Reset along with the inventory flags.
        /// </summary>
        public string Inventory = "";

        /// <summary>
        /// Default main window: placed at (30, 30), 1220 wide and 790 high, in GUI pixels.
        /// </summary>
        Rect window = new Rect(30f, 30f, 1220f, 790f);

        Rect dialogueRect = new Rect(300f, 180f, 600f, 420f);

        string tab = "Dashboard";

        string search = "";

        string amount = "1";

        string report = "";

        string announcement = "";

        string weather = "Clear";

        readonly Dictionary<string, bool> sectionStates = new Dictionary<string, bool>();

        string themeAccent = "";

        readonly List<Material> npcPreviewMaterials = new List<Material>();

        string npcPreviewSignature = "";

        string npcPreviewError = "";

        /// <summary>
        /// Starting rotation of the NPC preview in degrees. At 180 the preview is turned half a
        /// revolution from its zero orientation.
        /// </summary>
        float npcPreviewYaw = 180f;

        /// <summary>
        /// -1 is the starting value, outside the 0 to 2 range of a Vector3 component index.
        /// </summary>
        int placementAxis = -1;

        string playerSearch = "";

        readonly HashSet<string> expandedPlayerKits = new HashSet<string>();

        readonly Dictionary<string, int> playerKitPage = new Dictionary<string, int>();

        Dictionary<string, Content> playerCatalog = new Dictionary<string, Content>();

        /// <summary>
        /// Filled by KeepUiAsset whenever buildingTheme is false. Dispose destroys every live entry
        /// here and then empties the list.
        /// </summary>
        readonly List<UnityEngine.Object> uiAssets = new List<UnityEngine.Object>();

        readonly HashSet<string> hiddenQuests = new HashSet<string>();

        readonly Dictionary<string, Minimap.PinData> questPins = new Dictionary<string, Minimap.PinData>();

        readonly Dictionary<string, int> questCounts = new Dictionary<string, int>();

        readonly Dictionary<string, GameObject> eggMarkers = new Dictionary<string, GameObject>();

        string spawnerStatusId = "";

        string spawnerStatusText = "";

        string cleanupKind = "Items";

        float cleanupRadius = 10f;

        int worldSpawnCount = 1;

        string worldClock = "12:00";

        string worldPrefab = "";

        string worldSpawnKind = "Creature";

        string inspectTarget = "";

        string inspectHover = "";

        string inspectReport = "";

        /// <summary>
        /// Read from outside this class but written only inside it. Starts at -10, behind any real
        /// frame number.
        /// </summary>
        public int EscapeFrame { get; private set; } = -10;

        readonly ZoneBoundaryPreview zoneWalls = new ZoneBoundaryPreview();

        BuildRecoveryView buildRecoveryView = new BuildRecoveryView();

        string buildPlayer = "";

        string buildSearch = "";

        string buildRecoveryStatus = "";

        string buildConfirm = "";

        string buildActivityFilter = "All players";

        string buildCachedSearch = "";

        string buildCachedActivity = "";

        List<VariantWeaver.Core.PlayerProfile> buildProfileMatches = new List<VariantWeaver.Core.PlayerProfile>();

        bool buildShowZones = true;

        bool buildShowBuildings = true;

        readonly BuildRecoveryMap buildTerrainMap = new BuildRecoveryMap();

        readonly BuildMapNavigation buildMapNavigation = new BuildMapNavigation();

        string contentGraph = "";

        string contentImportPath = "";

        string contentMessage = "";

        float contentRadius = 40f;

        /// <summary>
        /// Starts at -1, like the other revision, generation and frame fields here
        /// (entityUseRevision, graphUsageRevision, cachedGraveGeneration, costumeScanFrame,
        /// balanceFrame). This keeps it apart from any revision of 0 or more.
        /// </summary>
        int contentReadinessRevision = -1;

        List<ContentIssue> contentIssues = new List<ContentIssue>();

        CostumeDefinition costumeDraft = new CostumeDefinition();

        string costumeSearch = "";

        string costumeKind = "All";

        int costumeScanFrame = -1;

        /// <summary>
        /// Each entry pairs a catalog item with a kind string, so one list can serve the
        /// costumeKind filter.
        /// </summary>
        readonly List<(Content content, string kind)> costumeCatalog = new List<(Content content, string kind)>();

        CostumeReward costumeRewardDraft = new CostumeReward();

        string managedCostumeOwner = "";

        string managedCostumeReward = "";

        string costumePlayerSearch = "";

        string costumePlayerSelection = "";

        float managedCostumeHours = 12f;

        string viewedCustomEvent = "";

        readonly List<string> publishReviewChanges = new List<string>();

        List<GraphIssue> publishReviewErrors = new List<GraphIssue>();

        readonly List<EditorTestScenario> testScenarios = new List<EditorTestScenario>();

        string previewScenarioPlayer = "";

        string testItem = "";

        string testSkill = "";

        string testKey = "";

        string testQuest = "";

        float testAmount = 1f;

        readonly HashSet<string> parameterNodesOpen = new HashSet<string>();

        readonly HashSet<string> foldedGraphSections = new HashSet<string>();

        string pendingGraphDelete = "";

        /// <summary>
        /// Two separate wire lists: canvasWires and paintedWires. DisposeGraphWires is called from
        /// both Reset and Dispose.
        /// </summary>
        readonly List<AdminUI.WireStroke> canvasWires = new List<AdminUI.WireStroke>();

        readonly List<AdminUI.WireStroke> paintedWires = new List<AdminUI.WireStroke>();

        bool wireLayerDirty = true;

        readonly Dictionary<string, GraveReference> graveRows = new Dictionary<string, GraveReference>();

        readonly HashSet<long> graveOwnerCharacters = new HashSet<long>();

        GraveRecoveryState graveRecoveryState = new GraveRecoveryState();

        string graveScanToken = "";

        string graveSelectedKey = "";

        string graveSearch = "";

        string graveProfileAccount = "";

        string graveProfileName = "";

        string graveDestinationMode = "here";

        string gravePointId = "";

        string gravePointName = "";

        string graveStatus = "";

        string graveActionToken = "";

        string gravePendingOperation = "";

        /// <summary>
        /// Together with cachedGraveSearch, cachedGraveAccount and cachedGraveCharacters, this
        /// records which inputs the grave list was last built for.
        /// </summary>
        int cachedGraveGeneration = -1;

        string cachedGraveSearch = "";

        string cachedGraveAccount = "";

        readonly HashSet<long> cachedGraveCharacters = new HashSet<long>();

        HistoryFilter historyFilter = new HistoryFilter();

        string historyProfileName = "";

        string inventoryPage = "Items";

        string inventoryQuantity = "1";

        string inventoryGiveSearch = "";

        string inventoryGiveItem = "";

        string inventoryActionToken = "";

        string inventoryActionMessage = "";

        string inventoryConfirmText = "";

        string inventoryCatalogSearch = "";

        string inventoryStyleKey = "";

        readonly List<Content> inventoryGiveItems = new List<Content>();

        string questFilter = "Active";

        VariantWeaver.Core.QuestDraft questBuilderDraft = new VariantWeaver.Core.QuestDraft();

        string questBuilderNpc = "";

        string pickSearch = "";

        string pickerTitle = "";

        string assignIdentity = "";

        string assignRole = "Moderator";

        string welcome = "";

        string rules = "";

        string note = "";

        string roleName = "Moderator";

        string placement = "";

        /// <summary>
        /// The twenty tab names in array order. Both tab and playerMenuPreviewReturnTab start at
        /// "Dashboard", the first entry.
        /// </summary>
        string[] tabs = { "Dashboard", "Players", "Costume", "Items", "NPCs", "My Vendors", "Zones", "Spawners", "Chests", "Weaver", "Content", "Quests", "World", "Travel", "Community", "Community hub", "Roles", "History", "Mods", "Settings" };

        string lightHexOwner = "";

        string lightHexText = "";

        string lightHexColor = "";

        string lightHexError = "";

        string lightPlacementId = "";

        string lightPlacementToken = "";

        string mediaKind = "All";

        string mediaPath = "";

        string mediaName = "";

        string selectedMedia = "";

        string mediaRename = "";

        string mediaChooserKind = "";

        /// <summary>
        /// Thumbnails keyed by string. mediaThumbnailsDrawn and mediaLastDraw sit alongside it and
        /// track drawing across frames.
        /// </summary>
        readonly Dictionary<string, WorldImageCache.Entry> mediaThumbnails = new Dictionary<string, WorldImageCache.Entry>();

        readonly HashSet<string> mediaThumbnailsDrawn = new HashSet<string>();

        int mediaLastDraw = -10;

        string libraryEditToken = "";

        string paletteKey = "";

        string themeKey = "";

        /// <summary>
        /// Receives assets from KeepUiAsset only while buildingTheme is true, which keeps theme
        /// objects apart from uiAssets. Dispose releases them through DisposeThemeAssets.
        /// </summary>
        readonly List<UnityEngine.Object> themeAssets = new List<UnityEngine.Object>();

        readonly Dictionary<string, Texture2D> themeTextures = new Dictionary<string, Texture2D>();

        readonly Dictionary<string, Texture2D> navigationIcons = new Dictionary<string, Texture2D>();

        readonly List<string> favorites = new List<string>();

        /// <summary>
        /// Reset clears it, so visibility changes that were never sent are dropped when the menu is
        /// reset.
        /// </summary>
        readonly Dictionary<string, AdminUI.MenuVisibilityChange> pendingMenuVisibility = new Dictionary<string, AdminUI.MenuVisibilityChange>();

        string confirmation = "";

        readonly Dictionary<string, List<(string, string)>> catalogChoices = new Dictionary<string, List<(string, string)>>();

        readonly Dictionary<string, string> catalogLabels = new Dictionary<string, string>();

        readonly DialogueText dialogueText = new DialogueText();

        /// <summary>
        /// recoveryDrafts, recoveryBaselines and pendingEditorSaves are all keyed by string.
        /// pendingEditorSaves stores a double per key.
        /// </summary>
        readonly Dictionary<string, RecoveryDraft> recoveryDrafts = new Dictionary<string, RecoveryDraft>();

        readonly Dictionary<string, string> recoveryBaselines = new Dictionary<string, string>();

        readonly Dictionary<string, double> pendingEditorSaves = new Dictionary<string, double>();

        string recoveryWorld = "";

        string lastGraphJson = "";

        string graphSaveState = "";

        string observedGraphId = "";

        EncounterPlan encounterPlan = new EncounterPlan();

        readonly Dictionary<string, AdminUI.EntityBrowserState> entityBrowsers = new Dictionary<string, AdminUI.EntityBrowserState>();

        Dictionary<string, List<EntityUse>> entityUseCache = new Dictionary<string, List<EntityUse>>();

        int entityUseRevision = -1;

        readonly Dictionary<string, AdminUI.EntityEdit> localEntityEdits = new Dictionary<string, AdminUI.EntityEdit>();

        /// <summary>
        /// Keyed by Node instance, not by id, so a node object that is replaced gets no layout from
        /// its predecessor.
        /// </summary>
        readonly Dictionary<Node, AdminUI.CardLayout> cardLayouts = new Dictionary<Node, AdminUI.CardLayout>();

        readonly Dictionary<string, string> cardNumbers = new Dictionary<string, string>();

        readonly Dictionary<string, Vector2> cardFieldScroll = new Dictionary<string, Vector2>();

        string lastCardEdit = "";

        string resizingNode = "";

        string filteredDropdownSearch = "";

        string dropdownSearch = "";

        readonly Dictionary<string, GraphLayout> pendingLayouts = new Dictionary<string, GraphLayout>();

        readonly List<string> recentGraphs = new List<string>();

        /// <summary>
        /// graphBack and graphForward are separate string stacks, which gives back and forward
        /// history in opposite directions.
        /// </summary>
        readonly Stack<string> graphBack = new Stack<string>();

        readonly Stack<string> graphForward = new Stack<string>();

        readonly List<GraphIssue> graphIssues = new List<GraphIssue>();

        readonly HashSet<string> invalidGraphWires = new HashSet<string>();

        string graphFilter = "All";

        int graphUsageRevision = -1;

        /// <summary>
        /// Default preview window: placed at (200, 100), 580 wide and 630 high.
        /// </summary>
        Rect previewRect = new Rect(200f, 100f, 580f, 630f);

        string previewItem = "Wood";

        string previewRequestId = "";

        float previewCount = 10f;

        readonly HashSet<string> selectedNodes = new HashSet<string>();

        readonly List<Node> copiedNodes = new List<Node>();

        readonly HashSet<string> selectionBeforeBox = new HashSet<string>();

        bool inspectorOpen = true;

        string pendingCardFocus = "";

        string activeCardControl = "";

        string selectedNode = "";

        string linkFrom = "";

        string dragNode = "";

        /// <summary>
        /// Canvas scroll offset starts at (35, 35), and the zoom starts at 0.8, slightly below unit
        /// scale.
        /// </summary>
        Vector2 pan = new Vector2(35f, 35f);

        float zoom = 0.8f;

        string graphSearch = "";

        string bindKind = "Npc";

        string bindTarget = "";

        string bindEvent = "enter";

        /// <summary>
        /// Undo and redo history as stacks of strings. Reset empties both as its final step.
        /// </summary>
        readonly Stack<string> undo = new Stack<string>();

        readonly Stack<string> redo = new Stack<string>();

        readonly Dictionary<string, float> highlights = new Dictionary<string, float>();

        string validateText = "";

        int graphView = 1;

        /// <summary>
        /// Starting heights in GUI pixels for the graph view's header and footer bands.
        /// </summary>
        float graphHeaderHeight = 205f;

        float graphFooterHeight = 70f;

        /// <summary>
        /// canvasRects is keyed by Node, while canvasNodes maps string keys to nodes. visibleCards
        /// and previousVisibleCards hold two lists of visible nodes.
        /// </summary>
        readonly Dictionary<Node, Rect> canvasRects = new Dictionary<Node, Rect>();

        readonly Dictionary<string, Node> canvasNodes = new Dictionary<string, Node>();

        readonly List<Node> visibleCards = new List<Node>();

        readonly List<Node> previousVisibleCards = new List<Node>();

        int pendingCardCursor = -1;

        int pendingCardSelection = -1;

        /// <summary>
        /// Starts as the shared empty array rather than null, so code that reads it can take its
        /// Length at any time. Reset restores the same value.
        /// </summary>
        string[] inspectedItems = Array.Empty<string>();

        Rect inventoryRect = new Rect(80f, 70f, 860f, 580f);

        string kitItemSearch = "";

        string communityPage = "";

        string lastCommunityKitId = "";

        /// <summary>
        /// Keyed by ItemAmount instances, so the text a user types is tied to a specific amount
        /// entry.
        /// </summary>
        readonly Dictionary<ItemAmount, string> kitAmountText = new Dictionary<ItemAmount, string>();

        /// <summary>
        /// All five playerSize collections are keyed by long peer id, which keeps the draft, token,
        /// message, waiting flag and request time separate for each player.
        /// </summary>
        readonly Dictionary<long, string> playerSizeDrafts = new Dictionary<long, string>();

        readonly Dictionary<long, string> playerSizeTokens = new Dictionary<long, string>();

        readonly Dictionary<long, string> playerSizeMessages = new Dictionary<long, string>();

        readonly HashSet<long> playerSizeWaiting = new HashSet<long>();

        readonly Dictionary<long, double> playerSizeRequested = new Dictionary<long, double>();

        readonly Dictionary<string, AdminUI.PropChoiceLook> propChoiceLooks = new Dictionary<string, AdminUI.PropChoiceLook>();

        string propHuntProp = "";

        readonly Dictionary<string, Sprite> journalIcons = new Dictionary<string, Sprite>();

        readonly HashSet<string> missingJournalIcons = new HashSet<string>();

        string dialogueGroup = "";

        int questReplySelection = -1;

        string hudNotice = "";

        string sceneDialogueStyleKey = "";

        string sceneDialogueSelection = "";

        /// <summary>
        /// Default highlight color for scene dialogue words, as a hex RGB string.
        /// </summary>
        string sceneDialogueWordColor = "#E2B960";

        readonly Dictionary<string, AdminUI.SceneSubtitlePreview> sceneSubtitlePreviews = new Dictionary<string, AdminUI.SceneSubtitlePreview>();

        int timelineDrag = -1;

        string sceneSearch = "";

        int scenePointIndex = -1;

        bool sceneCameraMarkers = true;

        string socialPage = "Clans";

        string socialMessage = "";

        string socialToken = "";

        string socialClanName = "";

        string socialHomeName = "Home";

        string socialClanSelection = "";

        string socialPlayerSelection = "";

        string socialRankSelection = "";

        string socialRankName = "";

        string socialRuleQuests = "1";

        string socialRuleHours = "0";

        string socialPicker = "";

        string socialPickerSearch = "";

        string socialConfirmationText = "";

        string traderSearch = "";

        string traderTab = "All";

        string traderTooltip = "";

        int traderSelection = -1;

        readonly Dictionary<string, ItemDrop> tradeItems = new Dictionary<string, ItemDrop>();

        readonly Dictionary<string, int> tradeBalances = new Dictionary<string, int>();

        int balanceFrame = -1;

        string tradeMessage = "";

        string tradeToken = "";

        string tradeQuantity = "1";

        string tradeAmount = "0";

        string tradeSearch = "";

        string economyQuantity = "1";

        string economyAmount = "0";

        string economyAccount = "";

        string economyAccountSearch = "";

        /// <summary>
        /// Ordinal keys, like cachedProfileIdentities: lookups are exact and case-sensitive.
        /// </summary>
        readonly Dictionary<string, Content> kitCatalog = new Dictionary<string, Content>(StringComparer.Ordinal);

        readonly List<ItemDrop.ItemData> tradeInventory = new List<ItemDrop.ItemData>();

        string tradeConfirmationText = "";

        string nearbyTradeSearch = "";

        string vendorPlacementShop = "";

        List<VendorShop> myVendors = new List<VendorShop>();

        List<VendorPlacementStatus> pendingVendorPlacements = new List<VendorPlacementStatus>();

        string vendorPage = "Shop";

        string vendorSearch = "";

        string vendorSelected = "";

        string vendorMessage = "";

        string vendorStockPage = "Your inventory";

        string vendorQuantity = "1";

        string vendorPrice = "1";

        string vendorPayment = "Coins";

        string vendorPaymentSearch = "";

        string vendorConfirmTitle = "";

        string vendorConfirmText = "";

        string vendorPendingToken = "";

        string vendorStyleKey = "";

        string vendorListRemovalViewId = "";

        string vendorAppearancePage = "Outfit & pose";

        string vendorOutfitSlot = "";

        string vendorOutfitSearch = "";

        readonly List<ItemDrop.ItemData> vendorInventoryItems = new List<ItemDrop.ItemData>();

        readonly List<GameObject> vendorPaymentItems = new List<GameObject>();

        readonly List<GameObject> vendorOutfitItems = new List<GameObject>();

        /// <summary>
        /// Both timestamps start at -100, far behind any time value of 0 or more.
        /// </summary>
        double vendorBrowseRequestedAt = -100;

        double vendorInventoryReadAt = -100;

        string warpPortalPreviewError = "";

        string decorationSearch = "";

        string decorationImagePath = "";

        string worldNoteTitle = "";

        string worldNoteText = "";

        string groupSearch = "";

        string groupMemberSearch = "";

        /// <summary>
        /// Starting group offset of 2 along the first axis and 0 along the others.
        /// </summary>
        Vec groupOffset = new Vec(2, 0, 0);

        string decorationImageFolder = "";

        string decorationImageFolderInput = "";

        string decorationImageSearch = "";

        string decorationImageMessage = "";

        string decorationImageListMessage = "";

        List<string> decorationImageFolders = new List<string>();

        List<string> decorationImageFiles = new List<string>();

        string inspectionDetailsSource = "";

        readonly List<string> inspectionDetails = new List<string>();

        string inspectionOverlaySource = "";

        string inspectionOverlayText = "";

        /// <summary>
        /// Starts true, and starts independent of inspectionDetailsSource and
        /// inspectionOverlaySource.
        /// </summary>
        bool inspectionBodyDirty = true;

        readonly List<WorldObjectRef> worldSelection = new List<WorldObjectRef>();






        /// <summary>
        /// Returns the menu to a closed, empty session state. It calls each feature's reset helper
        /// and nulls the current selections (graph, npc, zone, chest, kit and others). Reset itself
        /// leaves uiAssets, menuSkin and initialized alone, so the skin and textures built by Setup
        /// survive it; only Dispose destroys them.
        /// </summary>
        public void Reset()

        {

            ResetPlayerMenuPreview();

            ResetContentWorkshop();

            ResetBuildRecovery();

            propHuntBoardOpen = false;

            // propHuntBoardOpen, propHuntDraft and propHuntProp are cleared together, so the board
            // does not reopen later with a stale draft.
            propHuntDraft = null;

            propHuntProp = "";

            ResetCustomEventUI();

            pendingMenuVisibility.Clear();

            ResetAdminProfileHistoryState();

            ResetAdminSkillsUI();

            ResetPlayerSizeUI();

            ResetGraveRecoveryState();

            zoneWalls.Clear();

            ResetWorkshopUI();

            numberText.Clear();

            SceneCameraMarkers.Reset();

            sceneCue = null;

            sceneTrack = null;

            scenePointIndex = -1;

            worldNoteTitle = "";

            decoration = null;

            lightPreset = null;

            ResetDecorationImagePicker();

            ClearVendorUi();

            DisposeGraphWires();

            DisposeTeleportRequest();

            ResetTrader();

            // BeforeGraphSwitch runs while graph still holds the current graph; nulling graph
            // first would leave that step nothing to act on.
            BeforeGraphSwitch();

            graph = null;

            // Open is cleared only after the graph and feature state above have been torn down.
            Open = false;

            ResetGraphRecovery();

            ResetGraphNavigationState();

            ResetEntityEditors();

            DisposeNpcPreview();

            storageSummary = null;

            pendingLayouts.Clear();

            ClearQuestTracker();

            previewRequestId = "";

            preview = null;

            ResetTestScenarioUI();

            previewWindow = false;

            previewAsPlayer = false;

            resolvingImport = false;

            worldMarkers = false;

            inspectEnabled = false;

            inspectTarget = "";

            inspectHover = "";

            // With the offset at zero, server time is treated as local time until the next
            // snapshot with a positive serverTime sets the offset again.
            serverClockOffset = 0;

            // Dialogue is nulled before EndPlacement ends any active placement.
            Dialogue = null; EndPlacement();

            viewingZone = false; inventoryOpen = false;

            inventoryWaiting = false; ResetInventoryAdmin();

            ResetSocialUI();

            ClearEggs();

            chest = null;

            npc = null; zone = null; warp = null;

            warpPortal = null;

            kit = null; role = null; notice = null;

            // Setting communityLoaded to false makes the next OnSnapshot copy the world welcome
            // and rules text into the fields again.
            communityLoaded = false; Inventory = "";

            inspectedItems = Array.Empty<string>();

            inventoryScroll = Vector2.zero;

            CleanupPreview = null; picker = null;

            undo.Clear(); redo.Clear();
        }



        /// <summary>
        /// Runs for each snapshot. previous is the snapshot before it, or null when there is none,
        /// and is passed to the helpers that compare old and new state. The steps after the
        /// visibility refresh and quest notice check permissions, sync editing links, then update
        /// the clock offset and the community text.
        /// </summary>
        public void OnSnapshot(Snapshot? previous = null)

        {

            RefreshPlayerMenuVisibility();

            QuestHudNotice(previous);

            // Handles the case where duty is still active but the "admin.powers" permission is
            // gone: ClientActions.RestoreDuty is called, so duty does not outlive the permission
            // that allowed it.
            if (ClientActions.Duty && !p.Can("admin.powers")) ClientActions.RestoreDuty();

            SyncEditingLinks(previous);

            ObserveGraphDeletion(previous);

            ObserveEditorSave();

            // The offset is the server time minus p.Now. For example, a serverTime of 1000.5 with
            // p.Now at 998 gives an offset of 2.5. A serverTime of zero or less leaves the
            // previous offset in place.
            if (p.View.serverTime > 0) serverClockOffset = p.View.serverTime - p.Now;

            // The welcome and rules text is copied only once after a Reset. Later snapshots do not
            // overwrite these fields while they are being edited.
            if (!communityLoaded) { welcome = p.View.world.welcome; rules = p.View.world.rules; communityLoaded = true; }

        }



        /// <summary>
        /// Makes a deep copy by serializing to JSON through Transport and parsing the result back
        /// into a new T. Only data that Transport writes to JSON survives the copy.
        /// </summary>
        static T Copy<T>(T o) => Transport.Parse<T>(Transport.Json(o))!;



        /// <summary>
        /// TrackEditorSave sees the packet before its value is overwritten. Any value a caller set
        /// on the packet is then replaced with the current world revision before the request goes
        /// out.
        /// </summary>
        public void Send(Packet m)

        { TrackEditorSave(m); m.value = p.View.world.revision; p.Net.Request(m); }



        /// <summary>
        /// Called from GUI code, since it reads Event.current and clones GUI.skin. The first call
        /// builds the textures and skin; later calls return early unless the theme key has changed.
        /// </summary>
        void Setup()

        {

            // A theme change is applied only during the Layout event. This lets the Layout and
            // Repaint passes of a frame draw with the same styles, which IMGUI needs to keep its
            // control layout consistent.
            if (initialized && themeKey != ThemeKey && Event.current.type == EventType.Layout) SetupMenuTheme();

            if (initialized) return;

            // initialized is set before the textures are built, so a nested Setup call during
            // SetupMenuTheme returns early instead of building everything twice.
            initialized = true; background = Texture(Theme.Background); panel = Texture(Theme.Panel); accent = Texture(Theme.Accent);

            // Clones the current GUI skin, so theme changes edit the copy rather than the skin
            // that other GUI code shares.
            menuSkin = KeepUiAsset(UnityEngine.Object.Instantiate(GUI.skin)!);

            SetupMenuTheme();

        }



        /// <summary>
        /// HideAndDontSave keeps the object out of the hierarchy and out of saves, and stops Unity
        /// from unloading it automatically, so it must be destroyed by hand. For that reason each
        /// asset is recorded either in themeAssets while a theme is being built, or in uiAssets
        /// otherwise.
        /// </summary>
        T KeepUiAsset<T>(T asset) where T : UnityEngine.Object

        { asset.hideFlags = HideFlags.HideAndDontSave; if (buildingTheme) themeAssets.Add(asset); else uiAssets.Add(asset); return asset; }



        /// <summary>
        /// Makes a 1x1 texture filled with one color. Apply uploads the pixel so the texture can be
        /// drawn, for example as a stretched GUI background.
        /// </summary>
        Texture2D Texture(Color c)

        { var t = KeepUiAsset(new Texture2D(1,1)); t.SetPixel(0,0,c); t.Apply(); return t; }



        /// <summary>
        /// Unlike Reset, Dispose also releases textures, materials, the build map, the warp portal
        /// preview and journal icons. It then clears initialized, so a later Setup rebuilds
        /// everything from scratch.
        /// </summary>
        public void Dispose()

        {

            zoneWalls.Clear();

            ResetWorkshopUI();

            DisposeBuildMap();

            ClearVendorUi();

            DisposeGraphWires();

            DisposeTeleportRequest();

            DisposeThemeAssets();

            BeforeGraphSwitch();

            DisposeNpcPreview();

            DisposeWarpPortalPreview();

            ResetDecorationImagePicker();

            ClearQuestTracker();

            ClearJournalIcons();

            EndPlacement();

            ClearEggs();

            // The check uses Unity's overloaded bool conversion, which skips entries that were
            // already destroyed. Object.Destroy takes effect at the end of the frame rather than
            // immediately.
            foreach (UnityEngine.Object asset in uiAssets) if (asset) UnityEngine.Object.Destroy(asset);

            // The cached styles and the text width are cleared with the skin, so no style built
            // from the destroyed skin remains in use.
            uiAssets.Clear(); initialized = false; menuSkin = null; speechStyle = null; inventoryTextStyle = null; inventoryTextWidth = 0;

        }



        /// <summary>
        /// Drops typed number text and sets inputReleaseFrame to the next frame. It also sets
        /// resetGuiFocus and resets all button states in ZInput, so the game does not keep a held
        /// button after the menu gives up input.
        /// </summary>
        void ReleaseInput()

        { numberText.Clear(); inputReleaseFrame = Time.frameCount + 1; resetGuiFocus = true; ZInput.ResetAllButtonStates(); }

    }

}
