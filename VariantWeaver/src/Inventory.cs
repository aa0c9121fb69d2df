using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver {
  // Normal containers decide access through the player's mutable Personal/Public mode. Grave containers
  // stay locked while GraveRecoveryNative reports them as such. Guard Container itself so every client and
  // dedicated-server request uses the same predicate rather than protecting only one button.
  [HarmonyPatch(typeof(Container)), HarmonyPriority(Priority.First)]
  static class GraveRecoveryContainerGuard {
    [HarmonyPatch(nameof(Container.Interact)), HarmonyPrefix]
    static bool Interact(Container __instance, ref bool __result) {
      // Setting __result to false and returning false skips the original method, so the caller
      // sees a refused interaction.
      if (!GraveRecoveryNative.IsLocked(__instance)) return true;
      __result = false;
      return false;
    }
    [HarmonyPatch(nameof(Container.TakeAll)), HarmonyPrefix]
    static bool TakeAll(Container __instance, ref bool __result) => Interact(__instance, ref __result);
    /// <summary>
    /// These RPC handlers return nothing, so returning false just drops the request or response for
    /// a locked grave on every side.
    /// </summary>
    [HarmonyPatch("RPC_RequestOpen"), HarmonyPrefix]
    static bool RequestOpen(Container __instance) => !GraveRecoveryNative.IsLocked(__instance);
    [HarmonyPatch("RPC_RequestStack"), HarmonyPrefix]
    static bool RequestStack(Container __instance) => !GraveRecoveryNative.IsLocked(__instance);
    [HarmonyPatch("RPC_RequestTakeAll"), HarmonyPrefix]
    static bool RequestTakeAll(Container __instance) => !GraveRecoveryNative.IsLocked(__instance);
    [HarmonyPatch("RPC_OpenResponse"), HarmonyPrefix]
    static bool OpenResponse(Container __instance) => !GraveRecoveryNative.IsLocked(__instance);
    [HarmonyPatch("RPC_StackResponse"), HarmonyPrefix]
    static bool StackResponse(Container __instance) => !GraveRecoveryNative.IsLocked(__instance);
    [HarmonyPatch("RPC_TakeAllResponse"), HarmonyPrefix]
    static bool TakeAllResponse(Container __instance) => !GraveRecoveryNative.IsLocked(__instance);
  }

  // Reads a detected guild binding optionally without making it a dependency. A peer is allowed only when
  // its current guild has the positive ID bound to the ward and the same stored display name.
  static class HomeWardGuildAccess {
    // The cached member handles are recreated only when the detected plugin type changes.
    static Type compatibility;
    static System.Reflection.MethodInfo isEnabled, boundId, boundName;
    static System.Reflection.PropertyInfo integrationEnabled;
    internal static bool Allows(Type guildAccess, ZDO ward, long peer) {
      // The guild check runs only on the server. Everywhere else a guild binding never grants
      // access.
      if (guildAccess is null || ward is null || Plugin.Instance == null || !Plugin.Instance.IsServer)
        return false;
      // Handles are compared by Type reference, so a reloaded assembly with a new Type triggers
      // fresh discovery.
      if (compatibility != guildAccess) {
        // Discover and cache only after a guild plugin is actually installed.
        compatibility = guildAccess;
        integrationEnabled = AccessTools.Property(guildAccess, "IsEnabled");
        isEnabled = AccessTools.Method(guildAccess, "IsGuildAccessEnabled", [typeof(ZDO)]);
        boundId = AccessTools.Method(guildAccess, "GetBoundGuildId", [typeof(ZDO)]);
        boundName = AccessTools.Method(guildAccess, "GetBoundGuildName", [typeof(ZDO)]);
      }
      // Read the peer's guild only for a ward that is bound to a guild at all.
      if (integrationEnabled?.GetValue(null) is not true || isEnabled?.Invoke(null, [ward]) is not true ||
          boundId?.Invoke(null, [ward]) is not int bound || bound <= 0 ||
          boundName?.Invoke(null, [ward]) is not string expected || string.IsNullOrEmpty(expected))
        return false;
      ExternalGuild guild = SocialIntegrations.ReadGuild(Plugin.Instance, peer);
      // The bound int id is compared as invariant text, for example 42 becomes "42". The guild
      // name must match exactly, case-sensitive.
      return guild is not null && guild.id == bound.ToString(System.Globalization.CultureInfo.InvariantCulture)
        && string.Equals(guild.name, expected, StringComparison.Ordinal);
    }
  }

  // Decides whether a home position lies inside an active player ward owned by the character or bound to
  // their guild. Returns an empty reason when the position is allowed.
  static class HomeWardRules {
    internal const string OutsideMessage = "Set your home inside an active ward owned by you or bound to your guild.";
    internal const string UnavailableMessage = "Ward ownership could not be checked. Try again when the area is loaded.";
    static ZNetScene prefabScene;
    static readonly System.Reflection.FieldInfo allAreas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    static readonly System.Reflection.MethodInfo isEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
    // Valheim's zone scan always pads by one zone. A configured range below one zone can otherwise miss a
    // stored ward whose position is in a neighboring zone.
    const int zoneSize = 64;
    // Cache just the maximum player PrivateArea radius and refresh only on registry replacement.
    static int prefabCount = -1;
    static float prefabRadius = 64f;
    static readonly System.Reflection.MethodInfo isInside = AccessTools.Method(typeof(PrivateArea), "IsInside");

    /// <summary>
    /// The default of long? is null, so this path never consults a peer's guild.
    /// </summary>
    internal static string BlockReason(Vec position, long character) => Check(position, character, default);
    internal static string BlockReasonForPeer(Vec position, long character, long peer) => Check(position, character, peer);

    static string Check(Vec position, long character, long? peer) {
      // A non-finite position or a zero character cannot be judged, so the result is unavailable
      // and not outside.
      if (!position.Finite || character == 0) return UnavailableMessage;
      try {
        List<PrivateArea> wards = allAreas?.GetValue(null) as List<PrivateArea>;
        if (wards is null || isEnabled is null || isInside is null) return UnavailableMessage;
        foreach (PrivateArea ward in wards) {
          // The Unity bool check skips destroyed wards that are still listed. Disabled wards never
          // grant a home.
          if (!ward || isEnabled.Invoke(ward, null) is not true) continue;
          Piece piece = ward.GetComponent<Piece>();
          if (!piece) continue;
          if (!OwnsWard(ward.GetComponent<ZNetView>()?.GetZDO(), piece.GetCreator(), character, peer)) continue;
          // Reuse PrivateArea's own containment.
          if (isInside.Invoke(ward, [Plugin.Unity(position), 0f]) is true) return "";
        }
        // Query ZDO data for wards that are not instantiated instead of loading them.
        if (StoredWardContains(position, character, peer)) return "";
        // Outside is returned only after both live and stored wards were searched without any
        // error.
        return OutsideMessage;
      } catch (Exception issue) {
        // Any reflection or scan failure is logged and reported as unavailable, so a failed check
        // never allows a home.
        Plugin.Instance?.LogWarning("Home ward check failed: " + issue.GetBaseException().Message);
        return UnavailableMessage;
      }
    }

    // Checks enabled player wards from ZDO data only, skipping any ward that already has a live instance.
    static bool StoredWardContains(Vec position, long character, System.Nullable<long> peer) {
      if (ZDOMan.instance is null || !ZNetScene.instance || !ZoneSystem.instance) return false;
      // Treat ProtectiveWards as an optional detected integration, never a required dependency.
      Type knownType = null;
      float range = zoneSize;
      if (Chainloader.PluginInfos.TryGetValue("shudnal.ProtectiveWards", out var wardPlugin)) {
        // Runtime resolution of the optional plugin's type and its configured ward range limits.
        knownType = wardPlugin.Instance.GetType().Assembly.GetType("ProtectiveWards.ProtectiveWards");
        // The ward range limits field is read through its Value property as a Vector2. The larger
        // of its two components widens the scan, but never below one zone.
        if (knownType?.GetField("wardRangeLimits")?.GetValue(null)?.GetType().GetProperty("Value")
            ?.GetValue(knownType.GetField("wardRangeLimits").GetValue(null)) is Vector2 limits)
          range = Mathf.Max(range, limits.x, limits.y);
      }
      // The largest player ward prefab radius is cached per scene and prefab count.
      if (prefabScene != ZNetScene.instance || prefabCount != ZNetScene.instance.m_prefabs.Count) {
        prefabScene = ZNetScene.instance;
        prefabCount = prefabScene.m_prefabs.Count;
        prefabRadius = zoneSize;
        foreach (GameObject prefab in prefabScene.m_prefabs)
          if (prefab && prefab.GetComponent<PrivateArea>() is { } area && area.m_ownerFaction == Character.Faction.Players)
            prefabRadius = Mathf.Max(prefabRadius, area.m_radius);
      }
      range = Mathf.Max(range, prefabRadius);
      // The range is capped at 1024 so the sector scan stays bounded at ceil(1024/64)+1 = 17 extra
      // zones. A NaN or infinite range throws here, and Check reports that as unavailable, not as
      // outside.
      if (!CostumeRules.Finite(range) || range > 1024) throw new InvalidOperationException("The ward range is too large to check safely.");
      System.Reflection.MethodInfo knownCheck = knownType?.GetMethod("IsPointInsideWardArea",
        [typeof(ZDO), typeof(Vector3), typeof(float)]);
      List<ZDO> wards = new List<ZDO>();
      var unityPosition = Plugin.Unity(position);
      // The scan pads by one zone beyond what the range needs, so a 64 range searches 2 extra
      // zones and a 100 range searches ceil(100/64)+1 = 3.
      int extraZones = Mathf.CeilToInt(range / zoneSize) + 1;
      ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(unityPosition),
        new SimulationDistance(extraZones, 0, true), wards, null);
      foreach (ZDO data in wards) {
        if (!data.GetBool(ZDOVars.s_enabled)) continue;
        GameObject prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
        // Only player-faction wards count.
        if (!prefab || prefab.GetComponent<PrivateArea>() is not { m_ownerFaction: Character.Faction.Players } area) continue;
        if (!OwnsWard(data, data.GetLong(ZDOVars.s_creator), character, peer)) continue;
        GameObject live = ZNetScene.instance.FindInstance(data.m_uid);
        // A ward with a live instance was already tested by Check's first loop through
        // PrivateArea.IsInside, so it is not counted a second time from stale ZDO data.
        if (live && live.GetComponent<PrivateArea>()) continue;
        if (knownType is not null) {
          if (knownCheck is null) throw new InvalidOperationException("The installed ward mod has no stored-ward range check.");
          // When ProtectiveWards is installed, its own stored-ward check decides, because it may
          // use a configured radius and not the prefab's m_radius.
          if (knownCheck.Invoke(null, [data, unityPosition, 0f]) is not true) continue;
          return true;
        }
        // This fallback ignores height and uses a strict comparison, so a point exactly on the
        // radius is outside.
        if (Utils.DistanceXZ(data.GetPosition(), unityPosition) < area.m_radius) return true;
      }
      return false;
    }

    static bool OwnsWard(ZDO data, long creator, long character, System.Nullable<System.Int64> peer) {
      // The creator always owns the ward, even when no ward plugin is installed or the ZDO is
      // null.
      if (creator == character) return true;
      // Guild-bound wards are honored only through ProtectiveWards' guild compatibility helper.
      if (data is null || !Chainloader.PluginInfos.TryGetValue("shudnal.ProtectiveWards", out var plugin) || !plugin.Instance) return false;
      Type api = plugin.Instance.GetType().Assembly.GetType("ProtectiveWards.Compatibility.GuildsCompat");
      // With a peer, a guild-bound ward must match that peer's current guild id and name. Without
      // a peer, the plugin's own HasWardGuildAccess decides for the character id.
      if (peer is not null) return HomeWardGuildAccess.Allows(api, data, (long)peer);
      return AccessTools.Method(api, "HasWardGuildAccess", [typeof(ZDO), typeof(long)])?.Invoke(null, [data, character]) is true;
    }
  }

  [HarmonyPatch(typeof(Player), "TakeInput")]
  static class InputPatch {
    /// <summary>
    /// The prefix stops input while any admin panel, dialogue, placement or inspection is active,
    /// and skips the original method.
    /// </summary>
    static bool Prefix(ref bool __result) {
      if (Plugin.Instance != null && (Plugin.Instance.UI.Open || Plugin.Instance.UI.Dialogue != null
        || Plugin.Instance.UI.Placing || Plugin.Instance.UI.Inspecting)) { __result = false; return false; }
      return true;
    }
    /// <summary>
    /// The last-priority postfix forces false again in case another patch set the result after this
    /// prefix.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void Postfix(ref bool __result) { AdminUI ui = Plugin.Instance?.UI; if (ui != null && (ui.BlocksInput || ui.Placing || ui.Inspecting)) __result = false; }
  }

  sealed class IntegrationStatusEntry { internal string name, version, state, detail; }

  static class AdminIntegrationStatus {
    internal static List<IntegrationStatusEntry> Capture(Plugin plugin) {
      List<IntegrationStatusEntry> entries = new List<IntegrationStatusEntry> { new IntegrationStatusEntry {
        name = "Registered items and world objects", version = "Valheim",
        state = ObjectDB.instance && ZNetScene.instance ? "Supported" : "Waiting for a world",
        detail = plugin.Catalog.Entries.Count + " registered assets. Named modded items use the same quality and inventory controls as vanilla items."
      } };
      entries.Add(new IntegrationStatusEntry { name = "Registered player skills", version = "Valheim",
        state = Player.m_localPlayer ? "Supported" : "Available on each player",
        detail = "Skills reported by the player's game registry are available for inspection and admin edits. No mod-specific save data is rewritten." });
      bool epicLoot = Chainloader.PluginInfos.TryGetValue("randyknapp.mods.epicloot", out var loot);
      entries.Add(new IntegrationStatusEntry { name = "Epic Loot", version = epicLoot ? loot.Metadata.Version.ToString() : "",
        state = !epicLoot ? "Not installed" : EpicLootAdminBridge.Available ? "Supported" : "Unavailable",
        detail = epicLoot && EpicLootAdminBridge.Available ? "Tiers, eligible enchantments and values through its supported API. Inventory copying keeps the original item unchanged." : EpicLootAdminBridge.Status });
      bool jotunn = Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out var jo);
      entries.Add(new IntegrationStatusEntry { name = "Jotunn", version = jotunn ? jo.Metadata.Version.ToString() : "",
        state = jotunn ? "Detected" : "Not installed",
        detail = jotunn ? "Items and skills registered with the game are discovered normally. Jotunn is optional for WeaverEditor." : "WeaverEditor's item and skill tools work without Jotunn." });
      // Each loaded plugin assembly is checked for an embedded SkillManager helper.
      RegisteredSkillIntegrations.Definitions();
      // Plugins are grouped by assembly so one embedded helper shared by several plugins is
      // reported once.
      var skillPlugins = Chainloader.PluginInfos.Values.Where(info => info.Instance).GroupBy(info => info.Instance.GetType().Assembly);
      bool skillManager = false;
      foreach (var assembly in skillPlugins) {
        // Keep the compile-time dependency optional while using SkillManager's helper when it is loaded.
        // Native registered skills remain fully inspectable and level-editable without it.
        try {
          Type skill = assembly.Key.GetType("SkillManager.Skill", false);
          // Finding the helper type in any assembly is enough to suppress the not-detected entry
          // below.
          if (skill is null) continue; skillManager = true;
          var register = skill.GetField("skills", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
          var definition = skill.GetField("skillDef", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
          // Require the helper's registry and private skill definition, and a plausible registry size,
          // before honoring it.
          bool helper = register is not null && typeof(System.Collections.IDictionary).IsAssignableFrom(register.FieldType)
            && definition?.FieldType == typeof(Skills.SkillDef);
          // A registry with more than 512 entries is treated as unavailable, not listed.
          if (helper) helper = register.GetValue(null) is System.Collections.IDictionary dictionary && dictionary.Count <= 512;
          PluginInfo first = assembly.First();
          entries.Add(new IntegrationStatusEntry { name = "SkillManager · " + first.Metadata.Name, version = first.Metadata.Version.ToString(),
            state = helper ? "Supported" : "Native registry only", detail = helper ? "Unused skills from the known helper registry can also be listed, including level zero." : "This helper's extra registry is unavailable. Skills already registered with the game remain available." });
        } catch (Exception) {
          entries.Add(new IntegrationStatusEntry { name = assembly.First().Metadata.Name, version = assembly.First().Metadata.Version.ToString(),
            state = "Native registry only", detail = "The optional helper could not be read. Existing registered items and skills are left intact." });
        }
      }
      if (!skillManager) entries.Add(new IntegrationStatusEntry { name = "SkillManager", version = "",
        state = "Not detected", detail = "The extra helper is optional. Native registered skills still work." });
      return entries;
    }
  }
  static class InventoryAdminClient {
    sealed class Inspection { internal Player player; internal string world; internal double expires; internal Dictionary<string, InventoryInspection.ItemReference> references; }
    sealed class Receipt { internal string payload; internal Packet result; }
    static readonly Dictionary<string, Inspection> inspections = new Dictionary<string, Inspection>();
    static readonly Dictionary<string, Receipt> receipts = new Dictionary<string, Receipt>();
    internal static InventorySnapshot Capture(Plugin plugin, Player player, string id) {
      Prune(plugin.Now);
      // A few concurrent character inspections are plausible for support staff, but an authenticated
      // request loop should not grow references without bound. 64 comfortably covers real administration.
      if (inspections.Count >= 64) throw new InvalidOperationException("Too many inventory inspections are open. Wait a moment and refresh.");
      InventorySnapshot snapshot = InventoryInspection.CaptureSnapshot(player, id, out var references);
      // Keep a live index on this client. Later actions validate these references against the selected
      // character before any mutation, so a forged id never falls back to a guessed path.
      inspections[id] = new Inspection { player = player, world = World(), expires = plugin.Now + 90, references = references };
      return snapshot;
    }
    internal static bool Handle(Plugin plugin, Packet packet) {
      if (packet.op != "inventoryAdminEffect") return false;
      Packet result = new Packet { op = "inventoryAdminResult", id = packet.id, token = packet.token };
      try {
        // The "N" format requires exactly 32 hex digits without hyphens, for both id and token.
        if (!Guid.TryParseExact(packet.id, "N", out _) || !Guid.TryParseExact(packet.token, "N", out _)
            || packet.json == null || packet.json.Length > 16384) throw new InvalidOperationException("Invalid admin inventory action.");
        // Hashing json together with the token means a reused id carrying a different body or
        // token is rejected, not replayed.
        string payload = VendorInventory.Digest(packet.json + ":" + packet.token);
        if (receipts.TryGetValue(packet.id, out Receipt old)) {
          if (old.payload != payload) throw new InvalidOperationException("The admin inventory action changed.");
          // Never reapply a repeated action; answer it with the stored result instead.
          plugin.Net.Request(old.result); return true;
        }
        // Receipts are cleared only by Reset, so at most 4096 distinct actions are accepted per
        // network session.
        if (receipts.Count >= 4096) throw new InvalidOperationException("Reconnect before accepting more admin inventory changes.");
        InventoryAdminAction action = Transport.Parse<InventoryAdminAction>(packet.json) ?? throw new InvalidOperationException("Admin inventory details are missing.");
        Player player = Player.m_localPlayer;
        // The action must name this client's own live player in the current world. An id mismatch
        // between packet and body is refused.
        if (!player || player.IsDead() || action.id != packet.id || action.world != World() || action.character == 0 || player.GetPlayerID() != action.character)
          throw new InvalidOperationException("The selected character is no longer ready. Refresh the inventory.");
        // NaN is checked explicitly because any comparison with NaN is false and would let such an
        // action pass the expiry test.
        if (double.IsNaN(action.expires) || double.IsInfinity(action.expires) || action.expires < plugin.Now) throw new InvalidOperationException("The admin inventory action expired. Refresh before trying again.");
        // Only give or remove, with a quantity from 1 to 1000, is accepted.
        if (action.amount < 1 || action.amount > 1000 || action.operation != "give" && action.operation != "remove")
          throw new InvalidOperationException("Invalid item action or quantity.");
        // The receipt is stored before the edit runs and shares the result object. A repeat
        // therefore gets the final text and flag, including a failure message, and the edit is
        // never applied twice.
        Receipt stored = new Receipt { payload = payload, result = result };
        receipts.Add(packet.id, stored);
        try {
          if (action.operation == "give") {
            VerifyCopiedSource(plugin, player, action.item, action.prefab);
            AdminItemRestoration.Give(player.GetInventory(), action.prefab, action.amount, action.item);
            result.text = "Added " + action.amount + " × " + action.prefab + " at quality " + action.item.quality + ".";
          } else {
            Remove(plugin, player, action);
            result.text = "Removed " + action.amount + " × " + action.prefab + ".";
          }
          result.flag = true; ActionMessages.Popup(player, MessageHud.MessageType.Center, "Admin " + action.adminName + ": " + result.text);
        } catch (Exception edit) { result.text = edit.GetBaseException().Message; }
      } catch (Exception issue) { result.text = issue.GetBaseException().Message; }
      plugin.Net.Request(result); return true;
    }
    static void Remove(Plugin plugin, Player player, InventoryAdminAction action) {
      // The id is only a selector. Authority is the character plus a non-mutating stack/location match to
      // the reference retained from this exact inspection; never locate by item-table index alone.
      if (!inspections.TryGetValue(action.snapshot, out var index) || index.expires < plugin.Now || index.player != player
          || index.world != World() || !index.references.TryGetValue(action.entry, out var reference))
        throw new InvalidOperationException("That inventory inspection expired. Refresh before removing an item.");
      var item = reference.item;
      // The fingerprint is checked twice: the client must send the one recorded at inspection, and
      // the live item must still produce it.
      if (!InventoryInspection.IsCarried(player, reference) || action.fingerprint != reference.fingerprint
          || InventoryInspection.ItemFingerprint(item) != reference.fingerprint || !item.m_dropPrefab
          || item.m_dropPrefab.name != action.prefab || item.m_stack < action.amount || player.IsEquipActionQueued(item))
        throw new InvalidOperationException("The selected item moved or changed. Refresh before removing it.");
      // The item is unequipped before its stack is reduced so no equipped slot keeps pointing at a
      // removed item.
      player.UnequipItem(item, false);
      if (!reference.inventory.RemoveItem(item, action.amount))
        throw new InvalidOperationException("The selected item could not be removed. Refresh and try again.");
      // A stack record becomes an old quantity immediately. Force a fresh scan before another action.
      inspections.Remove(action.snapshot);
    }
    static void VerifyCopiedSource(Plugin plugin, Player player, AdminItemSpecification settings, string prefab) {
      AdminItemRestoration.ValidateShape(settings);
      // A specification without a source snapshot is not tied to a carried item and skips the
      // copy-source match.
      if (settings.sourceSnapshot == "") return;
      if (!inspections.TryGetValue(settings.sourceSnapshot, out var index) || index.expires < plugin.Now
          || index.player != player || index.world != World() || !index.references.TryGetValue(settings.sourceEntry, out var reference)
          || reference.fingerprint != settings.sourceFingerprint || !InventoryInspection.IsCarried(player, reference)
          || InventoryInspection.ItemFingerprint(reference.item) != settings.sourceFingerprint
          || !reference.item.m_dropPrefab || reference.item.m_dropPrefab.name != prefab)
        throw new InvalidOperationException("The copied item moved or changed. Refresh before restoring it.");
    }
    /// <summary>
    /// Without a network instance the world is empty, so it cannot match the world of a real
    /// inspection.
    /// </summary>
    static string World() => ZNet.instance ? ZNet.instance.GetWorldUID().ToString() : "";
    static void Prune(double now) {
      // Keys are copied to an array first because removing entries while enumerating the
      // dictionary would throw.
      foreach (string id in inspections.Where(pair => pair.Value.expires < now).Select(pair => pair.Key).ToArray())
        inspections.Remove(id);
    }
    // Local inspection IDs and response receipts are meaningful only within the current network session.
    internal static void Reset() { inspections.Clear(); receipts.Clear(); }
  }
  [Serializable] public sealed class InventorySnapshot { public long character; public string id = "", text = ""; public List<InventoryEntry> entries = new List<InventoryEntry>(); }
  [Serializable] public sealed class InventoryEntry { public string id = "", prefab = "", name = "", location = "", fingerprint = ""; public int amount, quality; public bool canRemove; public AdminItemCopySettings copy; }
  [Serializable] public sealed class AdminItemCopySettings { public AdminItemSpecification settings; public bool qualityOnly; public string note = ""; }
  [Serializable] sealed class InventoryAdminAction {
    public long character; public double expires; public int amount;
    public string id = "", world = "", operation = "", snapshot = "", entry = "", fingerprint = "", prefab = "", adminName = "";
    public AdminItemSpecification item = new AdminItemSpecification();
  }
}
