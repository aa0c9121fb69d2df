/*
 * Loads, saves and tears down the per-world editor data, and answers who is connected and what
 * each peer may do. EnsureLoaded fixes the world's file path once, reads or seeds the world data,
 * repairs it, builds a fresh engine, reconciles runtime objects, then fires the ServerStart
 * trigger. An empty path means no world is loaded, and Save then does nothing. Edits go through
 * Changed, which bumps the revision, audits, saves and rebroadcasts, while Persist only marks the
 * data dirty for a later save. Close clears runtime state, saves if dirty, and resets the path and
 * engine even when that save fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VariantWeaver
{
    public sealed partial class Server : VariantWeaver.Core.IGraphHost, VariantWeaver.Core.IGraphCooldownBypass
    {
        public void EnsureLoaded()
        {
            // The path doubles as the loaded flag, so a second call returns without reloading.
            if (path != "")
                return;
            string folder = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "VariantWeaver");
            System.IO.Directory.CreateDirectory(folder);
            // Files are keyed by the world UID, so each world gets its own data file and image
            // folder under the config folder.
            path = System.IO.Path.Combine(folder, "world-" + ZNet.instance.GetWorldUID().ToString() + ".json");
            imageStore = new WorldImageStore(System.IO.Path.Combine(folder, "images-" + ZNet.instance.GetWorldUID().ToString()));
            if (System.IO.File.Exists(path))
            {
                try
                {
                    // A null parse result is turned into an exception so it reaches the same catch
                    // as a parse failure; any schema other than 1 is rejected too.
                    World = Transport.Parse<VariantWeaver.Core.WorldData>(System.IO.File.ReadAllText(path)) ?? throw new System.IO.InvalidDataException("Empty world data.");
                    if (World.schema != 1)
                        throw new System.IO.InvalidDataException("Unsupported world data schema.");
                }
                catch
                {
                    // Clearing the path leaves the world unloaded, so Save cannot overwrite the
                    // unreadable file, and a later call tries the load again.
                    path = "";
                    throw new System.IO.InvalidDataException("WeaverEditor world data could not be loaded. Preserve the file and restore its .bak if needed.");
                }
            }
            else
            {
                // A new world starts with every template as a draft and is marked dirty so the
                // first save writes it.
                World = new VariantWeaver.Core.WorldData { world = ZNet.instance.GetWorldName() };
                foreach (VariantWeaver.Core.Graph draft in VariantWeaver.Core.Templates.All())
                    World.drafts.Add(draft);
                dirty = true;
            }
            try
            {
                InitMediaStore(folder, ZNet.instance.GetWorldUID());
                VariantWeaver.Core.WorldGroups.Repair(World);
                VariantWeaver.Core.GraveRules.Normalize(World);
            }
            catch
            {
                // Media is closed and the path cleared so a half-opened world is not treated as
                // loaded.
                CloseMedia();
                path = "";
                throw new System.IO.IOException("WeaverEditor could not open this world's media folder. Check its permissions and free disk space before trying again.");
            }
            // Set unconditionally so the repaired and normalized data is written on the next save.
            dirty = true;
            foreach (VariantWeaver.Core.Spawner spawner in World.spawners)
            {
                // Automatic spawners are switched off on every load.
                if (spawner.automatic)
                {
                    spawner.automatic = false;
                    dirty = true;
                }
            }
            if (VariantWeaver.Core.ChestCooldowns.Repair(World, Now))
                dirty = true;
            // The save counter restarts at zero for each load; each successful Save increments it.
            saveGeneration = 0L;
            // The engine is replaced before the reconcile steps; the view is published and
            // ServerStart fired only after reconciliation has run.
            Engine = NewEngine();
            ReconcileNpcIds();
            ReconcileEncounterIds();
            ClearSpawnersAfterRestart();
            ReconcileChests();
            ReconcileWarpPortals();
            ReconcileWorldDecorations();
            ReconcilePropHuntBoards();
            RememberIdentities();
            PublishView(0L, null);
            // The start trigger runs as a synthetic person with identity "server" and peer -1.
            Trigger("ServerStart", new Person { identity = "server", peer = -1L }, "server");
        }
        public void Close()
        {
            lastZoneEnemyRules = "";
            nextZoneEnemyRules = 0d;
            ZoneEnemyProtection.Reset();
            ClearBuildRecovery();
            ClosePropHunts();
            CloseAdminProfiles();
            ClearPlayerActivity();
            ClearGraveRecoveryRuntime();
            ClearAdminSpectate();
            ClearAdminPrivacy();
            CloseMedia();
            CloseAudioScopes();
            ClearSocial();
            nextPortalSync = 0d;
            nextDecorationSync = 0d;
            decorationData.Clear();
            worldImageRequests.Clear();
            CloseVendors();
            ClearWeaverReturns();
            ClearPlayerTeleports();
            ClearCostumes();
            combatUntil.Clear();
            combatCharacters.Clear();
            combatReports.Clear();
            combatNotices.Clear();
            layoutRate.Clear();
            spawnWindow = 0d;
            spawnedThisWindow = 0;
            patrolStates.Clear();
            greetingTimes.Clear();
            nextGreetingCleanup = 0d;
            nextIdentityScan = 0d;
            pendingEdit = null;
            spawnerStatusReads.Clear();
            keyReceipts.Clear();
            keyQueries.Clear();
            // The finally block resets path, peers and engine even if Save throws, for example
            // over the size limit; the exception still propagates.
            try
            {
                if (path != "" && dirty)
                    Save();
            }
            finally
            {
                path = "";
                connected.Clear();
                occupants.Clear();
                lastStay.Clear();
                zoneResults.Clear();
                noticeTimes.Clear();
                pending.Clear();
                rate.Clear();
                helloRate.Clear();
                inventoryRequests.Clear();
                CloseInventoryAdmin();
                CloseAdminSkills();
                ClosePlayerSizes();
                ClosePlayerMenuPreviews();
                commandReceipts.Clear();
                observers.Clear();
                latestTrace.Clear();
                lastPeople.Clear();
                cleanupPlans.Clear();
                encounterSpawns.Clear();
                // A fresh engine keeps no runs from the closed world.
                Engine = NewEngine();
            }
        }
        public void Persist()
        {
            // Only marks the data; the write happens in Changed or Close.
            dirty = true;
        }
        private void Save()
        {
            if (path == "")
                return;
            string json = Transport.Json(World, false);
            // The size check runs before any file is touched, so an oversize world leaves the file
            // and the dirty flag unchanged.
            if (VariantWeaver.Core.ContentTransfer.ByteCount(json) > p.ContentLimitBytes)
                throw new System.IO.InvalidDataException("WeaverEditor content exceeds the saved-world limit. Raise 'World content limit (MB)' in the server's com.zenberel.weaver.cfg, up to 16 MB.");
            // Writing to a .tmp file first means a failed write never damages the existing file;
            // Replace keeps the previous version as .bak, and the very first save just moves the
            // file into place.
            string temporary = path + ".tmp";
            System.IO.File.WriteAllText(temporary, json);
            if (System.IO.File.Exists(path))
                System.IO.File.Replace(temporary, path, path + ".bak");
            else
                System.IO.File.Move(temporary, path);
            // Dirty is cleared only after the file has been replaced.
            dirty = false;
            lastSave = Now;
            saveGeneration++;
        }
        public List<Person> People()
        {
            List<Person> people = new List<Person>();
            // The local host player, if any, is listed as peer 0; remote peers count only once
            // ready and not the server itself.
            if (Player.m_localPlayer)
                people.Add(new Person { peer = 0L, identity = LocalIdentity(), name = Player.m_localPlayer.GetPlayerName(), position = Plugin.Data(Player.m_localPlayer.transform.position) });
            if (ZNet.instance)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(x => x.IsReady() && !x.m_server))
                {
                    Person person = new Person { peer = peer.m_uid, identity = peer.m_socket.GetHostName(), name = peer.m_playerName };
                    // Uses the character's ZDO position when it exists, else the peer's reference
                    // position.
                    UnityEngine.Vector3? position = ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetPosition();
                    person.position = Plugin.Data(position ?? peer.m_refPos);
                    people.Add(person);
                }
            }
            return people;
        }
        private string LocalIdentity()
        {
            // Gives "host:" plus the player ID, or "host:server" when there is no local player.
            return "host:" + (Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID().ToString() : "server");
        }
        private string Identity(long peer)
        {
            // A player-menu preview identity takes precedence; an unknown remote peer yields an
            // empty string.
            if (TryPlayerMenuPreviewIdentity(peer, out string preview))
                return preview;
            if (peer == 0L)
                return LocalIdentity();
            return ZNet.instance.GetPeer(peer)?.m_socket.GetHostName() ?? "";
        }
        private bool Owner(long peer)
        {
            // Preview reads never count as owner; peer 0 is always owner, others only if their
            // host name is an admin.
            if (InPlayerMenuPreviewRead(peer))
                return false;
            return peer == 0L || ZNet.instance.IsAdmin(Identity(peer));
        }
        private bool Can(long peer, string cap)
        {
            if (InPlayerMenuPreviewRead(peer))
                return false;
            // Both the server policy and the world's permissions must allow the capability.
            return p.Policy.AllowsCapability(cap) && VariantWeaver.Core.Permissions.Can(World, Identity(peer), Owner(peer), cap);
        }
        private void Demand(long peer, string cap)
        {
            if (!Can(peer, cap))
                throw new InvalidOperationException("Permission required: " + cap);
        }
        public bool HasRole(string player, string role)
        {
            // Admin is computed live from connected people, so an offline admin does not match;
            // other roles come from stored assignments.
            if (role != "Admin")
                return World.assignments.Any(a => a.identity == player && a.role == role);
            return People().Any(x => x.identity == player && Owner(x.peer));
        }
        public void Record(string actor, string action, string detail, string subject = "", string subjectName = "")
        {
            // Actor and subject are stored as resolved account identities, with the actor's known
            // name alongside.
            World.audit.Add(new VariantWeaver.Core.Audit
            {
                time = DateTime.UtcNow.ToString("u"),
                actor = VariantWeaver.Core.PlayerProfiles.ResolveAccount(actor, World.identities),
                actorName = KnownPlayerName(actor),
                subject = VariantWeaver.Core.PlayerProfiles.ResolveAccount(subject, World.identities),
                subjectName = subjectName,
                action = action,
                detail = detail
            });
            // The audit keeps the newest 500 entries: at 503, the three oldest are removed.
            if (World.audit.Count > 500)
                World.audit.RemoveRange(0, World.audit.Count - 500);
            dirty = true;
        }
        public void Trace(VariantWeaver.Core.Run run, VariantWeaver.Core.Node node, string result)
        {
            if (run.closedDialogue && run.HasPlayer)
                p.Net.Reply(run.peer, new Packet { op = "dialogueClosed", id = run.id });
            // Stores "graphId:nodeId" per run; a null node leaves "graphId:".
            latestTrace[run.id] = run.graph.id + ":" + node?.id;
            // Only non-"Run" results are kept, and only for runs started from a zone.
            if (result != "Run" && World.zones.Any(z => z.id == run.source))
                zoneResults[run.source] = run.graph.name + ": " + result;
            // A null node is recorded as "End".
            Record(run.player, "Weaver", run.id.Substring(0, 8) + " / " + run.graph.name + " / " + (node?.kind ?? "End") + " / " + result, "", "");
            if (run.failed)
            {
                p.LogWarning("WeaverEditor graph " + run.graph.name + ": " + result);
                if (run.HasPlayer)
                    p.Net.Reply(run.peer, new Packet { op = "status", flag = true, text = run.graph.name + ": " + result });
            }
        }
        private void Changed(long peer, string action, string detail)
        {
            // Order: repair groups, finish the edit, bump the revision, audit, save, then
            // republish, so clients see only saved state.
            VariantWeaver.Core.WorldGroups.Repair(World);
            FinishEdit(detail);
            World.revision++;
            Record(Identity(peer), action, detail, "", "");
            Save();
            // Zeroing the timer clears the schedule before the publish call below.
            nextZoneEnemyRules = 0d;
            PublishZoneEnemyRules(long.MinValue);
            BroadcastViews();
            p.Net.Reply(peer, new Packet { op = "status", text = "Saved: " + detail });
        }
        private void CheckRevision(Packet m)
        {
            // The client sends the revision it edited in value; if it sent 7 while the world is at
            // 8, ContentConflict is thrown and the edit is refused.
            if ((int)m.value != World.revision)
                throw new ContentConflict();
        }
    }
}
