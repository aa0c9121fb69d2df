/*
 * Handles the native teleport state through reflection on the player's private teleport fields.
 * The constructor refuses to run unless every field exists with the expected type and the
 * character is valid and locally owned, and it records the origin and rotation. CaptureStarted,
 * called after TeleportTo, confirms that the native state matches what this lease asked for.
 * ReturnToOrigin rewrites that state to the origin only while the match still holds.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver {
  // Owns a WeaverEditor teleport from native start through success or failure.
  // The native state is restored only while it is still the state Valheim
  // created, so vanilla cancellation and the native timeout are never fought.
  internal sealed class WeaverTeleportLease {
    /// <summary>
    /// Field yields null when the type differs, and the constructor refuses to run if any of these
    /// is null.
    /// </summary>
    private static readonly FieldInfo teleporting =
        Field("m_teleporting", typeof(bool));
    private static readonly FieldInfo distant =
        Field("m_distantTeleport", typeof(bool));
    private static readonly FieldInfo timer =
        Field("m_teleportTimer", typeof(float));
    private static readonly FieldInfo fromPosition =
        Field("m_teleportFromPos", typeof(Vector3));
    private static readonly FieldInfo fromRotation =
        Field("m_teleportFromRot", typeof(Quaternion));
    private static readonly FieldInfo targetPosition =
        Field("m_teleportTargetPos", typeof(Vector3));
    private static readonly FieldInfo targetRotation =
        Field("m_teleportTargetRot", typeof(Quaternion));
    /// <summary>
    /// Looked up directly, so its float type is checked in the constructor instead.
    /// </summary>
    private static readonly FieldInfo airAltitude =
        AccessTools.Field(typeof(Character), "m_maxAirAltitude");
    private static readonly MethodInfo invalidateLiquid =
        AccessTools.Method(typeof(Character), "InvalidateCachedLiquidDepth");

    private readonly Player player;
    private readonly Transport transport;
    private readonly ZNet net;
    private readonly ZNetView view;
    private readonly Rigidbody body;
    private readonly Vector3 origin;
    private readonly Vector3 target;
    private readonly Quaternion rotation;
    /// <summary>
    /// Set by CaptureStarted and cleared by ReturnToOrigin, so each capture allows at most one
    /// return.
    /// </summary>
    private bool started;

    private static FieldInfo Field(string name, Type type) {
      var field = AccessTools.Field(typeof(Player), name);
      return field?.FieldType == type ? field : null;
    }

    internal WeaverTeleportLease(Player player, Vector3 target,
                                 Transport transport) {
      if (teleporting == null || distant == null || timer == null ||
          fromPosition == null || fromRotation == null ||
          targetPosition == null || targetRotation == null ||
          airAltitude?.FieldType != typeof(float) ||
          invalidateLiquid == null)
        throw new InvalidOperationException(
            "This game version cannot safely start WeaverEditor travel.");
      this.player = player;
      this.target = target;
      this.transport = transport;
      net = ZNet.instance;
      view = player.GetComponent<ZNetView>();
      body = player.GetComponent<Rigidbody>();
      if (!net || !view || !view.IsValid() || !view.IsOwner() || !body)
        throw new InvalidOperationException(
            "Your character is not ready for travel yet.");
      // Taken before TeleportTo is called with the current rotation, which is why Matches compares
      // both the native from and target rotations to this one value.
      origin = player.transform.position;
      rotation = player.transform.rotation;
    }

    internal bool CaptureStarted() {
      started = Matches();
      return started;
    }

    /// <summary>
    /// Positions must agree within 0.01 units (squared distance below 0.0001) and rotations within
    /// 0.01 degrees. The teleporting and distant flags must both be set, and the player, view, body
    /// and network instance must be the same objects as at construction.
    /// </summary>
    private bool Matches() {
      return player && Player.m_localPlayer == player && body && view &&
             view.IsValid() && view.IsOwner() && net &&
             ZNet.instance == net &&
             (bool)teleporting.GetValue(player) &&
             (bool)distant.GetValue(player) &&
             ((Vector3)fromPosition.GetValue(player) - origin).sqrMagnitude <
                 0.0001f &&
             ((Vector3)targetPosition.GetValue(player) - target).sqrMagnitude <
                 0.0001f &&
             Quaternion.Angle((Quaternion)fromRotation.GetValue(player),
                              rotation) < 0.01f &&
             Quaternion.Angle((Quaternion)targetRotation.GetValue(player),
                              rotation) < 0.01f;
    }

    /// <summary>
    /// The connection passed in must be the transport given at construction and still be the
    /// plugin's current one.
    /// </summary>
    internal bool ReturnToOrigin(Plugin plugin, Transport connection) {
      if (!started || !plugin || plugin.Net != transport ||
          connection != transport || !player || player.IsDead() ||
          !Matches())
        return false;
      // Clears started first, then points the native target at the origin, clears the distant flag
      // and timer, and moves the body there with zero velocity. It also resets the air altitude,
      // the liquid cache, look direction, cloth and network reference position to match the
      // origin.
      started = false;
      targetPosition.SetValue(player, origin);
      targetRotation.SetValue(player, rotation);
      distant.SetValue(player, false);
      timer.SetValue(player, 0f);
      player.transform.SetPositionAndRotation(origin, rotation);
      body.linearVelocity = Vector3.zero;
      body.angularVelocity = Vector3.zero;
      airAltitude.SetValue(player, origin.y);
      invalidateLiquid.Invoke(player, null);
      player.SetLookDir(rotation * Vector3.forward, 0f);
      player.ResetCloth();
      net.SetReferencePosition(origin);
      return true;
    }
  }
}
