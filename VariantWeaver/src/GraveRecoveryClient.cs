/*
 * Runs the client side of a server-driven grave move and shows the map notices that follow it.
 * Receive routes each grave packet op to a handler. Prepare checks the grave, freezes it through
 * GraveRecoveryNative and records a handoff. Ownership marks that handoff as waiting, and Tick
 * sends one success reply once the grave's ownership has reached the server. Release, expiry or
 * Reset unlocks the grave and drops the entry; every step after Prepare must carry the same id and
 * token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class GraveRecoveryClient
{
    /// <summary>
    /// One pending move. The token must match on every later packet, waiting is set once the server
    /// has sent its ownership message, and acknowledged makes Tick send the success reply only
    /// once.
    /// </summary>
    private sealed class Handoff
    {
        internal string id;
        internal string token;
        internal GraveOwnershipMessage message;
        internal bool waiting;
        internal bool acknowledged;
    }

    /// <summary>
    /// Keyed by the server's handoff id and capped at 16 entries by Prepare. Entries leave only
    /// through Release or Reset; Tick's expiry path goes through Release.
    /// </summary>
    private static readonly Dictionary<string, Handoff> handoffs = new();
    /// <summary>
    /// Holds world:character:id keys, so each notice adds a pin and shows a popup once until Reset,
    /// even if the server sends it again.
    /// </summary>
    private static readonly HashSet<string> shownNotices = new();
    /// <summary>
    /// Reads the minimap's private pin list by reflection. If the field is not found, Notice cannot
    /// look for an existing pin and always adds one.
    /// </summary>
    private static readonly System.Reflection.FieldInfo pinsField = AccessTools.Field(typeof(Minimap), "m_pins");

    /// <summary>
    /// Returns true when the op belongs to grave recovery, so the caller stops looking; false lets
    /// other handlers try the packet. Scan and status ops go straight to the UI when it exists.
    /// </summary>
    internal static bool Receive(Plugin plugin, Packet packet)
    {
        switch (packet.op)
        {
            case "graveScanBatch":
            case "graveRecoveryState":
            case "graveRecoveryStatus":
                plugin.UI?.ReceiveGraveRecovery(packet);
                return true;
            case "graveMovePrepare":
                Prepare(plugin, packet);
                return true;
            case "graveMoveOwnership":
                Ownership(plugin, packet);
                return true;
            case "graveMoveRelease":
                Release(packet);
                return true;
            case "graveRecoveryNotice":
                Notice(plugin, packet);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Both id and token must be 32-digit "N" format GUIDs, and the json may be at most 4096
    /// characters. The message must name this world, have a nonzero zdoId and a finite position,
    /// and expire within the next 60 units of plugin.Now. For example, with Now = 100, expires =
    /// 161 and expires = 99 are both rejected. Any failure throws, and callers send the exception
    /// text back to the server.
    /// </summary>
    private static GraveOwnershipMessage ReadMessage(Plugin plugin, Packet packet)
    {
        if (!Guid.TryParseExact(packet.id, "N", out _) ||
            !Guid.TryParseExact(packet.token, "N", out _) ||
            packet.json == null || packet.json.Length > 4096)
            throw new InvalidOperationException("Invalid grave handoff.");
        var message = Transport.Parse<GraveOwnershipMessage>(packet.json);
        if (message == null || message.world != GraveRecoveryNative.WorldId() || message.zdoId == 0 ||
            !message.position.Finite || double.IsNaN(message.expires) || double.IsInfinity(message.expires) ||
            message.expires < plugin.Now || message.expires > plugin.Now + 60)
            throw new InvalidOperationException("The grave handoff expired or belongs to another world.");
        return message;
    }

    /// <summary>
    /// Always answers with graveMovePrepared: flag true plus the json snapshot on success, or just
    /// the error text. A repeat for a known id with the same token and grave sends the stored
    /// snapshot again without freezing a second time. A changed token or grave is refused.
    /// </summary>
    private static void Prepare(Plugin plugin, Packet packet)
    {
        var response = new Packet { op = "graveMovePrepared", id = packet.id, token = packet.token };
        try
        {
            var message = ReadMessage(plugin, packet);
            if (handoffs.TryGetValue(packet.id, out var handoff))
            {
                if (handoff.token != packet.token || handoff.message.zdoUser != message.zdoUser || handoff.message.zdoId != message.zdoId)
                    throw new InvalidOperationException("The grave handoff changed.");
                message = handoff.message;
            }
            else
            {
                // Only new handoffs count against the cap. Retries for a known id pass the branch
                // above and never reach this check.
                if (handoffs.Count >= 16)
                    throw new InvalidOperationException("Too many grave handoffs are pending.");
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(message.zdoUser, message.zdoId));
                // Only the current network owner takes the snapshot, so the values sent back come
                // from the copy that is being written to.
                if (!GraveRecoveryNative.IsGrave(zdo) || !zdo.IsOwner())
                    throw new InvalidOperationException("The grave's network owner changed. Refresh and retry.");
                // Freeze throws when the grave is busy, empty or locked under another token. It
                // runs before the handoff is added, so a refused freeze leaves no entry behind.
                GraveRecoveryNative.Freeze(zdo, packet.token, message.expires);
                // These fields replace the server's copies with the owner's current position,
                // revisions and item hash.
                message.position = Plugin.Data(zdo.GetPosition());
                message.dataRevision = zdo.DataRevision;
                message.ownerRevision = zdo.OwnerRevision;
                message.itemsHash = GraveRecoveryNative.ItemsHash(zdo);
                handoffs.Add(packet.id, new Handoff { id = packet.id, token = packet.token, message = message });
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
            response.json = Transport.Json(message, false);
            response.flag = true;
        }
        catch (Exception error)
        {
            response.text = error.GetBaseException().Message;
        }
        plugin.Net.Request(response);
    }

    /// <summary>
    /// Takes the server's ownership message for a known handoff. Unknown ids and mismatched tokens
    /// or graves are ignored without a reply. The stored message is replaced so that Tick compares
    /// against the serverOwner and ownerRevision given here. Tick runs at once, so a change that
    /// has already arrived is acknowledged without waiting for the next frame.
    /// </summary>
    private static void Ownership(Plugin plugin, Packet packet)
    {
        try
        {
            var message = ReadMessage(plugin, packet);
            if (!handoffs.TryGetValue(packet.id, out var handoff) || handoff.token != packet.token ||
                handoff.message.zdoUser != message.zdoUser || handoff.message.zdoId != message.zdoId)
                return;
            handoff.message = message;
            handoff.waiting = true;
            Tick(plugin);
        }
        catch (Exception error)
        {
            plugin.Net.Request(new Packet
            {
                op = "graveMoveOwned", id = packet.id, token = packet.token, text = error.GetBaseException().Message
            });
        }
    }

    /// <summary>
    /// Iterates over a copy because Release removes entries. An expired handoff is released
    /// whatever its state. A waiting handoff is acknowledged once the grave's owner equals
    /// serverOwner and OwnerRevision has reached the expected value; with an expected revision of
    /// 5, a local 4 keeps waiting and 5 or 6 sends the reply. Acknowledged handoffs keep their lock
    /// until a release or expiry.
    /// </summary>
    internal static void Tick(Plugin plugin)
    {
        foreach (var handoff in handoffs.Values.ToArray())
        {
            if (handoff.message.expires < plugin.Now)
            {
                Release(new Packet { id = handoff.id, token = handoff.token });
            }
            else if (handoff.waiting && !handoff.acknowledged && ZDOMan.instance != null)
            {
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(handoff.message.zdoUser, handoff.message.zdoId));
                if (GraveRecoveryNative.IsGrave(zdo) &&
                    zdo.GetOwner() == handoff.message.serverOwner &&
                    zdo.OwnerRevision >= handoff.message.ownerRevision)
                {
                    handoff.acknowledged = true;
                    plugin.Net.Request(new Packet
                    {
                        op = "graveMoveOwned", id = handoff.id, token = handoff.token,
                        json = Transport.Json(handoff.message, false), flag = true
                    });
                }
            }
        }
        // Also expires native locks that no longer have a handoff entry.
        GraveRecoveryNative.Tick(plugin.Now);
    }

    /// <summary>
    /// Requires both the id and the token to match. Unknown or repeated releases do nothing, so a
    /// duplicate release packet is harmless.
    /// </summary>
    private static void Release(Packet packet)
    {
        if (!handoffs.TryGetValue(packet.id, out var handoff) || handoff.token != packet.token)
            return;
        GraveRecoveryNative.Release(new ZDOID(handoff.message.zdoUser, handoff.message.zdoId), packet.token);
        handoffs.Remove(packet.id);
    }

    /// <summary>
    /// Drops the notice without a reply when there is no local player or minimap, when the token is
    /// not a GUID, or when the json is too large. It also drops notices for another world or
    /// character. A pin is named from the first 8 characters of the id and is skipped if a pin with
    /// that name already lies within one unit (squared distance below 1). The ack is sent for
    /// repeats as well as for the first display.
    /// </summary>
    private static void Notice(Plugin plugin, Packet packet)
    {
        if (!Player.m_localPlayer || !Minimap.instance || packet.json == null ||
            packet.json.Length > 4096 || !Guid.TryParseExact(packet.token, "N", out _)) return;
        try
        {
            var notice = Transport.Parse<GraveRecoveryNotice>(packet.json);
            if (notice == null || notice.id != packet.id || !Guid.TryParseExact(notice.id, "N", out _) ||
                notice.world != GraveRecoveryNative.WorldId() || notice.ownerCharacter == 0 ||
                notice.ownerCharacter != Player.m_localPlayer.GetPlayerID() || !notice.to.Finite)
                return;
            var key = $"{notice.world}:{notice.ownerCharacter}:{notice.id}";
            if (!shownNotices.Contains(key))
            {
                var name = (notice.undone ? "Grave returned " : "Grave recovery ") + notice.id[..8];
                if (!(pinsField?.GetValue(Minimap.instance) is List<Minimap.PinData> pins) || !pins.Any(pin =>
                        pin.m_name == name && Plugin.Data(pin.m_pos).DistanceSquared(notice.to) < 1))
                    Minimap.instance.AddPin(Plugin.Unity(notice.to), Minimap.PinType.Death, name, true, false);
                Minimap.instance.SaveMapData();
                ActionMessages.Popup(Player.m_localPlayer, MessageHud.MessageType.Center,
                    notice.undone
                        ? "An admin returned your grave. A map pin marks its location."
                        : "An admin recovered your grave. A map pin marks its new location.");
                shownNotices.Add(key);
            }
            plugin.Net.Request(new Packet { op = "graveNoticeAck", id = notice.id, token = packet.token });
        }
        catch (Exception error)
        {
            plugin.LogWarning("Grave recovery notice: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Releases each lock by its own token before clearing the table. GraveRecoveryNative.Reset
    /// then releases any locks that had no handoff.
    /// </summary>
    internal static void Reset()
    {
        foreach (var handoff in handoffs.Values.ToArray())
            GraveRecoveryNative.Release(new ZDOID(handoff.message.zdoUser, handoff.message.zdoId), handoff.token);
        handoffs.Clear();
        shownNotices.Clear();
        GraveRecoveryNative.Reset();
    }
}
