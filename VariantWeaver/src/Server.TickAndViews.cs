/*
 * Builds and sends each peer's state snapshot and drives the server's per-frame update.
 * PublishView picks sections of World by the peer's granted capabilities and sends them in one
 * "snapshot" packet. BroadcastViews and Broadcast reach every connected peer, plus the local host
 * as peer 0 when it is not already listed. Tick runs the subsystem updates, finds departed peers,
 * settles pending graph audio, forwards traces and throttles zone, NPC, notice and save work by
 * time. TickZones and FireZone turn zone occupancy changes into graph starts, and ReconcileNpcIds
 * matches NPC records to their world objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VariantWeaver {
  public sealed partial class Server : VariantWeaver.Core.IGraphHost, VariantWeaver.Core.IGraphCooldownBypass {
    /// <summary>
    /// A peer in player-menu preview gets nothing else from this call. Otherwise the preliminary
    /// packets go first and the snapshot last. The profiles argument lets BroadcastViews share one
    /// AdminProfiles result across peers; null falls back to fetching it here.
    /// </summary>
    void PublishView(long peer,List<VariantWeaver.Core.PlayerProfile> profiles=null) {
      if(PublishPlayerMenuPreview(peer)) return;
      // Every later section tests this one list, so a peer sees only what its granted permissions
      // allow.
      SendBuildRecoveryClock(peer);PublishServerConfiguration(peer);SendPropHuntArenaRules(peer);PublishZoneEnemyRules(peer);string[]caps=VariantWeaver.Core.Permissions.All.Where(c=>Can(peer,c)).ToArray();
      var data=new VariantWeaver.Core.WorldData{schema=World.schema,revision=World.revision,world=World.world,welcome=World.welcome,rules=World.rules,roles=new List<VariantWeaver.Core.Role>()};
      // Edits are cut down to id, kind, label and time, and only kinds whose capability the peer
      // also holds are kept.
      if(caps.Contains("history.view")) {data.audit=World.audit;data.edits=World.edits.Where(e=>caps.Contains(EditCapability(e.kind))).Select(e=>new VariantWeaver.Core.WorldEdit{id=e.id,kind=e.kind,label=e.label,time=e.time}).ToList();}
      if(caps.Contains("roles.edit")) {data.roles=World.roles;data.assignments=World.assignments;}
      // Player records keep only identity, name and last-seen time. Costume unlocks also need
      // admin.powers, and each unlock's player is resolved to an account through World.identities.
      if(caps.Contains("players.view")) {data.players=World.players.Select(record=>new VariantWeaver.Core.PlayerRecord{identity=record.identity,name=record.name,lastSeen=record.lastSeen}).ToList();if(caps.Contains("admin.powers"))data.costumeUnlocks=World.costumeUnlocks.Select(unlock=>new VariantWeaver.Core.CostumeUnlock{player=VariantWeaver.Core.PlayerProfiles.ResolveAccount(unlock.player,World.identities),reward=unlock.reward,unlocked=unlock.unlocked,expires=unlock.expires,expiryInitialized=unlock.expiryInitialized}).ToList();}
      if(caps.Contains("graphs.edit")||caps.Contains("graphs.publish")) {data.drafts=World.drafts;data.graphs=World.graphs;data.history=World.history;}
      if(caps.Contains("npcs.edit")) data.npcs=World.npcs;
      if(caps.Contains("zones.edit")) data.zones=World.zones;
      if(caps.Contains("spawners.edit")) data.spawners=World.spawners;
      if(caps.Contains("chests.edit")) data.chests=World.chests;
      // Public warps go to everyone; world.edit adds the private ones.
      data.warps=World.warps.Where(w=>w.isPublic||caps.Contains("world.edit")).ToList();
      // World editors get the full lists. Other peers get only enabled custom events with empty
      // phase lists, and a null event list counts as empty.
      if(caps.Contains("world.edit")) {data.warpPortals=World.warpPortals;data.decorations=World.decorations;data.lightPresets=World.lightPresets;data.cameraCues=World.cameraCues;data.audioTracks=World.audioTracks;data.mediaAssets=World.mediaAssets;data.objectGroups=World.objectGroups;data.propHunts=World.propHunts;data.customEvents=World.customEvents;}
      else data.customEvents=(World.customEvents??new List<VariantWeaver.Core.CustomEventDefinition>()).Where(value=>value.enabled).Select(value=>new VariantWeaver.Core.CustomEventDefinition{id=value.id,name=value.name,minimumPlayers=value.minimumPlayers,maximumPlayers=value.maximumPlayers,phases=new List<VariantWeaver.Core.CustomEventPhase>()}).ToList();
      data.kits=World.kits.Where(k=>k.isPublic||caps.Contains("kits.edit")).ToList();
      if(caps.Contains("community.edit")) {data.notices=World.notices;}
      // The snapshot sets isAdmin from Owner rather than from capabilities. Zone status with
      // occupant counts, "Waiting for players" until a zone has a result, needs zones.edit. Player
      // lists need players.view or players.spectate. Runs, as "id | graph | node" for root runs
      // only, need graphs.run.
      p.Net.Reply(peer,new Packet{op="snapshot",json=Transport.Json(new Snapshot{isAdmin=Owner(peer),serverTime=Now,policy=p.Policy,imageLimits=WorldImageRules.ServerLimits,audioMaximumFileMb=p.AudioMaximumFileMb.Value,actionMessages=MessageSettings.Export(),playerMenuVisibility=p.ExportPlayerMenuVisibility(),adminPrivacy=CurrentAdminPrivacy(),personalClaims=PersonalClaims(peer),world=data,quests=Journal(peer),
        conversations=World.npcs.Where(n=>n.enabled).Select(n=>new NpcConversation{id=n.id,name=n.name,title=n.title,talk=p.Policy.NpcTalk&&World.graphs.Any(g=>g.id==n.graph&&g.published)}).ToList(),
      zoneStatus=caps.Contains("zones.edit")
        ? World.zones.Select(z=>new ZoneStatus{id=z.id,occupants=occupants.TryGetValue(z.id,out var seen)?seen.Count:0,last=zoneResults.TryGetValue(z.id,out var result)?result:"Waiting for players"}).ToList()
        : new List<ZoneStatus>(), capabilities=caps,players=(caps.Contains("players.view")||caps.Contains("players.spectate"))?People():new List<Person>(),profiles=caps.Contains("players.view")?(profiles??AdminProfiles()):new List<VariantWeaver.Core.PlayerProfile>(),costumes=CurrentCostumes(),availableCostumes=UnlockedCostumes(peer),costumeRewardTemplates=Can(peer,"admin.powers")?World.costumeRewards.Select(value=>value.Copy()).ToList():new List<VariantWeaver.Core.CostumeReward>(),runs=caps.Contains("graphs.run")?Engine.Runs.Where(r=>r.IsRoot).Select(r=>r.id+" | "+r.graph.name+" | "+r.node).ToArray():Array.Empty<string>()},false)});
    }
    /// <summary>
    /// The peer list is copied first so changes to connected during publishing do not disturb the
    /// loop.
    /// </summary>
    void BroadcastViews() {
      var peers=connected.ToArray();
      var local=!connected.Contains(0)&&Player.m_localPlayer;
      // The admin profile directory is built once, and only when the local host or some peer can
      // view players. Otherwise each peer gets an empty profile list.
      var directory=local||peers.Any(peer=>Can(peer,"players.view"))?AdminProfiles():null;
      foreach(var peer in peers) PublishView(peer,directory);
      if(local) PublishView(0,directory);
    }
    /// <summary>
    /// Uses the same local-host rule as BroadcastViews, so the host receives each broadcast exactly
    /// once.
    /// </summary>
    void Broadcast(Packet message) { foreach(var peer in connected.ToArray()) p.Net.Reply(peer,message); if(!connected.Contains(0)&&Player.m_localPlayer) p.Net.Reply(0,message); }
    /// <summary>
    /// An empty path stops the whole tick. A peer missing from People() is treated as gone: its
    /// last-known person is marked seen, set to peer -1 and fires PlayerLeave. Pending audio whose
    /// run has ended is cancelled before lastPeople is refreshed. Pending entries whose peer is
    /// negative or unknown are then cancelled too, but a PlayUrlAudio node waiting for audio is
    /// completed as failed so its run continues. Trace text is split at ':' into a and b, and only
    /// observers holding graphs.run receive it.
    /// </summary>
    public void Tick() { if(path=="")return; TickMediaTransfers(); TickWeaverReturns(); TickSocial(); TickInventoryAdmin(); TickAdminSkills(); TickPlayerSizes(); TickPlayerMenuPreviews(); TickVendors(); TickWarpPortals(); TickWorldDecorations(); TickPlayerTeleports(); TickCostumes(); TickPropHunts(); PublishZoneEnemyRules(long.MinValue); RememberIdentities(); TickGraveRecovery(); TickBuildRecovery(); TickAdminSpectate(); TickAdminPrivacy(); ClearExpiredCombat(); var people=People(); TickQuestItemReceipts(people); CancelDisconnectedAudioWaits(people); TickAdminProfiles(people); TickPlayerActivity(people); TickAudioWarmup(people); TickAudioScopes(people); foreach(var peer in connected.ToArray().Where(peer=>!people.Any(x=>x.peer==peer))) { if(lastPeople.TryGetValue(peer,out var left)) { RememberPlayerSeen(left);left.peer=-1;Trigger("PlayerLeave",left,"server"); } connected.Remove(peer); } foreach(var key in pending.Keys.Where(key=>!Engine.Runs.Any(r=>r.id==key)).ToArray()) { var data=pending[key]; CancelGraphAudio(key,data.peer,data.token,data.kind); pending.Remove(key); } foreach(var x in people) lastPeople[x.peer]=x; TickNpcRoutines(people); foreach(var item in pending.Where(x=>x.Value.peer<0||(!people.Any(p=>p.peer==x.Value.peer)&&!lastPeople.ContainsKey(x.Value.peer))).ToArray()) { CancelGraphAudio(item.Key,item.Value.peer,item.Value.token,item.Value.kind); var run=Engine.Runs.Find(r=>r.id==item.Key); if(item.Value.kind=="PlayUrlAudio"&&run?.graph.Find(run.node)?.waitForAudio==true) Engine.Complete(item.Key,item.Value.peer,false,-1);else Engine.Cancel(item.Key);pending.Remove(item.Key); } ExpireQuests(); Engine.Tick(); foreach(var entry in latestTrace.ToArray()) if(observers.TryGetValue(entry.Key,out var observer)&&Can(observer,"graphs.run")) {var parts=entry.Value.Split(':');p.Net.Reply(observer,new Packet{op="trace",a=parts[0],b=parts.Length>1?parts[1]:""});} latestTrace.Clear(); foreach(var id in observers.Keys.Where(id=>!Engine.Runs.Any(r=>r.id==id)).ToArray()) observers.Remove(id);
    // An expired inventory request is dropped, and the requester is told it timed out only if they
    // still hold players.inventory.
    foreach(var request in inventoryRequests.Where(x=>Now>=x.Value.expires).ToArray()) {inventoryRequests.Remove(request.Key);if(Can(request.Value.requester,"players.inventory"))p.Net.Reply(request.Value.requester,new Packet{op="inventory",a="player",peer=request.Value.target,text="No inventory reply arrived. The player must be online with WeaverEditor installed. Refresh to retry."});}
    foreach(var request in commandReceipts.Where(x=>Now>=x.Value.expires).Select(x=>x.Key).ToArray()) commandReceipts.Remove(request);
    // Key receipts live only as long as their query, and a query lives only while its peer is
    // present.
    foreach(var request in keyReceipts.Keys.Where(key=>!keyQueries.ContainsKey(key)).ToArray()) keyReceipts.Remove(request);
    foreach(var request in keyQueries.Keys.Where(key=>!people.Any(x=>x.peer==keyQueries[key].peer)).ToArray()) keyQueries.Remove(request);
    // Zones and encounter quests run at most every half second, and NPCs and chests every three
    // seconds.
    if(Now-lastZones>=.5) { lastZones=Now; TickZones(people); TickEncounterQuests(people); }
    if(Now-lastActors>=3) { lastActors=Now; foreach(var npc in World.npcs) UpdateNpc(npc); foreach(var chest in World.chests) UpdateChest(chest); }
    // Notices with neither text nor a graph are skipped.
    foreach(var notice in World.notices.Where(n=>n.enabled&&(n.text!=""||n.graph!=""))) {
      // The first sighting only schedules the notice. With interval 60 first seen at Now=100, it
      // first fires at 160.
      if(!noticeTimes.TryGetValue(notice.id,out var due)){noticeTimes[notice.id]=Now+notice.interval;continue;}
      if(Now<due)continue; noticeTimes[notice.id]=Now+notice.interval;
      // A failing notice graph is recorded and does not stop the other notices.
      if(notice.text!="")Broadcast(new Packet{op="notice",text=notice.text,authoredText=true});if(notice.graph!="")try{Engine.Start(notice.graph,"server",-1,notice.id,new VariantWeaver.Core.Vec());}catch(System.Exception e){Record("server","Schedule",e.Message,"","");}
    }
    // Saving is throttled: a dirty world is written at most once per three seconds.
    if(dirty&&Now-lastSave>3) Save(); }
    void TickZones(List<Person> people) {
      foreach(var zone in World.zones) {
        // Disabling a zone clears its occupancy and stay timer, so re-enabling it fires enter and
        // first afresh.
        if(!zone.enabled) { occupants.Remove(zone.id);lastStay.Remove(zone.id);zoneResults[zone.id]="Disabled"; continue; }
        if(!occupants.TryGetValue(zone.id,out var previous)) occupants[zone.id]=previous=new HashSet<string>();
        // Earlier occupants sort first, so a cap keeps them. With maxOccupants 2, previous {B} and
        // people A, B and C inside, the order is B, A, C and C is left out.
        var current=people.Where(x=>zone.Contains(x.position)&&(!zone.ignoreAdmins||!Owner(x.peer))).OrderByDescending(x=>previous.Contains(x.identity)).ThenBy(x=>x.identity).ToList();
        if(zone.maxOccupants>0)current=current.Take(zone.maxOccupants).ToList();
        var occupied=new HashSet<string>(current.Select(x=>x.identity));
        // First fires only for the entrant who finds the zone empty, because previous grows as
        // each person is added.
        foreach(var person in current.Where(x=>!previous.Contains(x.identity))) {FireZone(zone,person,zone.enter,"enter");if(previous.Count==0)FireZone(zone,person,zone.first,"first");previous.Add(person.identity);}
        // A person who left the server is found through lastPeople. If they cannot be found, exit
        // and last are skipped, but the id is still removed.
        foreach(var id in previous.Where(x=>!occupied.Contains(x)).ToArray()) {var person=people.Find(x=>x.identity==id)??lastPeople.Values.FirstOrDefault(x=>x.identity==id);if(person!=null)FireZone(zone,person,zone.exit,"exit");previous.Remove(id);if(previous.Count==0&&person!=null)FireZone(zone,person,zone.last,"last");}
        // Stay fires on the zone's first evaluation and then once every zone.interval seconds for
        // everyone counted inside.
        if(!lastStay.TryGetValue(zone.id,out var due)||Now>=due){lastStay[zone.id]=Now+zone.interval;foreach(var person in current)FireZone(zone,person,zone.stay,"stay");}
        occupants[zone.id]=occupied;
      }
    }
    /// <summary>
    /// Claims are kept per zone, trigger kind and identity. A once zone claims forever, as
    /// double.MaxValue, and other zones claim for cooldown seconds. The admin debug bypass skips
    /// both the check and the claim, except in once zones.
    /// </summary>
    void FireZone(VariantWeaver.Core.Zone z,Person person,string graph,string kind) {
      // Only a missing enter graph is reported in the zone status.
      if(string.IsNullOrEmpty(graph)){if(kind=="enter")zoneResults[z.id]="Enter has no linked graph";return;}
      var key="zone:"+z.id+":"+kind+":"+person.identity;
      var adminDebug=!z.once&&CanUseAdminDebugBypass(person.peer);
      if(!adminDebug&&World.claims.TryGetValue(key,out var until)&&until>Now){zoneResults[z.id]=kind+": "+(z.once?"already triggered for "+person.name:"cooldown, "+Math.Ceiling(until-Now)+"s remaining");return;}
      // The claim is written only after Engine.Start succeeds, and dirty marks it for saving.
      try {Engine.Start(graph,person.identity,person.peer,z.id,z.position);if(!adminDebug)World.claims[key]=z.once?double.MaxValue:Now+z.cooldown;zoneResults[z.id]=kind+": started for "+person.name;dirty=true;}catch(System.Exception e){zoneResults[z.id]=kind+": "+e.Message;Record("server","Zone error",z.name+": "+e.Message,"","");}
    }
    void ReconcileNpcIds() {
      // Nothing can be done before the object manager exists.
      if(ZDOMan.instance==null)return;var objects=NpcObjects();var active=new HashSet<string>(World.npcs.Select(n=>n.id));
      var recorded=new HashSet<string>(World.audit.Where(a=>a.action=="deleteNpc").Select(a=>a.detail));
      // Objects are destroyed only when their id appears in a deleteNpc audit entry and no current
      // NPC uses that id.
      foreach(var zdo in objects){var stored=zdo.GetString("vw_id","");if(!string.IsNullOrEmpty(stored)&&recorded.Contains(stored)&&!active.Contains(stored))DestroyNpcObject(zdo);}
      // A disabled NPC loses all its objects, and its saved object id is reset to zero.
      foreach(var npc in World.npcs){var matches=objects.Where(z=>z.GetString("vw_id","")==npc.id).ToList();if(!npc.enabled){foreach(var zdo in matches)DestroyNpcObject(zdo);if(npc.zdoId!=0||npc.zdoUser!=0){npc.zdoUser=0;npc.zdoId=0;dirty=true;}continue;}
        // The saved object id is preferred, falling back to the first match. Other duplicate
        // matches are left in place.
        var savedId=new ZDOID(npc.zdoUser,npc.zdoId);var preferred=matches.FirstOrDefault(z=>z.m_uid==savedId)??matches.FirstOrDefault();
        if(preferred!=null&&preferred.m_uid!=savedId){npc.zdoUser=preferred.m_uid.UserID;npc.zdoId=preferred.m_uid.ID;dirty=true;}}
    }
    /// <summary>
    /// The iterative query is called until it reports completion, and the ref index carries its
    /// position between calls.
    /// </summary>
    static List<ZDO> NpcObjects() { var found=new List<ZDO>();var index=0;while(!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VW_Npc",found,ref index)){}return found; }
    /// <summary>
    /// The server takes ownership of the object before destroying it.
    /// </summary>
    void DestroyNpcObject(ZDO zdo) { if(!p.IsServer)throw new System.InvalidOperationException("Only the server can remove an NPC.");zdo.SetOwner(ZNet.GetUID());ZDOMan.instance.DestroyZDO(zdo); }
  }
}
