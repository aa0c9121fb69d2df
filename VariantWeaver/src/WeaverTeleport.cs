/*
 * Runs a two-step travel flow for a proposal packet. Begin stores the proposal as a trip keyed by
 * id and token, and a coroutine keeps asking for confirmation until Receive records a matching
 * "weaverTravelReady" reply. StartApproved then checks combat, death, teleport and travel rules
 * before starting the native teleport, and WaitForArrival judges the outcome once the teleport
 * ends. Finish records the result on the trip and sends an "effectResult" reply. The trip table,
 * current transport and current player are shared static state: Begin clears them when either
 * changes, and each later step rechecks Current so work for an outdated session stops without
 * replying.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver {
  internal static class WeaverTeleport {
    /// <summary>
    /// Per-request state. approved is set only by Receive, and approvedUntil bounds how late it may
    /// be used. complete, success and error are what a repeated Begin replays, and touched orders
    /// the eviction of completed trips.
    /// </summary>
    private sealed class Trip {
      public Packet proposal;
      public Packet approved;
      public Player player;
      public string attempt;
      public string error;
      public double requestAt;
      public double approvedUntil;
      public double touched;
      public bool complete;
      public bool success;
    }

    /// <summary>
    /// Keyed by Key(packet); Begin keeps it at no more than 128 entries.
    /// </summary>
    private static readonly Dictionary<string, Trip> trips =
        new Dictionary<string, Trip>();
    private static Transport currentTransport;
    private static Player currentPlayer;

    internal static void Reset() {
      currentTransport = null;
      currentPlayer = null;
      trips.Clear();
    }
    /// <summary>
    /// Joins id and token with a colon, so id "a" and token "b" give "a:b".
    /// </summary>
    private static string Key(Packet packet) => packet.id + ":" + packet.token;

    /// <summary>
    /// Returns false only for other ops; every reply with this op counts as handled, including the
    /// ones ignored below.
    /// </summary>
    internal static bool Receive(Plugin plugin, Packet reply) {
      if (reply.op != "weaverTravelReady") return false;
      Trip trip;
      // Drops the reply unless the session is unchanged, the trip is still pending and unapproved,
      // the reply echoes this trip's current attempt id, and the local player is still the trip's
      // player. This discards replies to earlier attempts.
      if (plugin.Net != currentTransport ||
          Player.m_localPlayer != currentPlayer ||
          !trips.TryGetValue(Key(reply), out trip) ||
          trip.complete || trip.approved != null ||
          trip.attempt != reply.text || !trip.player ||
          Player.m_localPlayer != trip.player) return true;
      // A refusal sets error, which ends the wait loop in ConfirmBeforeTravel; an empty reason
      // becomes the default expiry message.
      if (!reply.flag)
        trip.error = string.IsNullOrEmpty(reply.b)
            ? "This travel request expired. Please try again."
            : reply.b;
      else {
        var now = Time.unscaledTimeAsDouble;
        // The budget comes from the reply value and the seconds since the request. A budget of
        // zero or less ignores the reply, so the coroutine keeps resending until its own deadline.
        var budget = TravelTiming.ConfirmBudget(reply.value, now - trip.requestAt);
        if (budget <= 0) return true;
        try {
          // The approved packet must repeat the proposal's id, token and a, and carry a finite
          // position; otherwise the exception message becomes the trip error.
          var approved = Transport.Parse<Packet>(reply.json);
          if (approved == null || approved.id != trip.proposal.id ||
            approved.token != trip.proposal.token ||
            approved.a != trip.proposal.a || !approved.position.Finite)
            throw new InvalidOperationException(
              "Invalid WeaverEditor travel confirmation.");
          trip.approved = approved;
          // ConfirmBeforeTravel fails the trip if it resumes at or after this time.
          trip.approvedUntil = now + budget;
        } catch (Exception error) {
          trip.error = error.GetBaseException().Message;
        }
      }
      return true;
    }

    /// <summary>
    /// A repeated key never starts a second trip. If that trip is complete for the same player, its
    /// stored result is sent again; otherwise the call returns without a reply.
    /// </summary>
    public static void Begin(Plugin plugin, Packet packet, Player player) {
      if (!ReferenceEquals(currentTransport, plugin.Net) ||
          !ReferenceEquals(currentPlayer, player)) {
        Reset();
        currentTransport = plugin.Net;
        currentPlayer = player;
      }
      var key = Key(packet);
      if (trips.TryGetValue(key, out var existing)) {
        if (existing.player == player && existing.complete)
          Reply(plugin.Net, packet, existing.success, existing.error);
        return;
      }
      // Evicts the oldest completed trips by touched, enough to leave room for one more. With 130
      // trips it takes 130 - 128 + 1 = 3; below 127 the count is zero or negative and nothing is
      // taken. ToArray finishes the query before the dictionary is changed.
      foreach (var stale in trips.Where(pair => pair.Value.complete)
                                 .OrderBy(pair => pair.Value.touched)
                                 .Take(
                                    trips.Count - 128 + 1)
                                 .Select(pair => pair.Key).ToArray())
        trips.Remove(stale);
      // Only pending trips remain at this point, so the new request is refused.
      if (trips.Count >= 128) {
        Reply(plugin.Net, packet, false, "Your previous WeaverEditor teleport is still finishing.");
        return;
      }
      // Each Begin gets a fresh attempt id, which Receive requires replies to echo.
      var trip = new Trip {
        proposal = packet,
        player = player,
        touched = Time.unscaledTimeAsDouble,
        attempt = Id.New(),
        requestAt = Time.unscaledTimeAsDouble
      };
      trips.Add(key, trip);
      // The coroutine keeps the transport current at this moment, so a later transport change
      // stops it through Current.
      plugin.StartCoroutine(ConfirmBeforeTravel(plugin, plugin.Net, trip));
    }

    /// <summary>
    /// Requires the plugin to still exist, both the plugin and the static state to still use this
    /// transport, and the trip's player to exist and be the local player.
    /// </summary>
    private static bool Current(Plugin plugin, Transport transport, Trip trip) =>
        plugin &&
        ReferenceEquals(plugin.Net, transport) &&
        ReferenceEquals(currentTransport, transport) &&
    trip.player && Player.m_localPlayer == trip.player;

    private static IEnumerator ConfirmBeforeTravel(Plugin plugin,
                                                   Transport transport,
                                                   Trip trip) {
      // Gives the confirmation 120 seconds. Because retryAt starts at 0, the first request goes
      // out at once, and then again every 5 seconds: at 0, 5, 10 and so on.
      var deadline = Time.unscaledTimeAsDouble + 120;
      double retryAt = 0;
      while (Current(plugin, transport, trip) && trip.approved == null &&
             trip.error == null &&
             Time.unscaledTimeAsDouble < deadline) {
        var now = Time.unscaledTimeAsDouble;
        if (now >= retryAt) {
          retryAt = now + 5;
          transport.Request(new Packet {
            op = "weaverTravelConfirm",
            id = trip.proposal.id,
            token = trip.proposal.token,
            text = trip.attempt
          });
        }
        // Checks again after the request, so a result recorded meanwhile ends the loop without
        // waiting another frame.
        if (trip.approved == null && trip.error == null) yield return null;
      }
      if (!Current(plugin, transport, trip)) yield break;
      // A missing approval, or one that arrives after its budget ran out, fails the trip with the
      // stored error or the expiry message.
      if (trip.approved == null || Time.unscaledTimeAsDouble >= trip.approvedUntil) {
        Finish(plugin, transport, trip, false,
            trip.error ?? "This travel request expired. Please try again.");
        yield break;
      }
      StartApproved(plugin, transport, trip);
    }

    /// <summary>
    /// Runs its checks in order; a throw before the teleport starts disposes the captured
    /// companions and fails the trip.
    /// </summary>
    private static void StartApproved(Plugin plugin, Transport transport,
                                      Trip trip) {
      var proposal = trip.approved;
      var player = trip.player;
      CreatureTravel.Batch companions = null;
      WeaverTeleportLease lease = null;
      var started = false;
      try {
        CombatTravel.ObserveTargets();
        if (CombatTravel.BlockReason != "")
          throw new InvalidOperationException(CombatTravel.BlockReason);
        if (!proposal.position.Finite)
          throw new InvalidOperationException(
              "Invalid WeaverEditor destination.");
        if (player.IsDead())
          throw new InvalidOperationException("You cannot travel while dead.");
        if (player.IsTeleporting())
          throw new InvalidOperationException(
              "Your previous teleport is still finishing.");
        var actual = plugin.IsServer ? plugin.Policy : plugin.View?.policy;
        if (actual == null)
          throw new InvalidOperationException(
              "Your travel requirements could not be checked. Try again when your inventory is ready.");
        // The proposal's rules are combined with those derived from the local policy, which is the
        // server policy or the received view's policy.
        var rules = proposal.travelRules |
                    TravelRules.FromPolicy(actual);
        var effectPolicy = TravelRestrictions.EffectPolicy(proposal, actual);
        var denied = TravelRestrictions.BlockReason(player, rules, effectPolicy);
        if (denied != "") throw new InvalidOperationException(denied);
        var targetPosition = Plugin.Unity(proposal.position);
        // The lease constructor throws if the game fields are unusable or the character is not
        // owned here; the catch below handles that.
        lease = new WeaverTeleportLease(player, targetPosition, transport);
        companions = CreatureTravel.Capture(plugin, proposal, player, rules,
                                            effectPolicy);
        using (CreatureTravel.PortalScope()) {
          started = player.TeleportTo(
              targetPosition, player.transform.rotation, true);
        }
        if (!started)
          throw new InvalidOperationException(
              "The WeaverEditor teleport could not start.");
        // Records whether the native state matches this lease; ReturnToOrigin refuses to act
        // unless this succeeded.
        lease.CaptureStarted();
        CreatureTravel.DetachRider(player);
        CostumeClient.BeginTravel(targetPosition);
        plugin.StartCoroutine(
            WaitForArrival(plugin, transport, trip, companions, lease));
      } catch (Exception error) {
        // After the teleport has started, a failure first tries to send the player back. If the
        // lease refuses, WaitForArrival takes over instead, so cleanup and the reply happen once
        // the native teleport ends.
        if (started && lease != null &&
            !lease.ReturnToOrigin(plugin, transport)) {
          plugin.StartCoroutine(
              WaitForArrival(plugin, transport, trip, companions, lease));
          return;
        }
        companions?.Dispose();
        Finish(plugin, transport, trip, false, error.Message);
      }
    }

    /// <summary>
    /// Waits up to 60 seconds in real time, polling every 0.1 seconds. The first bare yield gives
    /// the teleport one frame before IsTeleporting is tested.
    /// </summary>
    private static IEnumerator WaitForArrival(Plugin plugin,
                                              Transport transport,
                                              Trip trip,
                                              CreatureTravel.Batch companions,
                                              WeaverTeleportLease lease) {
      // Called from finally, so costume travel is abandoned and companions are disposed on the
      // normal end and on the early yield break alike.
      void Abandon() {
        CostumeClient.AbandonTravel(trip.player, transport);
        companions?.Dispose();
      }
      try {
        var givingUp = Time.unscaledTimeAsDouble + 60;
        yield return null;
        while (Current(plugin, transport, trip) && trip.player.IsTeleporting() &&
               Time.unscaledTimeAsDouble < givingUp)
          yield return new WaitForSecondsRealtime(0.1f);
        if (!Current(plugin, transport, trip)) {
          yield break;
        }
        // Arrival compares only horizontal distance, within 8 units (64 squared). For example, dx
        // 6 and dz 5 give 61 and count as arrived, while dx 6 and dz 6 give 72 and do not.
        var expected = Plugin.Unity(trip.approved.position);
        var position = trip.player.transform.position;
        var dx = position.x - expected.x;
        var dz = position.z - expected.z;
        var arrived = !trip.player.IsDead() &&
                      !trip.player.IsTeleporting() && dx * dx + dz * dz <= 64;
        // A return is tried only when the player is still teleporting after the wait, that is,
        // when it timed out.
        var returned = !arrived && trip.player.IsTeleporting() &&
                       lease.ReturnToOrigin(plugin, transport);
        CostumeClient.FinishTravel(arrived);
        CreatureTravel.Finish(plugin, companions, trip.player, arrived);
        Finish(plugin, transport, trip, arrived, arrived ? "" :
            returned ? "The destination did not load in time. Returning to your departure point." :
            trip.player.IsTeleporting() ? "Another travel handler is still finishing." :
            "WeaverEditor travel did not finish at its destination.");
      } finally {
        Abandon();
      }
    }

    /// <summary>
    /// Does nothing for an outdated session, so such a trip stays incomplete and sends no reply.
    /// </summary>
    private static void Finish(Plugin plugin, Transport transport, Trip trip,
                               bool success, string error) {
      if (!Current(plugin, transport, trip)) return;
      trip.complete = true;
      trip.success = success;
      trip.error = error;
      trip.touched = Time.unscaledTimeAsDouble;
      if (!success) TravelRestrictions.Notify(plugin, trip.player, error);
      Reply(transport, trip.proposal, success, error);
    }

    private static void Reply(Transport transport, Packet packet, bool success,
                              string error) {
      // Packets without an id get no reply.
      if (string.IsNullOrEmpty(packet.id)) return;
      transport.Request(new Packet {
        op = "effectResult",
        id = packet.id,
        token = packet.token,
        flag = success,
        number = -1,
        text = error
      });
    }
  }
}
