/*
 * Imports a previewed content package by reusing or uploading its media before sending it to the
 * server, and builds admin-created items with optional Epic Loot enchantments. It also hides
 * admins in ghost or cheat states from other clients' maps, enemy HUDs and rendering.
 * AdminPrivacyClient.Tick reports the local player's flags to the server and rescans nearby
 * players. ReceiveRoster replaces the shared states table, which Hidden and MapHidden read until
 * it expires 15 seconds after the last roster. AdminConcealment components check that table every
 * frame to suppress or restore renderers, lights and audio. The Harmony patches route ZNet player
 * lists, position publishing and HUD display through the same checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
  public sealed partial class AdminUI
  {
    /// <summary>
    /// Runs as a coroutine. Each asset is first matched against the world library by content and
    /// reused on a match; otherwise it is uploaded on its own, waiting while MediaClient is busy
    /// and then until the library lists it. The collected id map rewrites the package before the
    /// import packet is sent, and any failure throws before anything is sent.
    /// </summary>
    private IEnumerator<object> ImportContent()
    {
      // A preview must come first; its files are looked up by package asset id for upload.
      var prepared = contentImport ?? throw new InvalidOperationException("Preview a package first.");
      // Media ids are rewritten on the result of Copy, not on prepared.content itself.
      var content = Copy(prepared.content);
      // Maps each package asset id to its id in this world, whether reused or newly uploaded.
      var replacements = new Dictionary<string, string>();
      foreach (var asset in content.mediaAssets)
      {
        var existing = p.View.world.mediaAssets.Find(new MediaMatchScope { asset = asset }.SameContent);
        if (existing != null)
        {
          replacements[asset.id] = existing.id;
          continue;
        }
        contentMessage = "Uploading package media: " + asset.name;
        MediaAsset uploaded = null;
        // The callback sets uploaded, which stays null if the import fails; the check after the
        // busy wait turns that into an exception carrying MediaClient.ImportStatus.
        MediaClient.Import(p, prepared.files[asset.id], asset.kind, asset.name, null, created => uploaded = created);
        while (MediaClient.Busy) yield return null;
        if (uploaded == null) throw new InvalidOperationException(MediaClient.ImportStatus);
        replacements[asset.id] = uploaded.id;
        // The world's media list can lag behind a finished upload, so this polls for up to 15
        // seconds of real time, unaffected by time scale.
        var observed = Time.realtimeSinceStartup + 15f;
        while (!p.View.world.mediaAssets.Any(new UploadScope { uploaded = uploaded }.IsUploaded) &&
          Time.realtimeSinceStartup < observed)
          yield return null;
        // After the wait the asset must be listed, or the import stops and asks for a library
        // refresh.
        if (!p.View.world.mediaAssets.Any(new UploadScope { uploaded = uploaded }.IsUploadedAsset))
          throw new InvalidOperationException("Refresh the media library before continuing the package import.");
        yield return new WaitForSecondsRealtime(1.1f);
      }
      // Every package reference to an old asset id now points at the reused or uploaded id.
      ContentPackages.RewriteMedia(content, replacements);
      Send(new Packet { op = "contentPackageImport", json = Transport.Json(content), position = contentOrigin });
      contentMessage = "Sent to the server for validation. Imported placements stay disabled until reviewed.";
    }
  }

  /// <summary>
  /// Item request checked by AdminItemRestoration. Rarity -1 means no Epic Loot tier, and then
  /// effects must be empty. The three source fields are either all empty or together form a copied
  /// item reference.
  /// </summary>
  [Serializable]
  public sealed class AdminItemSpecification
  {
    public int quality = 1;
    public int rarity = -1;
    public List<AdminMagicEffect> effects = new();
    public string sourceSnapshot = "";
    public string sourceEntry = "";
    public string sourceFingerprint = "";
  }

  /// <summary>
  /// One enchantment id with its value; ids must be unique within a specification, and values
  /// finite with magnitude at most 1,000,000.
  /// </summary>
  [Serializable]
  public sealed class AdminMagicEffect
  {
    public string id = "";
    public float value = 1f;
  }

  internal static class AdminItemRestoration
  {
    internal const int MaximumEffects = 12;
    /// <summary>
    /// Largest accepted JSON length in characters (8192), checked before parsing.
    /// </summary>
    internal const int MaximumPayload = 8 * 1024;

    /// <summary>
    /// Blank input yields a default specification (quality 1, no tier, no effects), which passes
    /// ValidateShape. Oversized input throws without being parsed.
    /// </summary>
    internal static AdminItemSpecification Read(string json)
    {
      if (string.IsNullOrWhiteSpace(json)) return new AdminItemSpecification();
      if (json.Length > MaximumPayload) throw new InvalidOperationException("The item settings are too large.");
      var result = Transport.Parse<AdminItemSpecification>(json);
      if (result == null) throw new InvalidOperationException("Item settings are missing.");
      ValidateShape(result);
      return result;
    }

    internal static void ValidateShape(AdminItemSpecification specification)
    {
      // Quality must be 1 to 1000 and rarity -1 to 15, so quality 0 or rarity 16 fails here. The
      // item's own maximum quality is checked later, in Create.
      if (specification == null || specification.quality is < 1 or > 1000 || specification.rarity is < -1 or > 15 ||
        specification.effects == null || specification.effects.Count > MaximumEffects)
        throw new InvalidOperationException("Choose valid item quality and enchantment settings.");
      // Ordinal comparison treats ids that differ only by letter case as distinct.
      var identifiers = new HashSet<string>(StringComparer.Ordinal);
      foreach (var entry in specification.effects)
      {
        if (entry == null || string.IsNullOrWhiteSpace(entry.id) || entry.id.Length > 128 || !identifiers.Add(entry.id) ||
          float.IsNaN(entry.value) || float.IsInfinity(entry.value) || Math.Abs(entry.value) > 1000000f)
          throw new InvalidOperationException("Choose each enchantment once, with a valid value.");
      }
      // Tier and effects must agree: no tier allows no effects, and any tier needs at least one.
      if (specification.rarity < 0 && specification.effects.Count > 0)
        throw new InvalidOperationException("Choose an Epic Loot tier before adding enchantments.");
      if (specification.rarity >= 0 && specification.effects.Count == 0)
        throw new InvalidOperationException("Choose at least one enchantment for this tier.");
      // Any nonempty source field triggers the full check: both ids must be 32-digit GUIDs in N
      // format, and the fingerprint exactly 64 hex digits.
      if (specification.sourceSnapshot != "" || specification.sourceEntry != "" || specification.sourceFingerprint != "")
      {
        if (!Guid.TryParseExact(specification.sourceSnapshot, "N", out _) || !Guid.TryParseExact(specification.sourceEntry, "N", out _) ||
          specification.sourceFingerprint == null || specification.sourceFingerprint.Length != 64 || !specification.sourceFingerprint.All(Uri.IsHexDigit))
          throw new InvalidOperationException("The copied item reference is invalid. Refresh the inventory.");
      }
    }

    /// <summary>
    /// Validation runs here too, so Create rejects a malformed specification whatever path reached
    /// it. The result is one unequipped item built from the prefab's ItemData.
    /// </summary>
    internal static ItemDrop.ItemData Create(string prefab, AdminItemSpecification specification)
    {
      ValidateShape(specification);
      var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
      var drop = source ? source.GetComponent<ItemDrop>() : null;
      if (!drop || drop.m_itemData?.m_shared == null) throw new InvalidOperationException("Item unavailable: " + prefab);
      // A template reporting a maximum quality below 1 is treated as 1, so quality 1 is accepted
      // for every item that reaches this line.
      var maximum = Math.Max(1, drop.m_itemData.m_shared.m_maxQuality);
      if (specification.quality > maximum) throw new InvalidOperationException("This item supports quality 1 to " + maximum + ".");
      // Edits go to the clone rather than the prefab's ItemData.
      var item = drop.m_itemData.Clone();
      item.m_dropPrefab = source;
      item.m_stack = 1;
      item.m_quality = specification.quality;
      item.m_equipped = false;
      item.m_gridPos = new Vector2i(-1, -1);
      item.m_cheated = true;
      // Gives the item its own customData dictionary, copied from the clone's or empty when that
      // is null, before Epic Loot writes to it.
      item.m_customData = new Dictionary<string, string>(item.m_customData ?? new Dictionary<string, string>());
      if (specification.rarity >= 0) EpicLootAdminBridge.Apply(item, specification);
      // Durability is set last, so it reflects the maximum after quality and any enchantments are
      // applied.
      item.m_durability = item.GetMaxDurability();
      return item;
    }

    /// <summary>
    /// Captures the created item with the requested amount and plans adding it to the inventory.
    /// Throwing before plan.Commit skips the commit.
    /// </summary>
    internal static void Give(Inventory inventory, string prefab, int amount, AdminItemSpecification specification)
    {
      if (inventory == null || amount < 1 || amount > 1000) throw new InvalidOperationException("Choose a quantity between 1 and 1000.");
      var item = VendorInventory.Capture(Create(prefab, specification), amount);
      var plan = VendorInventory.Prepare(inventory, new VendorTransfer { operation = "adminGive", additions = new List<VendorItem> { item } });
      if (specification.rarity >= 0)
      {
        // Staged entries missing from plan.sources are the new stacks the plan created. Epic Loot
        // is reapplied to each, and the result, captured with amount 0, must match the requested
        // item.
        foreach (var staged in plan.staged.Where(entry => !plan.sources.ContainsKey(entry)))
        {
          EpicLootAdminBridge.Apply(staged, specification);
          if (!VendorInventory.Same(item, VendorInventory.Capture(staged, 0)))
            throw new InvalidOperationException("Epic Loot changed the restored item data. Nothing was added.");
        }
      }
      plan.Commit();
    }
  }

  /// <summary>
  /// One character's reported flags; characterOwner and characterObject together form the ZDOID key
  /// used in AdminPrivacyClient's states table.
  /// </summary>
  [Serializable]
  public sealed class AdminPrivacyState
  {
    public long characterOwner;
    public uint characterObject;
    public bool ghost;
    public bool devcommands;
    public bool debugmode;
  }

  /// <summary>
  /// Server snapshot of admin states. It is accepted only for the current world UID, with a
  /// revision not older than the last one and at most 64 entries.
  /// </summary>
  [Serializable]
  public sealed class AdminPrivacyRoster
  {
    public long revision;
    public string world = "";
    public AdminPrivacyState[] states = Array.Empty<AdminPrivacyState>();
  }

  internal static class AdminPrivacyClient
  {
    /// <summary>
    /// Reflection handles to Player's private ghost and god fields; if a field is not found, the
    /// matching Native check returns false.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_ghostMode");
    private static readonly System.Reflection.FieldInfo God = AccessTools.Field(typeof(Player), "m_godMode");
    /// <summary>
    /// Latest roster keyed by character ZDOID, consulted only until expires.
    /// </summary>
    private static readonly Dictionary<ZDOID, AdminPrivacyState> states = new();
    private static readonly HashSet<AdminConcealment> visuals = new();
    /// <summary>
    /// With -1, the first roster is accepted whatever revision it carries.
    /// </summary>
    private static long revision = -1;
    /// <summary>
    /// The reported fields hold the flags last sent; any difference from the current flags forces
    /// an immediate report.
    /// </summary>
    private static ZDOID reportedCharacter;
    private static bool reportedGhost;
    private static bool reportedDevcommands;
    private static bool reportedDebugmode;
    private static double nextReport;
    private static double nextScan;
    private static double expires;

    internal static bool NativeGhost(Player player) => player && Ghost?.GetValue(player) is true;
    internal static bool NativeGod(Player player) => player && God?.GetValue(player) is true;

    internal static bool LocalMapHidden =>
      Player.m_localPlayer && (AdminPrivacyDevcommandsCostume.GenuineGhost(Player.m_localPlayer) || Terminal.m_cheat || AdminSpectateClient.Active);

    /// <summary>
    /// A table older than 15 seconds counts as not hidden, so concealment lapses if rosters stop
    /// arriving.
    /// </summary>
    internal static bool Hidden(ZDOID character) =>
      Time.realtimeSinceStartupAsDouble < expires && states.TryGetValue(character, out var state) && state.ghost;

    /// <summary>
    /// The local player is never hidden from itself. Players are looked up by their own ZDOID;
    /// other characters use the owner stored in their ZDO's costume fields, so a worn creature body
    /// hides with its player. Without those fields the key has object 0, which ReceiveRoster never
    /// stores.
    /// </summary>
    internal static bool Hidden(Character character)
    {
      if (!character || character == Player.m_localPlayer) return false;
      var view = character.GetComponent<ZNetView>();
      if (!view || !view.IsValid()) return false;
      var zdo = view.GetZDO();
      var owner = character is Player
        ? zdo.m_uid
        : new ZDOID(zdo.GetLong("VW_CostumeCharacterOwner", 0), (uint)zdo.GetLong("VW_CostumeCharacterObject", 0));
      return Hidden(owner);
    }

    /// <summary>
    /// Wider than Hidden: devcommands also hides a character on the map. The local player's own
    /// state and the server's admin list are checked before the roster.
    /// </summary>
    internal static bool MapHidden(ZDOID character)
    {
      if (Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == character && LocalMapHidden) return true;
      if (Plugin.Instance?.IsServer == true && Plugin.Instance.Server.AdminHiddenOnMap(character)) return true;
      return Time.realtimeSinceStartupAsDouble < expires && states.TryGetValue(character, out var state) && (state.ghost || state.devcommands);
    }

    internal static bool Receive(Packet packet)
    {
      // Roster packets report as handled even when the payload is dropped, which happens when it
      // is null or longer than 16384 characters.
      if (packet.op != "adminPrivacyRoster") return false;
      if (packet.json is { Length: <= 16384 }) ReceiveRoster(Transport.Parse<AdminPrivacyRoster>(packet.json));
      return true;
    }

    internal static void ReceiveRoster(AdminPrivacyRoster roster)
    {
      if (!ZNet.instance || roster == null || roster.states == null || roster.states.Length > 64 ||
        roster.world != ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture) || roster.revision < revision)
        return;
      // The roster replaces the table wholesale, so characters left out of it stop being hidden at
      // once.
      states.Clear();
      foreach (var state in roster.states)
        if (state != null && state.characterObject != 0) states[new ZDOID(state.characterOwner, state.characterObject)] = state;
      revision = roster.revision;
      // Renewing expires and zeroing nextScan makes the next Tick rescan straight away.
      expires = Time.realtimeSinceStartupAsDouble + 15;
      nextScan = 0;
      FilterMap(ZNet.instance.GetPlayerList());
    }

    /// <summary>
    /// A change is sent at once, repeated once 0.15 s later, then every 5 s. Reports go out only
    /// while some flag is on or was on at the last report. Turning everything off therefore sends
    /// one all-false report, then stops.
    /// </summary>
    internal static void Tick(Plugin plugin)
    {
      var local = Player.m_localPlayer;
      if (!local) return;
      var now = Time.realtimeSinceStartupAsDouble;
      var character = local.GetZDOID();
      var ghost = AdminPrivacyDevcommandsCostume.GenuineGhost(local) || AdminSpectateClient.Active;
      var devcommands = Terminal.m_cheat;
      var debugmode = Player.m_debugMode;
      var changed = reportedCharacter != character || ghost != reportedGhost || devcommands != reportedDevcommands || debugmode != reportedDebugmode;
      if ((changed || now >= nextReport) && (ghost || devcommands || debugmode || reportedGhost || reportedDevcommands || reportedDebugmode))
      {
        nextReport = now + (changed ? 0.15 : 5);
        reportedCharacter = character;
        reportedGhost = ghost;
        reportedDevcommands = devcommands;
        reportedDebugmode = debugmode;
        plugin.Net.Request(new Packet
        {
          op = "adminPrivacy",
          json = Transport.Json(new AdminPrivacyState
          {
            characterOwner = character.UserID,
            characterObject = character.ID,
            ghost = ghost,
            devcommands = devcommands,
            debugmode = debugmode
          })
        });
      }
      // Four times a second it reapplies map filtering, attaches concealment to other hidden
      // players, and drops destroyed components from visuals.
      if (now < nextScan) return;
      nextScan = now + 0.25;
      FilterMap(ZNet.instance.GetPlayerList());
      foreach (var player in Player.GetAllPlayers()) if (player && player != local) Track(player.gameObject, player.GetZDOID());
      visuals.RemoveWhere(visual => !visual);
    }

    /// <summary>
    /// Only costumes that control a creature have their creature body tracked, keyed to the wearing
    /// player's ZDOID.
    /// </summary>
    internal static void TrackBody(Player player, CostumeState state)
    {
      if (!player || player == Player.m_localPlayer || !state.costume.controlCreature) return;
      var root = CostumeBody.FindRoot(state);
      if (root) Track(root, player.GetZDOID());
    }

    /// <summary>
    /// A component is added only while the owner is hidden, but an existing one is updated either
    /// way; it restores itself once the owner is no longer hidden.
    /// </summary>
    private static void Track(GameObject root, ZDOID owner)
    {
      var visual = root.GetComponent<AdminConcealment>();
      if (!visual && !Hidden(owner)) return;
      if (!visual) visual = root.AddComponent<AdminConcealment>();
      visual.owner = owner;
      visuals.Add(visual);
    }

    /// <summary>
    /// PlayerInfo is a struct, so each edited copy is written back into the list.
    /// </summary>
    internal static void FilterMap(List<ZNet.PlayerInfo> players)
    {
      if (players == null) return;
      for (var index = 0; index < players.Count; index++)
      {
        var info = players[index];
        if (!MapHidden(info.m_characterID)) continue;
        info.m_publicPosition = false;
        info.m_position = Vector3.zero;
        players[index] = info;
      }
    }

    /// <summary>
    /// Removes HUD entries created before a character became hidden.
    /// </summary>
    internal static void ClearHuds(EnemyHud hud)
    {
      foreach (var visual in visuals)
      {
        if (!visual || !Hidden(visual.owner)) continue;
        var character = visual.GetComponent<Character>();
        if (character) hud.RemoveCharacterHud(character);
      }
    }

    /// <summary>
    /// Restores and destroys every live concealment component, then returns all state to its
    /// initial values, so the next session accepts any roster revision.
    /// </summary>
    internal static void Reset()
    {
      foreach (var visual in visuals.ToArray()) if (visual) { visual.Restore(); UnityEngine.Object.Destroy(visual); }
      visuals.Clear();
      states.Clear();
      reportedCharacter = ZDOID.None;
      reportedGhost = reportedDevcommands = reportedDebugmode = false;
      nextReport = nextScan = expires = 0;
      revision = -1;
    }
  }

  /// <summary>
  /// The high execution order makes LateUpdate run after most scripts, so suppression is reapplied
  /// after other code changes lights or audio in the same frame.
  /// </summary>
  [DefaultExecutionOrder(20000)]
  internal sealed class AdminConcealment : UnityEngine.MonoBehaviour
  {
    internal ZDOID owner;
    private readonly HashSet<Renderer> renderers = new();
    /// <summary>
    /// The stored values are the enabled and mute states found on first discovery, put back by
    /// Restore.
    /// </summary>
    private readonly Dictionary<Light, bool> lights = new();
    private readonly Dictionary<AudioSource, bool> sounds = new();
    /// <summary>
    /// Scratch lists let destroyed entries be removed without changing a collection while
    /// enumerating it.
    /// </summary>
    private readonly List<Renderer> removedRenderers = new();
    private readonly List<Light> removedLights = new();
    private readonly List<AudioSource> removedSounds = new();
    private float nextScan;

    /// <summary>
    /// Once the owner is not hidden, it restores and stops. While hidden, it rescans children every
    /// 0.25 unscaled seconds and, every frame, holds renderers, turns lights off and mutes audio.
    /// </summary>
    private void LateUpdate()
    {
      if (!AdminPrivacyClient.Hidden(owner)) { Restore(); return; }
      if (Time.unscaledTime >= nextScan)
      {
        nextScan = Time.unscaledTime + 0.25f;
        PruneRenderers();
        Prune(lights, removedLights);
        Prune(sounds, removedSounds);
        foreach (var renderer in GetComponentsInChildren<Renderer>(true)) if (renderer) renderers.Add(renderer);
        // ContainsKey keeps the state recorded first, so a light this component already turned off
        // is not later saved as off.
        foreach (var light in GetComponentsInChildren<Light>(true)) if (!lights.ContainsKey(light)) lights.Add(light, light.enabled);
        foreach (var sound in GetComponentsInChildren<AudioSource>(true)) if (!sounds.ContainsKey(sound)) sounds.Add(sound, sound.mute);
      }
      foreach (var renderer in renderers) RendererSuppression.Hold(renderer, this);
      foreach (var light in lights.Keys) if (light) light.enabled = false;
      foreach (var sound in sounds.Keys) if (sound) sound.mute = true;
    }

    /// <summary>
    /// Destroyed renderers are released from RendererSuppression before being dropped from the set.
    /// </summary>
    private void PruneRenderers()
    {
      foreach (var renderer in renderers) if (!renderer) removedRenderers.Add(renderer);
      foreach (var renderer in removedRenderers) { RendererSuppression.Release(renderer, this); renderers.Remove(renderer); }
      removedRenderers.Clear();
    }

    private static void Prune<T>(Dictionary<T, bool> values, List<T> removed) where T : UnityEngine.Object
    {
      foreach (var item in values.Keys) if (!item) removed.Add(item);
      foreach (var item in removed) values.Remove(item);
      removed.Clear();
    }

    /// <summary>
    /// After the collections are cleared, a second call does nothing; nextScan 0 forces a full
    /// rescan if hiding resumes.
    /// </summary>
    internal void Restore()
    {
      foreach (var renderer in renderers) RendererSuppression.Release(renderer, this);
      foreach (var light in lights) if (light.Key) light.Key.enabled = light.Value;
      foreach (var sound in sounds) if (sound.Key) sound.Key.mute = sound.Value;
      renderers.Clear();
      lights.Clear();
      sounds.Clear();
      nextScan = 0;
    }

    /// <summary>
    /// Disabling or destroying the component also restores, so removing it leaves no parts
    /// suppressed.
    /// </summary>
    private void OnDisable() => Restore();
    private void OnDestroy() => Restore();
  }

  /// <summary>
  /// Runs last, after the listed mods, so the filter sees their final edits to the player list.
  /// </summary>
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.UpdatePlayerList))]
  internal static class AdminPrivacyServerMap
  {
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("server_devcommands", "org.bepinex.plugins.groups", "org.bepinex.plugins.guilds")]
    private static void Postfix(ZNet __instance) => AdminPrivacyClient.FilterMap(__instance.GetPlayerList());
  }

  /// <summary>
  /// Hidden characters are removed outright from the list of other public players.
  /// </summary>
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetOtherPublicPlayers))]
  internal static class AdminPrivacyMap
  {
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("server_devcommands", "org.bepinex.plugins.groups", "org.bepinex.plugins.guilds")]
    private static void Postfix(List<ZNet.PlayerInfo> playerList) =>
      playerList.RemoveAll(player => AdminPrivacyClient.MapHidden(player.m_characterID));
  }

  /// <summary>
  /// A list received from the server is filtered as soon as it arrives.
  /// </summary>
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PlayerList))]
  internal static class AdminPrivacyReceivedMap
  {
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("server_devcommands", "org.bepinex.plugins.groups", "org.bepinex.plugins.guilds")]
    private static void Postfix(ZNet __instance) => AdminPrivacyClient.FilterMap(__instance.GetPlayerList());
  }

  /// <summary>
  /// While the local player is map-hidden, SendPeriodicData runs with the public-position flag
  /// cleared. The saved value is restored afterward, so the player's own setting is unchanged. The
  /// first-priority prefix and last-priority postfix bracket other mods' patches.
  /// </summary>
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.SendPeriodicData))]
  internal static class AdminPrivacyPositionSend
  {
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ref bool ___m_publicReferencePosition, out bool __state)
    {
      __state = ___m_publicReferencePosition;
      if (AdminPrivacyClient.LocalMapHidden) ___m_publicReferencePosition = false;
    }

    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("server_devcommands")]
    private static void Postfix(ref bool ___m_publicReferencePosition, bool __state) => ___m_publicReferencePosition = __state;
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.IsReferencePositionPublic))]
  internal static class AdminPrivacyReference
  {
    private static void Postfix(ref bool __result) { if (AdminPrivacyClient.LocalMapHidden) __result = false; }
  }

  /// <summary>
  /// For hidden characters the original is skipped and false is returned, so no HUD is shown.
  /// </summary>
  [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
  internal static class AdminPrivacyHud
  {
    private static bool Prefix(Character c, ref bool __result)
    {
      if (!AdminPrivacyClient.Hidden(c)) return true;
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.LateUpdate))]
  internal static class AdminPrivacyHudRefresh
  {
    private static void Postfix(EnemyHud __instance) => AdminPrivacyClient.ClearHuds(__instance);
  }

  /// <summary>
  /// Patches the updatePositon method of Groups or Guilds when present; the prefix skips those
  /// updates while the local player is map-hidden.
  /// </summary>
  [HarmonyPatch]
  internal static class AdminPrivacyGroupSharing
  {
    private static bool Prepare()
    {
      // Returns true if at least one target exists; otherwise Harmony skips this patch class.
      foreach (var method in TargetMethods()) return true;
      return false;
    }

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
      foreach (var name in new[] { "Groups.Groups", "Guilds.Guilds" })
      {
        var type = OptionalIntegration.FindType(name);
        var method = type == null ? null : AccessTools.Method(type, "updatePositon");
        if (method != null) yield return method;
      }
    }
    private static bool Prefix() => !AdminPrivacyClient.LocalMapHidden;
  }

  /// <summary>
  /// Binds ServerDevcommands' ghost check as a delegate and patches its ZDO and periodic-data
  /// prefixes. Prepare fails if the method is missing, has another return type, or cannot be bound.
  /// </summary>
  [HarmonyPatch]
  internal static class AdminPrivacyDevcommandsCostume
  {
    private static Func<bool, Player, bool> devcommandsGhost;

    private static bool Prepare()
    {
      var type = OptionalIntegration.FindType("ServerDevcommands.GhostFeatures");
      var method = type == null ? null : AccessTools.Method(type, "InGhostModePostfix", new[] { typeof(bool), typeof(Player) });
      if (method == null || method.ReturnType != typeof(bool)) return false;
      try { devcommandsGhost = (Func<bool, Player, bool>)Delegate.CreateDelegate(typeof(Func<bool, Player, bool>), method); }
      catch (Exception exception) { Plugin.Instance?.LogWarning("Devcommands costume visibility: " + exception.GetBaseException().Message); return false; }
      foreach (var target in TargetMethods()) return true;
      return false;
    }

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
      var type = OptionalIntegration.FindType("ServerDevcommands.GhostFeatures");
      if (type == null) yield break;
      foreach (var name in new[] { "SendZDOsPrefix", "SendPeriodicDataPrefix" })
        if (AccessTools.Method(type, name) is { } method) yield return method;
    }

    /// <summary>
    /// Skips the devcommands prefixes only when the local player is costume-protected, the delegate
    /// is bound, and the player is not genuinely ghosted.
    /// </summary>
    private static bool Prefix()
    {
      var local = Player.m_localPlayer;
      return !CostumeProtection.IsProtected(local) || devcommandsGhost == null || GenuineGhost(local);
    }

    /// <summary>
    /// Native ghost mode counts first; otherwise devcommands is asked, with false as the incoming
    /// result. A delegate that throws is dropped for the rest of the session after logging, so
    /// later calls return only the native state.
    /// </summary>
    internal static bool GenuineGhost(Player player)
    {
      if (!player) return false;
      if (AdminPrivacyClient.NativeGhost(player)) return true;
      try { return devcommandsGhost != null && devcommandsGhost(false, player); }
      catch (Exception exception)
      {
        devcommandsGhost = null;
        Plugin.Instance?.LogWarning("Devcommands costume visibility: " + exception.GetBaseException().Message);
        return false;
      }
    }
  }
}
