/*
 * Handles several server-side jobs of the graph host. It builds a filtered world snapshot so an
 * editor can preview a graph for one player, records which account each character belongs to for
 * inspection reports, and issues, checks and spends per-player keys through a round trip with the
 * client. It also steps NPC patrols and greetings. Key nodes store a pending entry keyed by run id
 * plus either a receipt or a query. KeyResult answers queries, and FinishKeyEffect settles
 * receipts once the client reports the effect. Patrol progress lives in patrolStates and is
 * mirrored onto each NPC's network object, so a fresh state can resume it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver;
public sealed partial class Server : IGraphHost, IGraphCooldownBypass {
 /// <summary>
 /// Both permissions are demanded before parsing. An invalid graph aborts with only its first
 /// validation problem as the message.
 /// </summary>
 void PreviewState(long peer,Packet packet){Demand(peer,"graphs.run");Demand(peer,"graphs.edit");
  var graph=Transport.Parse<Graph>(packet.json);var problems=Nodes.Validate(graph,p.Catalog.HasItem,p.Catalog.HasPrefab);
  if(problems.Count>0) throw new InvalidOperationException(problems[0]);
  var player=Identity(peer);var source=packet.a;
  // The requested source is kept only when it names a saved NPC or zone. Anything else falls back
  // to "preview", which also narrows the entity variables copied below.
  if(!World.npcs.Any(n=>n.id==source)&&!World.zones.Any(z=>z.id==source)) source="preview";
  // Most lists are shared with the live world, but per-player data is filtered: only this player's
  // costume unlocks, quests and non-Admin role assignments, variables keyed by player, "global:"
  // or the source entity, and claims under this player's or the global graph scope. For example,
  // player "abc" gets "abc:score" but not "xyz:score".
  var snapshot=new WorldData{
   graphs=World.graphs.ToList(),players=new List<PlayerRecord>{new(){identity=player,adminScale=SavedPlayerSize(player)}},npcs=World.npcs,zones=World.zones,
   spawners=World.spawners,chests=World.chests,warps=World.warps,kits=World.kits,cameraCues=World.cameraCues,audioTracks=World.audioTracks,
   costumeRewards=World.costumeRewards,costumeUnlocks=World.costumeUnlocks.Where(value=>value.player==player).ToList(),propHunts=World.propHunts,assignments=World.assignments.Where(value=>value.identity==player&&!value.role.Equals("Admin",StringComparison.OrdinalIgnoreCase)).ToList(),
   customEvents=World.customEvents,roles=World.roles,questProgress=World.questProgress.Where(q=>q.player==player).ToList(),quests=World.quests.Where(q=>q.player==player).ToList(),
   variables=World.variables.Where(v=>v.Key.StartsWith(player+":",StringComparison.Ordinal)||v.Key.StartsWith("global:",StringComparison.Ordinal)||v.Key.StartsWith("entity:"+source+":",StringComparison.Ordinal)).ToDictionary(v=>v.Key,v=>v.Value),
   claims=World.claims.Where(v=>v.Key.StartsWith("graph:"+player+":",StringComparison.Ordinal)||v.Key.StartsWith("graph:global:",StringComparison.Ordinal)).ToDictionary(v=>v.Key,v=>v.Value)};
  // The graph list is a ToList copy, so replacing the same-id graph with the edited, published one
  // leaves World.graphs untouched. Size zones are refreshed before the seed reads the player's
  // leases.
  graph.published=true;snapshot.graphs.RemoveAll(g=>g.id==graph.id);snapshot.graphs.Add(graph);RefreshPlayerSizeZones(true);
  // A player not found among People gets a default position. Only this player's issued keys go
  // into the seed.
  var joined=People().Find(person=>person.peer==peer);var seed=new PreviewSeed{world=snapshot,graph=graph.id,player=player,playerPosition=joined?.position??new Vec(),playerSizeZones=SizeSession(player)?.leases.Snapshot().ToList()??new(),source=source,now=Now,keys=World.issuedKeys.Where(k=>k.owner==player).ToList()};
  // Alive counts include only tracked ids whose objects still exist. For example, three spawned
  // ids with one destroyed gives 2.
  foreach(var spawner in World.spawners)if(encounterSpawns.TryGetValue("spawner:"+spawner.id,out var ids))seed.alive[spawner.id]=ids.Count(id=>ZDOMan.instance.GetZDO(id)!=null);
  // Echoing the request token lets the client match the reply.
  p.Net.Reply(peer,new Packet{op="previewState",json=Transport.Json(seed),token=packet.token});
 }
 /// <summary>
 /// Throttled to one scan per two seconds of Now.
 /// </summary>
 void RememberIdentities(){if(Now<nextIdentityScan)return;nextIdentityScan=Now+2;
  // The local player is recorded with its platform user id, or an empty string, which
  // RememberIdentity ignores.
  if(Player.m_localPlayer)RememberIdentity(Player.m_localPlayer.GetPlayerID(),Player.m_localPlayer.GetPlayerName(),Splatform.PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString()??"");
  // The player id comes from each ready non-server peer's character object, falling back to the
  // peer's id when the object is missing or yields 0. The socket host name serves as the account.
  foreach(var peer in ZNet.instance.GetPeers().Where(x=>x.IsReady()&&!x.m_server)){long character=ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID,0)??peer.m_playerID;if(character==0)character=peer.m_playerID;RememberIdentity(character,peer.m_playerName,peer.m_socket.GetHostName());}
 }
 /// <summary>
 /// A character already bound to a different canonical account is left unchanged, so the first
 /// account seen wins. New entries stop at 5000. Only a changed name or account marks the world
 /// dirty, with lengths limited to 100 and 128.
 /// </summary>
 void RememberIdentity(long character,string name,string account){
  if(character==0||string.IsNullOrWhiteSpace(account))return;account=CanonicalAccount(account);
  var saved=World.identities.Find(x=>x.character==character);if(saved is not null&&CanonicalAccount(saved.account)!=account)return;if(saved is null){if(World.identities.Count>=5000)return;saved=new PlayerIdentity{character=character};World.identities.Add(saved);}
  if(saved.name!=name||saved.account!=account){saved.name=Limit(name,100);saved.account=Limit(account,128);dirty=true;}
 }
 /// <summary>
 /// Strips a case-insensitive "Steam_" prefix, so "Steam_123" becomes "123". Null becomes "".
 /// </summary>
 static string CanonicalAccount(string account)=>(account??"").StartsWith("Steam_",StringComparison.OrdinalIgnoreCase)?account.Substring(6):account??"";
 /// <summary>
 /// Only a canonical id of 17 digits starting with 765 is labelled as a Steam ID. Any other
 /// non-empty value shows the raw account as a Platform ID, and empty or null shows unavailable.
 /// </summary>
 internal static string AccountLabel(string account){var id=CanonicalAccount(account);return id.Length==17&&id.All(char.IsDigit)&&id.StartsWith("765",StringComparison.Ordinal)?"Steam ID: "+id:!string.IsNullOrEmpty(id)?"Platform ID: "+account:"Steam ID: unavailable";}
 /// <summary>
 /// Identities are refreshed first so that peers who just joined resolve.
 /// </summary>
 string InspectReport(ZDO target){RememberIdentities();var prefab=ZNetScene.instance.GetPrefab(target.GetPrefab())?.name??"Unknown";var builder=new System.Text.StringBuilder();
  long character=target.GetLong(ZDOVars.s_playerID,0),creator=target.GetLong("creator",0);
  // A live peer whose character is this object overrides the saved identity. Otherwise the name
  // falls back to the saved name, then the object's name field, then "Unknown".
  if(prefab=="Player"){var identity=World.identities.Find(x=>x.character==character);var active=ZNet.instance.GetPeers().Find(x=>x.IsReady()&&x.m_characterID==target.m_uid);if(active!=null)identity=new(){name=active.m_playerName,account=active.m_socket.GetHostName()};builder.AppendLine("Player: "+(identity?.name??target.GetString(ZDOVars.s_playerName,"Unknown")));builder.AppendLine(AccountLabel(identity?.account));}
  // Creators never recorded show the fallback text and an unavailable account.
  if(creator!=0){var maker=World.identities.Find(x=>x.character==creator);builder.AppendLine("Built by: "+(maker?.name??"Unknown — creator has not joined since tracking began"));builder.AppendLine(AccountLabel(maker?.account));builder.AppendLine("Creator character ID: "+creator);}
  builder.AppendLine("Object: "+prefab);builder.AppendLine("Position: "+target.GetPosition());builder.AppendLine("Network ID: "+target.m_uid);
  // The encounter line appears only when set, and the trailing newline is trimmed.
  var encounter=target.GetString("vw_encounter","");if(encounter!="")builder.AppendLine("WeaverEditor encounter: "+encounter);return builder.ToString().TrimEnd();
 }
 (string type,string binding,string label) KeyTarget(Node node){
  // Quest-scoped nodes with a valid key type and a non-blank reference bind to "quest:"+reference.
  // Every other node must reference a saved chest whose key item maps to a key type, or it throws.
  if(node.keyScope=="Quest"&&WeaverKeys.Valid(node.key)&&!string.IsNullOrWhiteSpace(node.reference))return(node.key,"quest:"+node.reference,node.reference);
  var chest=World.chests.Find(c=>c.id==node.reference);var type=chest?.keyItem??"";type=WeaverKeys.FromPrefab(type);
  if(chest==null||type=="")throw new InvalidOperationException("Choose a saved chest that uses a WeaverEditor key.");return(type,"chest:"+chest.id,chest.name);
 }
 /// <summary>
 /// Refuses once outstanding keys reach GraveScanLimit. Otherwise it adds a key with a fresh token
 /// and saves immediately, so the key persists before the client is told.
 /// </summary>
 KeyIssue IssueKey(string owner,string type,string binding,string label){
  if(World.issuedKeys.Count>=GraveScanLimit)throw new InvalidOperationException("There are 2,000 unused WeaverEditor keys. Use existing keys before issuing more.");
  var key=new KeyIssue{token=Id.New(),type=type,binding=binding,owner=owner,label=label};World.issuedKeys.Add(key);dirty=true;Save();return key;
 }
 /// <summary>
 /// Removes only a key whose token matches and which WeaverKeys.Matches accepts for this peer's
 /// identity, type and binding, then saves at once.
 /// </summary>
 KeyIssue SpendKey(long peer,string type,string binding,string token){
  var key=World.issuedKeys.Find(k=>k.token==token&&WeaverKeys.Matches(k,Identity(peer),type,binding));if(key==null)throw new InvalidOperationException("You need an unused personal "+WeaverKeys.Name(type)+" issued for this chest or quest.");
  World.issuedKeys.Remove(key);dirty=true;Save();return key;
 }
 /// <summary>
 /// Success just forgets the receipt. On failure, a given key is withdrawn, and a spent key is
 /// restored unless its token is already present, so a repeated report adds no duplicate. Unknown
 /// ids are ignored.
 /// </summary>
 void FinishKeyEffect(string id,bool success){if(!keyReceipts.TryGetValue(id,out var receipt))return;keyReceipts.Remove(id);
  if(success)return;
  if(receipt.give)World.issuedKeys.RemoveAll(k=>k.token==receipt.key.token);
  else if(!World.issuedKeys.Any(k=>k.token==receipt.key.token))World.issuedKeys.Add(receipt.key);
  dirty=true;Save();
 }
 /// <summary>
 /// Returns false for non-key nodes so the caller can try other handlers. Runs without a player
 /// complete as failed.
 /// </summary>
 bool KeyAction(Run run,Node node){
  if(node.kind!="GiveKey"&&node.kind!="HasKey"&&node.kind!="ConsumeKey")return false;if(!run.HasPlayer){Engine.Complete(run.id,run.peer,false);return true;}
  // The pending entry expires at Now plus PlayerTeleportLifetime, and KeyResult ignores answers
  // after that.
  try{var target=KeyTarget(node);pending[run.id]=(run.peer,run.waiting,node.kind,Now+PlayerTeleportLifetime);
   // GiveKey saves the key first and records a give receipt, so a failed effect removes it. Other
   // kinds send the client the tokens of this player's matching keys and await KeyResult, with
   // ConsumeKey marking the query as spending.
   if(node.kind=="GiveKey"){var key=IssueKey(run.player,target.type,target.binding,target.label);keyReceipts[run.id]=(key,true);SendEffect(run.peer,new Packet{id=run.id,token=run.waiting,a="GiveWeaverKey",json=Transport.Json(key)});}
   else{keyQueries[run.id]=(run.peer,run.waiting,target.type,target.binding,node.kind=="ConsumeKey");var query=new KeyQuery{type=target.type,binding=target.binding,tokens=World.issuedKeys.Where(k=>WeaverKeys.Matches(k,run.player,target.type,target.binding)).Select(k=>k.token).ToArray()};SendEffect(run.peer,new Packet{id=run.id,token=run.waiting,a="QueryWeaverKey",json=Transport.Json(query)});}
  }catch(Exception exception){pending.Remove(run.id);keyQueries.Remove(run.id);Record(run.player,"Key",exception.Message);Engine.Complete(run.id,run.peer,false);}
  // Returns true even after a caught failure, because the node was handled.
  return true;
 }
 void KeyResult(long peer,Packet packet){
  // An answer is dropped unless its query exists, comes from the same peer and token, and is still
  // pending and unexpired. Removing the query makes a second answer ignored.
  if(!keyQueries.TryGetValue(packet.id,out var query)||query.peer!=peer||query.token!=packet.token||!pending.TryGetValue(packet.id,out var wait)||wait.expires<Now)return;keyQueries.Remove(packet.id);
  // The client's chosen token must still be an issued key matching this peer's identity, type and
  // binding.
  bool found=World.issuedKeys.Any(k=>k.token==packet.text&&WeaverKeys.Matches(k,Identity(peer),query.type,query.binding));
  // HasKey, or any missing key, completes immediately with the found flag.
  if(!found||!query.spend){pending.Remove(packet.id);Engine.Complete(packet.id,peer,found);return;}
  // Spending removes the key now and keeps a receipt, so FinishKeyEffect can restore it if the
  // client fails to use it.
  var spent=SpendKey(peer,query.type,query.binding,packet.text);keyReceipts[packet.id]=(spent,false);SendEffect(peer,new Packet{id=packet.id,token=packet.token,a="UseWeaverKey",json=Transport.Json(spent)});
 }
 /// <summary>
 /// KeyTarget throws when the chest is unknown or uses no key type.
 /// </summary>
 void GiveChestKey(long peer,string id){Demand(peer,"chests.edit");var target=KeyTarget(new Node{reference=id});var key=IssueKey(Identity(peer),target.type,target.binding,target.label);SendEffect(peer,new Packet{a="GiveWeaverKey",json=Transport.Json(key)},key:key,grant:true);}

 /// <summary>
 /// Prefers the live object position, falling back to the saved one.
 /// </summary>
 Vec NpcPosition(Npc npc)=>Plugin.Data(ZDOMan.instance.GetZDO(new ZDOID(npc.zdoUser,npc.zdoId))?.GetPosition()??Plugin.Unity(npc.position));
 /// <summary>
 /// Waypoints must be finite and within 500 units of the NPC's home position, and the greet radius
 /// must lie within 1–30.
 /// </summary>
 void ValidateRoutine(Npc npc){if(npc.patrol==null||npc.patrol.Count>32||npc.patrol.Any(v=>!v.Finite||v.DistanceSquared(npc.position)>500*500)||!float.IsFinite(npc.patrolSpeed)||npc.patrolSpeed<.25f||npc.patrolSpeed>6||!float.IsFinite(npc.patrolWait)||npc.patrolWait<0||npc.patrolWait>600||!float.IsFinite(npc.greetRadius)||npc.greetRadius<1||npc.greetRadius>30||!float.IsFinite(npc.greetCooldown)||npc.greetCooldown<5||npc.greetCooldown>3600||npc.greeting==null||npc.greeting.Length>500)throw new InvalidOperationException("NPC routines need up to 32 nearby points, speed 0.25–6, pause 0–600, and greeting cooldown 5–3600 seconds.");}
 void TickNpcRoutines(List<Person> people){
  // Drops states of NPCs that were deleted or disabled.
  foreach(var id in patrolStates.Keys.Where(id=>!World.npcs.Any(n=>n.id==id&&n.enabled)).ToArray())patrolStates.Remove(id);
  // Every PlayerTeleportLifetime seconds, greeting entries that expired over an hour ago are
  // purged.
  if(Now>=nextGreetingCleanup){nextGreetingCleanup=Now+PlayerTeleportLifetime;foreach(var entry in greetingTimes.Where(x=>x.Value+3600<Now).Select(x=>x.Key).ToArray())greetingTimes.Remove(entry);}
  // An NPC that is the source of an unfinished run does not patrol.
  var active=new HashSet<string>(Engine.Runs.Where(r=>!r.done).Select(r=>r.source));
  foreach(var npc in World.npcs.Where(n=>n.enabled)){var serverZdo=ZDOMan.instance.GetZDO(new ZDOID(npc.zdoUser,npc.zdoId));if(serverZdo==null)continue;
   var position=serverZdo.GetPosition();
   // With no patrol and no greeting, only the walk speed is zeroed.
   if(npc.patrol.Count==0&&npc.greeting==""){if(serverZdo.GetFloat("vw_walk",0)!=0)serverZdo.Set("vw_walk",0f);continue;}
   // Patrols and greetings happen only while someone is within 80 units.
   bool occupied=people.Any(person=>person.position.DistanceSquared(Plugin.Data(position))<80*80);float walk=0f;
   if(npc.patrol.Count>0){
    string config=serverZdo.GetString("vw_config","");
    // A new state resumes the saved point and wait only when the stored route string equals the
    // current one, with the point clamped to 0..Count. On a config change, a new route resets
    // progress, while a changed pause shifts an ongoing wait. For example, a wait ending at 100
    // becomes 110 when the pause goes from 10 to 20.
    if(!patrolStates.TryGetValue(npc.id,out var state)){var route=PatrolRoute(npc);bool saved=serverZdo.GetString("vw_patrolRoute","")==route;state=new(){config=config,route=route,last=Now,pause=npc.patrolWait,point=saved?Mathf.Clamp(serverZdo.GetInt("vw_patrolPoint",0),0,npc.patrol.Count):0,wait=saved?serverZdo.GetLong("vw_patrolUntil",0)/1000.0:0};patrolStates[npc.id]=state;}
    else if(state.config!=config){var route=PatrolRoute(npc);if(state.route!=route){state.point=0;state.wait=0;state.route=route;}else if(state.wait>Now&&state.pause!=npc.patrolWait)state.wait=Math.Max(0,state.wait-state.pause+npc.patrolWait);state.config=config;state.pause=npc.patrolWait;}
    // Capping elapsed at 0.5 s keeps a long stall from jumping the NPC; a 2 s gap moves it as if
    // only 0.5 s passed.
    float elapsed=(float)Math.Max(0,Math.Min(.5,Now-state.last));state.last=Now;
    if(occupied&&!active.Contains(npc.id)){var route=AdvancePatrol(npc,state,position,Now,elapsed,out var target,out bool moving);
     // The server takes ownership only when the position actually changes.
     if(route!=position){serverZdo.SetOwner(ZNet.GetUID());serverZdo.SetPosition(route);position=route;}
     if(serverZdo.GetVec3("vw_patrolTarget",Vector3.zero)!=target)serverZdo.Set("vw_patrolTarget",target);
     // Facing ignores height and skips near-zero directions.
     var direction=target-position;direction.y=0;if(moving){walk=npc.patrolSpeed;if(direction.sqrMagnitude>1e-6f)serverZdo.SetRotation(Quaternion.LookRotation(direction));}
    }
    // Only changed values are written, and the persisted route, point and wait let a fresh state
    // resume.
    if(serverZdo.GetString("vw_patrolRoute","")!=state.route)serverZdo.Set("vw_patrolRoute",state.route);if(serverZdo.GetInt("vw_patrolPoint",0)!=state.point)serverZdo.Set("vw_patrolPoint",state.point);
    // The wait is stored in milliseconds, so 12.3456 s becomes 12346.
    long remaining=(long)Math.Round(state.wait*1000);if(serverZdo.GetLong("vw_patrolUntil",0)!=remaining)serverZdo.Set("vw_patrolUntil",remaining);
   }
   if(serverZdo.GetFloat("vw_walk",0)!=walk)serverZdo.Set("vw_walk",walk);
   if(occupied&&npc.greeting!=""){
    // Each person inside greetRadius is greeted at most once per cooldown, per NPC and identity
    // pair.
    foreach(var person in people.Where(p=>p.position.DistanceSquared(Plugin.Data(position))<=npc.greetRadius*npc.greetRadius)){
     string key=npc.id+":"+person.identity;if(greetingTimes.TryGetValue(key,out double until)&&until>Now)continue;greetingTimes[key]=Now+npc.greetCooldown;this.p.Net.Reply(person.peer,new Packet{op="notice",text=npc.name+": "+npc.greeting,authoredText=true});
    }
   }
  }
 }
 /// <summary>
 /// Because the route key is the JSON of the home position and waypoints, editing either resets
 /// patrol progress.
 /// </summary>
 static string PatrolRoute(Npc npc)=>Transport.Json(new{npc.position,waypoints=npc.patrol});
}
