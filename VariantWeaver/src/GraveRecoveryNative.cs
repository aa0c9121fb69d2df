/*
 * Holds the local lock table that freezes a grave during a move, plus the grave checks the move
 * depends on. Freeze saves the grave's transform sync and rigidbody state, turns sync off and
 * makes the body kinematic. Place writes a new position into the ZDO and the loaded object.
 * Release restores the saved flags. The Harmony prefixes at the end use the same table to block
 * server owner changes, despawning, floating-terrain updates and interaction while a grave is
 * locked. GraveOwnershipMessage is the json payload that the client handoff exchanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

/// <summary>
/// zdoUser and zdoId together form the grave's ZDOID. The remaining fields carry the expected owner
/// state and the owner's snapshot.
/// </summary>
[Serializable]
internal sealed class GraveOwnershipMessage
{
    public string world = "";

    public long zdoUser;

    public uint zdoId;

    /// <summary>
    /// The peer that must own the grave before the client acknowledges the move.
    /// </summary>
    public long serverOwner;

    /// <summary>
    /// The client acknowledges only once the grave's OwnerRevision is at least this value.
    /// </summary>
    public ushort ownerRevision;

    public uint dataRevision;

    public Vec position;

    /// <summary>
    /// Lowercase hex SHA-256 of the stored item bytes, as built by ItemsHash.
    /// </summary>
    public string itemsHash = "";

    /// <summary>
    /// Measured on the same clock as plugin.Now. ReadMessage accepts values from now to 60 units
    /// ahead.
    /// </summary>
    public double expires;
}

internal static class GraveRecoveryNative
{
    /// <summary>
    /// Saves the sync enabled flag and kinematic flag that were in place before the freeze, so that
    /// Release can restore them.
    /// </summary>
    private sealed class LockState
    {
        internal string token;
        internal ZDO zdo;
        internal ZNetView view;
        internal ZSyncTransform sync;
        internal bool syncEnabled;
        internal Rigidbody body;
        internal bool kinematic;
        internal double expires;
    }

    internal static readonly int IdentityField = StringExtensionMethods.GetStableHashCode("zenberel.weaver.graveRecoveryId");
    private static readonly Dictionary<ZDOID, LockState> locks = new();
    /// <summary>
    /// May be null. Busy then treats the last take-all as long ago.
    /// </summary>
    private static readonly FieldInfo lastTakeAll = AccessTools.Field(typeof(Container), "m_lastTakeAllTime");

    /// <summary>
    /// Returns "" when the ZDO is null or has no stored identity.
    /// </summary>
    internal static string Identity(ZDO zdo) => zdo?.GetString(IdentityField, "") ?? "";

    internal static string WorldId() => ZNet.instance ? ZNet.instance.GetWorldUID().ToString() : "";

    /// <summary>
    /// Returns 10000 when the world-size mod is absent. When the mod is present, a value that
    /// cannot be read throws instead of falling back, so a wrong boundary is never used.
    /// </summary>
    internal static double WorldRadius()
    {
        var type = OptionalIntegration.FindType("ExpandWorldSize.Configuration");
        if (type == null) return 10000;
        try
        {
            var property = type.GetProperty("WorldRadius", BindingFlags.Public | BindingFlags.Static);
            if (property == null) throw new MissingMemberException("Expand World Size's world radius changed.");
            return Convert.ToDouble(property.GetValue(null), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception error)
        {
            throw new InvalidOperationException("The expanded world's boundary could not be read. Wait for its settings to load.", error);
        }
    }

    /// <summary>
    /// Takes the tombstone prefab from the Player prefab. It returns "" before the scene exists,
    /// and IsGrave then rejects every ZDO.
    /// </summary>
    internal static string PrefabName()
    {
        var player = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
        var tombstone = player ? player.GetComponent<Player>()?.m_tombstone : null;
        return tombstone ? tombstone.name : "";
    }

    internal static bool IsGrave(ZDO zdo)
    {
        var prefab = PrefabName();
        return prefab != "" && IsGrave(zdo, StringExtensionMethods.GetStableHashCode(prefab));
    }

    /// <summary>
    /// Besides matching the prefab hash, the ZDO must be valid and persistent.
    /// </summary>
    internal static bool IsGrave(ZDO zdo, int prefabHash) =>
        zdo != null && zdo.IsValid() && zdo.GetPrefab() == prefabHash && zdo.Persistent;

    /// <summary>
    /// Returns "" when there is no item array, and Freeze treats that as an inventory that is not
    /// ready. Otherwise it returns 64 lowercase hex characters.
    /// </summary>
    internal static string ItemsHash(ZDO zdo)
    {
        var bytes = zdo.GetByteArray(ZDOVars.s_items);
        if (bytes == null) return "";
        using var hash = SHA256.Create();
        return string.Concat(hash.ComputeHash(bytes).Select(value => value.ToString("x2")));
    }

    internal static ZNetView Instance(ZDO zdo) => ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;

    /// <summary>
    /// A floating-terrain body takes precedence over the object's own rigidbody.
    /// </summary>
    private static Rigidbody Body(ZNetView view) => view
        ? FloatingTerrain.GetBody(view.gameObject) ?? view.GetComponent<Rigidbody>()
        : null;

    /// <summary>
    /// A body on a separate transform is shifted by the same delta as the view, so its offset is
    /// kept. For example, with the view at (0,0,0), the body at (0,1,0) and a target of (10,0,0),
    /// the delta is (10,0,0) and the body ends at (10,1,0). Velocities are zeroed only on
    /// non-kinematic bodies.
    /// </summary>
    private static void PlaceBody(ZNetView view, Vector3 position)
    {
        var body = Body(view);
        var delta = position - view.transform.position;
        if (body != null && body.transform != view.transform) body.transform.position += delta;
        view.transform.position = position;
        if (body == null) return;
        body.position = body.transform.position;
        if (!body.isKinematic)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Busy when the integrations are unavailable, when the grave is locked (unless includeLock is
    /// false), when the stored in-use flag counts, or when the loaded container is open or has a
    /// pending chest request. It is also busy when the local owner took all items less than 2.5
    /// seconds ago. A grave without a loaded container is judged by the stored checks alone.
    /// </summary>
    internal static bool Busy(ZDO zdo, bool includeLock = true)
    {
        if (!GraveRecoveryIntegrations.Ready() || (includeLock && locks.ContainsKey(zdo.m_uid)) || StoredBusy(zdo)) return true;
        var view = Instance(zdo);
        var container = view ? view.GetComponent<Container>() : null;
        if (!container) return false;
        if (container.IsInUse() || GraveRecoveryIntegrations.Pending(container)) return true;
        return zdo.IsOwner() && Time.time - (lastTakeAll == null ? -100f : (float)lastTakeAll.GetValue(container)) < 2.5f;
    }

    /// <summary>
    /// When the flag is set, the local owner ignores it because Busy checks the live container. The
    /// server ignores it when the owning peer is gone or not ready, so the flag alone cannot block
    /// a move. Other clients treat it as busy.
    /// </summary>
    private static bool StoredBusy(ZDO zdo)
    {
        if (zdo.GetInt(ZDOVars.s_inUse, 0) == 0) return false;
        if (!ZNet.instance) return true;
        if (zdo.GetOwner() == ZNet.GetUID()) return false;
        if (!ZNet.instance.IsServer()) return true;
        var peer = ZNet.instance.GetPeer(zdo.GetOwner());
        return peer != null && peer.IsReady();
    }

    /// <summary>
    /// Returns -1 when the grave is not loaded. Freeze rejects only 0, so an unloaded grave still
    /// needs a non-empty items hash.
    /// </summary>
    internal static int ItemCount(ZDO zdo)
    {
        var view = Instance(zdo);
        var container = view ? view.GetComponent<Container>() : null;
        return container?.GetInventory()?.NrOfItems() ?? -1;
    }

    /// <summary>
    /// The early exit on an empty table skips the component lookups in the common case.
    /// </summary>
    internal static bool IsLocked(Container container)
    {
        if (locks.Count == 0) return false;
        var view = container ? container.GetComponent<ZNetView>() : null;
        var zdo = view ? view.GetZDO() : null;
        return zdo != null && locks.ContainsKey(zdo.m_uid);
    }

    internal static bool IsLocked(ZDOID id) => locks.Count != 0 && locks.ContainsKey(id);

    internal static bool IsLocked(FloatingTerrain terrain)
    {
        if (locks.Count == 0 || !terrain) return false;
        var view = terrain.GetComponent<ZNetView>();
        return view && view.GetZDO() != null && locks.ContainsKey(view.GetZDO().m_uid);
    }

    internal static bool IsLocked(TombStone grave)
    {
        if (locks.Count == 0) return false;
        var view = grave ? grave.GetComponent<ZNetView>() : null;
        var zdo = view ? view.GetZDO() : null;
        return zdo != null && locks.ContainsKey(zdo.m_uid);
    }

    /// <summary>
    /// Restricts owner changes only on the server and only for locked ZDOs. Keeping the current
    /// owner, or the server itself taking ownership, is still allowed; any other owner is refused.
    /// </summary>
    internal static bool AllowOwnerChange(ZDO zdo, long owner) =>
        locks.Count == 0 || !ZNet.instance || !ZNet.instance.IsServer() ||
        !locks.ContainsKey(zdo.m_uid) || owner == zdo.GetOwner() || owner == ZNet.GetUID();

    /// <summary>
    /// A repeat under the same token returns without changing anything, which keeps Prepare retries
    /// harmless. A different token throws. The lock entry is added before any component is changed.
    /// </summary>
    internal static void Freeze(ZDO zdo, string token, double expires)
    {
        if (locks.TryGetValue(zdo.m_uid, out var existing))
        {
            if (existing.token != token) throw new InvalidOperationException("This grave has another recovery in progress.");
            return;
        }
        if (!IsGrave(zdo) || Busy(zdo)) throw new InvalidOperationException("The grave is open or still finishing a loot request.");
        if (ItemCount(zdo) == 0 || ItemsHash(zdo) == "") throw new InvalidOperationException("The grave is empty or its inventory is not ready.");
        var view = Instance(zdo);
        var state = new LockState
        {
            token = token,
            zdo = zdo,
            view = view,
            sync = view ? view.GetComponent<ZSyncTransform>() : null,
            body = Body(view),
            expires = expires
        };
        state.syncEnabled = state.sync && state.sync.enabled;
        state.kinematic = state.body && state.body.isKinematic;
        locks.Add(zdo.m_uid, state);
        // Turning sync off keeps the transform sync component from moving the object while it is
        // locked.
        if (state.sync) state.sync.enabled = false;
        if (state.body)
        {
            if (!state.body.isKinematic)
            {
                state.body.linearVelocity = Vector3.zero;
                state.body.angularVelocity = Vector3.zero;
            }
            state.body.isKinematic = true;
        }
    }

    /// <summary>
    /// Sets the spawn point to the anchor, or removes it when hasAnchor is false. A removal also
    /// increments DataRevision and marks the sector dirty. The stored velocities are zeroed, the
    /// loaded object is moved, and SyncTransforms makes physics see the new position at once.
    /// ForceSendZDO then pushes the ZDO out.
    /// </summary>
    internal static void Place(ZDO zdo, Vec position, Vec anchor, bool hasAnchor = true)
    {
        var world = Plugin.Unity(position);
        if (hasAnchor) zdo.Set(ZDOVars.s_spawnPoint, Plugin.Unity(anchor));
        else if (zdo.RemoveVec3(ZDOVars.s_spawnPoint))
        {
            zdo.DataRevision++;
            ZDOMan.instance.SetDirtySector(zdo);
        }
        zdo.Set(ZDOVars.s_velHash, Vector3.zero);
        zdo.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
        zdo.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
        zdo.SetPosition(world);
        var view = Instance(zdo);
        if (view)
        {
            PlaceBody(view, world);
            Physics.SyncTransforms();
        }
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    /// <summary>
    /// Only the token that created the lock can release it. The body is first placed at the ZDO's
    /// current position, which Place may have changed, and only then gets back its saved kinematic
    /// flag.
    /// </summary>
    internal static void Release(ZDOID id, string token)
    {
        if (!locks.TryGetValue(id, out var state) || state.token != token) return;
        locks.Remove(id);
        if (state.view && state.zdo.IsValid())
        {
            var position = state.zdo.GetPosition();
            PlaceBody(state.view, position);
            var body = Body(state.view);
            if (body) body.isKinematic = state.kinematic;
        }
        if (state.sync) state.sync.enabled = state.syncEnabled;
        Physics.SyncTransforms();
    }

    internal static void Tick(double now)
    {
        // The expired entries are copied first because Release removes them from the table.
        foreach (var pair in locks.Where(pair => pair.Value.expires < now).ToArray()) Release(pair.Key, pair.Value.token);
    }

    internal static void Reset()
    {
        foreach (var pair in locks.ToArray()) Release(pair.Key, pair.Value.token);
    }
}

/// <summary>
/// Returning false from this prefix skips SetOwner, so the owner stays as it was.
/// </summary>
[HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
[HarmonyPriority(Priority.First)]
internal static class GraveRecoveryOwnerGuard
{
    private static bool Prefix(ZDO __instance, long uid) => GraveRecoveryNative.AllowOwnerChange(__instance, uid);
}

/// <summary>
/// Locked graves skip their despawn update.
/// </summary>
[HarmonyPatch(typeof(TombStone), nameof(TombStone.UpdateDespawn))]
[HarmonyPriority(Priority.First)]
internal static class GraveRecoveryTombStoneGuard
{
    private static bool Prefix(TombStone __instance) => !GraveRecoveryNative.IsLocked(__instance);
}

/// <summary>
/// Terrain updates are skipped for a locked object so they cannot move it while frozen.
/// </summary>
[HarmonyPatch(typeof(FloatingTerrain))]
[HarmonyPriority(Priority.First)]
internal static class GraveRecoveryFloatingTerrainGuard
{
    [HarmonyPatch(nameof(FloatingTerrain.UpdateTerrain))]
    [HarmonyPrefix]
    private static bool UpdateTerrain(FloatingTerrain __instance) => !GraveRecoveryNative.IsLocked(__instance);

    [HarmonyPatch(nameof(FloatingTerrain.FixedUpdate))]
    [HarmonyPrefix]
    private static bool FixedUpdate(FloatingTerrain __instance) => !GraveRecoveryNative.IsLocked(__instance);
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
[HarmonyPriority(Priority.First)]
internal static class GraveRecoveryTombStoneInteractGuard
{
    /// <summary>
    /// Reports the interaction as failed and skips the original while the grave is locked.
    /// </summary>
    private static bool Prefix(TombStone __instance, ref bool __result)
    {
        if (!GraveRecoveryNative.IsLocked(__instance)) return true;
        __result = false;
        return false;
    }
}
