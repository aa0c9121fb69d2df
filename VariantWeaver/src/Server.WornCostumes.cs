/*
 * Handles costume rewards and worn costumes for the server. Claim tokens are minted onto kit items
 * and later redeemed for unlock rows, and graph nodes can grant or test those unlocks. Admins and
 * eligible players wear costumes, which are tracked per peer in the costumes dictionary, and every
 * change bumps costumeRevision and is broadcast as a roster. TickCostumes re-checks each worn
 * costume and releases any that lose permission, character or session. Mutating paths copy World
 * lists and the dirty flag first and restore them if Save or the audit Record throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
        /// <summary>
        /// Redeems a claim token for the peer: CanClaim decides whether the claim found for the
        /// token belongs to this player and is unused. The grant and the used flag are then saved
        /// together in one Save.
        /// </summary>
        private void ClaimCostume(long peer, string token)
        {
            string player = CostumeRewardIdentity(peer);
            CostumeClaim claim = World.costumeClaims.Find(row => row.token == token);
            if (!CostumeRewardRules.CanClaim(claim, player, token, World.costumeRewards))
                throw new InvalidOperationException("This costume claim was not issued to you, or was already used.");
            // These snapshots cover what the grant changes, so a failure leaves neither a
            // half-granted unlock nor an audit row behind.
            var unlocks = World.costumeUnlocks.ToList();
            var audit = World.audit.ToList();
            bool wasDirty = dirty;
            try
            {
                // Passing false stops the grant from saving and publishing on its own, so this
                // method's Save covers both the unlock and the used flag.
                GrantCostumeReward(peer, claim.reward, false);
                claim.used = true;
                dirty = true;
                Save();
            }
            catch
            {
                // The claim is the object found inside World.costumeClaims, so clearing its flag
                // is the rollback; the list itself is not replaced here.
                claim.used = false;
                World.costumeUnlocks = unlocks;
                World.audit = audit;
                dirty = wasDirty;
                throw;
            }
            p.Net.Reply(peer, new Packet { op = "costumeClaimed", token = token, text = "Costume unlocked. Choose it under F8 > Costumes." });
            PublishView(peer);
        }
        /// <summary>
        /// Returns early without any change if the player already has access. Otherwise it replaces
        /// any earlier unlock row for the same player and reward with a fresh one from
        /// CostumeAccess.Grant, so this path leaves one row per pair. With save false the caller
        /// must save and publish.
        /// </summary>
        internal void GrantCostumeReward(long peer, string rewardId, bool save = true)
        {
            string player = CostumeRewardIdentity(peer);
            CostumeReward source = World.costumeRewards.Find(row => row.id == rewardId) ?? throw new InvalidOperationException("Choose a saved costume reward.");
            if (HasCostumeAccess(player, source.id)) return;
            var before = World.costumeUnlocks.ToList();
            CostumeUnlock unlock = CostumeAccess.Grant(player, source, CostumeAccessHours, Now);
            var audit = World.audit.ToList();
            bool wasDirty = dirty;
            // The lists are changed before the try block, and the catch puts the earlier copies
            // back if Record or Save throws.
            World.costumeUnlocks.RemoveAll(old => old.player == player && old.reward == source.id);
            World.costumeUnlocks.Add(unlock);
            dirty = true;
            try
            {
                Record(player, "Unlock costume", source.name, "", "");
                if (save) Save();
            }
            catch
            {
                World.costumeUnlocks = before;
                World.audit = audit;
                dirty = wasDirty;
                throw;
            }
            // This runs only after success, and it forgets the old expired marker for the
            // "player:rewardId" key.
            expiredCostumeAccess.Remove(player + ":" + source.id);
            // Keeps nextCostumeExpiry at the earliest pending expiry; for example, 500 and a new
            // expiry of 300 give 300. Unlocks with an expiry of 0 or less are not scheduled.
            if (unlock.expires > 0) nextCostumeExpiry = Math.Min(nextCostumeExpiry, unlock.expires);
            if (save) PublishView(peer);
        }

        /// <summary>
        /// Lists the rewards the peer can wear now, sorted by name without regard to case. Each
        /// entry comes from reward.Copy() with accessExpires taken from the active unlock.
        /// </summary>
        private List<CostumeReward> UnlockedCostumes(long peer)
        {
            string player = Identity(peer);
            InitializeCostumeAccess();
            // When several active rows share a reward, GroupBy and First keep the first one, so
            // its expiry is the one reported.
            var unlocked = World.costumeUnlocks.Where(row => row.player == player && CostumeAccess.Active(row, Now)).GroupBy(row => row.reward).ToDictionary(group => group.Key, group => group.First());
            return World.costumeRewards.Where(reward => unlocked.ContainsKey(reward.id))
                .OrderBy(reward => reward.name, StringComparer.OrdinalIgnoreCase)
                .Select(reward => { var copy = reward.Copy(); copy.accessExpires = unlocked[reward.id].expires; return copy; }).ToList();
        }

        /// <summary>
        /// Only player-granted costumes come here, since admin costumes are checked with Can in
        /// TickCostumes. A source of "reward:abc" yields id "abc", and any source without a known
        /// prefix returns false.
        /// </summary>
        private bool PlayerCostumeStillAllowed(long peer, CostumeState state)
        {
            if (state.source.StartsWith("propHunt:", StringComparison.Ordinal)) return PropHuntCostumeStillAllowed(peer, state);
            if (!state.source.StartsWith("reward:", StringComparison.Ordinal)) return false;
            string id = state.source.Substring("reward:".Length);
            string player = Identity(peer);
            // The saved reward must still use the same prefab, and a creature-controlling costume
            // is refused if the reward now allows only "Appearance". Current access is checked as
            // well.
            return World.costumeRewards.Any(reward => reward.id == id && reward.costume.prefab == state.costume.prefab &&
                (!state.costume.controlCreature || reward.controls != "Appearance")) && HasCostumeAccess(player, id);
        }

        /// <summary>
        /// Enforces the claim layout before a kit is saved. Claim items cannot go into a kit used
        /// as creature loot, non-claim items may not carry reward or token fields, and each claim
        /// row needs amount 1 and an existing reward.
        /// </summary>
        private void ValidateCostumeKit(Kit kit)
        {
            if (kit.items.Any(item => item.prefab == "VW_CostumeClaim") &&
                World.spawners.Any(spawner => spawner.lootMode != "Default" && spawner.lootKit == kit.id))
                throw new InvalidOperationException("Unlink this kit from creature loot before adding costume claims.");
            foreach (var item in kit.items)
            {
                if (item.prefab != "VW_CostumeClaim")
                {
                    if (!string.IsNullOrEmpty(item.costumeReward) || !string.IsNullOrEmpty(item.costumeToken))
                        throw new InvalidOperationException("Costume rewards must use a Costume Claim item.");
                    continue;
                }
                if (item.amount != 1 || !World.costumeRewards.Any(reward => reward.id == item.costumeReward))
                    throw new InvalidOperationException("Choose a saved costume for each Costume Claim. Use one claim per row.");
                // Tokens are blanked at save time because MintCostumeClaims issues real tokens
                // when the kit is handed out.
                item.costumeToken = "";
            }
        }

        /// <summary>
        /// Gives every claim item in the kit a new token and stores a matching unused claim for the
        /// player. It does nothing for kits without claims.
        /// </summary>
        private void MintCostumeClaims(long peer, Kit kit)
        {
            var claims = kit.items.Where(item => item.prefab == "VW_CostumeClaim").ToArray();
            if (claims.Length == 0) return;
            string player = CostumeRewardIdentity(peer);
            if (claims.Any(item => item.amount != 1 || !World.costumeRewards.Any(reward => reward.id == item.costumeReward)))
                throw new InvalidOperationException("This kit's costume reward is unavailable. Ask an admin to check it.");
            // Caps unused claims at 256 per player; for example, 250 unused plus a 7-claim kit
            // makes 257 and throws before any token is issued.
            if (World.costumeClaims.Count(row => row.player == player && !row.used) + claims.Length > 256)
                throw new InvalidOperationException("Use your existing costume claims before collecting more.");
            var previous = World.costumeClaims.ToList();
            bool wasDirty = dirty;
            foreach (var item in claims)
            {
                item.costumeToken = Id.New();
                World.costumeClaims.Add(new CostumeClaim { token = item.costumeToken, player = player, reward = item.costumeReward, issued = Now });
            }
            // Purging this player's used claims after adding is harmless to the new rows, which
            // are all unused.
            World.costumeClaims.RemoveAll(row => row.player == player && row.used);
            dirty = true;
            try { Save(); }
            catch
            {
                World.costumeClaims = previous;
                dirty = wasDirty;
                // Tokens were written onto the kit items themselves, so a failed save must blank
                // them again along with the claim list.
                foreach (var item in claims) item.costumeToken = "";
                throw;
            }
        }

        /// <summary>
        /// Returns false for other node kinds so the caller can try other handlers. A run without a
        /// player completes as failed.
        /// </summary>
        private bool CostumeGraphAction(Run run, Node node)
        {
            if (node.kind != "GrantCostume") return false;
            if (!run.HasPlayer) { Engine.Complete(run.id, run.peer, false, -1); return true; }
            // The default save=true saves and publishes the view. If the grant throws, Complete is
            // not reached.
            GrantCostumeReward(run.peer, node.reference);
            Engine.Complete(run.id, run.peer, true, -1);
            return true;
        }

        /// <summary>
        /// Null means "not a costume condition". True also requires that the reward is still saved,
        /// not only that an unlock row exists.
        /// </summary>
        private bool? CostumeGraphCondition(Run run, Node node)
        {
            if (node.kind != "HasCostume") return null;
            return run.HasPlayer && HasCostumeAccess(Identity(run.peer), node.reference) && World.costumeRewards.Any(row => row.id == node.reference);
        }

        /// <summary>
        /// Runs a reward edit plus its Changed bookkeeping and undoes it on error. Rollback happens
        /// only while saveGeneration still equals the value read before, so a change that already
        /// advanced it is kept.
        /// </summary>
        private void ChangeCostumeRewards(long peer, string action, string detail, Action change)
        {
            var before = World.costumeRewards.ToList();
            var audit = World.audit.ToList();
            int revision = World.revision;
            bool wasDirty = dirty;
            long generation = saveGeneration;
            try { change(); Changed(peer, action, detail); }
            catch(Exception) { if (saveGeneration == generation) { World.costumeRewards = before; World.audit = audit; World.revision = revision; dirty = wasDirty; } throw; }
        }
        /// <summary>
        /// Matches only admin costumes whose recorded character owner and object id equal the given
        /// ZDOID.
        /// </summary>
        internal bool IsCostumeCharacter(ZDOID character)
        {
            foreach (var worn in costumes.Values)
            {
                var cosmetic = worn.state;
                if (cosmetic.adminOnly && cosmetic.characterOwner == character.UserID && cosmetic.characterObject == character.ID) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first worn costume whose body matches, or null.
        /// </summary>
        internal CostumeState CostumeBodyState(ZDOID body)
        {
            foreach (var worn in costumes.Values)
            {
                var cosmetic = worn.state;
                if (cosmetic.bodyOwner == body.UserID && cosmetic.bodyObject == body.ID) return cosmetic;
            }
            return null;
        }

        internal CostumeState CostumeCharacterState(ZDOID character)
        {
            foreach (var worn in costumes.Values)
            {
                var cosmetic = worn.state;
                if (cosmetic.characterOwner == character.UserID && cosmetic.characterObject == character.ID) return cosmetic;
            }
            return null;
        }

        /// <summary>
        /// Opens a travel window of Now + 240, during which TickCostumes keeps the costume even
        /// while the character or body is missing.
        /// </summary>
        internal void BeginCostumeTravel(long peer)
        {
            Server.WornCostume worn;
            if (costumes.TryGetValue(peer, out worn)) worn.travelUntil = Now + 240;
        }

        /// <summary>
        /// Returns false for ops without the "costume" prefix so other handlers can take them. Ops
        /// it does not know throw.
        /// </summary>
        private bool CostumeRequest(long peer, Packet request)
        {
            if (request.op == null || !request.op.StartsWith("costume", StringComparison.Ordinal)) return false;
            if (request.op == "costumeRemove")
            {
                WornCostume worn;
                // An empty token removes whatever the peer wears; a non-empty token must match the
                // current costume.
                if (costumes.TryGetValue(peer, out worn) && (string.IsNullOrEmpty(request.token) || request.token == worn.state.token))
                { ReleaseCostumeBody(worn.state); costumes.Remove(peer); costumeRevision++; BroadcastCostumes(); SendCostumeStatus(peer, "Normal appearance restored."); }
                return true;
            }
            if (CostumeRewardRequest(peer, request)) return true;
            if (request.op == "costumeTravelResume")
            {
                WornCostume worn;
                // The resume is accepted only inside the travel window, with the current token and
                // a living character.
                if (costumes.TryGetValue(peer, out worn) && request.token == worn.state.token && worn.travelUntil > Now && CostumeCharacterAlive(peer, CostumeCharacter(peer)))
                { if (!CostumeBodyExists(worn.state)) { PrepareCostumeBody(peer, worn.state); costumeRevision++; BroadcastCostumes(); } worn.travelUntil = 0; }
                return true;
            }
            if (request.op == "costumePresentation")
            {
                Demand(peer, "admin.powers");
                WornCostume worn;
                if (costumes.TryGetValue(peer, out worn) && worn.state.adminOnly)
                {
                    worn.state.costume.hideBar = request.flag;
                    costumeRevision++; BroadcastCostumes();
                    SendCostumeStatus(peer, request.flag ? "Costume name and health bar hidden for everyone." : "Everyone sees the costume's NPC name and health bar.");
                }
                return true;
            }
            if (request.op != "costumeWear") throw new InvalidOperationException("Unknown costume action.");
            Demand(peer, "admin.powers");
            // Limits settings JSON to 2048 characters before parsing.
            if (request.json == null || request.json.Length > 2048) throw new InvalidOperationException("Invalid costume settings.");
            CostumeDefinition value = Transport.Parse<CostumeDefinition>(request.json);
            SetCostume(peer, value, true, "admin");
            return true;
        }

        /// <summary>
        /// Peer 0 is the local player. A peer may change costume at most once every 0.75 of Now,
        /// and the rate entry is set before validation, so rejected attempts also count.
        /// </summary>
        private void SetCostume(long peer, CostumeDefinition definition, bool adminOnly, string source)
        {
            if (peer != 0 && !connected.Contains(peer)) throw new InvalidOperationException("Open WeaverEditor after joining first.");
            double allowedAt;
            if (costumeRates.TryGetValue(peer, out allowedAt) && Now < allowedAt) throw new InvalidOperationException("Wait a moment before changing costume again.");
            costumeRates[peer] = Now + 0.75;
            string rule = CostumeRules.Check(definition); if (rule != "") throw new InvalidOperationException(rule);
            rule = CostumeModel.CheckPrefab(CostumeModel.FindPrefab(definition.prefab)); if (rule != "") throw new InvalidOperationException(rule);
            ZDOID character = CostumeCharacter(peer);
            if (character == ZDOID.None || !CostumeCharacterAlive(peer, character)) throw new InvalidOperationException("Join the world with a living character before wearing a costume.");
            // The limit of 64 applies only to peers not yet wearing a costume, so replacing an
            // existing costume is always allowed.
            if (!costumes.ContainsKey(peer) && costumes.Count >= 64) throw new InvalidOperationException("The server costume limit has been reached.");
            WornCostume worn = new WornCostume { playerSession = ReturnIdentity(peer), state = new CostumeState {
                peer = peer, characterOwner = character.UserID, characterObject = character.ID, token = Id.New(),
                costume = definition.Copy(), adminOnly = adminOnly, source = source,
            }};
            // The new body is prepared before the old one is released, so a failure here leaves
            // the previous costume in place.
            PrepareCostumeBody(peer, worn.state);
            WornCostume old; if (costumes.TryGetValue(peer, out old)) ReleaseCostumeBody(old.state);
            costumes[peer] = worn; costumeRevision++; BroadcastCostumes();
            SendCostumeStatus(peer, "Wearing " + definition.prefab + (definition.controlCreature ? ". Creature controls enabled." : ". Appearance only."));
            // An audit failure is only logged, so the costume stays on even when Record throws.
            try { Record(Identity(peer), "Wear costume", definition.prefab, "", ""); } catch (Exception exception) { p.LogWarning("Costume audit: " + exception.Message); }
        }

        internal void ApplyPlayerCostume(long peer, CostumeDefinition definition, string sourceId)
        {
            // Player costumes pass through PlayerDefinition and are never admin-only, so
            // TickCostumes checks them against reward access.
            SetCostume(peer, CostumeRewardRules.PlayerDefinition(definition), false, sourceId);
        }

        internal void ClearPlayerCostume(long peer, string sourceId = "")
        {
            WornCostume worn;
            // Admin costumes are left alone here. A non-empty sourceId clears only a costume from
            // that same source.
            if (!costumes.TryGetValue(peer, out worn) || worn.state.adminOnly || sourceId != "" && worn.state.source != sourceId) return;
            ReleaseCostumeBody(worn.state);
            costumes.Remove(peer);
            costumeRevision++;
            BroadcastCostumes();
        }
        private void SendCostumeStatus(long peer, string message)
        {
            // Queue failures are logged instead of thrown, so a status message cannot undo a
            // costume change.
            try { p.Net.Reply(peer, new Packet { op = "costumeStatus", text = message }); }
            catch (Exception exception) { p.LogWarning("Costume status could not be queued: " + exception.Message); }
        }
        private static ZDOID CostumeCharacter(long peer)
        {
            // Peer 0 resolves to the local player's character, or ZDOID.None when there is none.
            if (peer == 0) return Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            var connected = ZNet.instance?.GetPeer(peer); return connected?.m_characterID ?? ZDOID.None;
        }
        private static bool CostumeCharacterAlive(long peer, ZDOID character)
        {
            // An unknown state counts as not alive.
            return CostumeCharacterLivingState(peer,character).GetValueOrDefault();
        }
        /// <summary>
        /// Returns null when the state can't be known (no character, no local player, or no ZDO
        /// found). Otherwise it is false when the character is dead or its health is 0 or less,
        /// with health defaulting to 1 when the value is absent.
        /// </summary>
        private static bool? CostumeCharacterLivingState(long peer,ZDOID character)
        {
            if (character == ZDOID.None) return null;
            if (peer == 0) return Player.m_localPlayer ? !Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetZDOID() == character : (bool?)null;
            var zdo = ZDOMan.instance?.GetZDO(character); return zdo != null ? !zdo.GetBool(ZDOVars.s_dead) && zdo.GetFloat(ZDOVars.s_health,1f) > 0 : (bool?)null;
        }
        private CostumeRoster CurrentCostumes()
        {
            // The session and revision let receivers tell a reset roster from a newer one. States
            // are ordered by peer.
            return new CostumeRoster {
                world = ZNet.instance ? ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                session = costumeSession, revision = costumeRevision,
                states = costumes.Values.Select(worn => worn.state.Copy()).OrderBy(state => state.peer).ToArray()
            };
        }
        /// <summary>
        /// Sends to every connected peer plus the local host (0) if one exists. A failure for one
        /// recipient is logged and the others are still sent.
        /// </summary>
        private void BroadcastCostumes()
        {
            Packet packet = new Packet { op = "costumeRoster", json = Transport.Json(CurrentCostumes()) };
            var recipients = new HashSet<long>(connected);
            if (Player.m_localPlayer) recipients.Add(0);
            foreach (long recipient in recipients)
            {
                try { p.Net.Reply(recipient, packet); }
                catch (Exception exception) { p.LogWarning("Costume update will retry: " + exception.Message); }
            }
            // Sending the roster also pushes back the periodic resend in TickCostumes.
            nextCostumeRenewal = Now + PlayerTeleportCooldown;
        }
        /// <summary>
        /// Re-validates each worn costume and releases those that fail. It also drops rate entries
        /// for disconnected peers and broadcasts on removal or when a renewal is due.
        /// </summary>
        private void TickCostumes()
        {
            TickCostumeAccess();
            bool removed = false;
            // ToArray lets entries be removed from the dictionary while looping.
            foreach (var item in costumes.ToArray())
            {
                WornCostume worn = item.Value; CostumeState state = worn.state;
                var character = new ZDOID(state.characterOwner, state.characterObject);
                bool allowed = state.adminOnly ? Can(item.Key, "admin.powers") : PlayerCostumeStillAllowed(item.Key, state);
                ZDOID current = CostumeCharacter(item.Key); bool? alive = CostumeCharacterLivingState(item.Key, character);
                // A dead character or a different current character ends the costume; ZDOID.None
                // is tolerated here and left to the grace check.
                allowed = allowed && alive != false && (current == character || current == ZDOID.None);
                // A changed session identity ends the costume, and so does an identity lookup that
                // throws.
                try { allowed = allowed && ReturnIdentity(item.Key) == worn.playerSession; }
                catch (InvalidOperationException) { allowed = false; }
                // Unknown state gets a grace period: with unavailableSince 100, the costume is
                // kept at Now 104 and released at 105 unless travelUntil is still ahead.
                if (allowed && (alive == null || current == ZDOID.None || !CostumeBodyExists(state)))
                {
                    if (worn.unavailableSince < 0) worn.unavailableSince = Now;
                    allowed = Now < worn.travelUntil || Now - worn.unavailableSince < 5;
                } else { worn.unavailableSince = -1; }
                if (allowed) continue;
                ReleaseCostumeBody(state);
                costumes.Remove(item.Key); removed = true;
            }
            // Peer 0 is never purged, because it is the local player rather than a network
            // connection.
            foreach (long peer in costumeRates.Keys.Where(peer => peer != 0 && !connected.Contains(peer)).ToArray()) costumeRates.Remove(peer);
            if (removed) costumeRevision++;
            if (removed || costumes.Count > 0 && Now >= nextCostumeRenewal) BroadcastCostumes();
        }
        /// <summary>
        /// Releases every body and starts a new session id with revision 0, so clients can drop
        /// rosters from the previous session.
        /// </summary>
        private void ClearCostumes()
        {
            foreach (var worn in costumes.Values) ReleaseCostumeBody(worn.state);
            costumes.Clear(); costumeRates.Clear(); costumeRevision = 0; costumeSession = Id.New();
            nextCostumeRenewal = 0;
        }
        /// <summary>
        /// Throws when the id no longer matches a saved custom event.
        /// </summary>
        private CustomEventDefinition CustomEventById(string id)
        {
            return World.customEvents.Find(value => value.id == id) ?? throw new InvalidOperationException("This custom event no longer exists.");
        }
        /// <summary>
        /// Reuses the event's current round unless reopen is set and that round finished in Results
        /// or Cancelled. A replaced round's hook claims, keyed "roundId:...", are removed.
        /// </summary>
        private CustomEventRound CustomEventLobby(CustomEventDefinition settings, bool reopen = false)
        {
            CustomEventRound round;
            if (!customEventRounds.TryGetValue(settings.id, out round) || reopen && (round.state == "Results" || round.state == "Cancelled"))
            {
                if (round != null) customEventHookClaims.RemoveWhere(value => value.StartsWith(round.id + ":", StringComparison.Ordinal));
                round = new CustomEventRound { eventId = settings.id };
                customEventRounds[settings.id] = round;
            }
            return round;
        }
    }
}
