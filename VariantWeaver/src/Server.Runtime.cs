/*
 * Server-side handlers for admin previews of the player menu and for changing player size. The
 * preview methods serve trade and vendor data from the live ledgers when these are loaded.
 * Otherwise they read the per-world JSON files and cache them, keyed by world and file write time.
 * Size changes, whether from an admin packet or a graph node, are registered in playerSizeChanges
 * and sent to the target client as an action. They are settled only when a matching result packet
 * arrives and the world, saved size and zone session have not moved since the request. Zone-bound
 * sizes live as leases in per-identity SizeZoneSession entries, which RefreshPlayerSizeZones
 * prunes as players leave zones or disconnect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using VariantWeaver.Core;

namespace VariantWeaver {
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass {
        /// <summary>
        /// Uses the loaded trade ledger when there is one. Otherwise it reads the world's trade
        /// file from disk, refusing files over 64 MiB, and reuses the cached copy until the world
        /// or the file's last write time changes. A missing file yields an empty state that carries
        /// the configured decimal places.
        /// </summary>
        TradeState PreviewTradeState() {
            if(trades != null) return trades.State;
            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            string path = Path.Combine(Paths.ConfigPath,"VariantWeaver","trades-world-" + world + ".json");
            if(!File.Exists(path)) return new TradeState { world = world, decimals = p.EconomyDecimalPlaces.Value };
            FileInfo info = new FileInfo(path);
            if(info.Length > 67108864L) throw new InvalidDataException("Trade data is too large to preview.");
            // The cache is reloaded on any change of write time, whether the file is newer or
            // older, so a restored backup is picked up as well.
            if(previewTradeCache == null || previewTradeCache.world != world || previewTradeStamp != info.LastWriteTimeUtc) {
                TradeState loaded = Transport.Parse<TradeState>(File.ReadAllText(path));
                // A parse that returns null, belongs to another world or lacks any of the four
                // lists is rejected rather than cached, so later preview code can index these
                // lists without null checks.
                if(loaded==null || loaded.world!=world || loaded.accounts==null || loaded.sessions==null || loaded.parcels==null || loaded.transfers==null)
                    throw new InvalidDataException("Trade data could not be previewed. Keep its file and backup.");
                previewTradeCache = loaded;
                previewTradeStamp = info.LastWriteTimeUtc;
            }
            return previewTradeCache;
        }

        /// <summary>
        /// Mirrors PreviewTradeState for vendor data. It uses its own cache and stamp, and the only
        /// list it requires is shops.
        /// </summary>
        VendorState PreviewVendorState() {
            if(vendors != null) return vendors.State;
            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            string path = Path.Combine(Paths.ConfigPath,"VariantWeaver","vendors-world-" + world + ".json");
            if(!File.Exists(path)) return new VendorState { world = world };
            FileInfo info = new FileInfo(path);
            if(info.Length > 67108864L) throw new InvalidDataException("Vendor data is too large to preview.");
            if(previewVendorCache == null || previewVendorCache.world != world || previewVendorStamp != info.LastWriteTimeUtc) {
                VendorState loaded = Transport.Parse<VendorState>(File.ReadAllText(path));
                if(loaded==null || loaded.world!=world || loaded.shops==null) throw new InvalidDataException("Vendor data could not be previewed. Keep its file and backup.");
                previewVendorCache = loaded;
                previewVendorStamp = info.LastWriteTimeUtc;
            }
            return previewVendorCache;
        }

        /// <summary>
        /// Builds the economy panel for the previewed player from the trade state and the current
        /// config values. An account that is not found counts as a balance of 0.
        /// </summary>
        EconomyView PreviewEconomy(PlayerMenuPreviewSession session) {
            TradeState state = PreviewTradeState();
            string identity = session.context.targetIdentity;
            long balance = state.accounts.Find(account => account.owner == identity)?.balanceMinor ?? 0L;
            long payment = 0L;
            // An item value that TradeMoney.Parse rejects with InvalidOperationException shows as
            // a payment of 0 instead of failing the whole preview.
            try { payment = TradeMoney.Parse(p.EconomyItemValue.Value,state.decimals); } catch(InvalidOperationException) { payment = 0L; }
            return new EconomyView { balanceMinor=balance,availableMinor=PreviewAvailable(state,identity,balance),decimals=state.decimals,
                label=Limit(p.EconomyLabel.Value,32),itemPrefab=p.EconomyItemPrefab.Value,itemUnitsMinor=payment,enabled=p.EconomyEnabled.Value,
                payday=p.EconomyPaydayEnabled.Value,tax=p.EconomyTaxEnabled.Value };
        }

        /// <summary>
        /// Available funds are the balance minus what the identity has placed in its wallet in an
        /// open trade session. For example, a balance of 500 with 120 held in an open session gives
        /// 380. With no open session the full balance is available.
        /// </summary>
        static long PreviewAvailable(TradeState state,string identity,long balance) {
            TradeSession active = state.sessions.Find(value => TradeLedger.Open(value) && TradeLedger.Includes(value,identity));
            long held = active == null ? 0L : TradeLedger.Party(active,identity).walletMinor;
            return balance - held;
        }

        /// <summary>
        /// Builds the trade panel as the previewed player would see it: the open session,
        /// undelivered parcels two per page, balances, and nearby players.
        /// </summary>
        TradeView PreviewTrade(PlayerMenuPreviewSession session,int requestedPage) {
            TradeState state = PreviewTradeState();
            string identity = session.context.targetIdentity;
            TradeSession active = state.sessions.Find(value => TradeLedger.Open(value) && TradeLedger.Includes(value,identity));
            List<TradeParcel> parcels = state.parcels.Where(value => value.owner == identity && !value.delivered).ToList();
            // Clamps the page to the last page of two parcels. With 5 parcels, (5-1)/2 = 2, so a
            // request for page 7 becomes page 2. With 0 parcels, integer division of -1 by 2 gives
            // 0, so the page is 0.
            int page = Math.Max(0,Math.Min(requestedPage,Math.Max(0,(parcels.Count - 1) / 2)));
            long balance = state.accounts.Find(value => value.owner == identity)?.balanceMinor ?? 0L;
            float range = p.DirectTradeDistance.Value;
            // The session counts as busy while any transfer belonging to it is still pending.
            // Nearby players are listed only when the previewed context is online. They exclude
            // the target itself and, for generic contexts, the requester. They lie within
            // DirectTradeDistance of the preview position, compared by squared distance.
            return new TradeView { self = identity, session = active, balanceMinor = balance, availableMinor = PreviewAvailable(state,identity,balance),
                decimals = state.decimals, label = Limit(p.EconomyLabel.Value,32), economyEnabled = p.EconomyEnabled.Value, enabled = p.DirectTradeEnabled.Value,
                busy = active != null && state.transfers.Any(value => value.session == active.id && value.transfer.state == "pending"),
                parcels = parcels.Skip(page * 2).Take(2).ToList(), parcelCount = parcels.Count, parcelPage = page,
                nearby = session.context.online ? People().Where(value => value.identity != identity && (!session.context.generic || value.peer != session.requester) &&
                    value.position.DistanceSquared(session.position) <= range * range).Select(value => new TradeNearbyPlayer {
                        peer=value.peer,identity=value.identity,name=value.name}).ToList() : new List<TradeNearbyPlayer>() };
        }

        /// <summary>
        /// Sends a preview status with flag set to true and the given message, tagged with the
        /// preview token.
        /// </summary>
        void PreviewNotice(long peer,string token,string message) { p.Net.Reply(peer,new Packet { op="playerMenuPreviewStatus",token=token,flag=true,text=message }); }

        /// <summary>
        /// Ends previews that have expired or whose requester is no longer a native admin. It also
        /// ends previews whose requester identity has changed, or whose non-host peer has
        /// disconnected. Matches are copied with ToArray so that entries can be removed from the
        /// dictionary inside the loop.
        /// </summary>
        void TickPlayerMenuPreviews() {
            foreach(KeyValuePair<long,PlayerMenuPreviewSession> pair in playerMenuPreviews.Where(pair => pair.Value.context.expires < Now || !PreviewNativeAdmin(pair.Key)
                || pair.Value.requesterIdentity != PreviewNativeIdentity(pair.Key) || (pair.Key != 0L && !connected.Contains(pair.Key))).ToArray()) {
                playerMenuPreviews.Remove(pair.Key);
                ClearPlayerMenuPreviewRates(pair.Key);
                // An empty snapshot that carries only the token tells the client which preview has
                // closed.
                p.Net.Reply(pair.Key,new Packet { op="playerMenuPreviewSnapshot",json=Transport.Json(new Snapshot { playerMenuPreview=new PlayerMenuPreviewContext { token=pair.Value.context.token } },false) });
                // && binds tighter than ||. The view is republished either for the host peer 0
                // when a local player exists, or for any peer still connected.
                if(pair.Key == 0L && Player.m_localPlayer || connected.Contains(pair.Key)) PublishView(pair.Key,null);
            }
        }

        /// <summary>
        /// Drops every preview session, rate entry, the read context and both file caches, so the
        /// next preview rereads from disk.
        /// </summary>
        void ClosePlayerMenuPreviews() {
            playerMenuPreviews.Clear(); playerMenuPreviewRates.Clear(); playerMenuPreviewReadContext=null; previewTradeCache=null; previewVendorCache=null;
        }

        /// <summary>
        /// Rate keys start with the peer number and a colon. The colon keeps peer 12 from matching
        /// the keys of peer 123.
        /// </summary>
        void ClearPlayerMenuPreviewRates(long peer) {
            string prefix = peer.ToString(CultureInfo.InvariantCulture) + ":";
            foreach(string key in playerMenuPreviewRates.Keys.Where(key => key.StartsWith(prefix,StringComparison.Ordinal)).ToArray()) playerMenuPreviewRates.Remove(key);
        }

        /// <summary>
        /// Handles a playerMenuVisibility packet and returns false for any other op, so the caller
        /// can try other handlers. Every error is reported back in the reply with flag set, rather
        /// than thrown.
        /// </summary>
        bool PlayerMenuVisibilityRequest(long peer,Packet request) {
            if(request.op != "playerMenuVisibility") return false;
            Packet reply = new Packet { op="playerMenuVisibilityStatus",token=request.token,a=request.a };
            ConfigEntry<bool> setting = null;
            bool previous = true;
            try {
                if(!Owner(peer)) throw new InvalidOperationException("Only server admins can change player menu visibility.");
                setting = p.PlayerMenuVisibilitySetting(request.a ?? "");
                if(setting == null) throw new InvalidOperationException("Choose a known player menu page.");
                // The old value is kept so that the setting can be restored if saving or
                // broadcasting fails after it has changed.
                previous = setting.Value;
                setting.Value = request.flag;
                p.Config.Save();
                BroadcastSharedSettings();
                reply.json = Transport.Json(p.ExportPlayerMenuVisibility(),false);
                reply.text = "Player menu visibility saved.";
            } catch(Exception error) {
                reply.flag = true;
                reply.text = error.Message;
                // A rollback happens only when the setting was actually changed. A failure of the
                // rollback itself is added to the reported message.
                if(setting != null && setting.Value != previous) {
                    try { setting.Value = previous; }
                    catch(Exception restore) { reply.text = reply.text + " Could not restore the previous setting: " + restore.Message; }
                }
            }
            p.Net.Reply(peer,reply);
            return true;
        }

        /// <summary>
        /// Checks a size node's fields and throws InvalidOperationException with a user-facing
        /// message on the first invalid one. Other node kinds pass through untouched. IsPlayerSize
        /// needs a valid scale and comparison. SetPlayerSize needs a valid scale and duration, and
        /// a Zone duration needs an existing, valid saved zone.
        /// </summary>
        void ValidatePlayerSizeNode(Node node,Graph template=null) {
            if(node.kind != "SetPlayerSize" && node.kind != "IsPlayerSize") return;
            if(!PlayerSizeGraphRules.ValidScale(node.number))
                throw new InvalidOperationException("Player size must be between 0.1 and 10.");
            if(node.kind == "IsPlayerSize") {
                if(!PlayerSizeGraphRules.ValidComparison(node.sizeComparison))
                    throw new InvalidOperationException("Choose Equal, AtLeast or AtMost for the size comparison.");
                return;
            }
            if(!PlayerSizeGraphRules.ValidDuration(node.sizeDuration))
                throw new InvalidOperationException("Choose Permanent or Zone for the size duration.");
            // When a template is given and declares the reference as a Zone parameter token, the
            // zone is not looked up here, since no concrete zone is bound yet.
            if(node.sizeDuration != "Zone" || (template != null && GraphParameters.DeclaredToken(template,node.reference,"Zone"))) return;
            Zone zone = World.zones.Find(value => value?.id == node.reference);
            if(!PlayerSizeZoneRules.Valid(zone))
                throw new InvalidOperationException("Choose a saved zone with valid bounds for this temporary size.");
        }

        /// <summary>
        /// Runs a size node for a graph run. It returns true for both size kinds, even on failure,
        /// so that no other handler takes the node. IsPlayerSize completes the run at once with the
        /// comparison result. SetPlayerSize starts an asynchronous change that settles later
        /// through FinishPlayerSize.
        /// </summary>
        bool PlayerSizeGraphEffect(Run run,Node node) {
            if(node.kind != "SetPlayerSize" && node.kind != "IsPlayerSize") return false;
            // The waiting marker is captured first. An error then fails the run only if the run is
            // still waiting on this same step and has not been completed or moved on meanwhile.
            string waiting = run == null ? null : run.waiting;
            try {
                ValidatePlayerSizeNode(node);
                if(!CurrentPlayerSizeRun(run))
                    throw new InvalidOperationException("Player size actions need a live player and a published graph.");
                // Zone leases are refreshed before they are read, so the comparison and the
                // proposal see current zone membership.
                RefreshPlayerSizeZones(true);
                if(node.kind == "IsPlayerSize") {
                    Engine.Complete(run.id,run.peer,PlayerSizeGraphRules.Compare(EffectivePlayerSize(run.player),node.number,node.sizeComparison));
                    return true;
                }
                Person target = People().Find(person => person.peer == run.peer && person.identity == run.player) ??
                    throw new InvalidOperationException("The graph's player is no longer online.");
                DemandSizeTarget(target,out ZDOID avatar,out long character,out Vec position);
                DemandSizeSlot(target);
                SizeZoneSession session = SizeSession(target.identity);
                PlayerSizeZoneProposal proposal = null;
                if(node.sizeDuration == "Zone") {
                    Zone zone = World.zones.Find(value => value?.id == node.reference);
                    if(!PlayerSizeZoneRules.Contains(zone,position)) throw new InvalidOperationException("The player must be inside the linked enabled size zone.");
                    // A zone session is created lazily on the first zone size for this identity
                    // and is tied to the current peer, character and avatar, so that
                    // RefreshPlayerSizeZones can drop it if any of these change.
                    if(session == null) {
                        session = new SizeZoneSession { peer=target.peer,character=character,avatar=avatar };
                        playerSizeZones[target.identity] = session;
                        playerSizeZoneWorld = PlayerSizeWorld;
                    }
                    // Proposes a lease for this zone. Nothing is committed until the client
                    // confirms and FinishPlayerSize calls Commit.
                    proposal = session.leases.Propose(zone.id,(float)node.number,SavedPlayerSize(target.identity));
                }
                float requested = (float)node.number;
                SizeChange change = new SizeChange { origin=node.sizeDuration == "Zone" ? SizeOrigin.GraphZone : SizeOrigin.GraphPermanent,
                    actor=run.peer,actorIdentity="graph:" + run.graph.id,requestToken=Id.New(),requestedScale=requested,
                    graphRun=run,graphWaiting=run.waiting,zoneProposal=proposal };
                // A zone change uses the proposal's effective scale. A permanent change is passed
                // through the current session's leases when one exists, since an active zone lease
                // may still decide the visible scale. With no session, the requested scale is used
                // directly.
                StartPlayerSize(change,target,proposal == null ? (session == null ? requested : session.leases.Effective(requested)) : proposal.EffectiveScale,
                    avatar,character,session);
            } catch(Exception error) {
                if(run != null && run.waiting == waiting) FailPlayerSizeGraph(run,node,error.GetBaseException().Message);
            }
            return true;
        }

        /// <summary>
        /// True only while the run is live, still waiting and registered with the engine. Its graph
        /// must be published both on the run and in the world. Its player must still be the
        /// identity on its peer, and that peer must be the host or connected.
        /// </summary>
        bool CurrentPlayerSizeRun(Run run) {
            return path != "" && run != null && run.HasPlayer && !run.done && run.waiting != "" && Engine.Runs.Any(value => value == run) &&
                run.graph?.published == true && World.graphs.Any(graph => graph.id == run.graph.id && graph.published) && run.player == Identity(run.peer) &&
                (run.peer == 0L || connected.Contains(run.peer));
        }

        /// <summary>
        /// Traces the message and completes the run with false, but only if the run has a graph, is
        /// not done and is still waiting.
        /// </summary>
        void FailPlayerSizeGraph(Run run,Node node,string message) {
            if(run == null || run.graph == null || run.done || run.waiting == "") return;
            Trace(run,node,message);
            Engine.Complete(run.id,run.peer,false);
        }

        SizeZoneSession SizeSession(string identity) { SizeZoneSession session; return playerSizeZones.TryGetValue(identity,out session) ? session : null; }

        /// <summary>
        /// The visible size is the saved size passed through the identity's zone leases when a
        /// session exists, and the saved size otherwise.
        /// </summary>
        float EffectivePlayerSize(string identity) { return SizeSession(identity)?.leases.Effective(SavedPlayerSize(identity)) ?? SavedPlayerSize(identity); }

        /// <summary>
        /// Resolves a person to their combat avatar, profile character and position, or throws. The
        /// avatar's affiliation must equal the person's identity, so that a different character on
        /// the same peer is rejected. The outputs are set to defaults first because out parameters
        /// must be assigned even when an exception follows.
        /// </summary>
        void DemandSizeTarget(Person target,out ZDOID avatar,out long character,out Vec position) {
            avatar = ZDOID.None; character = 0L; position = default(Vec);
            if(target == null || (target.peer != 0L && !connected.Contains(target.peer)) || !TryCombatCharacter(target.peer,out string affiliation,out avatar) ||
                affiliation != target.identity)
                throw new InvalidOperationException("The player must be alive and connected with the current WeaverEditor build.");
            character = ProfileCharacter(target.peer);
            ZDO zdo = ZDOMan.instance?.GetZDO(avatar);
            if(character == 0L || zdo == null) throw new InvalidOperationException("The player's character is still loading.");
            position = Plugin.Data(zdo.GetPosition());
            if(!position.Finite) throw new InvalidOperationException("The player's position is not available yet.");
        }

        /// <summary>
        /// Caps open size changes at 128 and stored receipts at 4096, and allows only one pending
        /// change per target identity.
        /// </summary>
        void DemandSizeSlot(Person target) {
            if(playerSizeChanges.Count >= 128 || playerSizeReceipts.Count >= 4096)
                throw new InvalidOperationException("Too many size changes are open. Try again shortly.");
            if(playerSizeChanges.Values.Any(candidate => candidate.targetIdentity == target.identity))
                throw new InvalidOperationException("Another size change is still waiting for this player.");
        }

        /// <summary>
        /// Registers the change before sending, so a result that arrives quickly can find it. The
        /// slot is checked again because callers may have refreshed zones or done other work after
        /// their own check. The snapshot of world, session, revision and previous base lets later
        /// checks notice any change while the request is open.
        /// </summary>
        void StartPlayerSize(SizeChange change,Person target,float effective,ZDOID avatar,long character,SizeZoneSession session) {
            DemandSizeSlot(target);
            change.target = target.peer; change.targetIdentity = target.identity; change.targetName = target.name;
            change.targetAvatar = avatar; change.world = World; change.zoneSession = session;
            change.zoneRevision = session == null ? 0L : session.leases.Revision; change.previousBase = SavedPlayerSize(target.identity);
            change.serverToken = Id.New(); change.action = new PlayerSizeAction { id = Id.New(), world = PlayerSizeWorld, character = character,
                scale=effective,previous=EffectivePlayerSize(target.identity),expires=Now+PlayerTeleportLifetime };
            playerSizeChanges.Add(change.action.id,change);
            try {
                if(change.origin == SizeOrigin.Admin)
                    PlayerSizeNotice(change.actor,target.peer,change.requestToken,"waiting","Waiting for the player's size change…");
                p.Net.Reply(target.peer,new Packet { op="playerSizeApply",id=change.action.id,token=change.serverToken,json=Transport.Json(change.action,false) });
            } catch(Exception error) {
                // If sending fails, the change is settled as failed, but only if it is still
                // registered, so that a change already settled is not settled twice.
                if(playerSizeChanges.ContainsKey(change.action.id)) SettlePlayerSize(change,false,"The size change could not be sent. Try again shortly.");
                p.LogWarning("Player size delivery: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// True only while the world, the saved base size, the zone session object and its lease
        /// revision all match the values snapshotted at start. A zone proposal also needs the
        /// avatar to exist, not be dead and still be inside the proposed zone.
        /// </summary>
        bool CurrentSizeZone(SizeChange change) {
            if(change.world != World || SavedPlayerSize(change.targetIdentity) != change.previousBase) return false;
            SizeZoneSession session = SizeSession(change.targetIdentity);
            if(!ReferenceEquals(session,change.zoneSession) || (session == null ? 0L : session.leases.Revision) != change.zoneRevision) return false;
            if(change.zoneProposal == null) return true;
            Zone zone = World.zones.Find(value => value?.id == change.zoneProposal.Zone);
            ZDO zdo = ZDOMan.instance?.GetZDO(change.targetAvatar);
            return zdo != null && !zdo.GetBool(ZDOVars.s_dead) && PlayerSizeZoneRules.Contains(zone,Plugin.Data(zdo.GetPosition()));
        }

        /// <summary>
        /// Prunes zone sessions, at most every 0.2 seconds unless forced. A change of world drops
        /// every session. A session is removed when its player is gone, its peer, avatar or
        /// character has changed, or DemandSizeTarget fails. It is also removed when, after zones
        /// the player has left are dropped, it has no leases and no open change refers to it.
        /// </summary>
        void RefreshPlayerSizeZones(bool force=false) {
            string world = PlayerSizeWorld;
            if(playerSizeZoneWorld != world) {
                if(playerSizeZones.Count != 0) nextPlayerSizes = 0d;
                playerSizeZones.Clear(); playerSizeZoneWorld = world;
            }
            if(playerSizeZones.Count == 0 || (!force && Now < nextPlayerSizeZones)) return;
            nextPlayerSizeZones = Now + 0.2;
            Dictionary<string,Person> people = new Dictionary<string,Person>(StringComparer.Ordinal);
            foreach(Person person in People()) people[person.identity] = person;
            Dictionary<string,Zone> zones = new Dictionary<string,Zone>(StringComparer.Ordinal);
            foreach(Zone zone in World.zones) if(PlayerSizeZoneRules.Valid(zone)) zones[zone.id] = zone;
            HashSet<string> active = new HashSet<string>(StringComparer.Ordinal);
            foreach(KeyValuePair<string,SizeZoneSession> entry in playerSizeZones.ToArray()) {
                SizeZoneSession session = entry.Value;
                try {
                    Person target;
                    // An empty InvalidOperationException routes the session into the catch below,
                    // which falls through to its removal.
                    if(!people.TryGetValue(entry.Key,out target) || target.peer != session.peer) throw new InvalidOperationException();
                    DemandSizeTarget(target,out ZDOID avatar,out long character,out Vec position);
                    if(avatar != session.avatar || character != session.character) throw new InvalidOperationException();
                    active.Clear();
                    foreach(string id in session.leases.Zones) if(zones.TryGetValue(id,out Zone zone) && PlayerSizeZoneRules.Contains(zone,position)) active.Add(id);
                    // Retain keeps only the leases of zones that are still valid and still contain
                    // the player.
                    if(session.leases.Retain(active)) nextPlayerSizes = 0d;
                    // A session with no leases is still kept while an open change refers to it, so
                    // that the pending reply can still match its zoneSession.
                    if(session.leases.Count != 0 || playerSizeChanges.Values.Any(change => ReferenceEquals(change.zoneSession,session))) continue;
                } catch(InvalidOperationException) { }
                playerSizeZones.Remove(entry.Key); nextPlayerSizes = 0d;
            }
        }

        void ClearPlayerSizeZones() { playerSizeZones.Clear(); playerSizeZoneWorld=""; nextPlayerSizeZones=0d; }

        /// <summary>
        /// Dispatches size packets and returns false for any other op. Any exception is turned into
        /// an error notice addressed to the sender, echoing the packet's target and token.
        /// </summary>
        bool PlayerSizeRequest(long peer,Packet packet) {
            if(packet.op != "playerSizeSet" && packet.op != "playerSizeResult") return false;
            try {
                if(packet.op == "playerSizeResult") FinishPlayerSize(peer,packet);
                else RequestPlayerSize(peer,packet);
            } catch(Exception error) { PlayerSizeNotice(peer,packet.peer,packet.token,"error",error.GetBaseException().Message); }
            return true;
        }

        /// <summary>
        /// Handles an admin's size request. The request token must be a 32-digit hex GUID in the
        /// "N" format, and the value must be a finite number from 0.1 to 10. The request is
        /// idempotent per actor and token: a completed receipt is replayed, and a request still
        /// open gets a waiting notice. Either case throws if the target or scale now differs from
        /// what was first sent.
        /// </summary>
        void RequestPlayerSize(long peer,Packet packet) {
            if(!Owner(peer)) throw new InvalidOperationException("Only an admin can change player size.");
            if(peer != 0L && !connected.Contains(peer)) throw new InvalidOperationException("Reconnect with the current WeaverEditor build before changing player size.");
            if(!Guid.TryParseExact(packet.token,"N",out _)) throw new InvalidOperationException("The player size request is invalid.");
            if(double.IsNaN(packet.value) || double.IsInfinity(packet.value) || packet.value < 0.1 || packet.value > 10d)
                throw new InvalidOperationException("Player size must be between 0.1 and 10.");
            string actor = Identity(peer),receipt = actor + ":" + packet.token;
            (Packet Reply,double When,long Target,float Scale) done;
            if(playerSizeReceipts.TryGetValue(receipt,out done)) {
                // Scales are compared as floats, the precision in which they are stored. A double
                // such as 1.50000000001 therefore still matches a stored 1.5.
                if(packet.peer != done.Target || (float)packet.value != done.Scale) throw new InvalidOperationException("This player size request changed. Send a new request.");
                p.Net.Reply(peer,done.Reply);
                return;
            }
            SizeChange open = playerSizeChanges.Values.FirstOrDefault(candidate => candidate.actorIdentity == actor && candidate.requestToken == packet.token);
            if(open != null) {
                if(packet.peer != open.target || (float)packet.value != open.requestedScale) throw new InvalidOperationException("This player size request changed. Send a new request.");
                PlayerSizeNotice(peer,open.target,packet.token,"waiting","Waiting for the player's size change…");
                return;
            }
            // The stored value is the time of the last new request. Requests less than 0.15
            // seconds apart are refused. Replays and open duplicates return earlier, so they are
            // not throttled.
            if(playerSizeRates.TryGetValue(peer,out double next) && Now - next < 0.15) throw new InvalidOperationException("Please wait a moment before another size request.");
            playerSizeRates[peer] = Now;
            RefreshPlayerSizeZones(true);
            Person target = People().Find(person => person.peer == packet.peer) ?? throw new InvalidOperationException("Select an online player to change their size.");
            if(target.peer != 0L && !connected.Contains(target.peer)) throw new InvalidOperationException("This player needs the same WeaverEditor build before their size can change.");
            DemandSizeTarget(target,out ZDOID avatar,out long character,out Vec position);
            DemandSizeSlot(target);
            float requested = (float)packet.value;
            SizeChange change = new SizeChange { actor=peer,actorIdentity=actor,requestToken=packet.token,requestedScale=requested };
            SizeZoneSession session = SizeSession(target.identity);
            // The requested value becomes the saved base. What the player sees still passes
            // through any active zone leases.
            StartPlayerSize(change,target,session == null ? requested : session.leases.Effective(requested),avatar,character,session);
        }

        /// <summary>
        /// Settles a change when its target replies. Packets with an unknown id, from another peer
        /// or carrying a wrong server token are ignored without reply. A refusal, a mismatched
        /// scale or a failed CurrentSizeChange check settles the change as failed.
        /// </summary>
        void FinishPlayerSize(long peer,Packet packet) {
            SizeChange change;
            if(!playerSizeChanges.TryGetValue(packet.id,out change) || change.target != peer || packet.token != change.serverToken) return;
            RefreshPlayerSizeZones(true);
            if(!CurrentSizeChange(change) || !packet.flag || packet.value != change.action.scale) {
                SettlePlayerSize(change,false,!packet.flag ? "The player could not apply this size. Try again." :
                    "The player or admin changed while this request was open. The previous size was kept.");
                return;
            }
            // A zone change only commits its lease and saves nothing. Commit may still fail if the
            // session's leases have changed since the proposal.
            if(change.origin == SizeOrigin.GraphZone) {
                bool committed = change.zoneSession != null && change.zoneSession.leases.Commit(change.zoneProposal);
                SettlePlayerSize(change,committed,committed ? "Temporary player size applied." : "The size zone changed before the player confirmed it.");
                PublishPlayerSizes(long.MinValue);
                return;
            }
            // A permanent change is written to the last matching player record, or a new record is
            // created. The previous scale, revision, dirty flag and a copy of the audit list are
            // kept so that a failed Record or Save can be rolled back fully.
            PlayerRecord old=World.players.FindLast(item=>item.identity==change.targetIdentity); bool added=old==null;
            if(old==null) {old=new PlayerRecord{identity=change.targetIdentity,name=change.targetName};World.players.Add(old);}
            float previous=old.adminScale;int revision=World.revision;bool wasDirty=dirty;var backup=World.audit.ToList();
            try {
                old.adminScale=change.requestedScale;World.revision++;
                Record(change.actorIdentity,"Player size",change.targetName+" · "+change.requestedScale.ToString("0.##",CultureInfo.InvariantCulture)+"×",
                    change.targetIdentity,change.targetName);Save();
            } catch {
                if(added) World.players.Remove(old); else old.adminScale=previous;World.revision=revision;World.audit=backup;dirty=wasDirty;
                SettlePlayerSize(change,false,"The size could not be saved. The previous size was kept.");return;
            }
            SavedPlayerSize(change.targetIdentity);
            // The cache of saved sizes stores only sizes other than the default 1, so setting 1
            // removes the entry.
            if(change.requestedScale == 1f) savedPlayerSizes.Remove(change.targetIdentity);
            else savedPlayerSizes[change.targetIdentity] = change.requestedScale;
            string message = change.targetName + " has a saved size of " + change.requestedScale.ToString("0.##",CultureInfo.InvariantCulture) + "×.";
            // When a zone lease overrides the base, the message says so. For example, saving 2
            // while a zone holds the player at 0.5 reports 2× saved and 0.5× current until they
            // leave.
            if(change.action.scale != change.requestedScale) message += " The current zone keeps them at " + change.action.scale.ToString("0.##",CultureInfo.InvariantCulture) + "× until they leave.";
            SettlePlayerSize(change,true,message);
            PublishPlayerSizes();
        }
    }
}
