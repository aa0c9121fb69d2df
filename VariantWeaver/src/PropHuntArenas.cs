/*
 * Receives arena rule snapshots from packets, checks them against the current world and keeps them
 * for 15 seconds of real time, after which Tick discards them. While the local player is alive and
 * joined in a Countdown, Hiding or Hunting round that matches an arena, Harmony patches grant free
 * stamina, scale prop movement and force the map and minimap down to allowed modes. The previous
 * map mode is remembered so it can be put back. Fresh arenas, whether or not a round is running,
 * also block damage and picking on protected scenery and stop hostile locally owned creatures from
 * entering.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using VariantWeaver.Core;
using UnityEngine;

namespace VariantWeaver;
internal static class PropHuntArenaProtection {
  /// <summary>
  /// Replaced whole by Apply and never changed in place; it starts as an empty array, not null, so
  /// loops need no null check.
  /// </summary>
  static PropHuntArenaRules[] arenas = Array.Empty<PropHuntArenaRules>();
  /// <summary>
  /// Realtime deadline read by Fresh, so the rules lapse unless another snapshot arrives within 15
  /// seconds.
  /// </summary>
  static double expires;
  /// <summary>
  /// heldMap and previousMapMode only mean something while holdingMap is true.
  /// </summary>
  static Minimap? heldMap;
  static Minimap.MapMode previousMapMode;
  static bool holdingMap;
  static bool Fresh => ZNet.instance && Time.realtimeSinceStartupAsDouble < expires;

  internal static bool Receive(Packet packet) {
    // Returns false only for other ops so the caller can try other handlers; any packet with this
    // op is consumed, even if it is rejected.
    if (packet.op != "propHuntArenaRules") return false;
    // Null payloads or payloads over 65536 characters are dropped but still reported as handled.
    if (packet.json == null || packet.json.Length > 65536) return true;
    Apply(Transport.Parse<PropHuntArenaSnapshot>(packet.json));
    return true;
  }

  internal static void Apply(PropHuntArenaSnapshot snapshot) {
    // A rejected snapshot keeps the old rules and does not extend the expiry. Rejection happens
    // for more than 32 arenas, a world UID mismatch (compared as an invariant-culture string), any
    // null or invalid entry, or a repeated eventId.
    if (!ZNet.instance || snapshot?.arenas == null || snapshot.arenas.Length > 32 ||
        snapshot.world != ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture) ||
        snapshot.arenas.Any(value => value == null || !value.Valid) ||
        snapshot.arenas.Select(value => value.eventId).Distinct().Count() != snapshot.arenas.Length) return;
    arenas = snapshot.arenas;
    expires = Time.realtimeSinceStartupAsDouble + 15;
    PropHuntBoundary.Apply(snapshot);
  }

  static PropHuntArenaRules? LocalRound() {
    var view = PropHuntClient.View;
    if (!Fresh || !PropHuntClient.Fresh || view?.joined != true || view.spectator ||
        !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
        view.phase != "Countdown" && view.phase != "Hiding" && view.phase != "Hunting") return null;
    // The first arena matching both the event id and the round id wins.
    foreach (var arena in arenas)
      if (arena.eventId == view.eventId && arena.roundId == view.roundId) return arena;
    return null;
  }

  /// <summary>
  /// Only the local player is affected; the arena's own rule decides from the client view and the
  /// position converted by Plugin.Data.
  /// </summary>
  internal static bool FreeStamina(Player player) => player == Player.m_localPlayer && (LocalRound()?.AllowsFreeStamina(PropHuntClient.View, Plugin.Data(player.transform.position)) ?? false);
  internal static float PropMovement(Character character) {
    if (!character || character != (Character)Player.m_localPlayer) return 1;
    var arena = LocalRound();
    if (arena == null) return 1;
    var costume = CostumeClient.ForCharacter(character);
    // Only a costume whose source is "propHunt:" plus this arena's eventId, and which does not
    // control a creature, is slowed; eventId "a" needs the source "propHunt:a".
    return costume?.source == "propHunt:" + arena.eventId && !costume.costume.controlCreature
      ? arena.PropMovement(PropHuntClient.View, Plugin.Data(character.transform.position)) : 1;
  }

  internal static bool LocalPropActive() {
    var arena = LocalRound();
    var view = PropHuntClient.View;
    var costume = CostumeClient.ForCharacter(Player.m_localPlayer);
    // A hider who is neither seeker nor found, past the countdown, wearing this event's prop
    // costume and standing inside the arena.
    return arena != null && view != null && !view.seeker && !view.found && view.phase != "Countdown" &&
           costume?.source == "propHunt:" + arena.eventId && !costume.costume.controlCreature &&
           arena.Contains(Plugin.Data(Player.m_localPlayer.transform.position));
  }

  internal static bool Protected(Vector3 position) {
    // Needs no joined round: any fresh arena with protectArena covers the position.
    if (!Fresh) return false;
    var data = Plugin.Data(position);
    foreach (var arena in arenas) if (arena.protectArena && arena.Contains(data)) return true;
    return false;
  }

  internal static Minimap.MapMode AllowedMapMode(Minimap.MapMode requested) {
    var arena = LocalRound();
    if (arena == null) return requested;
    // Two steps: Large drops to Small under hideMap, then Small drops to None under hideMinimap,
    // so with both flags set Large ends at None.
    if (requested == Minimap.MapMode.Large && arena.hideMap) requested = Minimap.MapMode.Small;
    return requested == Minimap.MapMode.Small && arena.hideMinimap ? Minimap.MapMode.None : requested;
  }

  internal static void Tick(Plugin plugin) {
    UpdateMap();
    PropHuntBoundary.Tick();
    // Every reader also checks Fresh, so stale rules are already ignored and this only empties the
    // array.
    if (!Fresh && arenas.Length > 0) arenas = Array.Empty<PropHuntArenaRules>();
  }

  internal static void UpdateMap() {
    var arena = LocalRound();
    var minimap = Minimap.instance;
    if (minimap && arena?.hideMinimap == true || minimap && arena?.hideMap == true) {
      // The mode is captured once per hold, or again when the Minimap instance changes, after the
      // old hold is restored.
      if (!holdingMap || heldMap != minimap) {
        RestoreMap();
        heldMap = minimap;
        // Large is stored as Small, so a restore never reopens the full map.
        previousMapMode = minimap.m_mode == Minimap.MapMode.Large ? Minimap.MapMode.Small : minimap.m_mode;
        holdingMap = true;
      }
      var allowed = AllowedMapMode(minimap.m_mode);
      // Compared first so SetMapMode is not called every frame; that call is itself filtered by
      // the SetMapMode prefix.
      if (minimap.m_mode != allowed) minimap.SetMapMode(allowed);
    } else RestoreMap();
  }

  static void RestoreMap() {
    var minimap = heldMap;
    // Restores only if the map is still at None. Any other mode, set by the player or by the game,
    // is left alone.
    var restore = holdingMap && minimap && minimap.m_mode == Minimap.MapMode.None;
    holdingMap = false;
    heldMap = null;
    if (restore && !Game.m_noMap) minimap!.SetMapMode(previousMapMode);
  }

  internal static bool Hostile(Character? character) {
    // Players, tamed creatures, creatures without AI, costume bodies and authored encounters never
    // count as hostile.
    if (!character || character.IsPlayer() || character.IsTamed() || !character.GetBaseAI() || CostumeBody.IsBody(character) || EventEnemyExceptions.AuthoredEncounter(character)) return false;
    var faction = character.GetFaction();
    if (faction == Character.Faction.Players || faction == Character.Faction.TrainingDummy) return false;
    // Passive animals count only while their MonsterAI is alerted, and Dverger only while
    // aggravated; every other faction counts.
    if (faction == Character.Faction.AnimalsVeg) return character.GetBaseAI() is MonsterAI monster && monster.IsAlerted();
    return faction != Character.Faction.Dverger || character.GetBaseAI().IsAggravated();
  }

  internal static bool AllowEnemyMovement(Character character, Vector3 direction) {
    if (!Fresh || arenas.Length == 0 || !character || !character.IsOwner() || !Hostile(character)) return true;
    // Radius is clamped to 0.2–8 and then given a 0.5 margin: a radius of 0.1 becomes 0.7, and 10
    // becomes 8.5.
    float radius = Mathf.Clamp(character.GetRadius(), .2f, 8) + .5f;
    var current = Plugin.Data(character.transform.position);
    // Probes one radius plus 0.75 ahead. A move is refused only when it would carry an outside
    // creature into an arena, so creatures already inside can still move and are pushed out by
    // KeepEnemyOutside.
    var next = Plugin.Data(character.transform.position + direction.normalized * (radius + .75f));
    foreach (var arena in arenas)
      if (arena.keepEnemiesOut && !arena.Contains(current, radius) && arena.Contains(next, radius)) return false;
    return true;
  }

  internal static void KeepEnemyOutside(Character character) {
    if (!Fresh || arenas.Length == 0 || !character || !character.IsOwner() || !Hostile(character)) return;
    float radius = Mathf.Clamp(character.GetRadius(), .2f, 8) + .5f;
    var data = Plugin.Data(character.transform.position);
    foreach (var arena in arenas) {
      if (!arena.keepEnemiesOut || !arena.Contains(data, radius)) continue;
      // Pushes the creature out with a further 0.5 beyond its padded radius.
      var position = Plugin.Unity(arena.Outside(data, radius + .5f));
      int mask = LayerMask.GetMask("terrain", "piece", "static_solid");
      // Casts from 3 units up and 6 down to land on ground within 3 units either way; flying
      // creatures keep the computed height.
      if (!character.IsFlying() && Physics.Raycast(position + Vector3.up * 3, Vector3.down, out var hit, 6, mask,
                                                   QueryTriggerInteraction.Ignore)) position.y = hit.point.y + .05f;
      // Stop, rigidbody, transform and ZDO are all updated so physics, rendering and network sync
      // agree on the new spot.
      character.StopMovement();
      var body = character.GetComponent<Rigidbody>();
      if (body) {
        if (!body.isKinematic) body.linearVelocity = Vector3.zero;
        body.position = position;
      }
      character.transform.position = position;
      character.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(position);
      // Later arenas test the moved position, so overlapping arenas can push it again.
      data = Plugin.Data(position);
    }
  }

  internal static void Reset() {
    PropHuntBoundary.Reset();
    arenas = Array.Empty<PropHuntArenaRules>();
    // Zero makes Fresh false until the next valid snapshot.
    expires = 0;
    RestoreMap();
  }
}
[HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
internal static class PropHuntStaminaUse {
  /// <summary>
  /// Returning false skips UseStamina, so no stamina is drained.
  /// </summary>
  static bool Prefix(Player __instance) => !PropHuntArenaProtection.FreeStamina(__instance);
}
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement))]
internal static class PropHuntMovementSpeed {
  static void Postfix(Humanoid __instance, ref float __result) {
    // PropMovement returns 1 for anyone who is not an active local prop, leaving the result
    // unchanged.
    __result *= PropHuntArenaProtection.PropMovement(__instance);
  }
}

[HarmonyPatch(typeof(Player), nameof(Player.RPC_UseStamina))]
internal static class PropHuntStaminaRpc {
  static bool Prefix(Player __instance) => !PropHuntArenaProtection.FreeStamina(__instance);
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveStamina))]
internal static class PropHuntStaminaAvailable {
  static void Postfix(Player __instance, ref bool __result) {
    // Forces the check to pass so actions needing stamina still run while stamina is free.
    if (PropHuntArenaProtection.FreeStamina(__instance)) __result = true;
  }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
internal static class PropHuntMapMode {
  /// <summary>
  /// Every mode change, from any caller, is filtered through the arena rules.
  /// </summary>
  static void Prefix(ref Minimap.MapMode mode) => mode = PropHuntArenaProtection.AllowedMapMode(mode);
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
internal static class PropHuntMapUpdate {
  /// <summary>
  /// Runs last so other Update postfixes cannot leave a forbidden mode in place.
  /// </summary>
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  static void Postfix() => PropHuntArenaProtection.UpdateMap();
}

[HarmonyPatch(typeof(Character), nameof(Character.SetMoveDir))]
internal static class PropHuntEnemyMovement {
  static void Prefix(Character __instance, ref Vector3 dir) {
    // Either arena or zone protection can zero the direction.
    if (!PropHuntArenaProtection.AllowEnemyMovement(__instance, dir) || !ZoneEnemyProtection.AllowMovement(__instance, dir))
    dir = Vector3.zero;
  }
}

[HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
internal static class PropHuntEnemyBoundary {
  static void Postfix(Character __instance) {
    PropHuntArenaProtection.KeepEnemyOutside(__instance);
    ZoneEnemyProtection.KeepOutside(__instance);
  }
}

[HarmonyPatch]
internal static class PropHuntSceneryProtection {
  /// <summary>
  /// Collects damage, removal and pick methods; names that do not resolve are skipped.
  /// </summary>
  static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() {
    (Type Type, string[] Names)[] entries = {
      (typeof(WearNTear), new[] { "Damage", "RPC_Damage", "ApplyDamage", "Remove", "RPC_Remove", "Destroy" }),
      (typeof(Destructible), new[] { "Damage", "RPC_Damage", "Destroy", "DestroyNow" }),
      (typeof(TreeBase), new[] { "Damage", "RPC_Damage" }), (typeof(TreeLog), new[] { "Damage", "RPC_Damage", "Destroy" }),
      (typeof(MineRock), new[] { "Damage", "RPC_Hit" }), (typeof(MineRock5), new[] { "Damage", "RPC_Damage", "DamageArea" }),
      (typeof(Pickable), new[] { "Interact", "RPC_Pick" })
    };
    foreach (var entry in entries) foreach (string name in entry.Names) {
      var method = AccessTools.Method(entry.Type, name);
      if (method != null) yield return method;
    }
  }
  /// <summary>
  /// Returning false skips the original when the component lies inside a protected arena; destroyed
  /// components pass through.
  /// </summary>
  static bool Prefix(Component __instance) => !__instance || !PropHuntArenaProtection.Protected(__instance.transform.position);
}
