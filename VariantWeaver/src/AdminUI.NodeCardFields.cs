/*
 * Builds and draws the editable fields on a node card in the graph editor. BuildCardFields chooses
 * fields from the node's catalog family and its kind, and registers each one on a NodeCardScope
 * whose read/write delegates access the node's values. Option lists come from the current world
 * data, the view and the catalog. EditCard wraps each change: it ignores nodes no longer in the
 * graph, calls Remember except during rapid repeated edits of one field, and clears the cached
 * card layouts. DrawCardFields draws the rows directly, or in a per-node scroll view when uniform
 * node size is on and the rows overflow the card body.
 */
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
    /// <summary>
    /// Fields appear in the order they are added. The switch adds kind-specific fields, and the
    /// trailing if-chain then adds shared ones, so some kinds get fields from both. For example,
    /// Trade gets Item, Payment, Price and then Amount, HandoffQuest gets Next NPC and then Quest
    /// key, and SetFlag gets Scope, Flag name and then Value.
    /// </summary>
    List<CardField> BuildCardFields(Node n) {
      // The field reads and writes live on NodeCardScope (AdminUI.ExportRoutinesAndScopes.cs); options are (stored value, label).
      var s=new NodeCardScope{n=n,owner=this,family=NodeCatalog.Get(n.kind)?.Family,fields=new List<CardField>()}; var items=CardItems(); var w=p.View.world;
      // The Type choice lists only catalog kinds that pass InFamily. A kind with no catalog entry
      // has a null family and gets no Type field.
      if(s.family is "Condition Node" or "Action Node" or "Flow") s.AddChoice("Type",s.ReadKind,s.WriteKind,NodeCatalog.All.Where(s.InFamily).Select(d=>(d.Kind,d.Name)));
      switch(n.kind){
        case "Dialogue": s.AddText("NPC text",s.ReadText1,s.WriteText1,true,110); s.AddNumber("Text speed %",s.ReadTextSpeed,s.WriteTextSpeed); break;
        case "Option": s.AddText("Response",s.ReadText2,s.WriteText2,true,120); break;
        // The note box grows with the card: a node height of 200 gives 152, while a height of 100
        // is clamped up to 70.
        case "Comment": s.AddText("Note",s.ReadText3,s.WriteText3,true,Mathf.Max(70,n.height-48)); break;
        case "Announce": case "Message": s.AddText("Message",s.ReadText4,s.WriteText4,true,76); break;
        // Admin is always offered first. Distinct drops the duplicate tuple if the world also has
        // a role named Admin.
        case "HasRole": s.AddChoice("Rank",s.ReadText5,s.WriteText5,new[]{("Admin","Admin")}.Concat(w.roles.Select(r=>(r.name,r.name))).Distinct()); break;
        // Number 0 is a Bounce that jumps to a Land node of this graph; any other number is a Land node.
        case "Bounce": s.AddChoice("Mode",s.ReadLanding,s.WriteLanding,new[]{("Bounce","Bounce"),("Land","Land")}); if(n.number==0) s.AddReferenceChoice("Bounce to",graph.nodes.Where(s.IsLandingBounce).Select(x=>(x.id,string.IsNullOrEmpty(x.key)?x.id:x.key))); else s.AddText("Land name",s.ReadKey1,s.WriteKey1); break;
        case "GiveKit": case "ClaimQuestReward": s.AddReferenceChoice("Kit",w.kits.Select(k=>(k.id,k.name))); break;
        case "GrantCostume": case "HasCostume": s.AddReferenceChoice("Costume",p.View.costumeRewardTemplates.Select(c=>(c.id,c.name))); break;
        case "IsPropHuntSeeker": case "IsPropHuntJoined": case "JoinPropHunt": case "StopPropHunt": case "LeavePropHunt": case "StartPropHunt": case "IsPropHuntPhase": s.AddReferenceChoice("Prop hunt",w.propHunts.Select(g=>(g.id,g.name))); if(n.kind=="IsPropHuntPhase") s.AddChoice("Phase",s.ReadText6,s.WriteText6,new[]{"Lobby","Countdown","Hiding","Hunting","Finished","Cancelled"}.Select(v=>(v,v)).ToArray()); break;
        case "WinEvent": case "IsEventPhase": case "LeaveEvent": case "StartEvent": case "IsEventJoined": case "JoinEvent": case "StopEvent": case "AdvanceEventPhase": case "FinishEvent":
          s.AddReferenceChoice("Custom event",w.customEvents.Select(e=>(e.id,e.name)));
          // Built-in phases come first, followed by the phases of the event currently chosen.
          if(n.kind=="IsEventPhase"){ var definition=w.customEvents.Find(s.IsReferencedEvent); s.AddChoice("Phase",s.ReadPhase,s.WritePhase,new[]{"Lobby","Countdown","Results","Cancelled"}.Select(v=>(v,v)).Concat(definition?.phases.Select(phase=>(phase.id,phase.name))??Enumerable.Empty<(string,string)>()).ToArray()); }
          break;
        // The chest picker appears only when keyScope is exactly "Chest". Any other value,
        // including empty, shows the key type and quest key fields instead.
        case "HasKey": case "GiveKey": case "ConsumeKey": s.AddChoice("For",s.ReadKeyScope,s.WriteKeyScope,new[]{("Chest","Chest"),("Quest","Quest")}); if(n.keyScope=="Chest") s.AddReferenceChoice("Chest",w.chests.Select(c=>(c.id,c.name))); else { s.AddChoice("Key type",s.ReadKey2,s.WriteKey2,WeaverKeys.Types.Select(t=>(t,t))); s.AddText("Quest key",s.ReadReference1,s.WriteReference1); } break;
        case "Teleport": s.AddReferenceChoice("Warp",w.warps.Select(x=>(x.id,x.name))); break;
        case "InGuild": s.AddText("Guild name",s.ReadText7,s.WriteText7); break;
        case "SameGuild": s.AddChoice("Online player",s.ReadText8,s.WriteText8,p.View.players.Select(person=>(person.identity,person.name))); break;
        // Only ranks with no capabilities, other than Admin, can be granted or removed here.
        case "RemoveRank": case "GrantRank": s.AddChoice("Rank",s.ReadText9,s.WriteText9,w.roles.Where(r=>r.capabilities.Count==0&&r.name!="Admin").Select(r=>(r.name,r.name))); break;
        // The empty id stands for the NPC or zone running the graph, rather than a warp.
        case "SetCheckpoint": s.AddText("Key",s.ReadKey3,s.WriteKey3); s.AddText("Name",s.ReadText10,s.WriteText10); s.AddChoice("Destination",s.ReadReference2,s.WriteReference2,new[]{("","This NPC / zone")}.Concat(w.warps.Select(x=>(x.id,x.name)))); break;
        case "HasCheckpoint": case "ClearCheckpoint": s.AddText("Key · any if empty",s.ReadKey4,s.WriteKey4); break;
        case "CameraCue": s.AddReferenceChoice("Camera shot",w.cameraCues.Select(q=>(q.id,q.name))); break;
        case "PlayUrlAudio": s.AddReferenceChoice("Audio track",w.audioTracks.Select(t=>(t.id,t.name))); s.AddChoice("Continue",s.ReadAudioWait,s.WriteAudioWait,new[]{("Started","Continue immediately"),("Finished","Wait until finished")}); break;
        case "StopUrlAudio": s.AddChoice("Stop scope",s.ReadAudience,s.WriteAudience,new[]{("Source","This zone / graph source"),("All","All scripted music for this player")}); break;
        case "GiveWalletFunds": case "TakeWalletFunds": case "HasWalletFunds": s.AddText("Amount",s.ReadText11,s.WriteText11); break;
        // For IsSkillRange the upper bound is kept in timerSeconds.
        case "IsSkillRange": case "SetSkillLevel": s.AddReferenceChoice("Skill",Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>().Where(t=>t!=Skills.SkillType.All&&t!=Skills.SkillType.None).Select(t=>(t.ToString(),t.ToString()))); s.AddNumber(n.kind=="IsSkillRange"?"Minimum level":"Level",s.ReadNumber1,s.WriteNumber1); if(n.kind=="IsSkillRange") s.AddNumber("Maximum level",s.ReadTimerSeconds,s.WriteTimerSeconds); break;
        // The zone picker is shown only while sizeDuration reads "Zone", so the field set depends
        // on the value stored when the card is built.
        case "SetPlayerSize": s.AddNumber("Size ×",s.ReadNumber2,s.WriteNumber2); s.AddChoice("Duration",s.ReadSizeDuration,s.WriteSizeDuration,new[]{("Permanent","Permanent"),("Zone","While inside zone")}); if(n.sizeDuration=="Zone") s.AddReferenceChoice("Zone",w.zones.Select(z=>(z.id,z.name))); break;
        case "IsPlayerSize": s.AddChoice("Compare",s.ReadSizeComparison,s.WriteSizeComparison,new[]{("Equal","Equal to"),("AtLeast","At least"),("AtMost","At most")}); s.AddNumber("Size ×",s.ReadNumber3,s.WriteNumber3); break;
        // Catalog entries of kind Item and the entry with id Player are excluded from spawnable
        // prefabs.
        case "Spawn": s.AddReferenceChoice("Prefab",p.Catalog.Entries.Where(c=>c.kind!="Item"&&c.id!="Player").Select(c=>(c.id,c.name))); break;
        case "HandoffQuest": case "EnableNpc": s.AddReferenceChoice(n.kind=="HandoffQuest"?"Next NPC":"NPC",w.npcs.Select(q=>(q.id,q.name))); break;
        case "EnableZone": case "SetZoneEnemyProtection": case "IsZoneEnemyProtectionEnabled": s.AddReferenceChoice("Zone",w.zones.Select(z=>(z.id,z.name))); break;
        case "ProtectChest": case "EnableChest": case "SetChestLocked": s.AddReferenceChoice("Chest",w.chests.Select(c=>(c.id,c.name))); break;
        case "DespawnEncounter": case "WaitSpawnerClear": case "TriggerSpawner": s.AddReferenceChoice("Spawner",w.spawners.Select(x=>(x.id,x.name))); break;
        case "Call": s.AddReferenceChoice("Graph",w.graphs.Select(g=>(g.id,g.name))); break;
      }
      // All five kinds share one item reference field. Only its label changes, to "Recipe item"
      // for HasRecipe.
      if(new[]{"HasItem","GiveItem","TakeItem","Trade","HasRecipe"}.Contains(n.kind)) s.AddReferenceChoice(n.kind=="HasRecipe"?"Recipe item":"Item",items);
      if(n.kind=="Trade"){ s.AddChoice("Payment",s.ReadKey5,s.WriteKey5,items,true); s.AddText("Price",s.ReadText12,s.WriteText12); }
      if(new[]{"HasQuest","HasCompletedQuest","HasQuestTimer","QuestTimeRemaining","HasExpiredQuest","GiveQuest","CompleteQuest","RemoveQuest","HandoffQuest","QuestStage","HasQuestObjectives","AdvanceQuestStage","ClaimQuestReward"}.Contains(n.kind)) s.AddText("Quest key",s.ReadKey6,s.WriteKey6);
      if(n.kind=="GiveQuest") s.AddText("Quest name",s.ReadText13,s.WriteText13);
      if(n.kind=="QuestStage") s.AddNumber("Stage",s.ReadNumber4,s.WriteNumber4);
      if(n.kind=="GiveQuest"){ s.AddText("Instructions",s.ReadReference3,s.WriteReference3,true,88); s.AddChoice("Track item",s.ReadObjectiveItem,s.WriteObjectiveItem,items,true); s.AddNumber("Target count",s.ReadObjectiveCount,s.WriteObjectiveCount); s.AddChoice("Map destination",s.ReadDestination,s.WriteDestination,w.warps.Select(x=>(x.id,x.name)),true);
        s.AddNumber("Timer · 0 off",s.ReadTimerAmount,s.WriteTimerAmount); s.AddChoice("Time unit",s.ReadTimerUnit,s.WriteTimerUnit,QuestTimers.Units.Select(v=>(v,v))); s.AddChoice("On expiry",s.ReadTimerMode,s.WriteTimerMode,new[]{("Expire","Expire quest"),("Reset","Reset for repeat")}); }
      // Variable and flag kinds share ReadKey7/WriteKey7 for the name, and only the label differs
      // for the flag kinds.
      if(new[]{"SetVariable","AddVariable","CompareVariable","CompareNumber","CheckFlag","SetFlag"}.Contains(n.kind)) { s.AddChoice("Scope",s.ReadScope,s.WriteScope,new[]{"Player","Entity","Global","Execution"}.Select(v=>(v,v))); s.AddText(n.kind=="CheckFlag"||n.kind=="SetFlag"?"Flag name":"Name",s.ReadKey7,s.WriteKey7); }
      if(n.kind=="SetVariable"||n.kind=="CompareVariable") s.AddText("Value",s.ReadText14,s.WriteText14);
      if(n.kind=="CompareNumber"||n.kind=="QuestTimeRemaining") s.AddChoice("Compare",s.ReadText15,s.WriteText15,NumberComparison.Options.Select(o=>(o.Value,o.Label)));
      if(n.kind=="QuestTimeRemaining") s.AddNumber("Seconds",s.ReadNumber5,s.WriteNumber5);
      if(n.kind=="Cooldown") s.AddChoice("Scope",s.ReadVariableScope,s.WriteVariableScope,new[]{("Player","Per player"),("Global","Shared")});
      // These kinds share one True/False field through ReadFlag/WriteFlag. The label is Value for
      // SetFlag, Locked for SetChestLocked, Protected for ProtectChest, and Enabled for the rest.
      if(new[]{"SetFlag","EnableNpc","EnableZone","SetZoneEnemyProtection","SetChestLocked","ProtectChest","EnableChest"}.Contains(n.kind)) s.AddChoice(n.kind=="SetFlag"?"Value":n.kind=="SetChestLocked"?"Locked":n.kind=="ProtectChest"?"Protected":"Enabled",s.ReadFlag,s.WriteFlag,new[]{("True","True"),("False","False")});
      // These kinds share one number through ReadNumber6/WriteNumber6. The label is Seconds for
      // Delay and Cooldown, Timeout (s) for WaitSpawnerClear, Value for CompareNumber and
      // AddVariable, and Amount otherwise.
      if(new[]{"HasItem","GiveItem","TakeItem","Trade","Spawn","AddVariable","CompareNumber","Cooldown","Delay","Repeat","HasFunds","GiveFunds","TakeFunds","WaitSpawnerClear"}.Contains(n.kind)) s.AddNumber(n.kind=="Delay"||n.kind=="Cooldown"?"Seconds":n.kind=="WaitSpawnerClear"?"Timeout (s)":n.kind=="CompareNumber"||n.kind=="AddVariable"?"Value":"Amount",s.ReadNumber6,s.WriteNumber6);
      return s.fields;
    }
    /// <summary>
    /// Returns without changing anything if there is no graph or the node is no longer the one the
    /// graph holds under that id. Remember is skipped for Type, and otherwise runs when the edit is
    /// discrete, touches a different node:field key, or comes more than 0.75 after the last edit.
    /// Keystrokes in one text box less than 0.75 apart therefore share a single Remember call.
    /// </summary>
    void EditCard(Node node,string field,Action change,bool discrete=false){ if(graph?.Find(node.id)!=node) return; var key=node.id+":"+field; if(field!="Type"&&(discrete||key!=lastCardEdit||p.Now-lastEdit>0.75)) Remember(); change(); cardLayouts.Clear(); lastCardEdit=key; lastEdit=p.Now; }
    void DrawCardFields(Node node,Rect rect) {
      // Each row takes its height plus 6 of spacing, scaled by zoom. Three rows of height 20 at
      // zoom 1 give a total of 78.
      var total=CardFields(node).Sum(@field=>(@field.height+6)*zoom); var viewport=CardBodyViewport(rect);
      // Without uniform node size, or when everything fits, rows are drawn with no scrolling
      // offset.
      if(!p.UniformNodeSize.Value||total<=viewport.height) { DrawCardFieldRows(node,rect,Vector2.zero); return; }
      // Whether the wheel is over the card body is read before BeginScrollView, so the event can
      // still be consumed at the end even if the scroll view ignored it.
      var overflow=Event.current.type==EventType.ScrollWheel&&viewport.Contains(Event.current.mousePosition);
      // Scroll offsets are kept per node id, so each card keeps its own position between repaints.
      var translation=cardFieldScroll.TryGetValue(node.id,out var cached)?cached:Vector2.zero;
      // Sixteen units are left for the vertical scrollbar, with the content width never going
      // below 80.
      var contentWidth=Mathf.Max(80,viewport.width-16);
      translation=GUI.BeginScrollView(viewport,translation,new Rect(0,0,contentWidth,total),false,true,GUIStyle.none,GUI.skin.verticalScrollbar);
      cardFieldScroll[node.id]=translation;
      // The content rect starts at -38·zoom vertically, which offsets the viewport's 38·zoom top
      // inset. The third argument passes the viewport origin minus the current scroll offset.
      DrawCardFieldRows(node,new Rect(-12*zoom,-38*zoom,contentWidth+72*zoom,total),viewport.position-translation); GUI.EndScrollView();
      // A wheel event over the card that is still unused is consumed here, so it does not reach
      // later handlers.
      if(overflow && Event.current.type!=EventType.Used) Event.current.Use();
    }
    /// <summary>
    /// The card body is inset 10·zoom on the left and 38·zoom at the top, and is 76·zoom narrower
    /// and 50·zoom shorter than the card, with a height of at least 50. For example, a 300×200 card
    /// at (0,0) and zoom 1 gives (10,38,224,150).
    /// </summary>
    Rect CardBodyViewport(Rect rect) => new(rect.x+10*zoom,rect.y+38*zoom,rect.width-76*zoom,Mathf.Max(50,rect.height-50*zoom));
  }
