/*
 * Serves prop hunt events on the server. It turns event settings and live round state into
 * scoreboard text, per-player JSON views and a networked board object, queues event graphs for
 * round phases, and handles incoming "propHunt…" requests. PropHuntRequest is the entry point: it
 * gets or creates the event's lobby round through PropHuntLobby, changes state, then answers with
 * SendPropHuntView or broadcasts with PublishPropHunt, which also refreshes the board through
 * SyncPropHuntBoard. Phase hooks go through QueuePropHuntHook into the shared eventGraphJobs
 * queue, and TickPropHuntHooks drains a bounded number of jobs per call. Changes to saved data
 * keep a JSON backup that is restored if Changed throws before a save generation passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;
public sealed partial class Server:IGraphHost,IGraphCooldownBypass
{
 /// <summary>
 /// Builds the board text: the name capped at 32 characters, the round result or a waiting line,
 /// the seconds left while running, the count of members who have not left, and the top six scores
 /// by wins and then finds.
 /// </summary>
 string PropHuntBoardText(PropHuntEvent value,PropHuntRound round)
 {
  var b=new System.Text.StringBuilder(Limit(value.name,32));
  b.Append('\n').Append(round?.result??"Waiting for players");
  // Seconds are rounded up and clamped at zero, so a deadline 12.3 s away shows "13s" and an
  // overdue one shows "0s". The "== true" test keeps a null round out of this branch.
  if(round?.Running==true)b.Append(" · ").Append(Math.Max(0,Math.Ceiling(round.deadline-Now))).Append("s");
  b.Append("\nPlayers: ").Append(round?.members.Count(member=>!member.left)??0);
  b.Append("\n\nWINS / FINDS");
  // Newlines in names become spaces so that each score stays on one board row.
  foreach(var score in World.propHuntScores.Where(score=>score.eventId==value.id).OrderByDescending(score=>score.wins).ThenByDescending(score=>score.catches).Take(6))
   b.Append('\n').Append(Limit(score.name.Replace("\n"," "),24)).Append("  ").Append(score.wins).Append(" / ").Append(score.catches);
  return b.ToString();
 }
 /// <summary>
 /// Sends one peer the full view of an event and its round, and then that peer's sword lease for
 /// the round.
 /// </summary>
 void SendPropHuntView(long peer,PropHuntEvent value,PropHuntRound round,bool open)
 {
  // Membership counts only if the peer's current identity still matches the stored player, so a
  // peer id reused by someone else reads as not joined.
  var member=round.members.Find(member=>member.peer==peer&&member.player==Identity(peer)&&!member.left);
  var rules=EffectivePropHuntSettings(value);
  string start=PropHuntStartProblem(peer,value,round);
  // Owners may start only with world.edit, and anyone only when PropHuntStartProblem returns "".
  // Spectating is offered only to non-members of a running round whose late-join rule is
  // "Spectate". Roster labels show "Watching" for spectators and "Ready" in Lobby or Countdown,
  // and otherwise Seeker, Found or Hider.
  var view=new PropHuntView{eventId=value.id,roundId=round.id,name=value.name,phase=round.phase,result=round.result,seconds=Math.Max(0,round.deadline-Now),joined=member!=null,seeker=member?.seeker==true,found=member?.found==true,admin=Owner(peer),canStart=start==""&&(!Owner(peer)||Can(peer,"world.edit")),startHint=start,players=round.members.Count(member=>!member.left),
   props=value.props.ToArray(),scoreboard=PropHuntLeaderboardText(value.id),seekerWeapons=rules.seekerWeapons,crossbowReloadSeconds=rules.crossbowReloadSeconds,crossbowRange=rules.crossbowRange,
   canChangeProp=PropHuntRules.CanChooseProp(rules,member,round.phase),initialPropChosen=member?.initialPropChosen==true,currentProp=member?.currentProp??"",propChangeCooldownSeconds=rules.propChangeCooldownSeconds,propChangeCooldownRemaining=PropHuntRules.PropChangeRemaining(member,rules.propChangeCooldownSeconds,Now),
   spectator=member?.spectator==true,canSpectate=member==null&&round.Running&&rules.lateJoin=="Spectate",minimumPlayers=rules.minimumPlayers,maximumPlayers=rules.maximumPlayers,
   rulesEnforced=value.useServerRules||p.HuntSetting<bool>("Enforce server defaults"),rules=PropHuntRuleText(rules),roster=string.Join("\n",round.members.Where(entry=>!entry.left).Select(entry=>Limit(entry.name,32)+" · "+(entry.spectator?"Watching":round.phase=="Lobby"||round.phase=="Countdown"?"Ready":entry.seeker?"Seeker":entry.found?"Found":"Hider")))};
  // The caller's open argument travels in the packet's flag field.
  p.Net.Reply(peer,new Packet{op="propHuntView",id=value.id,flag=open,json=Transport.Json(view,false)});
  SendPropHuntSwordLease(peer,round);
 }
 /// <summary>
 /// Same ordering as the board, but keeps ten entries and returns a fixed message when the event
 /// has no scores.
 /// </summary>
 string PropHuntLeaderboardText(string eventId)
 {
  var scores=World.propHuntScores.Where(value=>value.eventId==eventId).OrderByDescending(value=>value.wins)
   .ThenByDescending(value=>value.catches).Take(10).ToArray();
  if(scores.Length==0)return"No completed rounds yet. Someone has to be suspicious first.";
  return string.Join("\n",scores.Select(value=>Limit(value.name.Replace("\n"," "),32)+" · "+value.wins+" wins · "+value.catches+" finds"));
 }
 string PropHuntRuleText(PropHuntEvent value)
 {
  var b=new System.Text.StringBuilder();
  b.Append(value.seekers).Append(" seeker(s) · Hide ").Append(value.hideSeconds).Append("s · Hunt ").Append(value.huntSeconds).Append("s\n");
  // A whistle interval of zero or less is shown as "off".
  b.Append("Equipment: ").Append(value.seekerWeapons).Append(" · Whistles: ").Append(value.whistleSeconds<=0?"off":value.whistleSeconds+"s").Append('\n');
  b.Append("Prop changes: ").Append(value.propChanges).Append(" · Random change cooldown: ").Append(value.propChangeCooldownSeconds).Append("s\n");
  b.Append("Prop movement: ").Append(value.propMovementMultiplier.ToString("0.0")).Append("× · Boundary grace: ").Append(value.outsideGraceSeconds).Append("s\n");
  if(value.hideMinimap||value.hideMap)b.Append("Maps hidden during the round. ");
  if(value.noStamina)b.Append("No stamina cost inside the arena. ");
  b.Append("Stay in the arena. Leaving or dying forfeits your place.");
  return b.ToString();
 }
 /// <summary>
 /// Sends a refreshed view to every active member and to every peer whose viewer registration for
 /// this event has not expired. The HashSet keeps a peer who is both from getting two packets.
 /// </summary>
 void PublishPropHunt(PropHuntEvent value)
 {
  var round=PropHuntLobby(value);
  var watching=new HashSet<long>(round.members.Where(member=>!member.left).Select(member=>member.peer));
  foreach(var viewer in propHuntViewers.Where(viewer=>viewer.Value.eventId==value.id&&viewer.Value.expires>Now))watching.Add(viewer.Key);
  foreach(var viewer in watching)
  {
   // Peer 0 stands for the local player and gets a view only while one exists. Other peers must
   // still be in the connected set.
   if(viewer==0&&Player.m_localPlayer||viewer!=0&&connected.Contains(viewer))SendPropHuntView(viewer,value,round,false);
  }
  SyncPropHuntBoard(value);
  PublishPropHuntArenaRules();
 }
 /// <summary>
 /// Returns "propHunt:" plus the event id of the first playing round where the peer is an active,
 /// unfound hider, and "" otherwise.
 /// </summary>
 internal string CurrentPropHuntCostumeSource(long peer)
 {
  var round=propHuntRounds.Values.FirstOrDefault(round=>round.Playing&&round.members.Any(member=>member.peer==peer&&!member.left&&!member.seeker&&!member.found));
  return round==null?"":"propHunt:"+round.eventId;
 }
 /// <summary>
 /// Keeps one board object per event in step with its settings. It is skipped until the ZDO manager
 /// and scene exist, and it is removed when the board is hidden or the event is disabled.
 /// </summary>
 void SyncPropHuntBoard(PropHuntEvent value)
 {
  if(ZDOMan.instance==null||!ZNetScene.instance)return;
  if(!value.showBoard||!value.enabled){DestroyPropHuntBoard(value);return;}
  var existing=value.zdoId==0?null:ZDOMan.instance.GetZDO(new ZDOID(value.zdoUser,value.zdoId));
  // A stored ZDO is reused only if its prefab hash and its vw_propHunt tag both still match this
  // event. Otherwise the cached board is tried, and a new one is spawned last.
  if(existing==null||existing.GetPrefab()!="VW_PropHuntBoard".GetStableHashCode()||existing.GetString("vw_propHunt","")!=value.id)
  {
   propHuntBoards.TryGetValue(value.id,out existing);
   if(existing!=null&&!existing.IsValid())existing=null;
   if(existing==null)
   {
    var prefab=ZNetScene.instance.GetPrefab("VW_PropHuntBoard");
    if(!prefab)return;
    var spawned=UnityEngine.Object.Instantiate(prefab,Plugin.Unity(value.boardPosition),Quaternion.Euler(0,value.boardYaw,0));existing=spawned.GetComponent<ZNetView>().GetZDO();
    // If the spawned object has no ZDO, it is destroyed and the sync stops without recording an
    // id.
    if(existing==null){UnityEngine.Object.Destroy(spawned);return;}
    existing.Set("vw_propHunt",value.id);
   }
   // The event's stored ZDO id is updated and dirty is set so that the new id is saved.
   propHuntBoards[value.id]=existing;value.zdoUser=existing.m_uid.UserID;value.zdoId=existing.m_uid.ID;dirty=true;
  }
  propHuntRounds.TryGetValue(value.id,out var round);
  var text=PropHuntBoardText(value,round);
  var boardJson=Transport.Json(PropHuntBoardData.Create(EffectivePropHuntSettings(value),round,World.propHuntScores,Now),false);
  // The server takes ownership before writing, and writes only when the text or data changed, to
  // avoid needless network updates.
  if(existing.GetString("vw_propHuntText","")!=text||existing.GetString("vw_propHuntBoardData","")!=boardJson)
  {
   existing.SetOwner(ZNet.GetUID());
   existing.Set("vw_propHuntText",text);
   existing.Set("vw_propHuntBoardData",boardJson);
  }
  var boardPosition=Plugin.Unity(value.boardPosition);var boardRotation=Quaternion.Euler(0,value.boardYaw,0);
  // Moves are skipped within 0.01 units (0.0001 squared) and turns within 0.01 degrees.
  if((existing.GetPosition()-boardPosition).sqrMagnitude>0.0001f)existing.SetPosition(boardPosition);
  if(Quaternion.Angle(existing.GetRotation(),boardRotation)>0.01f)existing.SetRotation(boardRotation);
 }
 /// <summary>
 /// The cache entry is always dropped. The world object is destroyed only if its prefab and tag
 /// still identify this event's board, so a recycled id cannot remove an unrelated object.
 /// </summary>
 void DestroyPropHuntBoard(PropHuntEvent value)
 {
  propHuntBoards.Remove(value.id);
  // With no stored id or no ZDO manager, this returns before the ids are cleared.
  if(value.zdoId==0||ZDOMan.instance==null)return;
  var existing=ZDOMan.instance.GetZDO(new ZDOID(value.zdoUser,value.zdoId));
  if(existing!=null&&existing.GetPrefab()=="VW_PropHuntBoard".GetStableHashCode()&&existing.GetString("vw_propHunt","")==value.id)DestroyPortalObject(existing);
  value.zdoId=0;value.zdoUser=0;dirty=true;
 }
 void QueuePropHuntMembers(PropHuntEvent settings,PropHuntRound round,string phase,string graph)
 {
  // Left members and spectators are skipped.
  foreach(var member in round.members.Where(member=>!member.left&&!member.spectator))QueuePropHuntHook(settings,round,member,phase,graph);
 }
 void QueuePropHuntHook(PropHuntEvent settings,PropHuntRound round,PropHuntMember member,string phase,string graph)
 {
  // Does nothing for a missing graph, an unpublished graph, or when event graphs are turned off.
  if(member is null||member.spectator||string.IsNullOrEmpty(graph)||!p.HuntSetting<bool>("Allow event graphs")||!World.graphs.Any(value=>value.id==graph&&value.published))return;
  // The claim key round:player:phase lets each player fire each phase at most once per round.
  // Claims with a round's prefix are cleared when PropHuntLobby replaces that round or the event
  // is deleted.
  var key=round.id+":"+member.player+":"+phase;if(!propHuntHookClaims.Add(key))return;
  var entry=World.zones.Find(zone=>zone.id==settings.zone);
  // The origin is the event zone's position if the zone exists, else the board position. The
  // "cancel" and "cleanup" phases do not require an uncancelled round, so they still run after a
  // cancellation.
  QueueEventGraph(graph,member.player,member.peer,"propHunt:"+settings.id+":"+phase,entry?.position??settings.boardPosition,round,phase!="cancel"&&phase!="cleanup");
 }
 void QueueEventGraph(string graph,string player,long peer,string source,Vec origin,PropHuntRound round=null,bool requireUncancelled=false,CustomEventRound customRound=null)
 {
  // Custom event rounds are gated by their own setting instead of the prop hunt setting.
  if(string.IsNullOrEmpty(graph)||(customRound==null&&!p.HuntSetting<bool>("Allow event graphs")||customRound!=null&&!p.CustomEventGraphs.Value))return;
  // When the queue is at its configured limit, the job is dropped with a warning.
  if(eventGraphJobs.Count>=p.HuntSetting<int>("Queued graph limit")){p.LogWarning("Event graph queue is full. Check long-running event graphs.");return;}
  // Each job expires 60 seconds after it is queued.
  eventGraphJobs.Enqueue(new EventGraphJob{graph=graph,player=player,peer=peer,source=source,origin=origin,expires=Now+60,round=round,requireUncancelled=requireUncancelled,customRound=customRound});
 }
 void TickPropHuntHooks()
 {
  // The count is fixed before the loop, so jobs requeued during this call wait for the next tick.
  // People() is fetched only when there is work.
  int count=Math.Min(eventGraphJobs.Count,p.HuntSetting<int>("Graph starts per tick"));var people=count>0?People():null;
  for(int i=0;i<count;i++)
  {
   // Expired jobs and jobs whose graph setting is now off are dropped.
   var job=eventGraphJobs.Dequeue();if(Now>job.expires)continue;if(job.customRound==null&&!p.HuntSetting<bool>("Allow event graphs")||job.customRound!=null&&!p.CustomEventGraphs.Value)continue;
   if(job.requireUncancelled&&job.round?.phase=="Cancelled")continue;
   if(job.requireUncancelled&&job.customRound?.state=="Cancelled")continue;
   // The job starts only if the same peer is still present under the same identity and the graph
   // is still published.
   if(people.Any(person=>person.peer==job.peer&&person.identity==job.player)&&World.graphs.Any(graph=>graph.id==job.graph&&graph.published))
   {
    // Hitting the execution limit puts the job back at the end of the queue. Other
    // InvalidOperationExceptions are logged and the job is dropped.
    try{Engine.Start(job.graph,job.player,job.peer,job.source,job.origin);}catch(InvalidOperationException error){if(error.Message=="Graph execution limit reached.")eventGraphJobs.Enqueue(job);else p.LogWarning("Event graph: "+error.Message);}
   }
  }
 }
 PropHuntEvent PropHuntById(string id)
  =>World.propHunts.Find(value=>value.id==id)??throw new InvalidOperationException("This prop hunt no longer exists.");
 /// <summary>
 /// Returns the event's current round, creating a fresh lobby when none exists or when
 /// reopenFinished is set and the round's phase allows reopening.
 /// </summary>
 PropHuntRound PropHuntLobby(PropHuntEvent settings,bool reopenFinished=false)
 {
  if(!propHuntRounds.TryGetValue(settings.id,out var round)||reopenFinished&&PropHuntAccess.CanReopen(round.phase))
  {
   if(round!=null)propHuntHookClaims.RemoveWhere(key=>key.StartsWith(round.id+":",StringComparison.Ordinal));
   round=new PropHuntRound{eventId=settings.id};propHuntRounds[settings.id]=round;
  }
  return round;
 }
 /// <summary>
 /// Returns false for ops that do not start with "propHunt", leaving them to other handlers.
 /// Requests within 0.25 s of the peer's last accepted one are refused, and a refused request does
 /// not reset that timer.
 /// </summary>
 bool PropHuntRequest(long peer,Packet request)
 {
  if(request.op is null||!request.op.StartsWith("propHunt",StringComparison.Ordinal))return false;
  if(propHuntRequests.TryGetValue(peer,out var last)&&Now-last<.25)throw new InvalidOperationException("Wait a moment before trying that again.");
  propHuntRequests[peer]=Now;
  if(request.op=="propHuntArenaSave"){SavePropHuntArena(peer,request);return true;}
  if(request.op=="propHuntSave")
  {
   // Saving requires admin rights, a current revision, valid rules and a valid prefab for every
   // prop. New events are capped at 32, and rules cannot change while a round is running.
   DemandPropHuntAdmin(peer);CheckRevision(request);
   var settings=Transport.Parse<PropHuntEvent>(request.json);
   string problem=PropHuntRules.Check(settings,World);
   if(problem!="")throw new InvalidOperationException(problem);
   foreach(var propName in settings.props){problem=CostumeModel.CheckPrefab(CostumeModel.FindPrefab(propName));if(problem!="")throw new InvalidOperationException(problem);}
   var existing=World.propHunts.Find(value=>value.id==settings.id);
   if(existing==null&&World.propHunts.Count>=32)throw new InvalidOperationException("The prop hunt limit is 32 events.");
   if(propHuntRounds.TryGetValue(settings.id,out var running)&&running.Running)throw new InvalidOperationException("Stop the round before editing its rules.");
   // The board's ZDO id carries over from the previous version. The arena zone is kept only if the
   // zone id is unchanged, and is cleared otherwise.
   settings.zdoUser=existing?.zdoUser??0;settings.zdoId=(uint)(existing?.zdoId??0);settings.arenaZone=existing is not null&&existing.arenaZone==settings.zone?existing.arenaZone:"";
   var backup=Transport.Json(World,false);long backupGeneration=saveGeneration;
   try{World.propHunts.RemoveAll(value=>value.id==settings.id);World.propHunts.Add(settings);Changed(peer,"Save prop hunt",settings.name);}
   catch{if(saveGeneration==backupGeneration)World=Transport.Parse<WorldData>(backup);throw;}
   SyncPropHuntBoard(settings);return true;
  }
  // Closing only drops the viewer registration, so it works even for a deleted event.
  if(request.op=="propHuntClose"){propHuntViewers.Remove(peer);return true;}
  // Every remaining op needs an existing event, and may create its lobby round.
  var value=PropHuntById(request.id);var round=PropHuntLobby(value);var rules=EffectivePropHuntSettings(value);
  switch(request.op)
  {
   case"propHuntView":DemandNearPropHunt(peer,value);
    // The registration lasts PlayerTeleportLifetime seconds and decides whether PublishPropHunt
    // keeps sending this peer updates.
    propHuntViewers[peer]=(value.id,Now+PlayerTeleportLifetime);
    SendPropHuntView(peer,value,round,request.flag);break;
   // The lobby is looked up again because joining may have replaced the round.
   case"propHuntJoin":JoinPropHunt(peer,value);SendPropHuntView(peer,value,PropHuntLobby(value),false);break;
   case"propHuntLeave":LeavePropHunt(peer,round);SendPropHuntView(peer,value,round,false);break;
   // The target's character ZDOID comes from request.peer and request.number and must belong to
   // someone still present. A sword tag reaches 3.25 units.
   case"propHuntTag":
    if(!TryValidatePropHuntSword(peer,rules,round,request))throw new InvalidOperationException("Use the Pro Hunt Sword for your current round.");
    {var target=new ZDOID(request.peer,(uint)request.number);var targetPerson=People().Find(person=>CostumeCharacter(person.peer)==target)??throw new InvalidOperationException("That player is no longer here.");
     TagPropHunt(peer,value,round,targetPerson.peer,3.25f,false);break;}
   case"propHuntShot":
    if(TryValidatePropHuntCrossbow(peer,rules,round,request,out var crossbowTarget))TagPropHunt(peer,value,round,crossbowTarget,rules.crossbowRange+2,true);break;
   // Clears only the current round's per-member finds and leaves the saved leaderboard alone. The
   // action is logged with Record instead of Changed.
   case"propHuntResetRoundScores":
    DemandPropHuntAdmin(peer);
    if(round.Running)throw new InvalidOperationException("Finish or stop the round before clearing its finds.");
    foreach(var entry in round.members)entry.catches=0;Record(Identity(peer),"Clear prop hunt round scores",value.name,"","");PublishPropHunt(value);break;
   case"propHuntResetScores":
    DemandPropHuntAdmin(peer);CheckRevision(request);
    if(round.Running)throw new InvalidOperationException("Finish or stop the round before clearing the leaderboard.");
    // Only the score list is backed up, since that is all this action changes.
    var scoreBackup=Transport.Json(World.propHuntScores,false);long scoreGeneration=saveGeneration;
    try{foreach(var score in World.propHuntScores.Where(score=>score.eventId==value.id))PropHuntRules.ResetScore(score);Changed(peer,"Clear prop hunt leaderboard",value.name);}
    catch{if(saveGeneration==scoreGeneration)World.propHuntScores=Transport.Parse<List<PropHuntScore>>(scoreBackup);throw;}
    PublishPropHunt(value);break;
   case"propHuntStart":
    if(Owner(peer))Demand(peer,"world.edit");
    // A round id sent by the client must match the current lobby, which stops starting a round
    // that was replaced in the meantime.
    if(!string.IsNullOrEmpty(request.a)&&request.a!=round.id)throw new InvalidOperationException("The lobby changed. Open its scoreboard again.");
    {string problem=PropHuntStartProblem(peer,value,round);if(problem!="")throw new InvalidOperationException(problem);StartPropHunt(value,round);}break;
   case"propHuntReset":
    DemandPropHuntAdmin(peer);
    // Removing the round means the next access builds a fresh lobby.
    StopPropHunt(value,round,"Round stopped by an admin");propHuntRounds.Remove(value.id);PublishPropHunt(value);break;
   case"propHuntDelete":
    DemandPropHuntAdmin(peer);CheckRevision(request);
    // Deletion is refused while any authored graph has a prop hunt node referencing this event.
    if(AuthoredGraphs().Any(graph=>graph.nodes.Any(node=>PropHuntNode(node.kind)&&node.reference==value.id)))throw new InvalidOperationException("Remove this event's graph links before deleting it.");
    var deleteBackup=Transport.Json(World,false);long deleteGeneration=saveGeneration;
    try{World.propHunts.Remove(value);World.propHuntScores.RemoveAll(score=>score.eventId==value.id);Changed(peer,"Delete prop hunt",value.name);}
    catch{if(saveGeneration==deleteGeneration)World=Transport.Parse<WorldData>(deleteBackup);throw;}
    // In-memory state is torn down only after the deletion has been saved successfully.
    StopPropHunt(value,round,"Event removed");DestroyPropHuntBoard(value);propHuntRounds.Remove(value.id);propHuntRuleCache.Remove(value.id);propHuntHookClaims.RemoveWhere(key=>key.StartsWith(round.id+":",StringComparison.Ordinal));break;
   default:throw new InvalidOperationException("Unknown prop hunt action.");
  }
  return true;
 }
 /// <summary>
 /// Admin means owner plus the world.edit permission.
 /// </summary>
 void DemandPropHuntAdmin(long peer){if(!Owner(peer))throw new InvalidOperationException("Only admins can create, edit, reset or delete prop hunts here.");Demand(peer,"world.edit");}
 void DemandNearPropHunt(long peer,PropHuntEvent value){if(Owner(peer))return;var person=People().Find(person=>person.peer==peer);
  var zone=World.zones.Find(zone=>zone.id==value.zone);
  // Non-owners need an enabled event whose zone exists, and must be within 6 units of the board
  // (36 squared) or inside the zone.
  if(person==null||!value.enabled||zone is null||person.position.DistanceSquared(value.boardPosition)>36&&!zone.Contains(person.position))throw new InvalidOperationException("Move closer to the scoreboard.");}
}
