/*
 * Handles admin and player requests for content-package import and for costume rewards: saving,
 * deleting, claiming, wearing, revoking and setting how long claimed access lasts. Each request
 * handler returns false for ops it does not own, so a caller can try other handlers. Writes that
 * change World follow one pattern: capture the old values and saveGeneration, change and save,
 * then restore the captured values on an exception only if saveGeneration is unchanged. Costume
 * expiry uses a cache made of costumeAccessWorld, expiredCostumeAccess ("player:reward" keys) and
 * nextCostumeExpiry; it is rebuilt whenever World is a different object. Creature costumes spawn a
 * networked body whose ZDO is tagged with the costume token, and that token is checked before the
 * body is found or destroyed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver; public sealed partial class Server {
  /// <summary>
  /// Checks run in a fixed order: owner, five permissions, revision, rate limit, size, parse,
  /// package validation, media presence. Only after all of these does the import touch a copy of
  /// World.
  /// </summary>
  bool ContentPackageRequest(long peer,Packet request) {
    if(request.op!="contentPackageImport") return false;
    if(!Owner(peer)) throw new InvalidOperationException("Only server admins can import content packages.");
    foreach(string permission in new[]{"world.edit","graphs.edit","npcs.edit","zones.edit","kits.edit"}) Demand(peer,permission);
    CheckRevision(request);
    // Rate limit per peer: if the last request was at 10.0 and Now is 11.5, the gap is 1.5, which
    // is under 2, so the request throws. The timestamp is stored before the size and parse checks,
    // so a rejected package still starts the wait.
    if(contentPackageRequests.TryGetValue(peer,out double last)&&Now-last<2) throw new InvalidOperationException("Wait a moment before importing another package.");
    contentPackageRequests[peer]=Now;
    if(ContentTransfer.ByteCount(request.json)>4194304) throw new InvalidDataException("Split this content into smaller packages.");
    ContentPackage package=Transport.Parse<ContentPackage>(request.json);
    ContentPackages.Validate(package);
    // Each media entry must match a stored asset on id, hash, kind, extension and byte count, and
    // that stored asset must also exist in mediaStore.
    foreach(MediaAsset media in package.mediaAssets) {
      MediaAsset? stored=World.mediaAssets.Find(asset=>asset.id==media.id&&asset.hash==media.hash&&asset.kind==media.kind&&asset.extension==media.extension&&asset.bytes==media.bytes);
      if(stored==null||!mediaStore.Exists(stored)) throw new InvalidDataException("Upload the package's media before importing its placements: "+media.name);
    }
    ContentPackages.PrepareImport(package,request.position);
    WorldData original=World;long generation=saveGeneration;
    try {
      // Round-tripping through JSON gives a separate World object, so Append and validation change
      // only the copy. The original is put back on failure.
      World=Transport.Parse<WorldData>(Transport.Json(original,false));
      ContentPackages.Append(package,World,true);
      // Imported graphs are marked published only while validation runs. Afterwards they are
      // unpublished and moved from graphs to drafts, which matches the reply text.
      foreach(Graph graph in package.graphs) graph.published=true;
      ValidateContentPackage(package);
      foreach(Graph graph in package.graphs) { graph.published=false;World.graphs.Remove(graph);World.drafts.Add(graph); }
      Changed(peer,"Import content package",package.name);
      // The reply id is the first imported graph's id, or an empty string when the package has no
      // graphs.
      p.Net.Reply(peer,new Packet{op="contentPackageImported",text="Imported "+package.name+". Graphs are drafts and placed content is disabled until you review it.",id=package.graphs.FirstOrDefault()?.id??""});
    } catch {
      // The original is restored only if saveGeneration still has the value captured before the
      // try; otherwise the copied World stays in place.
      if(generation==saveGeneration) World=original;
      throw;
    }
    return true;
  }
  /// <summary>
  /// Runs after Append, so World counts already include the imported content. Imported graphs are
  /// still in World.graphs here, not in drafts, which is why content.graphs is added to the draft
  /// count: 95 drafts plus 6 graphs gives 101, which is over 100, so it throws.
  /// </summary>
  void ValidateContentPackage(ContentPackage content) {
    if(World.drafts.Count+content.graphs.Count>100||World.npcs.Count>200||World.zones.Count>100||World.spawners.Count>100||World.chests.Count>200||World.cameraCues.Count>100||World.audioTracks.Count>100||World.decorations.Count>200||World.propHunts.Count>32||World.customEvents.Count>32||World.costumeRewards.Count>256||World.objectGroups.Count>100)
      throw new InvalidOperationException("The package would exceed a saved-content limit. Import a smaller package.");
    foreach(Graph graph in content.graphs) {
      List<string> errors=Nodes.Validate(graph,p.Catalog.HasItem,p.Catalog.HasPrefab);
      // Only the first five validation errors are joined into the message.
      if(errors.Count>0) throw new InvalidDataException(graph.name+": "+string.Join("\n",errors.Take(5)));
      foreach(Node node in graph.nodes) ValidateReference(node,graph);
    }
    foreach(Npc npc in content.npcs) ValidateNpc(npc);
    foreach(Zone zone in content.zones) ValidateZone(zone);
    foreach(Spawner spawner in content.spawners) ValidateSpawner(spawner);
    foreach(EventChest chest in content.chests) ValidateChest(chest);
    foreach(WarpPortal portal in content.warpPortals) ValidateWarpPortal(portal);
    foreach(WorldDecoration decoration in content.decorations) ValidateDecoration(decoration);
    foreach(LightPreset preset in content.lightPresets) LightPresets.Validate(preset,WorldImageRules.MaximumScale);
    foreach(CameraCue cue in content.cameraCues) ValidateCameraContent(cue);
    foreach(AudioTrack track in content.audioTracks) ResolveAudio(track);
    // A cooldown must be a real number from 0 to 86400 inclusive; NaN and infinity are rejected
    // explicitly.
    foreach(Warp warp in content.warps)
      if(!warp.position.Finite||float.IsNaN(warp.cooldown)||float.IsInfinity(warp.cooldown)||warp.cooldown<0||warp.cooldown>86400) throw new InvalidOperationException("A warp has invalid placement or cooldown settings.");
    foreach(Kit kit in content.kits) {
      // A kit passes only when: its item list exists and is within MaxKitEntries; its cooldown is
      // finite and from 0 to 86400; every item is non-null, uses a catalog prefab, has an amount
      // from 1 to MaxKitAmount and has a valid chance.
      if(kit.items==null||kit.items.Count>p.Policy.MaxKitEntries||!PropHuntRound.Finite(kit.cooldown)||kit.cooldown<0||kit.cooldown>86400||kit.items.Any(item=>item==null||!p.Catalog.HasItem(item.prefab)||item.amount<1||item.amount>p.Policy.MaxKitAmount||!KitRewards.ValidChance(item.chance)))
        throw new InvalidOperationException("A kit has unavailable items or exceeds the server's limits: "+kit.name);
      ValidateCostumeKit(kit);
    }
    foreach(CostumeReward reward in content.costumeRewards) {
      string error=CostumeRewardRules.Check(reward);
      // The prefab check runs only when the rule check passed, so at most one error is reported
      // per reward.
      if(error=="") error=CostumeModel.CheckPrefab(CostumeModel.FindPrefab(reward.costume.prefab));
      if(error!="") throw new InvalidOperationException(reward.name+": "+error);
    }
    foreach(PropHuntEvent hunt in content.propHunts) {
      string error=PropHuntRules.Check(hunt,World);
      if(error!="") throw new InvalidOperationException(hunt.name+": "+error);
      foreach(string prop in hunt.props) {
        error=CostumeModel.CheckPrefab(CostumeModel.FindPrefab(prop));
        if(error!="") throw new InvalidOperationException(hunt.name+": "+error);
      }
    }
    foreach(CustomEventDefinition custom in content.customEvents) {
      string error=CustomEventRules.Check(custom,World);
      if(error!="") throw new InvalidOperationException(custom.name+": "+error);
      // The phase seconds are summed and compared with minutes times 60. With a 10-minute limit,
      // phases of 300 and 301 seconds total 601, which is over 600, so it throws.
      if(custom.phases.Count>p.CustomEventMaximumPhases.Value||custom.maximumPlayers>p.CustomEventMaximumPlayers.Value||custom.phases.Sum(phase=>phase.seconds)>p.CustomEventMaximumMinutes.Value*60)
        throw new InvalidOperationException(custom.name+": This event exceeds the server's phase, player or time limit.");
    }
    foreach(WorldObjectGroup objectGroup in content.objectGroups) WorldGroups.Validate(World,objectGroup);
    ContentRecord[] records=ContentPackages.Records(content).ToArray();
    // Graph, draft, NPC and zone IDs from the merged World are grouped. It throws only when a
    // duplicated ID belongs to one of the package's records, so duplicates the package did not
    // touch do not block the import.
    if(World.drafts.Concat(World.graphs).Select(graph=>graph.id).Concat(World.npcs.Select(npc=>npc.id)).Concat(World.zones.Select(zone=>zone.id)).GroupBy(id=>id).Any(ids=>ids.Count()>1&&records.Any(row=>row.Id==ids.Key)))
      throw new InvalidDataException("An imported content ID is already in use.");
  }
  /// <summary>
  /// Falls back to 12 when the CostumeRewardHours setting is null.
  /// </summary>
  double CostumeAccessHours=>p.CostumeRewardHours?.Value??12;
  /// <summary>
  /// Rebuilds the expiry cache only when World is a different object from the one last seen, as
  /// after an import or rollback. Unlocks whose reward no longer exists are skipped: they are
  /// neither marked expired nor scheduled. Any migration that changes an unlock marks the world
  /// dirty.
  /// </summary>
  void InitializeCostumeAccess() {
    if(costumeAccessWorld==World) return;
    costumeAccessWorld=World;expiredCostumeAccess.Clear();nextCostumeExpiry=double.MaxValue;
    bool changed=false;
    foreach(CostumeUnlock unlock in World.costumeUnlocks.ToArray()) {
      CostumeReward? reward=World.costumeRewards.Find(r=>r.id==unlock.reward);
      if(reward==null) continue;
      changed|=CostumeAccess.Migrate(unlock,reward,CostumeAccessHours,Now);
      if(!CostumeAccess.Active(unlock,Now)) expiredCostumeAccess.Add($"{unlock.player}:{unlock.reward}");
      else if(unlock.expires>0) nextCostumeExpiry=Math.Min(nextCostumeExpiry,unlock.expires);
    }
    if(changed) dirty=true;
  }
  /// <summary>
  /// Checks each unlock live with CostumeAccess.Active rather than reading the cached expired set.
  /// </summary>
  bool HasCostumeAccess(string player,string reward) { InitializeCostumeAccess();return World.costumeUnlocks.Any(u=>u.player==player&&u.reward==reward&&CostumeAccess.Active(u,Now)); }
  void TickCostumeAccess() {
    InitializeCostumeAccess();
    // Both conditions must have passed before a scan. With the refresh at 100 and the earliest
    // expiry at 150, a call at Now 120 returns and one at 150 scans. If no active unlock has an
    // expiry, nextCostumeExpiry stays at MaxValue and later ticks skip until another path lowers
    // it.
    if(Now<nextCostumeAccessRefresh||Now<nextCostumeExpiry) return;
    nextCostumeAccessRefresh=Now+2;nextCostumeExpiry=double.MaxValue;
    HashSet<string> expiredPlayers=new();
    foreach(CostumeUnlock unlock in World.costumeUnlocks) {
      if(!CostumeAccess.Active(unlock,Now)) {
        // HashSet.Add is true only for a key not yet recorded, so each expiry is handled once per
        // cache build.
        if(expiredCostumeAccess.Add($"{unlock.player}:{unlock.reward}")) expiredPlayers.Add(unlock.player);
      } else if(unlock.expires>0) nextCostumeExpiry=Math.Min(nextCostumeExpiry,unlock.expires);
    }
    foreach(Person person in People().Where(p=>expiredPlayers.Contains(p.identity))) {
      // The costume is removed only if it came from a reward, is not admin-only, and the player
      // holds no other active unlock for that reward. PublishView still runs for every affected
      // online player.
      if(costumes.TryGetValue(person.peer,out WornCostume? worn)&&!worn.state.adminOnly&&worn.state.source.StartsWith("reward:",StringComparison.Ordinal)&&!HasCostumeAccess(person.identity,worn.state.source["reward:".Length..]))
        RemoveManagedCostume(person.peer,"Your costume reward has expired. Normal form restored.");
      PublishView(person.peer);
    }
  }
  /// <summary>
  /// The profile may match by identity or recordIdentity. Unlocks are matched by resolved account,
  /// so every identity of that account is updated. A value of 0 stores an expiry of 0, meaning
  /// unlimited; 24 hours stores Now plus 86400.
  /// </summary>
  void SetPlayerCostumeExpiration(long peer,Packet request) {
    Demand(peer,"admin.powers");Demand(peer,"players.view");
    VariantWeaver.Core.PlayerProfile? profile=AdminProfiles().Find(row=>row.identity==request.a||row.recordIdentity==request.a);
    if(profile==null||!CostumeAccess.ValidDuration(request.value)||request.value<0) throw new InvalidOperationException("Choose a known player and 0 to 8760 hours. 0 is unlimited.");
    InitializeCostumeAccess();
    CostumeUnlock[] unlocks=World.costumeUnlocks.Where(unlock=>unlock.reward==request.id&&PlayerProfiles.ResolveAccount(unlock.player,World.identities)==profile.account).ToArray();
    if(unlocks.Length==0) throw new InvalidOperationException("That player has not claimed this costume.");
    double expiry=request.value==0?0:Now+request.value*3600;
    // Old expiries, the dirty flag, an audit copy and saveGeneration are captured so a failed save
    // can be undone.
    double[] originals=unlocks.Select(u=>u.expires).ToArray();bool original=dirty;var originalAudit=World.audit.ToList();long generation=saveGeneration;
    try {
      foreach(CostumeUnlock unlock in unlocks) { unlock.expires=expiry;unlock.expiryInitialized=true; }
      dirty=true;Record(Identity(peer),"Change costume expiry",$"{profile.name}: {request.id}, {request.value} hours");Save();
    } catch {
      if(saveGeneration==generation) {
        for(int i=0;i<unlocks.Length;i++) unlocks[i].expires=originals[i];
        dirty=original;World.audit=originalAudit;
      }
      throw;
    }
    // After a successful save, the keys leave the expired set so a later expiry is detected again.
    // nextCostumeExpiry is lowered so the tick wakes for the new time.
    foreach(CostumeUnlock unlock in unlocks) expiredCostumeAccess.Remove($"{unlock.player}:{unlock.reward}");
    if(expiry>0) nextCostumeExpiry=Math.Min(nextCostumeExpiry,expiry);
    BroadcastViews();SendCostumeStatus(peer,"Costume expiration updated for "+profile.name+".");
  }
  /// <summary>
  /// Does nothing for appearance-only costumes. Otherwise it spawns the creature at the owner's
  /// position, tags its ZDO with the token and the character and admin fields, and marks it
  /// non-persistent. Ownership goes to the peer, or to this server's UID when peer is 0. The ZDOID
  /// parts are kept in state for later lookups, and a failed setup destroys the half-made body.
  /// </summary>
  void PrepareCostumeBody(long peer,CostumeState state) {
    if(!state.costume.controlCreature) return;
    GameObject prefab=CostumeModel.FindPrefab(state.costume.prefab);
    if(!CostumeBody.SupportsControl(prefab)) throw new InvalidOperationException("Creature controls require a creature model. Objects use appearance mode.");
    if(!prefab.GetComponent<ZNetView>()) throw new InvalidOperationException("This creature has no network body.");
    Person owner=People().Find(entry=>entry.peer==peer)??throw new InvalidOperationException("Your character is not ready.");
    GameObject? body=null;
    try {
      body=UnityEngine.Object.Instantiate(prefab,Plugin.Unity(owner.position),Quaternion.identity);
      ZNetView view=body.GetComponent<ZNetView>();
      ZDO zdo=view.GetZDO()??throw new InvalidOperationException("The creature body could not be registered.");
      zdo.Set("VW_CostumeBody",state.token);
      zdo.Set("VW_CostumeCharacterOwner",state.characterOwner);zdo.Set("VW_CostumeCharacterObject",(long)state.characterObject);
      zdo.Set("VW_CostumeAdminProtection",state.adminOnly);zdo.Persistent=false;view.m_persistent=false;
      body.transform.localScale=prefab.transform.localScale*state.costume.scale;zdo.Set("VW_CostumeBodyScale",state.costume.scale);
      // Flying-bird bodies are flagged as landed.
      if(body.GetComponent<RandomFlyingBird>()) zdo.Set(ZDOVars.s_landed,true);
      zdo.SetOwner(peer==0?ZNet.GetUID():peer);
      ZDOID id=view.GetZDO().m_uid;state.bodyOwner=id.UserID;state.bodyObject=id.ID;CostumeBody.Configure(body.GetComponent<Character>());
    } catch {
      if(body) ZNetScene.instance.Destroy(body);
      throw;
    }
  }
  /// <summary>
  /// Appearance-only costumes need no body and count as present. Otherwise the ZDO must exist and
  /// carry this state's token, so an unrelated object at the same ID does not count.
  /// </summary>
  static bool CostumeBodyExists(CostumeState state) {
    if(!state.costume.controlCreature) return true;
    ZDO? zdo=ZDOMan.instance?.GetZDO(new ZDOID(state.bodyOwner,state.bodyObject));
    return zdo!=null&&zdo.GetString("VW_CostumeBody","")==state.token;
  }
  static void ReleaseCostumeBody(CostumeState state) {
    // Returns early when no body was recorded or when the scene, network or ZDO manager is not
    // available.
    if(state.bodyObject==0||!ZNetScene.instance||!ZNet.instance||ZDOMan.instance==null) return;
    ZDOID id=new ZDOID(state.bodyOwner,state.bodyObject);
    ZDO? zdo=ZDOMan.instance?.GetZDO(id);
    if(zdo==null||zdo.GetString("VW_CostumeBody","")!=state.token) return;
    // The server takes ownership first. The live instance is destroyed if one is loaded; otherwise
    // only its ZDO is removed.
    zdo.SetOwner(ZNet.GetUID());
    GameObject? body=ZNetScene.instance.FindInstance(id);
    if(body) ZNetScene.instance.Destroy(body);
    else ZDOMan.instance.DestroyZDO(zdo);
  }
  bool CostumeRewardRequest(long peer,Packet request) {
    switch(request.op) {
    case "costumeRewardExpiration": SetPlayerCostumeExpiration(peer,request);return true;
    case "costumePlayerRemove":case "costumeRewardRevoke": ManagePlayerCostumes(peer,request);return true;
    case "costumeRewardSave": {
      Demand(peer,"admin.powers");CheckRevision(request);
      if(request.json==null||request.json.Length>4096) throw new InvalidOperationException("Invalid costume reward.");
      CostumeReward reward=Transport.Parse<CostumeReward>(request.json);
      // Any incoming accessExpires value is reset to 0 before validation.
      if(reward!=null) reward.accessExpires=0;
      string error=CostumeRewardRules.Check(reward);
      if(error!="") throw new InvalidOperationException(error);error=CostumeModel.CheckPrefab(CostumeModel.FindPrefab(reward.costume.prefab));
      if(error!="") throw new InvalidOperationException(error);
      // The 256 cap applies only to a new ID; replacing an existing reward is allowed when the
      // list is full.
      if(!World.costumeRewards.Any(row=>row.id==reward.id)&&World.costumeRewards.Count>=256) throw new InvalidOperationException("The costume reward list is full.");
      ChangeCostumeRewards(peer,"Save costume reward",reward.name,()=>{int index=World.costumeRewards.FindIndex(row=>row.id==reward.id);if(index<0) World.costumeRewards.Add(reward);else World.costumeRewards[index]=reward;});
      return true;
    }
    case "costumeRewardDelete": {
      Demand(peer,"admin.powers");CheckRevision(request);
      // Deletion is blocked while any kit item links the reward or any authored graph node's text
      // equals its id.
      if(World.kits.Any(k=>k.items.Any(i=>i.costumeReward==request.id))||AuthoredGraphs().Any(g=>g.nodes.Any(n=>n.text==request.id))) throw new InvalidOperationException("Unlink this reward from kits and graphs first.");
      ChangeCostumeRewards(peer,"Delete costume reward",request.id!,()=>World.costumeRewards.RemoveAll(row=>row.id==request.id));
      return true;
    }
    case "costumeClaim": ClaimCostume(peer,request.token);return true;
    case "costumeRewardUse": {
      // If the peer is in a prop hunt but the chosen prop is not allowed, hunt is null. Prop-hunt
      // costumes are always worn as appearance only.
      if(TryPropHuntCostume(peer,request.id??"",out CostumeDefinition? hunt)) {
        if(hunt==null) throw new InvalidOperationException("Choose one of this event's allowed props.");
        CostumeDefinition huntCostume=hunt.Copy();huntCostume.controlCreature=false;
        ApplyPlayerCostume(peer,huntCostume,CurrentPropHuntCostumeSource(peer));CompletePropHuntCostumeChoice(peer,huntCostume.prefab);return true;
      }
      string identity=CostumeRewardIdentity(peer);CostumeReward? reward=World.costumeRewards.Find(row=>row.id==request.id);
      if(reward==null||!HasCostumeAccess(identity,reward.id)) throw new InvalidOperationException("Claim this costume reward first, or earn a new claim if it has expired.");
      CostumeDefinition worn=reward.costume.Copy();
      // Control is granted only when the reward's controls is not "Appearance" and the prefab
      // supports control. The "reward:" source prefix is what the expiry and revoke code look for.
      worn.controlCreature=reward.controls!="Appearance"&&CostumeBody.SupportsControl(CostumeModel.FindPrefab(worn.prefab));
      ApplyPlayerCostume(peer,worn,"reward:"+reward.id);return true;
    }
    default: return false;
    }
  }
  void ManagePlayerCostumes(long peer,Packet request) {
    Demand(peer,"admin.powers");Demand(peer,"players.view");
    string identity=request.a??"";VariantWeaver.Core.PlayerProfile? profile=AdminProfiles().Find(row=>row.identity==identity);
    if(identity.Length==0||identity.Length>200||profile==null) throw new InvalidOperationException("Choose a player from the online or known player list.");
    // Worn costumes are matched by account before anything changes, so both ops act on the same
    // set of peers.
    var target=costumes.Where(entry=>PlayerProfiles.ResolveAccount(Identity(entry.Key),World.identities)==profile.account).ToArray();
    if(request.op=="costumePlayerRemove") {
      if(target.Length==0) throw new InvalidOperationException("That player is not wearing a costume.");
      Record(Identity(peer),"Remove player costume",profile.name);
      foreach(var entry in target) RemoveManagedCostume(entry.Key,"An admin removed your current costume.");
      PublishManagedCostumeViews(peer,profile.name+" returned to normal form.");return;
    }
    CostumeReward? rewardDefinition=World.costumeRewards.Find(reward=>reward.id==request.id);
    if(!request.flag&&rewardDefinition==null) throw new InvalidOperationException("Choose a saved costume reward.");
    // Revoking replaces the lists rather than editing them, so the old references are enough to
    // roll back.
    var unlocks=World.costumeUnlocks;var claims=World.costumeClaims;var originalAudit=World.audit.ToList();int originalRevision=World.revision;bool originalDirty=dirty;long generation=saveGeneration;
    try {
      // request.flag revokes every unlock and claim of the account. Without it, unlocks and
      // claims of the chosen reward are matched by account.
      bool Kept(string player,string reward)=>request.flag?PlayerProfiles.ResolveAccount(player,World.identities)!=profile.account:!(reward==request.id&&PlayerProfiles.ResolveAccount(player,World.identities)==profile.account);
      World.costumeUnlocks=unlocks.Where(row=>Kept(row.player,row.reward)).ToList();
      World.costumeClaims=claims.Where(row=>Kept(row.player,row.reward)).ToList();
      World.revision++;dirty=true;Record(Identity(peer),"Revoke player costume",profile.name+": "+(request.flag?"All costumes":rewardDefinition!.name));Save();
    } catch {
      if(saveGeneration==generation) {World.costumeUnlocks=unlocks;World.costumeClaims=claims;World.audit=originalAudit;World.revision=originalRevision;dirty=originalDirty;}
      throw;
    }
    foreach(var entry in target) {
      string source=entry.Value.state.source;
      // && binds tighter than ||: with flag set, any reward costume is removed; without it, only
      // the one whose source names this reward.
      if(source.StartsWith("reward:",StringComparison.Ordinal)&&request.flag||source=="reward:"+request.id)
        RemoveManagedCostume(entry.Key,"An admin removed your costume reward.");
    }
    foreach(Person occupant in People().Where(person=>PlayerProfiles.ResolveAccount(person.identity,World.identities)==profile.account))
      SendCostumeStatus(occupant.peer,request.flag?"An admin removed your costume rewards.":"An admin removed your "+rewardDefinition!.name+" costume reward.");
    PublishManagedCostumeViews(peer,"Costume access removed for "+profile.name+". Old claims will no longer work.");
  }
  void RemoveManagedCostume(long peer,string message) {
    // Does nothing if the peer wears no costume. Otherwise it releases any creature body before
    // bumping costumeRevision and broadcasting.
    if(!costumes.TryGetValue(peer,out WornCostume? body)) return;
    ReleaseCostumeBody(body.state);costumes.Remove(peer);costumeRevision++;
    BroadcastCostumes();SendCostumeStatus(peer,message);
  }
  void PublishManagedCostumeViews(long peer,string message) {
    BroadcastViews();SendCostumeStatus(peer,message);
  }
  string CostumeRewardIdentity(long peer) {
    // Peer 0 skips the connected check; every other peer must have joined.
    if(peer!=0&&!connected.Contains(peer)) throw new InvalidOperationException("Join the world before claiming a costume.");
    string identity=Identity(peer);
    if(string.IsNullOrEmpty(identity)) throw new InvalidOperationException("Your player identity is not ready.");
    return identity;
  }
}
