/*
 * Moves the local player's tamed companions along with the player on a journey. Capture runs
 * before the move: it picks nearby creatures the player owns that follow or are ridden by the
 * player, checks their cargo, and records each as a Passenger while zeroing its tameable unsummon
 * distance. Finish runs after arrival: it re-checks each passenger against the current policy,
 * searches rings around the player for free landing spots, then writes each new position into the
 * creature's ZDO and live transform. The Batch carries state between the two calls, and disposing
 * it, which Finish does in its finally block, restores the saved unsummon distances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;
using UnityEngine;

namespace VariantWeaver
{
  internal static class CreatureTravel
  {
    /// <summary>
    /// Layers the landing capsule test treats as blocking; colliders on other layers never stop a
    /// spot from being used.
    /// </summary>
    static readonly int landingMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "vehicle", "terrain");

    /// <summary>
    /// The caller holds the returned scope for the journey; disposing it puts the optional mod's
    /// static flag back to its earlier value.
    /// </summary>
    internal static IDisposable PortalScope()
    {
      return new CreatureTravelPortalScope();
    }

    /// <summary>
    /// Snapshot of one creature taken at capture; Ready compares live state against it, so the zdo
    /// reference and source position must stay as captured.
    /// </summary>
    internal sealed class Passenger
    {
      internal Character creature;
      internal ZDO zdo;
      internal ZDOID id;
      internal Vector3 source;
      internal float radius;
      internal float height;
      internal Tameable tameable;
      /// <summary>
      /// The tameable's own unsummon distance, saved before Capture sets it to zero and written
      /// back by Batch.Dispose.
      /// </summary>
      internal float unsummonDistance;
      internal bool following;
      internal bool ridden;
      internal bool flying;
      /// <summary>
      /// Inventories found on the creature at capture, checked again by Ready before the move.
      /// </summary>
      internal List<Inventory> cargo;
    }

    /// <summary>
    /// Per-journey state handed from Capture to Finish.
    /// </summary>
    internal sealed class Batch : IDisposable
    {
      internal ServerPolicy policy;
      internal readonly List<Passenger> passengers = new List<Passenger>();
      /// <summary>
      /// Bit flags from the caller; bit 2 switches on the item restriction walk in the cargo check.
      /// </summary>
      internal int rules;
      /// <summary>
      /// Counts eligible creatures that could not be taken, so Finish can report how many stayed
      /// behind.
      /// </summary>
      internal int skipped;
      /// <summary>
      /// Revision the companion settings came from; Finish only prefers server settings whose
      /// revision is at least this one.
      /// </summary>
      internal int companionRevision;
      internal int limit;
      internal bool enabled;
      internal float range;
      internal Vector3 origin;
      internal Player player;
      internal bool disposed;

      public void Dispose()
      {
        // Dispose may be reached from Finish and from a caller's own cleanup; the flag makes the
        // second call do nothing.
        if (disposed) return;
        disposed = true;
        foreach (var passenger in passengers)
          if (passenger.tameable) passenger.tameable.m_unsummonDistance = passenger.unsummonDistance;
      }
    }

    /// <summary>
    /// Always returns a batch, even an empty one, so Finish and Dispose can be called on every
    /// path.
    /// </summary>
    internal static Batch Capture(Plugin plugin, Packet packet, Player player, int rules, ServerPolicy itemPolicy)
    {
      var batch = new Batch {
        policy = itemPolicy, rules = rules, player = player,
        origin = player ? player.transform.position : Vector3.zero
      };
      // A server reads its own policy; a client reads the one held by its view, which may be null
      // before any has arrived.
      ServerPolicy current = plugin.IsServer ? plugin.Policy : plugin.View?.policy;
      if (current == null || !player || Player.m_localPlayer != player) return batch;

      // Packet settings win when their revision is at least the policy's: packet revision 5
      // against policy revision 4 uses the packet values, while 3 against 4 falls back to the
      // policy.
      bool companionRules = packet.travelRulesRevision >= current.TravelRulesRevision;
      bool enabled = companionRules ? packet.travelWithCompanions : current.TravelWithCompanions;
      batch.enabled = enabled;
      batch.companionRevision = companionRules ? packet.travelRulesRevision : current.TravelRulesRevision;
      batch.range = CreatureTravelRules.Range(companionRules ? packet.companionTravelRange : current.CompanionTravelRange);
      int limit = CreatureTravelRules.Limit(companionRules ? packet.companionTravelLimit : current.CompanionTravelLimit);
      batch.limit = limit;
      // Disabled travel, a range of zero or less, or a zero limit leaves the passenger list empty.
      if (!enabled || batch.range <= 0f || limit == 0) return batch;

      // Sorting by squared distance means the limit keeps the closest creatures.
      Character[] candidates = Character.GetAllCharacters()
        .Where(character => character && character != player)
        .OrderBy(character => (character.transform.position - player.transform.position).sqrMagnitude)
        .ToArray();
      int checks = 0;
      // Eligible creatures examined are capped at twice the limit, clamped to 16..40: a limit of 3
      // gives 16, 10 gives 20, and 30 gives 40.
      int checkBudget = Math.Min(40, Math.Max(16, limit * 2));
      // A failure on one creature counts it as skipped and moves on to the next one.
      foreach (var creature in candidates) try {
        if (batch.passengers.Count >= limit) break;
        var view = creature.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) continue;
        var zdo = view.GetZDO();
        var ai = creature.GetComponent<MonsterAI>();
        var tameable = creature.GetComponent<Tameable>();
        bool follows = ai && ai.GetFollowTarget() == player.gameObject;
        // Ridden means a saddle with a valid user whose ZDO user id matches the player's.
        bool rides = tameable && tameable.m_saddle && tameable.m_saddle.HaveValidUser()
          && zdo.GetLong(ZDOVars.s_user, 0L) == player.GetZDOID().UserID;
        Vector3 planar = creature.transform.position - player.transform.position;
        // Horizontal distance uses only x and z; the vertical offset is passed to the rule check
        // separately.
        float horizontalDistance = new Vector2(planar.x, planar.z).magnitude;
        if (!CreatureTravelRules.Eligible(enabled, creature.IsTamed(), !creature.IsDead(), view.IsOwner(),
          follows, rides, CostumeBody.IsBody(creature), horizontalDistance, planar.y, batch.range))
          continue;
        // Only creatures that pass eligibility spend the budget; once it runs out, one skip is
        // counted and the remaining candidates are not examined.
        if (checks++ >= checkBudget) {
          batch.skipped++;
          break;
        }
        if (!CreatureTravelCargo.Allowed(creature, zdo, rules, itemPolicy, out var cargo)) {
          batch.skipped++;
          continue;
        }

        var passenger = new Passenger {
          creature = creature, zdo = zdo, id = creature.GetZDOID(),
          source = creature.transform.position,
          radius = Mathf.Max(0.2f, creature.GetRadius()),
          height = Mathf.Max(.5f, creature.GetHeight()),
          following = follows, ridden = rides, flying = creature.m_flying,
          cargo = cargo, tameable = tameable,
          unsummonDistance = tameable ? tameable.m_unsummonDistance : 0f
        };
        // Set to zero for the journey; the value saved in the passenger is restored when the batch
        // is disposed.
        if (tameable) tameable.m_unsummonDistance = 0f;
        batch.passengers.Add(passenger);
      } catch (Exception exception) {
        batch.skipped++;
        plugin.LogWarning("Companion travel check: " + exception.GetBaseException().Message);
      }
      return batch;
    }

    /// <summary>
    /// Moves the captured passengers after the journey and reports counts; the batch is disposed on
    /// every exit, including early returns and failures.
    /// </summary>
    internal static void Finish(Plugin plugin, Batch batch, Player player, bool arrived)
    {
      if (batch == null) return;
      int moved = 0, skipped = batch.skipped;
      try {
        // Nothing moves if the journey failed, the batch was already disposed, or the player
        // changed, is no longer local or is dead.
        if (!arrived || batch.disposed || !plugin || !player || player != batch.player
          || Player.m_localPlayer != player || player.IsDead()) return;
      ServerPolicy current = plugin.IsServer ? plugin.Policy : plugin.View?.policy;
      if (current == null) return;
      // Server rules at least as new as the captured ones override the stored switch and limit;
      // older ones leave the captured values in force.
      bool companionRules = current.TravelRulesRevision >= batch.companionRevision;
      if (!(companionRules ? current.TravelWithCompanions : batch.enabled)) return;
      int limit = companionRules
        ? CreatureTravelRules.Limit(current.CompanionTravelLimit) : batch.limit;
      // Destinations already chosen in this call, with radii, so later passengers keep clear of
      // them.
      var placements = new List<(Vector3 point, float radius)>();
      var ready = new List<(Passenger passenger, Vector3 destination)>();
      foreach (var passenger in batch.passengers) try {
        // Once the limit is reached, each remaining passenger counts as skipped, so a limit
        // lowered since capture leaves the extras behind.
        if (ready.Count >= limit || !Ready(passenger, batch, player, current)
          || !TryLanding(player, passenger, placements, out var destination)) {
          skipped++;
          continue;
        }
        ready.Add((passenger, destination));
        placements.Add((destination, passenger.radius));
      } catch (Exception exception) {
        skipped++;
        plugin.LogWarning("Companion landing check: " + exception.GetBaseException().Message);
      }
      // The second pass checks Ready again before writing, since the first pass only chose spots.
      foreach (var item in ready) {
        var passenger = item.passenger;
        try {
          if (!Ready(passenger, batch, player, current)) { skipped++; continue; }
          Vector3 destination = item.destination;
          var destinationZdo = passenger.zdo;
          Quaternion orientation = player.transform.rotation;
          // The ZDO position and rotation are written whether or not a live instance is loaded.
          destinationZdo.SetPosition(destination);
          destinationZdo.SetRotation(orientation);
          Character creature = LiveCreature(passenger);
          if (creature) {
            creature.transform.SetPositionAndRotation(destination, orientation);
            // The rigidbody's position, rotation and velocity are reset so physics agrees with the
            // new transform.
            if (creature.GetComponent<Rigidbody>() is Rigidbody body) {
              body.position = destination;
              body.rotation = orientation;
              body.linearVelocity = Vector3.zero;
            }
            if (creature.GetComponent<MonsterAI>() is MonsterAI ai && passenger.following) {
              ai.SetFollowTarget(player.gameObject);
            }
          } else if (passenger.following) {
            plugin.StartCoroutine(RestoreFollow(passenger.id, player));
          }
          moved++;
        } catch (Exception exception) {
          skipped++;
          plugin.LogWarning("Companion travel: " + exception.GetBaseException().Message);
        }
      }
      if (moved > 0) ActionMessages.Popup(player, MessageHud.MessageType.Center,
        moved + (moved == 1 ? " companion travelled with you." : " companions travelled with you."));
      if (skipped > 0) ActionMessages.Popup(player, MessageHud.MessageType.Center,
        skipped + (skipped == 1 ? " companion stayed behind." : " companions stayed behind.")
        + " Check cargo and space at the destination.");
      } finally {
        // Runs on every path out of the try, restoring each captured tameable's unsummon distance.
        batch.Dispose();
      }
    }

    /// <summary>
    /// Checks a passenger against its current ZDO and live state; any mismatch returns false, which
    /// Finish counts as a skip.
    /// </summary>
    static bool Ready(Passenger passenger, Batch batch, Player player, ServerPolicy current)
    {
      var zdo = ZDOMan.instance?.GetZDO(passenger.id);
      // The ZDO must be the same object, owned here, tamed, not dead, with health above zero, and
      // carry no costume-body value.
      if (zdo == null || zdo != passenger.zdo || !zdo.IsOwner()
        || !zdo.GetBool(ZDOVars.s_tamed, false) || zdo.GetBool(ZDOVars.s_dead, false)
        || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f || zdo.GetString("VW_CostumeBody", "") != "") return false;
      // Squared drift from the captured spot may not exceed range² + 36; with range 10 that is
      // 136, about 11.7 units.
      if ((zdo.GetPosition() - passenger.source).sqrMagnitude > batch.range * batch.range + 36f) return false;
      var planar = passenger.source - batch.origin;
      // When current rules are at least as new, the smaller of the captured and current range
      // applies.
      float range = current.TravelRulesRevision >= batch.companionRevision
        ? Mathf.Min(batch.range, CreatureTravelRules.Range(current.CompanionTravelRange)) : batch.range;
      if (new Vector2(planar.x, planar.z).magnitude > range) return false;
      Character creature = LiveCreature(passenger);
      if (creature) {
        if (!creature.IsOwner() || creature.IsDead() || !creature.IsTamed()) return false;
        var ai = creature.GetComponent<MonsterAI>();
        if (passenger.following && (!ai || ai.GetFollowTarget() != player.gameObject)) return false;
        // A ridden creature fails only when its user id is set to someone else; a user of zero
        // passes.
        if (passenger.ridden) { long user = zdo.GetLong(ZDOVars.s_user, 0L); if (user != 0 && user != player.GetZDOID().UserID) return false; }
      }
      // Caller and policy rule bits are combined with bitwise or, so a restriction from either
      // applies.
      int effective = batch.rules | TravelRules.FromPolicy(current);
      // The item policy captured with the batch is used only when its revision is strictly newer
      // than the current one.
      var effectivePolicy = batch.policy != null && batch.policy.TravelRulesRevision > current.TravelRulesRevision ? batch.policy : current;
      return CreatureTravelCargo.Allowed(passenger.cargo, zdo, effective, effectivePolicy);
    }

    /// <summary>
    /// Returns the loaded Character only when its view is valid and still backed by the captured
    /// ZDO; otherwise null.
    /// </summary>
    static Character LiveCreature(Passenger passenger)
    {
      var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(passenger.id) : null;
      var view = instance ? instance.GetComponent<ZNetView>() : null;
      return view && view.IsValid() && view.GetZDO() == passenger.zdo ? view.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Tries four rings of eight points around the player, starting straight ahead and stepping 45
    /// degrees, and returns the first spot that passes every test.
    /// </summary>
    static bool TryLanding(Player player, Passenger passenger, List<(Vector3 point, float radius)> placements, out Vector3 destination)
    {
      destination = default;
      if (!ZoneSystem.instance || !ZNetScene.instance) return false;
      var overlaps = new Collider[32];
      Character moving = LiveCreature(passenger);
      float radius = passenger.radius;
      float height = Mathf.Max(passenger.height, radius * 2f);
      for (int ring = 0; ring < 4; ring++) {
        // Ring distances are radius + 2, 4.5, 7 and 9.5; for radius 0.5 that gives 2.5, 5, 7.5 and
        // 10 units.
        float distance = radius + 2f + ring * 2.5f;
        for (int i = 0; i < 8; i++) {
          Vector3 offset = Quaternion.AngleAxis(i * 45, Vector3.up) * player.transform.forward * distance;
          Vector3 candidate = player.transform.position + offset;
          if (!ZNetScene.instance.IsAreaReady(candidate) || !ZoneSystem.instance.FindFloor(candidate, out float floor)) continue;
          // The floor must lie within 3 units of the player's height.
          if (Mathf.Abs(floor - player.transform.position.y) > 3f) continue;
          candidate.y = floor + .15f;
          // Non-flying creatures reject a spot where any water surface is more than 0.2 above it.
          if (!passenger.flying && WaterVolume.Instances.Any(water => water && water.GetWaterSurface(candidate, Time.time) > candidate.y + .2f)) continue;
          // Keeps a 0.5 gap between this creature's radius and each spot already chosen in this
          // Finish call.
          if (placements.Any(placed => Vector3.Distance(placed.point, candidate) < placed.radius + radius + .5f)) continue;
          // The capsule spans from 0.05 above the spot to 0.05 above the creature's height.
          Vector3 a = candidate + Vector3.up * (radius + .05f), b = candidate + Vector3.up * (height - radius + .05f);
          int count = Physics.OverlapCapsuleNonAlloc(a, b, radius, overlaps, landingMask, QueryTriggerInteraction.Ignore);
          // A full buffer may have missed colliders, so the spot is treated as blocked.
          if (count == overlaps.Length) continue;
          bool foreign = false;
          for (int item = 0; item < count; item++) {
            Collider collider = overlaps[item];
            // Colliders under the creature's own transform are ignored; any other collider on the
            // mask blocks the spot.
            if (collider && (!moving || !collider.transform.IsChildOf(moving.transform))) { foreign = true; break; }
          }
          if (!foreign) { destination = candidate; return true; }
        }
      }
      return false;
    }

    /// <summary>
    /// Polls every 0.2 seconds of real time for up to 8 seconds until the instance is loaded and
    /// owned here, then sets it to follow; it stops early if the creature is untamed, dead, a
    /// costume body or lacks AI, or the player stops being local.
    /// </summary>
    static IEnumerator RestoreFollow(ZDOID id, Player player)
    {
      float deadline = Time.unscaledTime + 8f;
      while (player && Player.m_localPlayer == player && Time.unscaledTime < deadline) {
        var prefab = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        if (prefab) {
          var character = prefab.GetComponent<Character>();
          var ai = prefab.GetComponent<MonsterAI>();
          if (!character || !ai || !character.IsTamed() || character.IsDead() || CostumeBody.IsBody(character)) yield break;
          if (character.IsOwner()) {
            ai.SetFollowTarget(player.gameObject);
            yield break;
          }
        }
        yield return new WaitForSecondsRealtime(.2f);
      }
    }

    /// <summary>
    /// Ends the player's doodad control only when the controlled component is a saddle; other
    /// controls are left alone.
    /// </summary>
    internal static void DetachRider(Player player)
    {
      if (!player) return;
      var doodadController = player.GetDoodadController();
      if (doodadController != null && doodadController.GetControlledComponent() is Sadle)
        player.StopDoodadControl();
    }
  }
}
