/*
 * Validates graph nodes, NPCs and zones against the saved world and carries out graph effects and
 * admin player actions. Effect first offers a node to the specialised graph handlers. It then runs
 * server-side kinds in place and completes the run. Any other kind goes to the player's client as
 * an effect packet, tracked in pending. SendEffect and PlayerAction record receipts in
 * commandReceipts, keyReceipts and inventoryRequests, keyed by generated ids and tokens. World
 * changes set dirty and often call Save. Spawned creatures are tracked per source in
 * encounterSpawns so later nodes can despawn them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class Server: IGraphHost, IGraphCooldownBypass
{
    /// <summary>
    /// Truncates to at most n characters and maps null to an empty string, e.g. Limit("abcdef", 3)
    /// gives "abc".
    /// </summary>
    static string Limit(string s, int n)
    {
        return (s ?? "").Substring(0, Math.Min(s?.Length ?? 0, n));
    }

    /// <summary>
    /// Reserves a cooldown key and returns it, or returns "" when the peer may use the admin debug
    /// bypass and once is false. A key whose stored expiry is still ahead of Now throws with the
    /// seconds left, rounded up. Otherwise the expiry becomes Now plus at least one second, so a
    /// cooldown of 0 still blocks for 1 second, and it is saved at once.
    /// </summary>
    string Claim(string key, double cooldown, long peer = long.MinValue, bool once = false)
    {
        if (!once && peer != long.MinValue && CanUseAdminDebugBypass(peer)) return "";
        if (World.claims.TryGetValue(key, out var available) && available > Now) throw new InvalidOperationException("Available in " + Math.Ceiling(available - Now) + " seconds.");
        World.claims[key] = Now + Math.Max(1, cooldown);
        dirty = true;
        Save();
        return key;
    }
    /// <summary>
    /// A bypass needs a real peer (not -1), a named player, debug-bypass rights, and the peer's
    /// identity equal to that player, so admins cannot lift another player's cooldown.
    /// </summary>
    bool IGraphCooldownBypass.CanBypassCooldown(string player, long peer)
    {
        return peer != -1 && !string.IsNullOrEmpty(player) && CanUseAdminDebugBypass(peer) && Identity(peer) == player;
    }
    static bool IsTemplateInput(Graph template, string value, string kind) => template != null && GraphParameters.DeclaredToken(template, value, kind);
    /// <summary>
    /// Each check below is skipped when the value is a parameter token that the template declares
    /// for that kind; otherwise the referenced object must exist in World, or an exception with an
    /// editor-facing message is thrown.
    /// </summary>
    void ValidateReference(Node n, Graph template = null)
    {
        bool Own(string value, string kind) => IsTemplateInput(template, value, kind);
        if (n.optionRewardKit != "" && !Own(n.optionRewardKit, "Kit") && !World.kits.Any(k => k.id == n.optionRewardKit)) throw new InvalidOperationException("Reply reward preview uses a missing kit.");
        if (n.dialogueAudio != "" && !Own(n.dialogueAudio, "Audio") && !World.audioTracks.Any(t => t.id == n.dialogueAudio)) throw new InvalidOperationException("Choose a saved NPC voice clip.");
        foreach (var objective in n.questObjectives)
        {
            if (objective.kind == "Npc" && !Own(objective.reference, "Npc") && !World.npcs.Any(value => value.id == objective.reference) || objective.kind == "Encounter" && !Own(objective.reference, "Spawner") && !World.spawners.Any(value => value.id == objective.reference)) throw new InvalidOperationException("An objective uses a missing NPC or encounter.");
        }
        if (PropHuntNode(n.kind) && !Own(n.reference, "PropHunt") && !World.propHunts.Any(h => h.id == n.reference)) throw new InvalidOperationException("Choose a saved prop hunt event.");
        if (GraphReferences.Kind(n) == "PropHunt" && !Own(n.reference, "PropHunt") && !World.propHunts.Any(h => h.id == n.reference)) throw new InvalidOperationException("Choose a saved prop hunt event.");
        if (CustomEventNode(n.kind) && !Own(n.reference, "Event") && !World.customEvents.Any(e => e.id == n.reference)) throw new InvalidOperationException("Choose a saved custom event.");
        if ((n.kind == "GrantCostume" || n.kind == "HasCostume") && !Own(n.reference, "Costume") && !World.costumeRewards.Any(v => v.id == n.reference)) throw new InvalidOperationException("Choose a saved costume reward.");
        ValidatePlayerSizeNode(n, template);
        ValidateSocialNode(n, template);
        ValidateSceneNode(n, template);
        if (n.kind == "GiveQuest" && n.destination != "" && !Own(n.destination, "Warp") && !World.warps.Any(w => w.id == n.destination)) throw new InvalidOperationException("Quest map destination is missing.");
        // Quest-scoped keys need a valid key type and a quest binding; other scopes go through
        // KeyTarget unless the reference is a template chest token.
        if (n.kind == "GiveKey" || n.kind == "HasKey" || n.kind == "ConsumeKey")
        {
            if (n.keyScope == "Quest")
            {
                if (!Own(n.key, "Text") && !WeaverKeys.Valid(n.key)) throw new InvalidOperationException("Choose a WeaverEditor key type.");
                if (string.IsNullOrWhiteSpace(n.reference)) throw new InvalidOperationException("Give this key a quest binding.");
            }
            else if (!Own(n.reference, "Chest")) KeyTarget(n);
        }
        if ((n.kind == "GiveKit" || n.kind == "ClaimQuestReward") && !Own(n.reference, "Kit") && !World.kits.Any(k => k.id == n.reference)) throw new InvalidOperationException("Choose an existing kit.");
        if (n.kind == "Teleport" && !Own(n.reference, "Warp") && !World.warps.Any(w => w.id == n.reference)) throw new InvalidOperationException("Teleport node needs an existing warp.");
        if (n.kind == "EnableNpc" && !Own(n.reference, "Npc") && !World.npcs.Any(w => w.id == n.reference)) throw new InvalidOperationException("NPC reference missing.");
        if ((n.kind == "EnableZone" || n.kind == "SetZoneEnemyProtection" || n.kind == "IsZoneEnemyProtectionEnabled") && !Own(n.reference, "Zone") && !World.zones.Any(z => z.id == n.reference)) throw new InvalidOperationException("Zone reference missing.");
        if (n.kind == "Call" && !Own(n.reference, "Graph") && !World.graphs.Any(g => g.id == n.reference)) throw new InvalidOperationException("Publish the called graph first.");
        if (n.kind == "HandoffQuest" && !Own(n.reference, "Npc") && !World.npcs.Any(g => g.id == n.reference)) throw new InvalidOperationException("Quest destination NPC is missing.");
        // Because && binds tighter than ||, TriggerSpawner and WaitSpawnerClear are always
        // checked, while DespawnEncounter is checked only with a non-empty reference; an empty one
        // targets the run's own source instead.
        if (n.kind == "TriggerSpawner" || n.kind == "WaitSpawnerClear" || n.kind == "DespawnEncounter" && n.reference != "") if (!Own(n.reference, "Spawner") && !World.spawners.Any(s => s.id == n.reference)) throw new InvalidOperationException("Spawner reference is missing.");
        if (ChestNode(n.kind) && !Own(n.reference, "Chest") && !World.chests.Any(c => c.id == n.reference)) throw new InvalidOperationException("Chest reference is missing.");
    }
    /// <summary>
    /// Starts every published graph whose trigger equals kind. A failure is recorded and the loop
    /// moves on, so one broken graph does not stop the rest.
    /// </summary>
    void Trigger(string kind, Person person, string source)
    {
        foreach (var g in World.graphs.Where(g => g.published && g.trigger == kind))
        {
            try
            {
                Engine.Start(g.id, person.identity, person.peer, source, person.position);
            }
            catch (Exception e)
            {
                Record("server", kind, e.Message, "", "");
            }
        }
    }
    void ValidateNpc(Npc n)
    {
        // Rejects ids longer than 64 characters, names longer than 100, non-finite position,
        // colours or yaw, a scale outside 0.25 to 10, and a model other than 0 or 1.
        if (n == null || string.IsNullOrWhiteSpace(n.id) || n.id.Length > 64 || n.name == null || n.name.Length > 100 || !n.position.Finite || !n.skin.Finite || !n.hairColor.Finite || float.IsNaN(n.yaw) || float.IsInfinity(n.yaw) || n.scale < .25 || n.scale > 10 || float.IsNaN(n.scale) || n.model < 0 || n.model > 1)
        {
            throw new InvalidOperationException("Invalid NPC settings.");
        }

        // Each equipment slot may be empty, but a named item must exist in the catalog.
        foreach (var item in new[] { n.hair, n.beard, n.chest, n.legs, n.helmet, n.cape, n.left, n.right })
        {
            if (!string.IsNullOrEmpty(item) && !p.Catalog.HasItem(item)) throw new InvalidOperationException("NPC item missing: " + item);
        }
        if (n.graph != "" && !World.graphs.Any(g => g.id == n.graph)) throw new InvalidOperationException("Publish the NPC's graph first.");
        ValidateRoutine(n);
    }
    /// <summary>
    /// Enemy protection is checked through ZoneEnemyArea.Valid before the general limits. A null
    /// zone skips the first two checks and fails at the combined check below.
    /// </summary>
    void ValidateZone(Zone z)
    {
        if (z != null && z.keepEnemiesOut)
        {
            var area = new ZoneEnemyArea { id = z.id, shape = z.shape, position = z.position, size = z.size, yaw = z.yaw };
            if (!area.Valid) throw new InvalidOperationException("Enemy protection needs a valid zone within the 20,000 metre world bounds.");
        }
        if (z != null && (z.audioPriority < -100 || z.audioPriority > 100)) throw new InvalidOperationException("Zone music priority must be between -100 and 100.");
        // Each axis must be 0.5 to 1000, the shape Sphere or Box, cooldown 0 to 86400 and interval
        // 1 to 86400.
        if (z == null || string.IsNullOrWhiteSpace(z.id) || z.id.Length > 64 || !z.position.Finite || !z.size.Finite || z.size.x < .5 || z.size.y < .5 || z.size.z < .5 || z.size.x > 1000 || z.size.y > 1000 || z.size.z > 1000 || !new[] { "Sphere", "Box" }.Contains(z.shape) || float.IsNaN(z.yaw) || float.IsInfinity(z.yaw) || float.IsNaN(z.cooldown) || z.cooldown < 0 || z.cooldown > 86400 || float.IsNaN(z.interval) || z.interval < 1 || z.interval > 86400) throw new InvalidOperationException("Invalid zone dimensions/timing.");
        foreach (var binding in new[] { z.enter, z.exit, z.stay, z.first, z.last })
        {
            if (!string.IsNullOrEmpty(binding) && !World.graphs.Any(g => g.id == binding)) throw new InvalidOperationException("Publish the zone's graphs first.");
        }
    }
    /// <summary>
    /// Picks the permission from the action name and demands it before anything else. The target
    /// must still be connected.
    /// </summary>
    void PlayerAction(long sender, Packet m)
    {
        var permission = m.a is "Kick" or "Ban" or "Warn" ? "players.moderate" : m.a == "Teleport" ? "players.teleport" : m.a == "GiveItem" ? "items.spawn" : m.a == "Inventory" ? "players.inventory" : "admin.powers";
        Demand(sender, permission);
        var target = People().Find(v => v.peer == m.peer) ?? throw new InvalidOperationException("Player left the server.");
        if (m.a == "Kick" || m.a == "Ban")
        {
            // Kick and Ban are refused when the target is the host or a server admin.
            if (Owner(m.peer)) throw new InvalidOperationException("Cannot moderate a host or server admin.");
            if (m.a == "Kick") ZNet.instance.Kick(target.identity); else ZNet.instance.Ban(target.identity);
        }
        else if (m.a == "Warn")
        {
            // The warning text is cut to 1000 characters.
            p.Net.Reply(m.peer, new Packet { op = "notice", text = "Admin warning: " + Limit(m.text, 1000), authoredText = true });
        }
        else
        {
            if (!new[] { "Teleport", "GiveItem", "Heal", "Duty", "God", "Ghost", "Fly", "Camera", "Debug", "Devcommands", "Inventory" }.Contains(m.a)) throw new InvalidOperationException("Unsupported player action.");
            // Item counts must be between 1 and 1000.
            if (m.a == "GiveItem" && (!p.Catalog.HasItem(m.b) || m.number < 1 || m.number > 1000)) throw new InvalidOperationException("Invalid item/count.");
            if (m.a == "Teleport")
            {
                if (!m.position.Finite) throw new InvalidOperationException("Invalid destination.");
                RequireSafeTravel(m.peer);
            }
            if (m.a == "Inventory")
            {
                // Expired inventory requests are purged before a new one is added, so the table
                // cannot grow without bound.
                foreach (var old in inventoryRequests.Where(v => v.Value.expires <= Now).Select(v => v.Key).ToArray()) inventoryRequests.Remove(old);
                var id = Id.New();
                var token = Id.New();
                // The request stores the target, the requesting admin, a token and an expiry; the
                // effect already carries an id, so SendEffect adds no command receipt for it.
                inventoryRequests[id] = (m.peer, sender, token, Now + PlayerTeleportLifetime);
                SendEffect(m.peer, new Packet { a = "Inventory", id = id, token = token });
            }
            else SendEffect(m.peer, new Packet { a = m.a, b = m.b, number = m.number, position = m.position, flag = m.flag }, sender);
        }
        Record(Identity(sender), m.a, target.name, target.identity, target.name);
    }
    /// <summary>
    /// Marks the packet as an effect. Only packets without an id get a fresh id and token plus a
    /// command receipt. The receipt holds the peer, the requester (the peer itself when none is
    /// given), the token, the claim key and its expiry before this call (0 when unset), and the
    /// effect kind and argument.
    /// </summary>
    public void SendEffect(long peer, Packet effect, long requester = long.MinValue, string claim = "", KeyIssue key = null, bool grant = false)
    {
        effect.op = "effect";
        if (effect.id == "")
        {
            effect.id = Id.New();
            effect.token = Id.New();
            World.claims.TryGetValue(claim, out var before);
            // CameraCue receipts last as long as SceneLimits allows for that cue, Teleport and
            // WeaverReturn 240 seconds, and everything else PlayerTeleportLifetime.
            var lifetime = effect.a == "CameraCue" ? SceneLimits.CameraReceiptSeconds(Transport.Parse<CameraCue>(effect.json)) : effect.a == "Teleport" || effect.a == "WeaverReturn" ? 240 : PlayerTeleportLifetime;
            commandReceipts[effect.id] = (peer, requester == long.MinValue ? peer : requester, effect.token, claim, before, Now + lifetime, effect.a, effect.b);
        }
        // Key receipts share the effect id, so a key issue can be matched to the client's reply.
        if (key != null) keyReceipts[effect.id] = (key, grant);
        PrepareWeaverTeleport(peer, effect);
        p.Net.Reply(peer, effect);
    }
    /// <summary>
    /// Offers the node to each specialised handler in turn; the first that reports handling it
    /// wins, so the order decides which handler owns an overlapping kind.
    /// </summary>
    public void Effect(Run r, Node n)
    {
        if (PlayerSizeGraphEffect(r, n)) return;
        if (ZoneEnemyGraphEffect(r, n)) return;
        var costumeCondition = CostumeGraphCondition(r, n);
        // A costume condition completes the run directly with its true or false result.
        if (costumeCondition.HasValue) { Engine.Complete(r.id, r.peer, costumeCondition.Value); return; }
        if (PropHuntGraphEffect(r, n) || CustomEventGraphEffect(r, n) || EventCondition(r, n) || CostumeGraphAction(r, n)) return;
        if (WalletGraphEffect(r, n)) return;
        if (SocialGraphEffect(r, n)) return;
        if (SceneGraphEffect(r, n)) return;
        if (QuestAction(r, n) || KeyAction(r, n)) return;
        switch (n.kind)
        {
            case "Dialogue":
                // Dialogue needs a connected player; a run without one completes with false.
                if (!r.HasPlayer) { Engine.Complete(r.id, r.peer, false); return; }
                SendDialogue(r, n);
                return;
            case "Announce":
                Broadcast(new Packet { op = "notice", text = n.text, authoredText = true });
                Engine.Complete(r.id, r.peer, true);
                return;
            case "Spawn":
                Spawn(n.reference, (int)n.number, r.origin, r.source);
                Engine.Complete(r.id, r.peer, true);
                return;
            case "HandoffQuest":
                HandoffQuest(r, n);
                return;
            case "WaitSpawnerClear":
                WaitForSpawner(r, n);
                return;
            case "ProtectChest":
            case "SetChestLocked":
            case "EnableChest":
            {
                var chest = World.chests.Find(c => c.id == n.reference) ?? throw new InvalidOperationException("Chest missing.");
                // A non-zero number sets the chosen flag and zero clears it; the chest is saved
                // and pushed out before the run completes.
                if (n.kind == "SetChestLocked") chest.locked = n.number != 0; else if (n.kind == "ProtectChest") chest.protect = n.number != 0; else chest.enabled = n.number != 0;
                dirty = true; Save(); UpdateChest(chest);
                Engine.Complete(r.id, r.peer, true);
                return;
            }
            // Spawner errors are recorded and complete the run with false rather than throwing out
            // of Effect.
            case "TriggerSpawner": try { var spawner = World.spawners.Find(spawner2 => spawner2.id == n.reference) ?? throw new InvalidOperationException("Spawner missing."); TriggerSpawner(spawner, r.HasPlayer ? r.peer : -1); Engine.Complete(r.id, r.peer, true); } catch (Exception e) { Record("server", "Spawner blocked", e.Message, "", ""); Engine.Complete(r.id, r.peer, false); } return;
            case "DespawnEncounter":
                // Encounters are keyed as "spawner:" plus the reference, or by the run's source
                // when the node names none. This matches the source string Spawn files spawned
                // creatures under.
                var encounter = n.reference != "" ? "spawner:" + n.reference : r.source;
                // Only creatures whose ZDO still exists are destroyed; the whole list is then
                // dropped.
                if (encounterSpawns.TryGetValue(encounter, out var ids)) foreach (var id in ids) { var zdo = ZDOMan.instance.GetZDO(id); if (zdo != null) ZDOMan.instance.DestroyZDO(zdo); }
                encounterSpawns.Remove(encounter);
                Engine.Complete(r.id, r.peer, true);
                return;
            case "EnableNpc":
            {
                var npc = World.npcs.Find(x => x.id == n.reference) ?? throw new InvalidOperationException("NPC missing.");
                npc.enabled = n.number != 0;
                UpdateNpc(npc);
                dirty = true;
                Engine.Complete(r.id, r.peer, true);
                return;
            }
            case "EnableZone":
                (World.zones.Find(x => x.id == n.reference) ?? throw new InvalidOperationException("Zone missing.")).enabled = n.number != 0; dirty = true; nextZoneEnemyRules = 0; PublishZoneEnemyRules(); Engine.Complete(r.id, r.peer, true); return;
        }
        // Remaining kinds are carried out by the client, so a run without a player completes with
        // false.
        if (!r.HasPlayer) { Engine.Complete(r.id, r.peer, false); return; }
        // The run id and its waiting token let the client's reply be matched back to this run.
        var eff = new Packet { op = "effect", id = r.id, token = r.waiting, a = n.kind, b = n.reference, text = n.text, number = (int)n.number, json = Transport.Json(n, false) };
        if (n.kind == "Teleport")
        {
            var remaining = CombatRemaining(r.peer);
            // A player still in combat gets a status message with the time left, and the teleport
            // fails instead of waiting.
            if (remaining > 0) { p.Net.Reply(r.peer, new Packet { op = "status", flag = true, text = CombatTravel.Message(remaining) }); Engine.Complete(r.id, r.peer, false); return; }
            eff.position = (World.warps.Find(w => w.id == n.reference) ?? throw new InvalidOperationException("Warp missing.")).position;
        }
        if (n.kind == "GiveKit")
        {
            // Emergent grants become physical stacks before client validation, so
            // config limits and missing prefabs cannot turn a roll into raw items.
            eff.a = "Kit";
            eff.json = Transport.Json(RollKit(World.kits.Find(k => k.id == n.reference), r.peer), false);
        }
        // Teleports get 240 seconds before the pending entry expires; other kinds get
        // PlayerTeleportLifetime.
        pending[r.id] = (r.peer, r.waiting, n.kind, Now + (n.kind == "Teleport" ? 240 : PlayerTeleportLifetime));
        PrepareWeaverTeleport(r.peer, eff);
        p.Net.Reply(r.peer, eff);
    }
    /// <summary>
    /// Sends a dialogue to the run's player and records it in pending under the run's own expiry.
    /// </summary>
    void SendDialogue(Run run, Node node, bool resume = false)
    {
        // A JSON round trip gives a copy, so the reply list, decorations and name expansion never
        // change the stored graph node.
        var clone = Transport.Parse<Node>(Transport.Json(node, false));
        clone.choices = Engine.Replies(run);
        DecorateQuestReplies(run, clone);
        TradePreview.Decorate(run.graph, clone);
        // Reply delays count from when the dialogue opened, so resumed dialogues show only the
        // time left: a 5-second delay after 3 seconds elapsed becomes 2, never below 0.
        foreach (var choice in clone.choices) choice.delay = Math.Max(0, choice.delay - (Now - run.dialogueAt));
        var source = World.npcs.Find(x => x.id == run.source);
        // The speaker is the source NPC's name when the run started from an NPC, otherwise the
        // graph's name; an absent player is called "Viking".
        var speaker = source?.name ?? run.graph.name;
        var player = People().Find(value => value.peer == run.peer)?.name ?? "Viking";
        clone.text = DialogueFormatting.Expand(clone.text, player, speaker);
        foreach (var choice in clone.choices) choice.text = DialogueFormatting.Expand(choice.text, player, speaker);
        pending[run.id] = (run.peer, run.waiting, "Dialogue", run.expires);
        p.Net.Reply(run.peer, new Packet { op = "dialogue", id = run.id, token = run.waiting, a = "Dialogue", b = speaker, text = clone.text, json = Transport.Json(clone, false), dialoguePortraitNpc = clone.dialoguePortrait ? DialoguePortraitNpc.From(source) : null });
        DialogueReaction(run, node, source, resume);
    }
    /// <summary>
    /// Spawns count creatures of a catalog prefab at point and files them under source for later
    /// despawning.
    /// </summary>
    void Spawn(string name, int count, Vec point, string source)
    {
        if (!point.Finite || !p.Catalog.HasPrefab(name)) throw new InvalidOperationException("Invalid spawn.");
        ReserveCreatureSpawns(ZNetScene.instance.GetPrefab(name), count);
        if (!encounterSpawns.TryGetValue(source, out var ids)) encounterSpawns[source] = ids = new List<ZDOID>();
        // Creatures that no longer exist are pruned first, so the 100 limit counts only live
        // members of this group.
        ids.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null);
        if (ids.Count + count > 100) throw new InvalidOperationException("Spawn group limit is 100.");
        for (var i = 0; i < count; i++)
        {
            // Creatures are laid out five per row, 1.5 metres apart; i = 7 lands 3 metres along x
            // and 1.5 metres along z.
            var z = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), Plugin.Unity(point) + new Vector3((i % 5) * 1.5f, 0, (i / 5) * 1.5f), Quaternion.identity).GetComponent<ZNetView>();
            if (z && z.GetZDO() != null)
            {
                // The encounter tag is stored on the ZDO, and only instances that have a ZDO are
                // tracked.
                z.GetZDO().Set("vw_encounter", source);
                ids.Add(z.GetZDO().m_uid);
            }
        }
    }
}
