/*
 * Tears down prop hunt rounds, checks seeker sword and crossbow hits against server-side state,
 * and relays shot trails and whistles to round members. It also handles warp and portal travel,
 * and checks quest items through a request/receipt exchange with the client. Both weapon checks
 * need the lease that IssuePropHuntSword stores in propHuntSwords. ClearPropHuntSword removes that
 * lease and tells the client. Quest inventory requests record a receipt, which QuestItemResult
 * completes on reply and TickQuestItemReceipts fails on timeout or disconnect. PropHuntGraphEffect
 * and QuestObjectiveAction complete graph runs for the node kinds they handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Splatform;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class Server : IGraphHost, IGraphCooldownBypass
    {
    /// <summary>
    /// Costumes and swords are cleared for every member, including members who left and spectators.
    /// The cancel and cleanup hooks are queued, in that order, only for active members, and only if
    /// the round was running on entry.
    /// </summary>
    void StopPropHunt(PropHuntEvent settings,PropHuntRound round,string message){
      // Read before the phase is overwritten below, so the hook decision reflects the round's
      // state when this was called.
      bool playing=round.Running;
      // The hooks use the graphs from the cached effective rules, not the raw event settings.
      var effective=EffectivePropHuntSettings(settings);
      round.phase="Cancelled";round.result=message;
      foreach(var member in round.members){
        ClearPlayerCostume(member.peer,"propHunt:"+settings.id);
        ClearPropHuntSword(member.peer);
        if(playing&&!member.left&&!member.spectator){
          QueuePropHuntHook(effective,round,member,"cancel",effective.cancelGraph);
          QueuePropHuntHook(effective,round,member,"cleanup",effective.cleanupGraph);
        }
      }
      PublishPropHunt(settings);
    }
    /// <summary>
    /// Costumes and swords are cleared before the round table is emptied, because members can no
    /// longer be found once it is gone. Unlike StopPropHunt, no cancel or cleanup hooks are queued
    /// here.
    /// </summary>
    void ClosePropHunts(){
      foreach(var round in propHuntRounds.Values){
        foreach(var member in round.members){
          ClearPlayerCostume(member.peer,"propHunt:"+round.eventId);
          ClearPropHuntSword(member.peer);
        }
      }
      propHuntRounds.Clear();
      propHuntOutside.Clear();propHuntBoards.Clear();propHuntRequests.Clear();propHuntViewers.Clear();
      nextPropHuntTick=0;eventGraphJobs.Clear();
      propHuntHookClaims.Clear();propHuntRuleCache.Clear();CloseCustomEvents();
      ClearPropHuntArenaRules();
    }
    static bool PropHuntNode(string kind){return kind=="JoinPropHunt"||kind=="LeavePropHunt"||kind=="StartPropHunt"||kind=="StopPropHunt";}
    /// <summary>
    /// Returns false only for non-prop-hunt kinds, so the caller can try other handlers. For the
    /// four handled kinds the run is completed here, with false if the run has no player or an
    /// InvalidOperationException is raised; that exception's message goes to the player as a notice
    /// when there is one.
    /// </summary>
    bool PropHuntGraphEffect(Run run,Node node){
      if(!PropHuntNode(node.kind))return false;
      bool ok=false;
      try{
        var settings=PropHuntById(node.reference);var round=PropHuntLobby(settings,false);
        switch(node.kind){
          case "JoinPropHunt":
            if(!run.HasPlayer)break;
            JoinPropHunt(run.peer,settings);ok=true;break;
          case "LeavePropHunt":
            if(!run.HasPlayer)break;
            LeavePropHunt(run.peer,round);ok=true;break;
          case "StartPropHunt":StartPropHunt(settings,round);ok=true;break;
          case "StopPropHunt":StopPropHunt(settings,round,"Round stopped by its graph");ok=true;break;
        }
      }catch(InvalidOperationException e){if(run.HasPlayer)p.Net.Reply(run.peer,new Packet{op="notice",text=e.Message});}
      Engine.Complete(run.id,run.peer,ok);return true;
    }
    void BroadcastPropHuntShot(long shooter,PropHuntEvent settings,PropHuntRound round,Vector3 origin,Vector3 destination){
      // Rejects invalid points and any trail longer than 82 m, since 6724 is 82 squared.
      if(!PropHuntShotTrail.ValidPoint(origin)||!PropHuntShotTrail.ValidPoint(destination)||(destination-origin).sqrMagnitude>6724f)return;
      // One packet with a fresh token is built per shot and reused for every recipient.
      var packet=new Packet{op="propHuntShotVisual",id=settings.id,a=round.id,token=Id.New(),
        json=Transport.Json(new PropHuntShotVisual{world=ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture),origin=Plugin.Data(origin),destination=Plugin.Data(destination)},false)};
      // Take(32) is applied before the presence checks, so it caps the number of members examined,
      // not the number of deliveries.
      var people=People();foreach(var member in round.members.Where(one=>!one.left&&one.peer!=shooter).Take(32)){
        // A member is skipped without a matching peer and identity, or when a non-zero peer is not
        // connected; peer 0 skips the connection check.
        var person=people.Find(one=>one.peer==member.peer&&one.identity==member.player);if(person==null||member.peer!=0&&!connected.Contains(member.peer))continue;
        // Only members within 100 m (10000 = 100 squared) of either end of the trail receive it.
        var position=Plugin.Unity(person.position);if(Mathf.Min((position-origin).sqrMagnitude,(position-destination).sqrMagnitude)>10000)continue;
        // A failed send is logged and the remaining members are still served.
        try{p.Net.Reply(member.peer,packet);}catch(Exception e){p.LogWarning("Prop hunt shot delivery: "+e.GetBaseException().Message);}
      }
    }
    /// <summary>
    /// Throws unless the round is playing and the peer is a present seeker. Any earlier lease for
    /// the peer is replaced with a new random token before it is sent.
    /// </summary>
    internal void IssuePropHuntSword(long peer,PropHuntEvent settings,PropHuntRound round){
      var member=round.members.Find(item=>item.peer==peer&&item.seeker&&!item.left);
      if(!round.Playing||member==null)throw new InvalidOperationException("Only a seeker in this round can receive the Prop Hunt Sword.");
      propHuntSwords[peer]=new PropHuntSwordLease{player=member.player,eventId=settings.id,roundId=round.id,token=Guid.NewGuid().ToString("N")};
      SendPropHuntSwordLease(peer,round);
    }
    internal void SendPropHuntSwordLease(long peer,PropHuntRound round){
      if(!propHuntSwords.TryGetValue(peer,out var lease))return;
      // A lease that no longer matches this round or a present seeker is withdrawn instead of
      // resent.
      if(!round.Playing||lease.roundId!=round.id||!round.members.Any(member=>member.peer==peer&&member.player==lease.player&&member.seeker&&!member.left)){ClearPropHuntSword(peer);return;}
      p.Net.Reply(peer,new Packet{op="propHuntSword",id=lease.eventId,a=lease.roundId,token=lease.token});
    }
    /// <summary>
    /// The empty propHuntSword packet is sent only when a lease was actually removed.
    /// </summary>
    internal void ClearPropHuntSword(long peer){if(!propHuntSwords.Remove(peer))return;p.Net.Reply(peer,new Packet{op="propHuntSword"});}
    internal bool TryValidatePropHuntSword(long peer,PropHuntEvent settings,PropHuntRound round,Packet request){
      // The request must carry the lease's round id and token during Hunting, the sword must be
      // allowed by the weapon mode, and the lease holder must still be a present seeker.
      if(round.phase!="Hunting"||!settings.enabled||settings.seekerWeapons=="Crossbow"||!propHuntSwords.TryGetValue(peer,out var lease)||lease.eventId!=settings.id||lease.roundId!=round.id||request.a!=round.id||request.token!=lease.token||!round.members.Any(member=>member.peer==peer&&member.player==lease.player&&member.seeker&&!member.left))return false;
      // The shooter's costume character must hold the sword in its right-hand slot, compared by
      // stable hash.
      var person=People().Find(item=>item.peer==peer&&item.identity==lease.player);var target=CostumeCharacter(peer);var targetZDO=ZDOMan.instance?.GetZDO(target);if(person==null||targetZDO==null||targetZDO.GetInt(ZDOVars.s_rightItem,0)!="VW_PropHuntSword".GetStableHashCode())return false;
      var origin=Plugin.Unity(request.position);var center=Plugin.Unity(person.position)+Vector3.up*0.8f;
      // The contact point must be finite and within 3.25 m (10.5625 = 3.25 squared) of a chest
      // point 0.8 m above the shooter.
      if(!PropHuntRound.Finite(origin.x)||!PropHuntRound.Finite(origin.y)||!PropHuntRound.Finite(origin.z)||(origin-center).sqrMagnitude>10.5625f)return false;
      // The request's number is reinterpreted unchecked as the object part of the target's id.
      var targetId=new ZDOID(request.peer,unchecked((uint)request.number));
      // Only a non-admin costume from this event's prop hunt source counts as a target.
      var targetCostume=costumes.Values.FirstOrDefault(worn=>!worn.state.adminOnly&&worn.state.characterOwner==targetId.UserID&&worn.state.characterObject==targetId.ID&&worn.state.source==("propHunt:"+settings.id));
      var targetObject=ZDOMan.instance.GetZDO(targetId);
      // The contact must lie inside the target's costume shape at its current position and
      // rotation, scaled by the wearer's effective size.
      if(targetCostume==null||targetObject==null||!PropHuntContact.ContainsScaled(targetCostume.state.costume,targetObject.GetPosition(),targetObject.GetRotation(),EffectivePlayerSize(Identity(targetCostume.state.peer)),origin))return false;
      int blockers=LayerMask.GetMask("terrain","piece","piece_nonsolid","static_solid","Default","Default_small","vehicle");
      // Trigger colliders are ignored; any solid hit between chest and contact rejects the swing.
      return!Physics.Linecast(center,origin,blockers,QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// targetPeer stays 0 unless the shot is accepted.
    /// </summary>
    internal bool TryValidatePropHuntCrossbow(long peer,PropHuntEvent settings,PropHuntRound round,Packet request,out long targetPeer){
      targetPeer=0;
      // Same lease checks as the sword, except Sword-only mode is excluded and the shot JSON must
      // exist and be at most 1024 characters.
      if(round.phase!="Hunting"||!settings.enabled||settings.seekerWeapons=="Sword"||request.json==null||request.json.Length>1024||!propHuntSwords.TryGetValue(peer,out var lease)||lease.eventId!=settings.id||lease.roundId!=round.id||request.a!=round.id||request.token!=lease.token||!round.members.Any(member=>member.peer==peer&&member.player==lease.player&&member.seeker&&!member.left))return false;
      var person=People().Find(item=>item.peer==peer&&item.identity==lease.player);var target=CostumeCharacter(peer);var targetZDO=ZDOMan.instance?.GetZDO(target);var zone=World.zones.Find(item=>item.id==settings.zone);
      // The shooter must be inside the event's enabled zone, alive, and holding the crossbow in
      // the left-hand slot.
      if(person==null||targetZDO==null||zone==null||!zone.enabled||!zone.Contains(person.position)||!CostumeCharacterAlive(peer,target)||targetZDO.GetInt(ZDOVars.s_leftItem,0)!="VW_PropHuntCrossbow".GetStableHashCode())return false;
      // Size zones are refreshed before the shooter's size is read, and that size feeds every
      // later geometric check.
      RefreshPlayerSizeZones(true);var size=EffectivePlayerSize(person.identity);
      var shot=Transport.Parse<PropHuntShot>(request.json);
      float shooterRange;if(shot==null||!shot.Valid(Plugin.Data(targetZDO.GetPosition()),size)||!shot.TryContactRange(settings.crossbowRange,out shooterRange))return false;
      var origin=Plugin.Unity(shot.origin);var direction=Plugin.Unity(shot.direction).normalized;var rotation=targetZDO.GetRotation();
      // The eye point sits 1.25 m up and 0.35 m forward in the character's frame, scaled by size;
      // at size 1 the origin may be up to 0.8 m from it.
      var goggleCenter=targetZDO.GetPosition()+rotation*new Vector3(0,1.25f,0.35f)*size;var fromGoggles=0.30f+0.5f*size;
      if((origin-goggleCenter).sqrMagnitude>fromGoggles*fromGoggles)return false;
      // If the horizontal part of the direction is longer than 0.2, it must be within 60 degrees
      // of facing (dot 0.5); near-vertical shots skip this test.
      var forward=rotation*Vector3.forward;var horizontal=new Vector3(direction.x,0,direction.z);if(horizontal.sqrMagnitude>0.04f&&Vector3.Dot(horizontal.normalized,forward)<0.5f)return false;
      int blockers=LayerMask.GetMask("terrain","piece","piece_nonsolid","static_solid","Default","Default_small","vehicle");
      var shootingChest=targetZDO.GetPosition()+Vector3.up*(0.8f*size);
      // Two linecasts, low body to chest and chest to origin, keep a shot origin from being placed
      // past a wall.
      if(Physics.Linecast(targetZDO.GetPosition()+Vector3.up*(0.1f*size),shootingChest,blockers,QueryTriggerInteraction.Ignore)||Physics.Linecast(shootingChest,origin,blockers,QueryTriggerInteraction.Ignore))return false;
      // Reload state is checked only after every geometric test has passed.
      if(!lease.shots.TryFire(shot,Plugin.Data(targetZDO.GetPosition()),Now,settings.crossbowReloadSeconds,size))return false;
      // Candidate targets exclude admin-only and creature-controlling costumes.
      var layouts=costumes.Values.Select(worn=>worn.state).Where(state=>!state.adminOnly&&state.source==("propHunt:"+settings.id)&&!state.costume.controlCreature).ToArray();
      var targets=new List<PropHuntContact.Target>();
      foreach(var state in layouts){
        var character=new ZDOID(state.characterOwner,state.characterObject);var targetObject=ZDOMan.instance.GetZDO(character);
        if(targetObject==null||!zone.Contains(Plugin.Data(targetObject.GetPosition()))||!CostumeCharacterAlive(state.peer,character))continue;
        targets.Add(new PropHuntContact.Target(character,state.costume,targetObject.GetPosition(),targetObject.GetRotation(),EffectivePlayerSize(Identity(state.peer))));
      }
      // When the claimed contact names no object (0), the client's reported range limits the ray;
      // otherwise the full crossbow range does.
      float limit=shot.contact.targetObject==0?shooterRange:settings.crossbowRange;
      bool struck=PropHuntContact.Shoot(target,targets,new Ray(origin,direction),limit,out var hit,out var impact);
      // The trail runs to the impact's projection along the ray, clamped to at least zero and at
      // most shooterRange. It is broadcast whether or not the shot hits.
      float visualLimit=Mathf.Min(shooterRange,Mathf.Max(0,Vector3.Dot(impact-origin,direction)));
      BroadcastPropHuntShot(peer,settings,round,origin,origin+direction*visualLimit);
      // The server's hit must be the same object the client claimed.
      if(!struck||!shot.contact.Matches(hit.UserID,hit.ID))return false;
      var hitState=layouts.FirstOrDefault(state=>state.characterOwner==hit.UserID&&state.characterObject==hit.ID);if(hitState==null)return false;
      targetPeer=hitState.peer;
      return true;
    }
    PropHuntEvent EffectivePropHuntSettings(PropHuntEvent settings){
      // The cached rules are reused only for the same settings object at the same server
      // configuration revision; otherwise they are rebuilt and stored under the event id.
      if(!propHuntRuleCache.TryGetValue(settings.id,out var cached)||!ReferenceEquals(cached.report,settings)||cached.sharedRevision!=p.ServerConfigurationRevision){cached=(settings,p.ServerConfigurationRevision,p.SharedPropHuntRules(settings));propHuntRuleCache[settings.id]=cached;}
      return cached.shared;
    }
    void WhistlePropHunt(PropHuntEvent settings,PropHuntRound round,List<Person> people){
      // TakeWhistle gates how often this runs; when it declines, nothing is sent.
      if(!round.TakeWhistle(Now))return;
      var whistle=new PropHuntWhistle{eventId=settings.id,roundId=round.id};
      // Only unfound hiders who are present and have a matching person contribute positions.
      foreach(var member in round.members.Where(item=>!item.seeker&&!item.found&&!item.left)){
        var person=people.Find(item=>item.peer==member.peer&&item.identity==member.player);if(person!=null)whistle.positions.Add(person.position);
      }
      if(whistle.positions.Count==0)return;
      string json=Transport.Json(whistle,false);
      // Every present member, seekers included, receives the positions; peer 0 skips the
      // connection check.
      foreach(var member in round.members.Where(item=>!item.left))if(member.peer==0||connected.Contains(member.peer))p.Net.Reply(member.peer,new Packet{op="propHuntWhistle",json=json});
    }
    void UseSavedWarp(long peer,Packet request){
      // The named lookup gets the caller's teleport permission; otherwise the warp is found by id.
      var warp=request.a=="name"?WarpAccess.Named(World.warps,request.text,Can(peer,"players.teleport")):World.warps.Find(item=>item!=null&&item.id==request.id);
      if(warp==null)throw new InvalidOperationException("Warp missing. Type /warp to refresh the list.");
      // A private warp needs teleport permission however it was looked up.
      if(!warp.isPublic)Demand(peer,"players.teleport");
      TravelToSavedWarp(peer,warp);
    }
    void UseWarpPortal(long peer,string id){
      if(!p.Policy.PublicTravel)throw new InvalidOperationException("Public travel is disabled by the server.");
      var portal=World.warpPortals.Find(a=>a!=null&&a.id==id&&a.enabled)??throw new InvalidOperationException("This portal is unavailable.");
      var person=People().Find(one=>one.peer==peer)??throw new InvalidOperationException("Your player is not ready.");
      // The player must be within 5 m (25 = 5 squared), and non-finite positions fail.
      if(!person.position.Finite||!portal.position.Finite||person.position.DistanceSquared(portal.position)>25)throw new InvalidOperationException("Move within five metres of the portal.");
      var destination=World.warps.Find(warp=>warp!=null&&warp.id==portal.warp)??throw new InvalidOperationException("This portal's destination is missing. Ask an admin to link it again.");
      TravelToSavedWarp(peer,destination);
    }
    /// <summary>
    /// Policy, destination, safe-travel and return-trip checks all throw before the cooldown is
    /// claimed. The teleport is sent only after every check passes.
    /// </summary>
    void TravelToSavedWarp(long peer,Warp destination){
      string blocked=p.Policy.BlockedRequest("warp","");if(blocked!="")throw new InvalidOperationException(blocked);
      var destinationError=WarpAccess.CheckDestination(destination);if(destinationError!="")throw new InvalidOperationException(destinationError);
      RequireSafeTravel(peer);returnTrips.RequireReady(ReturnIdentity(peer));
      var identity=Identity(peer);string trigger="warp:"+identity+":"+destination.id;trigger=Claim(trigger,destination.cooldown,peer,false);
      SendEffect(peer,new Packet{a="Teleport",position=destination.position},peer,trigger);PublishView(peer,null);
    }
    /// <summary>
    /// Items are queried one at a time, each after the previous succeeds, and the first failure
    /// completes with false. For example, [A, B] queries A, then B, then calls complete(true). An
    /// empty list completes true at once.
    /// </summary>
    void QueryQuestItems(long peer,List<ItemAmount> items,Action<bool> complete,int index=0){
      if(index>=items.Count){complete(true);return;}
      RequestQuestInventory(peer,"HasItem",items[index].prefab,items[index].amount,"",success=>{
        if(success)QueryQuestItems(peer,items,complete,index+1);
        else complete(false);
      });
    }
    void RequestQuestInventory(long peer,string action,string item,int count,string json,Action<bool> complete){
      // At most 128 requests may be outstanding; beyond that the request fails at once without
      // contacting the client.
      if(questItemReceipts.Count>=128){complete(false);return;}
      string id=Id.New(),token=Id.New();
      questItemReceipts[id]=new QuestItemReceipt{peer=peer,token=token,deadline=Now+PlayerTeleportLifetime,complete=complete};
      p.Net.Reply(peer,new Packet{op="effect",id=id,token=token,a=action,b=item,number=count,json=json});
    }
    bool QuestItemResult(long peer,Packet packet){
      // Returns false for unknown ids so other handlers can try the packet.
      if(!questItemReceipts.TryGetValue(packet.id,out var receipt))return false;
      // A reply with the wrong peer or token is consumed, but the receipt stays so the genuine
      // reply can still complete it.
      if(receipt.peer!=peer||receipt.token!=packet.token)return true;
      // The receipt is removed before the callback; a successful reply after the deadline still
      // counts as failure.
      questItemReceipts.Remove(packet.id);receipt.complete(packet.flag&&Now<=receipt.deadline);return true;
    }
    void TickQuestItemReceipts(List<Person> people){
      // Drops dialogue reactions whose run is finished or gone.
      foreach(var id in dialogueReactions.Keys.Where(key=>!Engine.Runs.Any(run=>run.id==key&&!run.done)).ToArray())dialogueReactions.Remove(id);
      // Receipts fail when past their deadline or when their peer is no longer among the people;
      // ToArray allows removal during the loop.
      foreach(var expired in questItemReceipts.Where(entry=>Now>entry.Value.deadline||!people.Any(person=>person.peer==entry.Value.peer)).ToArray()){
        questItemReceipts.Remove(expired.Key);expired.Value.complete(false);
      }
    }
    /// <summary>
    /// QuestStage answers at once. The other kinds need a player and ready objectives, then wait on
    /// a client inventory check.
    /// </summary>
    bool QuestObjectiveAction(Run run,Node node){
      if(node.kind=="ClaimQuestReward")return ClaimQuestReward(run,node);
      if(!new[]{"QuestStage","HasQuestObjectives","AdvanceQuestStage"}.Contains(node.kind))return false;
      ExpireQuests();
      var quest=World.questProgress.Find(value=>value.player==run.player&&value.key==node.key);
      if(node.kind=="QuestStage"){Engine.Complete(run.id,run.peer,quest?.state=="active"&&quest.stage==node.number);return true;}
      if(!run.HasPlayer||!QuestObjectives.Ready(quest,(kind,reference)=>true)){Engine.Complete(run.id,run.peer,false);return true;}
      string guard=run.player+":"+node.key;bool advance=node.kind=="AdvanceQuestStage";
      // The player:key guard blocks a second advance or reward claim for the same quest while one
      // is pending.
      if(advance&&!questTurnIns.Add(guard)){Engine.Complete(run.id,run.peer,false);return true;}
      // Token and stage are captured so the callback can ignore a superseded run and avoid
      // advancing a quest whose stage changed meanwhile.
      string token=run.waiting;var stage=quest.stage;
      // The check list is always sent; items are taken only when advancing.
      RequestQuestInventory(run.peer,"QuestItems","",0,Transport.Json(new QuestItemDelivery{check=QuestObjectives.Items(quest,false),take=advance?QuestObjectives.Items(quest,true):new List<ItemAmount>()},false),success=>{
        if(advance)questTurnIns.Remove(guard);
        quest=World.questProgress.Find(value=>value.player==run.player&&value.key==node.key);
        if(success&&quest?.state=="active"&&quest.stage==stage&&QuestObjectives.Ready(quest,(kind,reference)=>true)){
          if(advance){
            // Records the stage's item objectives and moves to the next stage that exists.
            QuestObjectives.Advance(quest);
            dirty=true;Save();PublishView(run.peer,null);
          }
          // The run is completed only if it is still waiting on the captured token.
          if(!run.done&&run.waiting==token)Engine.Complete(run.id,run.peer,true,-1);
        }else if(!run.done&&run.waiting==token)Engine.Complete(run.id,run.peer,false,-1);
      });
      return true;
    }
    bool MarkQuestObjective(string player,string kind,string reference,string key=""){
      // An empty key marks matching objectives across all of the player's quests; saving happens
      // only when something changed.
      bool changed=false;foreach(var quest in World.questProgress.Where(value=>value.player==player&&(key==""||value.key==key)))changed|=QuestObjectives.Mark(quest,kind,reference);
      if(!changed)return false;dirty=true;Save();return true;
    }
    bool ClaimQuestReward(Run run,Node node){
      ExpireQuests();
      var quest=World.questProgress.Find(value=>value.player==run.player&&value.key==node.key);
      var table=World.kits.Find(value=>value.id==node.reference);
      string guard=run.player+":"+node.key;
      // Uses the same guard format as AdvanceQuestStage, so a reward claim and an advance cannot
      // overlap for one quest.
      if(!run.HasPlayer||quest?.state!="active"||!QuestObjectives.Complete(quest)||table==null||!questTurnIns.Add(guard)){
        Engine.Complete(run.id,run.peer,false);return true;
      }
      string token=run.waiting;
      RequestQuestInventory(run.peer,"Kit","",0,Transport.Json(RollKit(table,run.peer),false),success=>{
        questTurnIns.Remove(guard);
        // The Contains check skips completion if the quest was removed while the kit request was
        // pending.
        if(success&&World.questProgress.Contains(quest)){
          quest.state="complete";
          // Quests in Reset timer mode keep their expiry.
          if(quest.timerMode!="Reset")quest.expiresAt=0;
          World.quests.RemoveAll(value=>value.player==run.player&&value.key==node.key);
          dirty=true;Save();PublishView(run.peer,null);
        }
        if(!run.done&&run.waiting==token)Engine.Complete(run.id,run.peer,success,-1);
      });
      return true;
    }
    /// <summary>
    /// Returns false when the reply is not an Option or has no item requirements, leaving normal
    /// selection to the caller.
    /// </summary>
    bool SelectCheckedReply(long peer,Packet packet,Run run){
      var option=Engine.ReplyNode(run,packet.number);
      if(option==null||option.kind!="Option")return false;
      string token=run.waiting;
      Action<bool> finish=success=>{
        if(run.done||run.waiting!=token)return;
        // Every item requirement is judged by the single inventory result passed in.
        string problem=DialogueRequirements.Check(World,run.player,option.optionRequirements,rank=>HasRole(run.player,rank),(playerKey,amount)=>success);
        // A locked reply tells the player why and leaves the dialogue open for another choice; a
        // reply that passes is selected as an unchecked reply would be.
        if(problem!=""){p.Net.Reply(peer,new Packet{op="notice",text=problem});return;}
        pending.Remove(packet.id);Engine.Complete(run.id,peer,true,packet.number);
      };
      // Non-item requirements are checked first without an item callback; a problem there is shown
      // as a notice without querying inventory.
      if(DialogueRequirements.Check(World,run.player,option.optionRequirements,rank=>HasRole(run.player,rank),null)!=""){finish(false);return true;}
      // Duplicate items collapse to their largest count; requirements of 3 and 5 for one prefab
      // yield one query for 5.
      var items=option.optionRequirements.Where(value=>value.kind=="Item").GroupBy(value=>value.key)
        .Select(group=>new ItemAmount{prefab=group.Key,amount=group.Max(value=>value.count)}).ToList();
      if(items.Count==0)return false;
      QueryQuestItems(peer,items,finish,0);
      return true;
    }
    }
}
