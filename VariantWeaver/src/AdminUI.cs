/*
 * Holds the state for every panel of the admin interface, and implements the flow that lets an
 * admin give a configured item to a player's inventory. OpenAdminItemRestoration and
 * CopyInspectedItemSettings open that flow: the first starts from a bare prefab, the second from
 * an inspected item's copied settings. Both go through ResetAdminItemSpecification, which clears
 * the shared give specification and records which prefab it was built for. DrawInventoryGivePicker
 * draws the catalog and specification editor each frame, and clears the specification whenever the
 * chosen item stops matching that recorded prefab. It checks the quantity, then wraps everything
 * into an "inventoryAdminGive" packet that goes to ConfirmInventoryAction instead of being sent
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver {
public sealed partial class AdminUI {
  Vector2 inventorySpecificationScroll;
  /// <summary>
  /// Whether the rarity chooser inside the give specification is expanded;
  /// ResetAdminItemSpecification closes it.
  /// </summary>
  bool inventoryRarityPicker;
  float inventorySpecificationWidth;
  double inventoryEffectOptionsAt, inventorySpecificationValidatedAt;
  /// <summary>
  /// Items whose eligibility was last checked for the specification; both are set back to null on
  /// every reset, so no result survives a change of item.
  /// </summary>
  ItemDrop.ItemData inventoryEligibilityItem, inventoryEligibilitySource;
  Snapshot playerMenuPreview, playerMenuPreviewOwnerView;
  bool playerMenuPreviewWaiting, playerMenuPreviewEnding, playerMenuPreviewDetails, drawingPlayerMenuPreview;
  Packet playerMenuPreviewDeferredOwnerSnapshot;
  double playerMenuPreviewRequestedAt, playerMenuPreviewClockOffset;
  Vector2 playerMenuPreviewDetailsScroll;
  Rect playerMenuPreviewDetailsRect;
  int profilePage;
  Vector2 profileScroll;
  bool profileCacheReady;
  /// <summary>
  /// Source list and filtered matches for the profile page; profileCacheReady shows whether they
  /// are filled.
  /// </summary>
  List<VariantWeaver.Core.PlayerProfile> cachedProfileSource, cachedProfileMatches;
  GUIStyle adminDetailStyle, adminListStyle, adminStyleSource;
  AdminSkillsSnapshot playerSkills;
  int? selectedSkill;
  bool skillWaiting, skillInspectWaiting;
  double skillRequestedAt;
  Vector2 skillScroll;
  Packet skillConfirmation;
  bool skillUndoConfirmation;
  readonly Plugin p;
  bool open, fullscreen, restoreWindowPending;
  public Packet Dialogue;
  Rect restoredWindow;
  Vector2 navigationScroll;
  Vector2 scroll;
  /// <summary>
  /// Starts at -1 and is copied into the peer field of each give packet built in
  /// DrawInventoryGivePicker.
  /// </summary>
  long selectedPeer = -1;
  bool initialized;
  GUIStyle title, small, heading, nodeStyle;
  GUISkin menuSkin;
  Texture2D background, panel, accent;
  Action<string> picker;
  List<(string id, string name)> pickItems;
  Vector2 pickScroll;
  /// <summary>
  /// Fixed window id for the picker window, kept constant so the same window is reused from frame
  /// to frame.
  /// </summary>
  const int PickerWindowId = 934013;
  Rect pickerRect;
  bool pickerPositioned, pickerFocus, resetGuiFocus;
  Npc npc;
  Zone zone;
  Warp warp;
  Kit kit;
  Role role;
  Notice notice;
  bool communityLoaded;
  GameObject ghost;
  float yaw;
  bool placingClickHeld;
  bool viewingZone;
  bool placementValid;
  Vector3 placementPoint;
  double serverClockOffset;
  static int numberIndex;
  List<Content> pickerCatalogSource;
  EventChest chest;
  Packet displayedDialogue;
  Node dialogueNode;
  double dialogueOpenedAt;
  bool awaitingDialogue;
  Vector2 speechScroll, responseScroll;
  GUIStyle speechStyle, speakerStyle, responseStyle, dialogueHint, dialoguePanel;
  Texture2D dialogueBackground, responseBackground, responseHover;
  double nextRecoveryScan;
  double lastRecoveryWrite, lastServerAutosave, lastGraphChange;
  bool recoveredGraph, recoveryConflict;
  WorldData entityUseWorld;
  GUIStyle entityRowStyle;
  Vector2 dependencyScroll, patrolScroll, scheduleListScroll;
  Graph layoutGraph;
  WorldData layoutWorld;
  List<Content> layoutCatalog;
  int layoutCount, layoutCatalogCount;
  List<Content> itemCatalog;
  int itemCatalogCount;
  List<(string value, string label)> cardItems;
  CardField cardDropdown;
  Node dropdownNode;
  List<(string value, string label)> dropdownItems, filteredDropdownItems;
  Rect dropdownAnchor;
  Vector2 dropdownScroll;
  bool navigatingGraph;
  bool validationOpen;
  bool graphUsesOpen, graphSetupOpen;
  Vector2 graphSetupScroll, validationScroll, graphUsesScroll;
  WorldData graphUsageWorld;
  Dictionary<string, List<EntityUse>> graphUsageIndex;
  GraphPreview preview;
  bool previewAsPlayer, previewWindow;
  Vector2 previewScroll;
  bool boxSelecting;
  bool inspectorInitialized;
  Vector2 selectionStart, selectionEnd;
  GUIStyle graphShape, graphHeader, graphTitle, graphPreview, graphPort, graphOverviewTitle, pinStyle;
  GUIStyle cardInput, cardArea, cardSelect, cardLabel, cardCheck, dropdownButton, dropdownInput, nodeShortcut;
  GUIStyle graphLibraryButton, graphLibrarySelected;
  Graph graph;
  int linkPort = -1;
  Vector2 graphListScroll, inspectorScroll;
  double lastEdit;
  bool panning;
  Vector2 canvasSize;
  bool fitGraph;
  Rect graphCanvasBounds, graphWorkbenchBounds;
  /// <summary>
  /// Limits for the graph canvas zoom factor, from 0.001 up to 2.
  /// </summary>
  const float MinZoom = .001f, MaxZoom = 2;
  Rect canvasViewport;
  bool drawingCanvas;
  bool resolvingImport;
  Vector2 importScroll;
  Vector2 inventoryScroll;
  float inventoryTextWidth;
  GUIStyle inventoryTextStyle;
  bool inventoryOpen, inventoryWaiting;
  double inventoryRequestedAt;
  Vector2 kitItemScroll;
  ItemAmount selectedKitItem;
  List<Content> kitCatalogEntries;
  GUIStyle framedPanel, frameStyle, sectionStyle, navStyle, navSelected, mutedBadge, iconButtonStyle;
  bool sectionsLoaded;
  int themeFont = 1;
  GameObject npcPreviewRoot, npcPreviewModel;
  Camera npcPreviewCamera;
  RenderTexture npcPreviewTexture;
  float npcPreviewLastDraw;
  float nextNpcPreviewBuild;
  bool npcPreviewRender;
  int npcPreviewFrames;
  Bounds npcPreviewBounds;
  /// <summary>
  /// Unity layers are numbered 0 to 31, so the NPC preview uses the highest layer.
  /// </summary>
  const int NpcPreviewLayer = 31;
  bool placementGrid, placementAnchored;
  float placementHeight;
  Vector3 placementAnchor;
  Rect playerWindow;
  Vector2 travelScroll, kitsScroll;
  int playerPage;
  bool playerMenuRequested;
  List<Content> playerCatalogSource;
  float nextQuestHud;
  Spawner spawner;
  double nextSpawnerStatus;
  StorageSummary storageSummary;
  double storageRequested;
  bool worldMarkers;
  public Packet CleanupPreview;
  int worldPage;
  bool inspectEnabled;
  double nextInspect;
  GUIStyle sidebarWidthSource;
  float sidebarWidthCache;
  bool weaverPageScrolling;
  Rect placementHintRect;
  float buildRadius;
  Vec buildCenter = new();
  Vector2 buildPlayerScroll, buildRecoveryScroll;
  int buildPlayerPage;
  List<VariantWeaver.Core.PlayerProfile> buildProfileSource;
  bool buildAllPlayers;
  Vector2 buildMapCenter;
  float buildMapSpan = 6667;
  Rect buildMapRect;
  static Texture2D buildCircleTexture, buildDiscTexture;
  Vector2 chestRewardScroll;
  GUIStyle chestRewardLabel;
  GUIStyle chestRewardHint, chestRewardAmount, chestRewardChrome, chestRewardLeave, chestRewardBaseStyle;
  int chestRewardFont;
  bool contentBusy, contentNearby;
  Vec contentOrigin;
  int contentGeneration;
  PreparedContentPackage contentImport;
  int costumePage;
  List<Content> costumeCatalogSource;
  int costumeScanIndex;
  Vector2 costumeRewardScroll;
  CustomEventDefinition customEventDraft;
  double nextCustomEventView;
  CustomEventView customEventView;
  /// <summary>
  /// Prefix placed before dialogue identifiers that are used as portrait keys.
  /// </summary>
  const string DialoguePortraitPrefix = "dialogue:";
  Packet portraitPacket;
  Npc portraitAppearance;
  Packet publishReview;
  Graph publishReviewGraph;
  Rect publishReviewRect;
  Vector2 publishReviewScroll;
  GUIStyle linkedContentButton;
  GUIStyle linkedContentButtonSource;
  const string PublishReviewHint = "This revision replaces the graph used by its existing links. Saved player progress stays in place.";
  /// <summary>
  /// Size limits for test scenarios: 64 × 1024 = 65,536 bytes for a scenario and 4 × 1024 × 1024 =
  /// 4,194,304 bytes for a scenario file.
  /// </summary>
  const int MaximumScenarioBytes = 64 * 1024, MaximumScenarioFileBytes = 4 * 1024 * 1024;
  EditorTestScenario testScenarioDraft, pendingTestScenario;
  bool testScenariosLoaded, testScenarioLoadFailed, testScenarioEditorOpen;
  Vector2 testScenarioScroll;
  bool graphParametersOpen, graphSectionsOpen;
  /// <summary>
  /// Number of segments used when a graph wire is drawn as a polyline.
  /// </summary>
  const int WireSegments = 32;
  RenderTexture wireLayer;
  Material wireMaterial;
  Vector2 wireLayerSize;
  float wireLayerZoom;
  Vec graveDestinationPosition, gravePointPosition;
  double graveActionStarted;
  bool graveScanning, graveScanComplete, graveScanTruncated;
  int graveScanned;
  int gravePage, graveMovePage, gravePointPage;
  Vector2 graveScroll;
  GraveConfirmation graveConfirmation;
  int graveRowsGeneration;
  List<GraveReference> cachedGraveRows;
  Vector2 historyScroll;
  Audit selectedHistoryEntry;
  List<Audit> cachedHistorySource;
  HistoryFilter cachedHistoryFilter;
  HistoryPage cachedHistoryPage;
  List<IntegrationStatusEntry> integrationStatus;
  InventorySnapshot inventorySnapshot;
  InventoryEntry inventorySelection;
  bool inventoryAdmin, inventoryActionWaiting, inventoryGivePicker;
  Vector2 inventoryItemsScroll, inventoryCatalogScroll;
  Vector2 inventoryDetailScroll, inventoryConfirmScroll;
  double inventoryActionRequestedAt;
  Packet inventoryConfirmation;
  List<Content> inventoryCatalogSource;
  GUIStyle inventoryLabel, inventoryMuted;
  LightPreset lightPreset;
  bool lightPresetPlacement;
  float lightPlacementSent;
  int mediaPage, mediaGeneration;
  Action<MediaAsset> mediaChosen;
  System.Threading.Tasks.Task<string> nativeMediaDialog;
  Action<string> nativeMediaResult;
  GUIStyle alignedTabStyle, alignedTabSelected, alignedTabSource;
  GUIStyle checkLabelStyle, checkLabelSource, checkMarkStyle;
  Texture2D checkOffTexture, checkOnTexture;
  bool drawingInspector;
  float activeInspectorWidth;
  Palette currentPalette;
  bool buildingTheme;
  Font valheimFont, readableFont, editableFont;
  GUISkin sourceSkin;
  GUIStyle playerTabStyle, playerTabSelected, stateBadge, runeStyle;
  int appearanceRevision;
  GUIStyle navigationIconSource, navigationIconStyle, navigationIconSelected;
  /// <summary>
  /// Number of players shown on one page of the player list.
  /// </summary>
  const int PlayerPageSize = 12;
  int onlinePlayerPage;
  Vector2 onlinePlayerScroll, appearanceScroll;
  Vector2 journalScroll;
  List<Content> propChoiceCatalog;
  GUIStyle propChoiceSource, propChoiceCard, propChoiceCurrent, propChoiceName, propChoiceHint;
  PropHuntEvent propHuntDraft;
  bool propHuntBoardOpen;
  Rect propHuntBoardWindow;
  Vector2 propHuntBoardScroll;
  Zone propHuntArenaZone;
  bool placingPropHuntArena;
  Vector2 propHuntListScroll;
  bool questBuilderOpen;
  Vector2 questBuilderScroll;
  Vector2 questDetailsScroll;
  Vector2 dialogueGroupScroll;
  QuestTrackerView questTracker;
  bool previewQuestHud;
  float hudNoticeUntil;
  GUIStyle sceneDialogueStyle;
  SceneDialogueText sceneDialogueLayoutText;
  int sceneDialogueScreenWidth, sceneDialogueScreenHeight;
  float sceneDialoguePanelHeight;
  /// <summary>
  /// The selection end starts at -1, while the selection start defaults to 0.
  /// </summary>
  int sceneDialogueFontSize, sceneDialogueSelectionStart, sceneDialogueSelectionEnd = -1;
  SceneSetupPlan setupPlan;
  Vector2 timelineScroll, timelineDragStart;
  bool timelineDragging;
  int scenePage;
  CameraCue sceneCue;
  AudioTrack sceneTrack;
  Vector2 audioDiagnosticsScroll;
  bool socialSettingsRefresh, walletSettingsRefresh, tradeSettingsRefresh;
  SocialView social;
  bool socialWaiting;
  double socialRequestAt;
  int socialPickerPage, socialClanPage;
  bool socialShowClans, socialShowHomes;
  Vector2 socialScroll;
  Packet socialConfirmation;
  Packet incomingTeleport;
  Transport teleportPromptTransport;
  Player teleportPromptPlayer;
  TeleportConsentView teleportPrompt;
  double teleportPromptDeadline, teleportPromptOpened;
  bool teleportPromptAnswered;
  bool traderTyping;
  Vector2 traderScroll, traderNavigation, traderDetails;
  GUIStyle tradeLabel, tradeSmall, tradeButton, tradeSearchStyle, tradeSelected;
  GUIStyle traderCard, traderInset, traderLine, traderSmallLine;
  ObjectDB traderDatabase;
  TradeView tradeView;
  EconomyView economyView;
  EconomySettings economySettings;
  bool tradeWaiting;
  double tradeRequested;
  double tradeInventoryRead;
  int tradeInventoryPage, tradePeoplePage, tradeParcelPage;
  int economyAccountPage;
  ItemDrop.ItemData tradeInventorySelected;
  Packet tradeConfirmation;
  long tradeConfirmationRevision;
  Vector2 ownTradeOfferScroll, otherTradeOfferScroll;
  GUIStyle tradeMenuText, tradeMenuHint, tradeMenuCard, tradeMenuRow, tradeMenuSelectedRow;
  GUIStyle tradeMenuStep, tradeMenuActiveStep, tradeMenuSource;
  bool vendorPlacementActive;
  int vendorPlacementRevision;
  VendorItem vendorPlacementDeed;
  VendorShop vendorShop, vendorRemovalSelection;
  bool vendorCanManage, vendorIsOwner, vendorAdmin;
  bool vendorWaiting, vendorBrowseLoaded, vendorPaymentPicker, vendorTyping, vendorShowRemoved;
  string vendorCachedPaymentSearch, vendorCachedOutfitKey;
  Vector2 vendorScroll, vendorStockScroll, vendorEarningsScroll;
  Vector2 vendorBrowseScroll, vendorPaymentScroll, vendorAppearanceScroll, vendorOutfitScroll;
  ObjectDB vendorPaymentDatabase, vendorOutfitDatabase;
  ItemDrop.ItemData vendorInventorySelection;
  Npc vendorAppearance;
  Packet vendorConfirmation;
  double vendorRequestedAt;
  GUIStyle vendorLabel, vendorSmall, vendorMuted, vendorButton, vendorSelectedStyle, vendorField;
  GUIStyle vendorHeading, vendorCard, vendorSingleLine, vendorMutedLine;
  WarpPortal warpPortal;
  GameObject warpPortalPreviewRoot, warpPortalPreviewModel;
  Camera warpPortalPreviewCamera;
  RenderTexture warpPortalPreviewTexture;
  Bounds warpPortalPreviewBounds;
  float warpPortalPreviewYaw;
  WorldDecoration decoration;
  int decorationCategory;
  Vector2 worldNoteScroll;
  Rect worldNoteWindow;
  WorldObjectGroup groupDraft;
  Vector2 groupMemberScroll;
  /// <summary>
  /// Number of images shown on one page of the decoration image browser.
  /// </summary>
  const int ImagePickerPageSize = 8;
  bool decorationImageBrowser, decorationImageError;
  int decorationImagePage;
  Texture2D decorationImagePreview;
  Vector2 inspectionCardScroll;
  bool inspectionDetailsTruncated;
  GUIStyle inspectionBody;
  float inspectionBodyWidth, inspectionBodyHeight;
  SceneCameraRig worldSelectionRig;
  WorldObjectRef worldSelectionTarget;
  Vector3 selectionPosition, selectionAngles;
  float selectionFov;
  bool selectionReleased;
  int selectionFrame;
  Vector2 selectionScroll;
  Rect selectionPanel;
  /// <summary>
  /// Keeps the owning plugin; every other field begins at its default or its initializer above.
  /// </summary>
  public AdminUI(Plugin owner) { p = owner; }

  /// <summary>
  /// Requests the admin's own inventory and opens the give picker for the prefab, with null turned
  /// into an empty id. inventoryGiveItem has to be set before the reset, because the reset copies
  /// it into inventorySpecificationPrefab. Otherwise the next draw would see a mismatch and reset a
  /// second time.
  /// </summary>
  void OpenAdminItemRestoration(string prefab) {
    RequestInventory(SelfPeer());
    inventoryGivePicker = true;
    inventoryGiveItem = prefab ?? "";
    ResetAdminItemSpecification();
  }

  /// <summary>
  /// Returns the give specification to a plain item: quality 1 and rarity -1, which the review
  /// summary shows as "Plain item". It also drops all effects, the link to a source snapshot, the
  /// copied-item note, the effect search and the cached effect options and values.
  /// </summary>
  void ResetAdminItemSpecification() {
    inventoryGiveSpecification.quality = 1;
    inventoryGiveSpecification.rarity = -1;
    inventoryGiveSpecification.effects.Clear();
    inventoryGiveSpecification.sourceSnapshot = inventoryGiveSpecification.sourceEntry = "";
    // The chained assignment empties the source fingerprint and the copied-item note in one step.
    inventoryGiveSpecification.sourceFingerprint = inventoryCopiedItemNote = "";
    inventoryGiveQuality = "1";
    inventoryEffectSearch = inventoryEffectOptionsKey = "";
    // Records which prefab this specification belongs to; DrawInventoryGivePicker compares against
    // it to find out when the chosen item has changed.
    inventorySpecificationPrefab = inventoryGiveItem;
    inventoryEffectValues.Clear();
    inventoryEffectOptions.Clear();
    inventorySpecificationScroll = Vector2.zero;
    inventoryRarityPicker = false;
    inventoryEligibilityItem = null;
    inventoryEligibilitySource = null;
  }

  /// <summary>
  /// Only runs when inventory editing is allowed and the selected entry carries copied settings;
  /// otherwise nothing changes.
  /// </summary>
  void CopyInspectedItemSettings() {
    if (!CanEditInventory || inventorySelection?.copy?.settings == null)
      return;
    var selected = inventorySelection;
    // The prefab is set before the reset so the specification is tied to the copied item and is
    // not cleared again on the next draw.
    inventoryGiveItem = selected.prefab;
    inventoryGivePicker = true;
    // A copy always starts from a quantity of one, whatever the source stack held.
    inventoryQuantity = "1";
    ResetAdminItemSpecification();
    var settings = selected.copy.settings;
    inventoryGiveSpecification.quality = settings.quality;
    // Invariant culture keeps the quality text independent of the user's locale, so it reads the
    // same way it was written.
    inventoryGiveQuality = settings.quality.ToString(
      System.Globalization.CultureInfo.InvariantCulture);
    inventoryGiveSpecification.rarity = settings.rarity;
    // Each effect becomes a new AdminMagicEffect holding only id and value, so later edits to the
    // specification do not change the entries in the inspected settings.
    inventoryGiveSpecification.effects.AddRange(settings.effects.Select(effect => new AdminMagicEffect {
      id = effect.id, value = effect.value
    }));
    // The snapshot id, entry id and fingerprint travel with the specification inside the packet
    // json and identify the item the settings came from.
    inventoryGiveSpecification.sourceSnapshot = inventorySnapshot.id;
    inventoryGiveSpecification.sourceEntry = selected.id;
    inventoryGiveSpecification.sourceFingerprint = selected.fingerprint;
    inventoryCopiedItemNote = selected.copy.note;
    inventorySpecificationScroll = Vector2.zero;
    // Clears IMGUI keyboard focus; a focused text field keeps its own editing buffer and would not
    // show the newly copied values.
    GUI.FocusControl(null);
  }

  /// <summary>
  /// Draws the give picker as a modal layer over the inventory window: a 75% black fill covers the
  /// whole window and a frame is inset 24 px left and right and 36 px top and bottom.
  /// </summary>
  void DrawInventoryGivePicker() {
    var outer = new Rect(24, 36, inventoryRect.width - 48, inventoryRect.height - 72);
    DialogueFill(new Rect(0, 0, inventoryRect.width, inventoryRect.height), new Color(0, 0, 0, .75f));
    DrawMenuFrame(outer);
    // The incoming GUI.enabled is saved so it can be restored at the end. While a confirmation is
    // pending, all controls here are disabled.
    var comprehensiveEnabled = GUI.enabled;
    GUI.enabled = comprehensiveEnabled && inventoryConfirmation == null;
    var closeWidth = TextButtonWidth("Close", 76);
    // The title gets whatever width the close button and 60 px of padding leave, but never less
    // than 100 px; its height grows with wrapped text from a floor of 34 px.
    var titleWidth = Mathf.Max(100, outer.width - closeWidth - 60);
    var pickerTitle = "Give item to " + InventoryPlayerName;
    var titleHeight = Mathf.Max(34, heading.CalcHeight(new GUIContent(pickerTitle), titleWidth) + 2);
    GUI.Label(new Rect(outer.x + 20, outer.y + 15, titleWidth, titleHeight), pickerTitle, heading);
    if (GUI.Button(new Rect(outer.xMax - closeWidth - 20, outer.y + 15, closeWidth, titleHeight), "Close"))
      inventoryGivePicker = false;
    // The content area starts 31 px below the title and leaves 77 px at the bottom for the footer
    // and action button.
    var top = outer.y + titleHeight + 31;
    var available = outer.yMax - top - 77;
    // The catalog takes 46% of the width left after 54 px of margins, with a minimum of 180 px.
    // With an outer width of 1000, the catalog is (1000 - 54) × 0.46 = 435.16 px, and the
    // specification panel starts 14 px after it and is 1000 - 20 - 435.16 - 34 = 510.84 px wide.
    // That keeps 20-px margins on both sides.
    var catalogWidth = Mathf.Max(180, (outer.width - 54) * .46f);
    var catalogRect = new Rect(outer.x + 20, top, catalogWidth, available);
    var specificationRect = new Rect(catalogRect.xMax + 14, top,
      outer.xMax - catalogRect.xMax - 34, available);
    DrawAdminItemCatalog(catalogRect);
    // If the catalog now points to a different item than the one the specification was built for,
    // the specification is cleared before drawing, so rarity and effects never carry over to
    // another prefab.
    if (inventorySpecificationPrefab != inventoryGiveItem)
      ResetAdminItemSpecification();
    // The specification panel returns a problem message, where an empty string means it is valid.
    var specificationProblem = DrawAdminItemSpecification(specificationRect);
    int quantity;
    // Reads the typed quantity against an upper limit of 1000. A quantity problem is only shown
    // when the specification has none, so the specification message takes priority in the footer.
    var validQuantity = InventoryAmount(1000, out quantity);
    if (!validQuantity && string.IsNullOrWhiteSpace(specificationProblem))
      specificationProblem = "Choose a quantity from 1 to 1000.";
    var actionWidth = TextButtonWidth("Review give", 160);
    var actionHeight = TextButtonHeight("Review give", actionWidth, 38);
    var actionTop = outer.yMax - actionHeight - 20;
    // With no problem, the footer tells the admin that partial stacks are not given.
    var footerMessage = specificationProblem == ""
      ? "New items are added only if the whole quantity fits." : specificationProblem;
    var footerWidth = Mathf.Max(40, outer.width - actionWidth - 66);
    // The label shows a shortened version of the message that fits the width, and the tooltip
    // carries the full text.
    GUI.Label(new Rect(outer.x + 20, actionTop, footerWidth, actionHeight),
      new GUIContent(FittedPickerLabel(footerMessage, footerWidth, inventoryMuted), footerMessage), inventoryMuted);
    // The review button needs edit rights, no pending confirmation, a valid quantity, a valid
    // specification and a chosen item.
    GUI.enabled = comprehensiveEnabled && CanEditInventory && inventoryConfirmation == null
      && validQuantity && specificationProblem == "" && inventoryGiveItem != "";
    if (GUI.Button(new Rect(outer.xMax - actionWidth - 20, actionTop, actionWidth, actionHeight),
      "Review give")) {
      // The display name comes from the catalog list and falls back to the raw item id when the
      // item is not listed.
      var selected = inventoryGiveItems.FirstOrDefault(item => item.id == inventoryGiveItem);
      var itemName = selected?.name ?? inventoryGiveItem;
      // The packet carries the target peer, the id of the inventory snapshot it was built against,
      // the item id, the quantity, a fresh token from Id.New() and the specification serialized as
      // json.
      var packet = new Packet {
        op = "inventoryAdminGive", peer = selectedPeer, id = inventorySnapshot.id,
        b = inventoryGiveItem, number = quantity, token = Id.New(),
        json = Transport.Json(inventoryGiveSpecification, false)
      };
      // A negative rarity is summarized as a plain item. Otherwise the rarity name is joined with
      // the number of enchantments, for example "rarity · 3 enchantments".
      var specificationSummary = inventoryGiveSpecification.rarity < 0
        ? "Plain item"
        : EpicLootAdminBridge.RarityName(inventoryGiveSpecification.rarity)
          + " · " + inventoryGiveSpecification.effects.Count + " enchantments";
      // The packet is not sent here; ConfirmInventoryAction receives it together with a readable
      // summary. The copied-item note is added only when one was set by CopyInspectedItemSettings.
      ConfirmInventoryAction(packet, "Give " + quantity + " × " + itemName
        + " to " + InventoryPlayerName + "?\n" + InventoryPlayerIdentity
        + "\n\nQuality " + inventoryGiveSpecification.quality
        + "\n" + specificationSummary
        + "\nThe player must have room for the whole quantity."
        + (inventoryCopiedItemNote == "" ? "" : "\n\n" + inventoryCopiedItemNote));
    }
    // Restores the enabled state that was in effect before the picker was drawn, so controls drawn
    // after it are unaffected.
    GUI.enabled = comprehensiveEnabled;
  }
}
}
