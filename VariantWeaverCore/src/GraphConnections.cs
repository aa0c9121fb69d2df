/*
 * Reads and edits node output wiring. Ordinary nodes have one or two ports, each a primary field
 * (next or otherwise) followed by an overflow list; Dialogue and Random nodes keep ordered choices
 * instead, migrated from the primary fields when the first branch is added.
 */
using System.Linq;
namespace VariantWeaver.Core;
public static class GraphConnections
{
  public const int MaxChoices=8;
  public static bool SharedOutput(Node node)=>node.kind=="Dialogue"||node.kind=="Random";
  /// <summary>
  /// Zero outputs for End, Comment and a Bounce with number 0; one for Dialogue and Random; two for
  /// condition-family nodes and the listed kinds; otherwise one.
  /// </summary>
  public static int OutputCount(Node n)=>n.kind=="End"||n.kind=="Comment"||(n.kind=="Bounce"&&n.number==0)?0:SharedOutput(n)?1:NodeCatalog.Get(n.kind)?.Family=="Condition Node"||new[]{"Repeat","Trade","TriggerSpawner","WaitSpawnerClear","GiveItem","TakeItem","Teleport","HandoffQuest","GiveFunds","TakeFunds","GiveKit","GiveQuest","CompleteQuest","AdvanceQuestStage","ClaimQuestReward","GiveKey","ConsumeKey","GrantRank","RemoveRank","SetCheckpoint","ClearCheckpoint","CameraCue","StopCamera","PlayUrlAudio","StopUrlAudio","SetSkillLevel","SetPlayerSize","GiveWalletFunds","TakeWalletFunds","GrantCostume","JoinPropHunt","LeavePropHunt","StartPropHunt","StopPropHunt","JoinEvent","LeaveEvent","StartEvent","AdvanceEventPhase","WinEvent","FinishEvent","StopEvent"}.Contains(n.kind)?2:1;
  /// <summary>
  /// On a shared node with choices the port selects one choice; otherwise port 0 yields next then
  /// nextLinks, and port 1 yields otherwise then falseLinks, even when the primary field is empty.
  /// </summary>
  public static System.Collections.Generic.IEnumerable<string> Targets(Node node,int port){if(SharedOutput(node)&&node.choices.Count>0){if(port<node.choices.Count)yield return node.choices[port].target;yield break;}yield return port==0?node.next:node.otherwise;foreach(var target in port==0?node.nextLinks:node.falseLinks)yield return target;}

  /// <summary>
  /// May include empty strings; null lists and null choices are skipped.
  /// </summary>
  public static System.Collections.Generic.IEnumerable<string> AllTargets(Node node)
    => new[] { node.next, node.otherwise }
        .Concat(node.nextLinks ?? new())
        .Concat(node.falseLinks ?? new())
        .Concat(node.choices?.Where(c => c != null).Select(c => c.target) ?? System.Linq.Enumerable.Empty<string>());

  public static string Connect(Node node,int port,string target){
    if(port<0||port>=OutputCount(node)||string.IsNullOrEmpty(target))return "Choose an available output and destination.";
    if(SharedOutput(node))return AddBranch(node,target);
    if(Targets(node,port).Contains(target))return "That node is already connected.";
    // The primary field plus 31 overflow links gives the 32-connection cap.
    var links=port==0?node.nextLinks:node.falseLinks;if(links.Count>=31)return "This output already has 32 connections.";
    // The primary field fills first; an empty return string means success.
    if(port==0&&string.IsNullOrEmpty(node.next))node.next=target;else if(port==1&&string.IsNullOrEmpty(node.otherwise))node.otherwise=target;else links.Add(target);return "";}

  public static void Disconnect(Node node,int port,string target){
    if(SharedOutput(node)){RemoveBranch(node,port);return;}
    var links=port==0?node.nextLinks:node.falseLinks;
    // Removing the primary target promotes the first overflow link into its place.
    if((port==0?node.next:node.otherwise)==target){var replacement=links.FirstOrDefault()??"";if(links.Count>0)links.RemoveAt(0);if(port==0)node.next=replacement;else node.otherwise=replacement;}
    else links.Remove(target);
  }

  /// <summary>
  /// Wraps each non-Continue Dialogue choice not already leading to an option, per
  /// DialogueOptions.FindOption, in a new Option node holding its text and old target; returns -1
  /// with no changes if the graph would pass 256 nodes.
  /// </summary>
  public static int ExpandDialogueOptions(Graph graph){var links=graph.nodes.Where(n=>n.kind=="Dialogue").SelectMany(n=>n.choices.Where(c=>DialogueOptions.FindOption(graph,c.target,out _)==null&&c.text!="Continue").Select(c=>(n,c))).ToList();
  // Each option goes 380 to the right of its dialogue and moves down 240 while any node lies
  // within 340 by 230 of it.
  if(graph.nodes.Count+links.Count>256)return -1;foreach(var link in links){var option=NodeCatalog.Create("Option");option.text=link.c.text;option.next=link.c.target;option.x=System.Math.Max(-99000,System.Math.Min(99000,link.n.x+380));option.y=System.Math.Max(-99000,System.Math.Min(39000,link.n.y));while(graph.nodes.Any(n=>System.Math.Abs(n.x-option.x)<340&&System.Math.Abs(n.y-option.y)<230))option.y+=240;graph.nodes.Add(option);link.c.target=option.id;}return links.Count;}
  public static string AddBranch(Node node,string target){if(!SharedOutput(node)||string.IsNullOrEmpty(target))return "Choose a destination node.";
    if(node.choices.Any(c=>c.target==target))return "That node is already connected.";
    // Existing multi-output nodes use the historical properties as ordered branches.
    if(node.choices.Count==0){if(node.next==target||(node.kind=="Random"&&node.otherwise==target))return "That node is already connected.";
      if(!string.IsNullOrEmpty(node.next))node.choices.Add(new Choice{text=node.kind=="Dialogue"?"Continue":"Path 1",target=node.next});
      if(node.kind=="Random"&&!string.IsNullOrEmpty(node.otherwise))node.choices.Add(new Choice{text="Path 2",target=node.otherwise});}
    var empty=node.choices.FirstOrDefault(c=>string.IsNullOrEmpty(c.target));
    if(empty!=null)empty.target=target;else{if(node.choices.Count>=MaxChoices)return "This node already has eight paths. Remove a connection first.";
      node.choices.Add(new Choice{text=node.kind=="Dialogue"?"Continue":"Path "+(node.choices.Count+1),target=target});}
    node.next="";node.otherwise="";return "";}
  /// <summary>
  /// Without choices only the port's primary field is cleared; removing the last choice clears both
  /// primary fields.
  /// </summary>
  public static void RemoveBranch(Node node,int port){if(!(SharedOutput(node)&&node.choices.Count>0)){switch(port){case 0:node.next="";break;case 1:node.otherwise="";break;}return;}
    if(port>=0&&port<node.choices.Count)node.choices.RemoveAt(port);if(node.choices.Count==0){node.next="";node.otherwise="";}}
}
