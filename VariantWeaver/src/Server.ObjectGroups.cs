/*
 * Keeps the server's world data and the live game world in step. It turns placed decorations into
 * networked objects, and it rebuilds their cached config only when the stored instance changes. It
 * handles admin edits to world-object groups (save, move, duplicate, delete) and restores a JSON
 * snapshot of the world if any step fails. It sends the "keep enemies out" zone rules to peers and
 * lets graph nodes toggle or query them. The rest declares the small mutable record types the
 * server uses to track scans, transfers, inspections and sessions between ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;
public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    /// <summary>
    /// Brings one decoration's networked object in line with its data: it removes the object when
    /// the decoration is disabled, respawns it when the stored ID no longer resolves to a matching
    /// object, and rewrites config, position and rotation only when the config or image-host
    /// strings differ.
    /// </summary>
    private void SyncDecoration(WorldDecoration value)
    {
        if (!value.enabled)
        {
            if (value.zdoId != 0) DestroyDecoration(value);
            return;
        }
        var zdo = ZDOMan.instance.GetZDO(new ZDOID(value.zdoUser, value.zdoId));
        // The stored IDs are cleared before spawning, so a missing prefab leaves them zero and the
        // next pass tries again.
        if (!IsDecorationObject(zdo, value))
        {
            value.zdoUser = 0;
            value.zdoId = 0;
            var prefab = ZNetScene.instance.GetPrefab("VW_WorldDecoration");
            if (!prefab) return;
            var instance = UnityEngine.Object.Instantiate(prefab, Plugin.Unity(value.position),
                UnityEngine.Quaternion.Euler(0, value.yaw, 0));
            zdo = instance.GetComponent<ZNetView>().GetZDO();
            if (zdo == null) throw new InvalidOperationException("World decoration networking is not ready.");
            zdo.Set("vw_decoration", value.id);
            value.zdoUser = zdo.m_uid.UserID;
            value.zdoId = zdo.m_uid.ID;
            dirty = true;
        }
        // The cache is rebuilt when no entry exists or when the entry holds a different instance,
        // for example after the world was re-parsed. Otherwise the config JSON is reused.
        if (!decorationData.TryGetValue(value.id, out var cached) || !ReferenceEquals(cached.Item1, value))
        {
            // The image hash is computed once from the base64 data and saved, so later passes skip
            // the decode.
            if (value.imageData != "" && value.imageHash == "")
            {
                value.imageHash = WorldImageRules.ImageHash(Convert.FromBase64String(value.imageData));
                value.uploaded = true;
                dirty = true;
            }
            var network = WorldDecorationMetadata.ForNetwork(value);
            cached = decorationData[value.id] = (value, Transport.Json(network));
        }
        var config = cached.Item2;
        var hosts = WorldImageRules.AllowedHosts;
        // If both strings already match, the method returns before taking ownership. A position or
        // yaw change alone therefore reaches the object only together with a config or host
        // change.
        if (zdo.GetString("vw_decorationConfig", "") == config &&
            zdo.GetString("vw_imageHosts", "") == hosts) return;
        zdo.SetOwner(ZNet.GetUID());
            zdo.Set("vw_decorationConfig", config);
        zdo.Set("vw_imageHosts", hosts);
        zdo.SetPosition(Plugin.Unity(value.position));
        zdo.SetRotation(UnityEngine.Quaternion.Euler(0, value.yaw, 0));
    }
    /// <summary>
    /// Runs at most once every 5 units of Now. It drops image requests older than 60, then syncs
    /// every decoration.
    /// </summary>
    private void TickWorldDecorations()
    {
        if (Now < nextDecorationSync || ZDOMan.instance == null) return;
        nextDecorationSync = Now + 5;
        // The keys are copied with ToArray so the dictionary can be changed while looping.
        foreach (var expired in worldImageRequests.Where(x => Now - x.Value > 60).Select(x => x.Key).ToArray())
            worldImageRequests.Remove(expired);
        // One failing decoration stops the rest of the pass. The next pass is then pushed back by
        // PlayerTeleportLifetime instead of 5.
        try { foreach (var item in World.decorations) SyncDecoration(item); }
        catch (Exception error) { nextDecorationSync = Now + PlayerTeleportLifetime; p.LogWarning("World decorations: " + error.Message); }
    }

    /// <summary>
    /// Returns false for any other op so the caller can route the packet elsewhere. Group ops need
    /// the world.edit permission, owner status and a matching revision.
    /// </summary>
    private bool ObjectGroupRequest(long peer, Packet request)
    {
        var group = request.op is "objectGroupSave" or "objectGroupDelete" or
            "objectGroupMove" or "objectGroupDuplicate";
        if (!group) return false;
        Demand(peer, "world.edit");
        if (!Owner(peer)) throw new InvalidOperationException(
            "Only server admins can change world-object groups.");
        CheckRevision(request);
        // This snapshot is the rollback copy used by the catch block below.
        var before = Transport.Json(World);
        // Rollback happens only if no save ran in the meantime, so data that was already saved is
        // not replaced.
        var generation = saveGeneration;
        var changedProps = new List<WorldDecoration>();
        WorldObjectGroup selected = null;
        var partialCamera = false;
        try
        {
        var existing = World.objectGroups.Find(x => x.id == request.id);
        if (request.op == "objectGroupSave")
        {
            selected = Transport.Parse<WorldObjectGroup>(request.json);
            // Validation runs before the lookup by the parsed id, so the group being saved may
            // differ from request.id.
            WorldGroups.Validate(World, selected);
            existing = World.objectGroups.Find(x => x.id == selected.id);
            // The 100-group cap applies only to new groups. Replacing an existing group is always
            // allowed.
            if (existing == null && World.objectGroups.Count >= 100)
                throw new InvalidOperationException("World-object group limit is 100.");
            // Member keys are compared as sets, so reordering the members of a locked group is
            // allowed, but adding or removing one is not.
            if (existing != null && existing.locked &&
                !new HashSet<string>(existing.members.Select(m => m.Key)).SetEquals(
                    selected.members.Select(m => m.Key)))
                throw new InvalidOperationException(
                    "Save this group unlocked before changing its members.");
            // Replacing by id keeps at most one group per id. The saved group moves to the end of
            // the list.
            World.objectGroups.RemoveAll(x => x.id == selected.id);
            World.objectGroups.Add(selected);
        }
        else
        {
            selected = existing ?? throw new InvalidOperationException(
                "Save or select an existing group first.");
            if (selected.locked) throw new InvalidOperationException(
                "Unlock this group before moving, duplicating or removing it.");
            // Deleting removes only the group record. Its props and camera cues stay in the world.
            if (request.op == "objectGroupDelete") World.objectGroups.Remove(selected);
            else if (request.op == "objectGroupMove")
            {
                // Every camera in the group must be unlocked before any member is moved, so a
                // locked camera stops the move before anything changes.
                foreach (var id in selected.members.Where(x => x.kind == "Camera")
                    .Select(x => x.id).Distinct()) WorldGroups.DemandCameraUnlocked(World, id);
                WorldGroups.Translate(World, selected, request.position);
                // The moved props are collected here so they can be validated and resynced after
                // the try block.
                changedProps.AddRange(World.decorations.Where(x => selected.members
                    .Any(m => m.kind == "Prop" && m.id == x.id)));
                foreach (var cue in World.cameraCues.Where(x => selected.members
                    .Any(m => m.kind == "Camera" && m.id == x.id))) ValidateCameraContent(cue);
            }
            else
            {
                var copy = GroupCopies.Create(World, selected, request.position);
                // Each limit counts the existing items plus the copy. For example, 195 placed
                // props plus a 6-prop copy makes 201, which is over 200 and is rejected.
                if (World.objectGroups.Count >= 100 ||
                    World.decorations.Count + copy.props.Count > 200 ||
                    World.cameraCues.Count + copy.cameras.Count > 100)
                    throw new InvalidOperationException(
                        "This copy would exceed the limit of 100 groups/shots or 200 placed props.");
                if (LightPresets.ShadowCount(World.decorations) +
                    LightPresets.ShadowCount(copy.props) > 8)
                    throw new InvalidOperationException(
                        "This copy would exceed eight shadow-casting lights. Disable shadows before copying it.");
                foreach (var item in copy.props) ValidateDecoration(item);
                foreach (var cue in copy.cameras) ValidateCameraContent(cue);
                World.decorations.AddRange(copy.props);
                World.cameraCues.AddRange(copy.cameras);
                // The copied group is checked only after its props and cameras are added, because
                // its members point at them.
                WorldGroups.Validate(World, copy.group);
                World.objectGroups.Add(copy.group);
                selected = copy.group;
                changedProps.AddRange(copy.props);
                partialCamera = copy.partialCamera;
            }
        }
        foreach (var item in changedProps) ValidateDecoration(item);
        // Changed runs inside the try, so if it fails the edit is rolled back as well.
        Changed(peer, request.op, selected.name);
        }
        catch
        {
            // A failed step restores the whole world from the snapshot, then rethrows so the
            // caller sees the error.
            if (generation == saveGeneration) World = Transport.Parse<WorldData>(before);
            throw;
        }
        foreach (var item in changedProps)
        {
            // The cache entry is removed first so SyncDecoration rebuilds the config JSON. A sync
            // failure is only logged and does not undo the edit.
            try { decorationData.Remove(item.id); SyncDecoration(item); }
            catch (Exception error) { p.LogWarning("Group object sync: " + error.Message); }
        }
        p.Net.Reply(peer, new Packet { op = "objectGroupCreated", id = selected.id,
            a = request.op, text = request.op == "objectGroupDelete" ? "Group removed; its objects were kept." :
                partialCamera ? "Group copied. Partial shots have new camera points without the original timeline cues." :
                "Group updated: " + selected.name });
        return true;
    }

    /// <summary>
    /// long.MinValue means no joining peer, which makes this a timed check. Any other value sends
    /// the rules to that peer right away.
    /// </summary>
    private void PublishZoneEnemyRules(long joiningPeer = long.MinValue)
    {
        var publish = joiningPeer != long.MinValue;
        if (!publish && Now < nextZoneEnemyRules) return;
        // Only enabled zones that keep enemies out are included, sorted by id and filtered to
        // valid areas. Sorting keeps the JSON stable, so the string comparison below detects real
        // changes.
        var snapshot = new ZoneEnemySnapshot {
            world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),
            areas = World.zones.Where(zone => zone.enabled && zone.keepEnemiesOut)
                .OrderBy(zone => zone.id).Select(zone => new ZoneEnemyArea {
                    id = zone.id, shape = zone.shape, position = zone.position,
                    size = zone.size, yaw = zone.yaw
                }).Where(area => area.Valid).ToArray() };
        var encoded = Transport.Json(snapshot);
        var changed = encoded != lastZoneEnemyRules;
        // A refresh resends the same rules every 3 units of Now, even when nothing changed.
        var refresh = Now >= nextZoneEnemyRules;
        if (publish || changed || refresh)
        {
            lastZoneEnemyRules = encoded;
            ZoneEnemyProtection.Apply(snapshot, encoded);
            if (publish) p.Net.Reply(joiningPeer, new Packet { op = "zoneEnemyRules", json = encoded });
            // The broadcast skips peer 0 and the joining peer, who has already had a direct reply.
            // A join without a change or refresh leaves the timer as it is.
            if (changed || refresh)
            {
                nextZoneEnemyRules = Now + 3;
                foreach (var peer in connected)
                    if (peer != 0 && peer != joiningPeer)
                        p.Net.Reply(peer, new Packet { op = "zoneEnemyRules", json = encoded });
            }
        }
    }

    /// <summary>
    /// Handles the two zone-protection node kinds and returns false for all others. The run
    /// completes with false when the zone is missing.
    /// </summary>
    private bool ZoneEnemyGraphEffect(Run run, Node node)
    {
        if (node.kind is not "SetZoneEnemyProtection" and not "IsZoneEnemyProtectionEnabled")
            return false;
        var zone = World.zones.Find(value => value.id == node.reference);
        var ok = zone != null;
        if (node.kind == "SetZoneEnemyProtection")
        {
            if (zone != null)
            {
                // Only turning protection on needs a valid area. Turning it off is always allowed.
                if (node.number != 0 && !new ZoneEnemyArea {
                    id = zone.id, shape = zone.shape, position = zone.position,
                    size = zone.size, yaw = zone.yaw }.Valid)
                { Engine.Complete(run.id, run.peer, false); return true; }
                zone.keepEnemiesOut = node.number != 0;
                dirty = true;
                // Resetting the timer forces the publish below to broadcast at once.
                nextZoneEnemyRules = 0;
                PublishZoneEnemyRules();
            }
        }
        else ok = zone != null && zone.enabled && zone.keepEnemiesOut;
        Engine.Complete(run.id, run.peer, ok);
        return true;
    }
    /// <summary>
    /// Stable hashes of fixed marker strings, used as integer keys.
    /// </summary>
    private static readonly int BuildRestoreMarker = "zenberel.weaver.buildRestore".GetStableHashCode();
    private static readonly int BuildSourceMarker = "zenberel.weaver.buildSource".GetStableHashCode();
    /// <summary>
    /// Reflection handle to ZDOMan's private object-by-ID dictionary.
    /// </summary>
    private static readonly FieldInfo BuildObjects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    /// <summary>
    /// True only for finite values: NaN and either infinity return false.
    /// </summary>
    internal static bool afi(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    private sealed class AdminPrivacySession
    {
        internal string account;
        internal AdminPrivacyState state;
        internal double updated;
    }
    private sealed class SkillInspection
    {
        internal long requester;
        internal long target;
        internal string requesterIdentity;
        internal string targetIdentity;
        internal long character;
        internal string token;
        internal double expires;
        internal AdminSkillsSnapshot snapshot;
    }
    private sealed class SkillChangeRequest
    {
        internal SkillInspection inspection;
        internal AdminSkillAction action;
        internal string requestToken;
        internal string serverToken;
        internal string fingerprint;
        internal string skillName;
        internal bool pending = true, error;
        internal string result = "Waiting for the player's skill change…";
        internal double forgetAfter;
        internal SkillUndoRecord undo;
    }
    private sealed class SkillUndoRecord
    {
        internal string id;
        internal string actor;
        internal string target;
        internal long character;
        internal int skill;
        internal string name;
        internal string definition;
        internal float beforeLevel, beforeExperience, afterLevel, afterExperience;
        internal double expires;
    }
    private sealed class SpectateSession
    {
        internal long viewer;
        internal string identity;
        internal ZDOID viewerCharacter;
        internal long viewerPlayerId;
        internal SpectateTarget target;
        internal double nextUpdate;
    }
    /// <summary>
    /// Progress state for a build restore that is spread over many ticks. The indexes, pass counter
    /// and bounded cursor let the work resume where it stopped, and complete marks the end.
    /// </summary>
    private sealed class BuildRestorePresence
    {
        internal readonly Dictionary<string, List<int>> candidates =
            new Dictionary<string, List<int>>();
        internal readonly Dictionary<string, int> originals =
            new Dictionary<string, int>();
        internal readonly HashSet<int> present = new HashSet<int>();
        internal readonly HashSet<ZDOID> seen = new HashSet<ZDOID>();
        internal int candidateIndex, resolveIndex, resolvePass;
        /// <summary>
        /// Walks the object dictionary in limited steps instead of in one loop.
        /// </summary>
        internal BoundedDictionaryCursor<ZDOID, ZDO> objects;
        internal bool complete;
    }
    private sealed class BuildPreviewPiece
    {
        internal ZDOID id;
        internal int prefab;
        internal long creator;
        internal Vec position;
        internal uint revision;
        internal ushort ownerRevision;
    }

    /// <summary>
    /// State of an area scan for build pieces, limited to creators, center and radius. The seen set
    /// stops a piece from being counted twice across steps, and truncated records that results were
    /// cut off.
    /// </summary>
    private sealed class BuildScan
    {
        internal long peer;
        internal string actor, token, account, name, world;
        internal HashSet<long> creators;
        internal Vec center;
        internal float radius;
        internal int unknown;
        internal bool complete, truncated, allPlayers;
        internal double expires;
        internal readonly List<BuildPreviewPiece> pieces = new List<BuildPreviewPiece>();
        internal readonly HashSet<ZDOID> seen = new HashSet<ZDOID>();
        internal readonly Dictionary<string, BuildHeatCell> cells = new Dictionary<string, BuildHeatCell>();
        internal double nextReply;
        internal BoundedDictionaryCursor<ZDOID, ZDO> objects;
    }

    /// <summary>
    /// State of a build archive or restore job. It holds its background read, write and journal
    /// tasks and counts of changed and skipped pieces.
    /// </summary>
    private sealed class BuildOperation
    {
        internal long peer;
        internal string actor;
        internal string world;
        internal BuildRecoveryArchive archive;
        internal bool restore;
        internal int index, changed, skipped, prepareIndex;
        internal long estimatedBytes;
        internal double nextReply;
        internal List<BuildPreviewPiece> preview;
        internal Task write;
        internal Task<BuildRecoveryArchive> read;
        internal bool finishing;
        internal BuildRestorePresence presence;
        internal Task journal;
        internal string result = "";
        internal readonly Dictionary<string, ZDO> restored = new Dictionary<string, ZDO>();
        internal readonly List<int> pendingRemoval = new List<int>();
        internal readonly Dictionary<int, string> pendingHashes = new Dictionary<int, string>();
    }

    private sealed class WornCostume
    {
        public CostumeState state;
        public string playerSession;
        public double travelUntil;
        /// <summary>
        /// -1 means the costume has not been marked unavailable.
        /// </summary>
        public double unavailableSince = -1;
    }
    private sealed class GraveScan
    {
        internal long peer;
        internal string identity;
        internal string token;
        internal string prefab;
        internal int prefabHash;
        internal Dictionary<long, string> accounts;
        internal readonly Dictionary<ZDOID, GraveReference> rows = new Dictionary<ZDOID, GraveReference>();
        internal int index;
        internal bool complete;
        internal double expires;
    }
    /// <summary>
    /// State of a grave relocation, split into stages that are tracked by stage, readyAt and
    /// expires. The revision and items hash record the grave as it was seen.
    /// </summary>
    private sealed class GraveMove
    {
        internal string id;
        internal string token;
        internal string requestToken;
        internal long requester;
        internal string actor;
        internal long sourceOwner;
        internal long sourcePeer;
        internal string sourceIdentity;
        internal ZDO zdo;
        internal GraveMoveRecord record;
        internal GraveReference original;
        internal Vec target;
        internal Vec anchor;
        internal string itemsHash;
        internal uint revision;
        internal bool undo, remote;
        internal string stage;
        internal double expires;
        internal double readyAt;
    }
    private sealed class GraveNoticeDelivery
    {
        internal long peer;
        internal long character;
        internal string identity;
        internal string token;
        internal double retryAt;
    }
    private sealed class AdminInspection
    {
        internal long target;
        internal long requester;
        internal string targetIdentity;
        internal string requesterIdentity;
        internal double expires;
        internal InventorySnapshot snapshot;
    }

    private sealed class AdminInventoryRequest
    {
        internal long target;
        internal long requester;
        internal string targetIdentity;
        internal string requesterIdentity;
        internal string requestToken;
        internal string serverToken;
        internal string fingerprint;
        internal double expires;
        internal double forgetAfter;
        /// <summary>
        /// Each request starts pending, with a waiting message, until the player's client answers.
        /// </summary>
        internal bool pending = true, error;
        internal string result = "Waiting for the player's inventory…";
        internal InventoryAdminAction action;
    }


    private sealed class MediaUpload
    {
        internal long peer;
        internal string token;
        internal string previousHash;
        internal int previousRevision;
        internal MediaAsset asset;
        internal MediaStore.Stage stage;
        internal double touched;
        internal Task<string> validation;
        /// <summary>
        /// Each upload owns its own cancellation source, so its validation task can be stopped on
        /// its own.
        /// </summary>
        internal readonly CancellationTokenSource cancel = new CancellationTokenSource();
    }

    private sealed class MediaRead
    {
        internal string id;
        internal string hash;
        internal int offset;
        internal long peer;
        internal double touched;
        internal int retention;
    }

    private sealed class PlayerMenuPreviewSession
    {
        /// <summary>
        /// -1 marks a preview with no target peer yet.
        /// </summary>
        internal long requester, targetPeer = -1;
        internal string requesterIdentity;
        internal Vec position;
        internal PlayerMenuPreviewContext context;
    }

    private sealed class SizeZoneSession
    {
        internal long peer, character;
        internal ZDOID avatar;
        internal readonly PlayerSizeZoneLeaseSet leases = new PlayerSizeZoneLeaseSet();
    }

    private sealed class SizeChange
    {
        internal long actor, target;
        internal string actorIdentity, targetIdentity, targetName, requestToken, serverToken;
        internal PlayerSizeAction action;
        internal SizeOrigin origin;
        internal float requestedScale, previousBase;
        internal WorldData world;
        internal ZDOID targetAvatar;
        internal SizeZoneSession zoneSession;
        internal long zoneRevision;
        internal PlayerSizeZoneProposal zoneProposal;
        internal Run graphRun;
        internal string graphWaiting;
    }
    private sealed class PlayerTeleportRequest
    {
        public string id, token, requesterSession, targetSession, requesterName, targetName;
        public long requester, target;
        public double expires;
        public bool bring;
        /// <summary>
        /// With bring set, the target travels to the requester. Otherwise the requester travels to
        /// the target.
        /// </summary>
        public long Traveler => bring ? target : requester;
        public long Destination => bring ? requester : target;
    }
    private sealed class EventGraphJob
    {
        internal string graph, player, source;
        internal long peer;
        internal Vec origin;
        internal double expires;
        internal PropHuntRound round;
        internal bool requireUncancelled;
        internal CustomEventRound customRound;
    }
    private sealed class PropHuntSwordLease
    {
        internal string player, eventId, roundId, token;
        internal readonly PropHuntShotClock shots = new PropHuntShotClock();
    }
    private sealed class QuestItemReceipt
    {
        internal long peer;
        internal string token;
        internal double deadline;
        internal Action<bool> complete;
    }
    private sealed class PatrolState
    {
        public string config, route; public int point; public double wait, last; public float pause;
    }
    /// <summary>
    /// Error thrown for a content conflict. Its message tells the editor their edits are kept and
    /// asks them to save again.
    /// </summary>
    private sealed class ContentConflict : InvalidOperationException
    {
        public ContentConflict() : base(
            "Server content changed. Your edits are kept; review the refreshed links and save again.") { }
    }
    private sealed class Cleanup
    {
        public long peer; public double expiry; public List<ZDOID> ids; public Vec center; public float radius; public string kind;
    }
    private sealed class VendorAppearance
    {
        public int model; public string helmet, chest, legs, cape, left, right, pose;
        public string name = "", title = "", hair = "", beard = "";
        /// <summary>
        /// Default skin and hair colours used when none are set.
        /// </summary>
        public Vec skin = new Vec(1, .85f, .7f), hairColor = new Vec(.25f, .18f, .12f);
    }
}
