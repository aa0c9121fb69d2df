using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VariantWeaver.Core;
using UnityEngine;
using UnityEngine.UI;
using Key = UnityEngine.KeyCode;
using Path = System.IO.Path;
namespace VariantWeaver;
public sealed partial class AdminUI {
    List<CardField> BuildCardFields(Node n) {
      var fields=new List<CardField>(); var items=CardItems(); var family=NodeCatalog.Get(n.kind)?.Family;
      // A picked label ending in "(kind)" stores only the part inside the last parentheses. Other
      // text is stored as is. Only kinds in the same family are offered, so switching type cannot
      // change the family.
      if(family is "Condition Node" or "Action Node" or "Flow") Card("Type",()=>p.TypeLabel(n.kind),v=>n.kind=Regex.Match(v,@"\(([^)]+)\)$").Success?Regex.Match(v,@"\(([^)]+)\)$").Groups[1].Value:v,NodeCatalog.All.Where(def=>def.Family==family).Select(def=>(p.TypeLabel(def.Kind),def.Kind)));
      switch(n.kind){
        case "Dialogue": Area("NPC text",()=>n.message??"",v=>n.message=v,true,110); Number("Text speed %",()=>n.cooldown,v=>n.cooldown=v); break;
        case "Option": Area("Response",()=>n.message??string.Empty,v=>n.message=v,true,120); break;
        case "Comment": Area("Note",()=>n.message??"",v=>n.message=v,true,Mathf.Max(70,n.height-48)); break;
        case "Announce": case "Message": Area("Message",()=>n.message??"",v=>n.message=v,true,76); break;
        case "HasRole": Card("Rank",()=>n.roleId??"",v=>n.roleId=v,new[]{("Admin","Admin")}.Concat(p.View.world.roles.Select(r=>(r.Name,r.Id))).Distinct()); break;
        // The mode is stored in roleId, but the field shown next depends on n.number. When it is
        // 0, the node picks a target node in this graph, leaving out itself and comments.
        case "Bounce": Card("Mode",()=>n.roleId??"Bounce",v=>n.roleId=v,new[]{("Bounce","Bounce"),("Land","Land")}); if(n.number==0) Destination("Bounce to",graph!.nodes.Where(candidate=>candidate!=n&&candidate.kind!="Comment").Select(candidate=>($"{p.DisplayName(candidate)} ({candidate.kind})",candidate.id))); else Area("Land name",()=>n.keyScope??"",v=>n.keyScope=v.Trim(),false,28); break;
        case "GiveKit": case "ClaimQuestReward": Destination("Kit",p.View.world.kits.Select(k=>(k.Name,k.Id))); break;
        case "GrantCostume": case "HasCostume": Destination("Costume",p.View.costumeRewardTemplates.Select(c=>(c.Name,c.Id))); break;
        case "IsPropHuntSeeker": case "IsPropHuntJoined": case "JoinPropHunt": case "StopPropHunt": case "LeavePropHunt": case "StartPropHunt": case "IsPropHuntPhase": Destination("Prop hunt",p.View.world.propHunts.Select(g=>(g.Name,g.Id))); if(n.kind=="IsPropHuntPhase") Card("Phase",()=>n.roleId??"Hiding",v=>n.roleId=v,new[]{"Lobby","Countdown","Hiding","Hunting","Finished","Cancelled"}.Select(s=>(s,s)).ToArray(),false); break;
        case "WinEvent": case "IsEventPhase": case "LeaveEvent": case "StartEvent": case "IsEventJoined": case "JoinEvent": case "StopEvent": case "AdvanceEventPhase": case "FinishEvent":
          Destination("Custom event",p.View.world.customEvents.Select(e=>(e.Name,e.Id)));
          // Built-in phases come first, followed by the phases of the event currently chosen as
          // the target. With no matching event, only the built-in phases are offered.
          if(n.kind=="IsEventPhase"){ var definition=p.View.world.customEvents.Find(e=>e.Id==n.target); Card("Phase",()=>n.roleId??"Results",v=>n.roleId=v,new[]{"Lobby","Countdown","Results","Cancelled"}.Select(s=>(s,s)).Concat(definition?.phases.Select(phase=>(phase.Name,phase.Id))??Enumerable.Empty<(string,string)>()).ToArray(),false); }
          break;
        // The picker shows "Chest" for anything other than "Quest", but the branch below tests for
        // "Chest" exactly. An unset scope therefore shows the quest-key fields.
        case "HasKey": case "GiveKey": case "ConsumeKey": Card("For",()=>n.keyScope=="Quest"?"Quest":"Chest",v=>n.keyScope=v,new[]{("Chest","Chest"),("Quest","Quest")}); if(n.keyScope=="Chest") Destination("Chest",p.View.world.chests.Where(c=>c.ZoneId==zone!.Id).Select(c=>(c.Name,c.Id))); else { Card("Key type",()=>n.keyType??"Any",v=>n.keyType=v,WeaverKeys.Types.Select(t0=>(t0,t0))); Area("Quest key",()=>n.target??"",v=>n.target=v,false,28); } break;
        case "Teleport": Destination("Warp",p.View.world.warps.Select(w=>(w.Name,w.Id))); break;
        case "InGuild": Area("Guild name",()=>n.target??"",v=>n.target=v,false,28); break;
        case "SameGuild": Card("Online player",()=>n.target??"",v=>n.target=v,p.View.players.Select(person=>(person.Name,person.SteamId))); break;
        case "RemoveRank": case "GrantRank": Card("Rank",()=>n.roleId??"",v=>n.roleId=v,p.View.world.roles.Where(r=>!r.Everyone).Select(r=>(r.Name,r.Id))); break;
        case "SetCheckpoint": Area("Key",()=>n.target??"",v=>n.target=v,false,28); Area("Name",()=>n.keyScope??"",v=>n.keyScope=v,false,28); Card("Destination",()=>n.roleId??"",v=>n.roleId=v,new[]{("","This NPC / zone")}.Concat(p.View.world.warps.Select(w=>(w.Name,w.Id)))); break;
        case "HasCheckpoint": case "ClearCheckpoint": Area("Key · any if empty",()=>n.target??"",v=>n.target=v,false,28); break;
        case "CameraCue": Destination("Camera shot",p.View.world.cameraCues.Select(q=>(q.Name,q.Id))); break;
        case "PlayUrlAudio": Destination("Audio track",p.View.world.audioTracks.Select(t0=>(t0.Name,t0.Id))); Card("Continue",()=>n.roleId??"Started",v=>n.roleId=v,new[]{("Started","Continue immediately"),("Finished","Wait until finished")}); break;
        case "StopUrlAudio": Card("Stop scope",()=>n.roleId??"Source",v=>n.roleId=v,new[]{("Source","This zone / graph source"),("All","All scripted music for this player")}); break;
        case "GiveWalletFunds": case "TakeWalletFunds": case "HasWalletFunds": Area("Amount",()=>n.target??"",v=>n.target=v,false,28); break;
        case "IsSkillRange": case "SetSkillLevel": Destination("Skill",Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>().Where(t=>t!=Skills.SkillType.All&&t!=Skills.SkillType.None).Select(t=>(t.ToString(),t.ToString()))); Number(n.kind=="IsSkillRange"?"Minimum level":"Level",()=>n.number,v=>n.number=v); if(n.kind=="IsSkillRange") Number("Maximum level",()=>n.cooldown,v=>n.cooldown=v); break;
        case "SetPlayerSize": Number("Size ×",()=>n.number,v=>n.number=v); Card("Duration",()=>n.sizeDuration,v=>n.sizeDuration=v,new[]{("Permanent","Permanent"),("Zone","While inside zone")}); if(n.sizeDuration=="Zone") Destination("Zone",p.View.world.zones.Select(z=>(z.Name,z.Id))); break;
        case "IsPlayerSize": Card("Compare",()=>n.sizeDuration,v=>n.sizeDuration=v,new[]{("Equal","Equal to"),("AtLeast","At least"),("AtMost","At most")}); Number("Size ×",()=>n.number,v=>n.number=v); break;
        case "Spawn": Destination("Prefab",p.Catalog.Entries.Where(c=>c.Name!="Player").Select(c=>(c.Name,c.Name))); break;
        case "HandoffQuest": case "EnableNpc": Destination(n.kind=="HandoffQuest"?"Next NPC":"NPC",p.View.world.npcs.Select(q=>(p.DisplayName(q),q.Id))); break;
        case "EnableZone": case "SetZoneEnemyProtection": case "IsZoneEnemyProtectionEnabled": Destination("Zone",p.View.world.zones.Select(z=>(z.Name,z.Id))); break;
        case "ProtectChest": case "EnableChest": case "SetChestLocked": Destination("Chest",p.View.world.chests.Select(c=>(c.Name,c.Id))); break;
        case "DespawnEncounter": case "WaitSpawnerClear": case "TriggerSpawner": Destination("Spawner",p.View.world.spawners.Select(s=>(s.Name,s.Id))); break;
        case "Call": Destination("Graph",p.View.world.graphs.Select(g=>(g.Name,g.Id))); break;
      }
      if(new[]{"HasItem","GiveItem","TakeItem","Trade","HasRecipe"}.Contains(n.kind)) Destination(n.kind=="HasRecipe"?"Recipe item":"Item",items);
      if(n.kind=="Trade"){ Card("Payment",()=>n.roleId??"",v=>n.roleId=v,items,true); Area("Price",()=>n.keyScope??"",v=>n.keyScope=v,false,28); }
      if(new[]{"HasQuest","HasCompletedQuest","HasQuestTimer","QuestTimeRemaining","HasExpiredQuest","GiveQuest","CompleteQuest","RemoveQuest","HandoffQuest","QuestStage","HasQuestObjectives","AdvanceQuestStage","ClaimQuestReward","WaitSpawnerClear"}.Contains(n.kind)) Area("Quest key",()=>n.target??"",v=>n.target=v,false,28);
      if(n.kind=="GiveQuest"||n.kind=="HandoffQuest") Area("Quest name",()=>n.keyType??"",v=>n.keyType=v,false,28);
      // The stage is rounded to a whole number and clamped to 0 through QuestStages.Maximum.
      if(n.kind=="QuestStage") Number("Stage",()=>n.number,v=>n.number=Mathf.Max(0,Mathf.Min(QuestStages.Maximum,Mathf.Round((float)v))));
      if(n.kind=="GiveQuest") Area("Instructions",()=>n.message??"",v=>n.message=v,true,88);
      // Choosing a track item re-clamps the existing count, so a count from before stays valid.
      // Clearing the item leaves the count untouched.
      if(n.kind=="GiveQuest"){ Card("Track item",()=>QuestTargets.Has(n.roleId)?n.roleId:"",v=>{if(v=="") n.roleId="";
      else{ n.roleId=v; n.number=QuestTargets.Clamp(n.number);} },items,true); Number("Target count",()=>n.number>0?n.number:null,v=>n.number=QuestTargets.Clamp(v)); Card("Map destination",()=>n.sizeDuration,v=>n.sizeDuration=v,p.View.world.warps.Select(w=>(w.Name,w.Id)),true); Number("Timer · 0 off",()=>n.shopCost,v=>n.shopCost=QuestTimers.Clamp(v)); Card("Time unit",()=>n.shopStock.ToString(),v=>n.shopStock=Mathf.Clamp(int.TryParse(v,out var unit)?unit:0,0,QuestTimers.Units.Length-1),QuestTimers.Units.Select(v=>(v,v))); Card("On expiry",()=>n.shopMaxStock==1?"Reset":"Expire",v=>n.shopMaxStock=v=="Reset"?1:0,new[]{("Expire","Expire quest"),("Reset","Reset for repeat")}); }
      if(new[]{"SetVariable","AddVariable","CompareVariable","CompareNumber","CheckFlag","SetFlag"}.Contains(n.kind)) { Card("Scope",()=>n.roleId,v=>n.roleId=v,new[]{"Player","Entity","Global","Execution"}.Select(s=>(s,s))); Area(n.kind=="CheckFlag"||n.kind=="SetFlag"?"Flag name":"Name",()=>n.target??"",v=>n.target=v,false,28); }
      if(n.kind=="SetVariable"||n.kind=="CompareVariable") Area("Value",()=>n.keyType??"",v=>n.keyType=v,false,28);
      if(n.kind=="CompareNumber"||n.kind=="QuestTimeRemaining") Card("Compare",()=>n.keyType??VariableValues.Equal,v=>n.keyType=v,NumberComparison.Options,false);
      if(n.kind=="QuestTimeRemaining") Number("Seconds",()=>n.number,v=>n.number=Mathf.Max(0,Mathf.Round((float)v)));
      // Any value other than "Global" is stored as "Player".
      if(n.kind=="Cooldown") Card("Scope",()=>n.roleId=="Global"?"Global":"Player",v=>n.roleId=v=="Global"?"Global":"Player",new[]{("Player","Per player"),("Global","Shared")});
      // An empty roleId reads as True, so a new node defaults to true or enabled.
      if(new[]{"SetFlag","EnableNpc","EnableZone","SetZoneEnemyProtection","SetChestLocked","ProtectChest","EnableChest"}.Contains(n.kind)) Card(n.kind=="SetFlag"?"Value":n.kind=="SetChestLocked"?"Locked":n.kind=="ProtectChest"?"Protected":"Enabled",()=>string.IsNullOrEmpty(n.roleId)||n.roleId=="true"?"True":"False",v=>n.roleId=v,new[]{("True","True"),("False","False")});
      if(new[]{"HasItem","GiveItem","TakeItem","Trade","Spawn","AddVariable","CompareNumber","Cooldown","Delay","Repeat","HasFunds","GiveFunds","TakeFunds","WaitSpawnerClear"}.Contains(n.kind)) Number(n.kind=="Delay"||n.kind=="Cooldown"?"Seconds":n.kind=="WaitSpawnerClear"?"Timeout (s)":n.kind=="CompareNumber"||n.kind=="AddVariable"?"Value":"Amount",()=>n.number,v=>n.number=v);
      return fields;
    }
    /// <summary>
    /// Edits to the same field within 0.75 seconds share one undo step, so typing a word records
    /// one snapshot, not one per keystroke. Discrete edits and any switch to another node or field
    /// always record a new step, except "Type", which records none here. Edits to a node no longer
    /// in the current graph are dropped. Card layouts are cleared because a change can alter which
    /// fields a card shows.
    /// </summary>
    void EditCard(Node node,string field,Action change,bool discrete=false){ if(graph?.Find(node.id)!=node) return; var key=node.id+":"+field; if(field!="Type"&&(discrete||key!=lastCardEdit||p.Now-lastEdit>0.75)) Remember(); change(); cardLayouts.Clear(); lastCardEdit=key; lastEdit=p.Now; }
    void DrawCardFields(Node node,Rect rect) {
      // Each row takes its height plus a 6-unit gap, scaled by zoom. For example, three 28-high
      // rows at zoom 1 need 102.
      var total=CardFields(node).Sum(@field=>(@field.height+6)*zoom); var viewport=CardBodyViewport(rect);
      // Scrolling is only used when uniform node size is on and the rows overflow. Otherwise the
      // card grows to fit and the rows are drawn unscrolled.
      if(!p.UniformNodeSize.Value||total<=viewport.height) { DrawCardFieldRows(node,rect,Vector2.zero); return; }
      // This is taken before the scroll view runs, because the scroll view may consume the wheel
      // event and change its type.
      var overflow=Event.current.type==EventType.ScrollWheel&&viewport.Contains(Event.current.mousePosition);
      // Scroll offsets are kept per node id, so each card keeps its own position between frames.
      var translation=cardFieldScroll.TryGetValue(node.id,out var cached)?cached:Vector2.zero;
      var contentWidth=Mathf.Max(80,viewport.width-16);
      translation=GUI.BeginScrollView(viewport,translation,new Rect(0,0,contentWidth,total),false,true,GUIStyle.none,GUI.skin.verticalScrollbar);
      cardFieldScroll[node.id]=translation;
      // The rows are drawn in scroll-view coordinates, so the card rect is shifted back by the
      // body's offset from the card (10, 38) and widened to match. The viewport's screen position
      // minus the scroll offset goes along separately for code that needs screen positions.
      DrawCardFieldRows(node,new Rect(-12*zoom,-38*zoom,contentWidth+72*zoom,total),viewport.position-translation); GUI.EndScrollView();
      // A wheel event over an overflowing card body is always consumed, even when the list is
      // already at its end, so the canvas behind it does not also zoom or pan.
      if(overflow && Event.current.type!=EventType.Used) Event.current.Use();
    }
    /// <summary>
    /// The body starts below the 38-unit header and leaves 76 units on the right. Its height never
    /// drops below 50, even on very small cards.
    /// </summary>
    Rect CardBodyViewport(Rect rect) => new(rect.x+10*zoom,rect.y+38*zoom,rect.width-76*zoom,Mathf.Max(50,rect.height-50*zoom));
  }
