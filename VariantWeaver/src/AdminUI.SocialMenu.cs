/*
 * This partial AdminUI draws IMGUI panels for scene-workshop editing (audio diagnostics, number
 * steppers, camera point fields) and the player's community menu, and it applies server packets to
 * that UI state. Each social request goes through SendSocial. SendSocial stamps a fresh token and
 * sets socialWaiting, so only one request is in flight at a time. ReceiveSocial stores incoming
 * views, but it ends the wait only for a reply carrying the current token. DrawSocialMenu runs
 * every frame: it re-browses after settings change, gives up on a stalled request and routes to a
 * page drawer or a pending confirmation.
 */
namespace VariantWeaver{using BepInEx;using HarmonyLib;using System;using System.Linq;using System.Collections;using System.Collections.Generic;using UnityEngine.UI;using UnityEngine;using System.Reflection;using System.IO;using System.Net.WebSockets;using System.Text;using System.Threading;using System.Threading.Tasks;using System.Runtime.InteropServices;using Random=UnityEngine.Random; using VariantWeaver.Core;
public sealed partial class AdminUI{
/// <summary>
/// The track status line appears only while sceneTrack is set. Clearing the decoded cache sits
/// behind a confirm button, while clearing timings acts at once.
/// </summary>
void DrawAudioDiagnostics(){
 BeginPanel();GUILayout.Label("Audio status & startup diagnostics",heading);
 GUILayout.Label(SceneClient.FocusDescription,small);
 if(sceneTrack!=null)GUILayout.Label(SceneClient.StatusFor(sceneTrack),small);
 GUILayout.Label("Compare first play with a second cached play. Timings separate transfer, disk write and clip decoding; the longest observed frame is not a full Unity profiler measurement.",small);
 audioDiagnosticsScroll=GUILayout.BeginScrollView(audioDiagnosticsScroll,GUILayout.Height(150));
 GUILayout.TextArea(SceneClient.DiagnosticsText,GUILayout.ExpandHeight(true));GUILayout.EndScrollView();
 GUILayout.BeginHorizontal();WorkshopButton("Clear timings",SceneClient.ClearDiagnostics);
 WorkshopConfirm("Clear decoded audio cache and stop scripted music",()=>SceneClient.ClearAudioCache(p));GUILayout.EndHorizontal();EndPanel();
}
/// <summary>
/// A null name is searched as an empty string. WorkshopAction catches every exception from the
/// action and shows its message as status, so a failing edit does not escape the GUI pass.
/// </summary>
bool SceneMatches(string name)=>(name??"").IndexOf(sceneSearch,StringComparison.OrdinalIgnoreCase)>=0;void WorkshopAction(Action action){try{action();}catch(Exception e){p.Status=e.Message;}}
/// <summary>
/// The width is capped at MenuContentWidth, and the minimum height grows as the label wraps at that
/// width.
/// </summary>
void WorkshopButton(string label,Action action){float width=Mathf.Min(MenuContentWidth,TextButtonWidth(label,110));if(GUILayout.Button(label,GUILayout.Width(width),GUILayout.MinHeight(TextButtonHeight(label,width,34))))WorkshopAction(action);}
void WorkshopConfirm(string label,Action action)=>ConfirmButton(label,()=>WorkshopAction(action));
/// <summary>
/// The typed value is read first and the minus button applied to it. The slider's result replaces
/// the number only when it differs from the clamped value, so an unmoved slider keeps what was
/// typed. The result is always clamped. Example with range 20–110: a typed 200 shows the slider at
/// 110, stays 200, and then returns 110.
/// </summary>
float SliderNumber(string label,float value,float minimum,float maximum,float step=.1f){
 float number=Number(label,value);GUILayout.BeginHorizontal();if(GUILayout.Button("−",iconButtonStyle,GUILayout.Width(30),GUILayout.MinHeight(30)))number-=step;
 float safe=Mathf.Clamp(number,minimum,maximum),changed=GUILayout.HorizontalSlider(safe,minimum,maximum);if(!Mathf.Approximately(safe,changed))number=changed;
 if(GUILayout.Button("+",iconButtonStyle,GUILayout.Width(30),GUILayout.MinHeight(30)))number+=step;GUILayout.EndHorizontal();return Mathf.Clamp(number,minimum,maximum);
}
/// <summary>
/// Unlike SliderNumber, this stepper has no bounds, so the value can grow or shrink without limit.
/// </summary>
float StepNumber(string label,float value,float step=1){GUILayout.BeginHorizontal();value=Number(label,value);
 if(GUILayout.Button("−",iconButtonStyle,GUILayout.Width(28),GUILayout.MinHeight(28)))value-=step;
 if(GUILayout.Button("+",iconButtonStyle,GUILayout.Width(28),GUILayout.MinHeight(28)))value+=step;GUILayout.EndHorizontal();return value;}
/// <summary>
/// The edited value is returned, and callers assign it back as CameraPointFields does.
/// </summary>
Vec StepVector(string label,Vec value,float step=.25f){GUILayout.Label(label,small);value.x=StepNumber("X",value.x,step);value.y=StepNumber("Y",value.y,step);value.z=StepNumber("Z",value.z,step);return value;}
/// <summary>
/// Rotation moves in steps of 5, and field of view is kept within 20–110.
/// </summary>
void CameraPointFields(CameraPoint point,bool timing){point.label=Field("Label",point.label);point.position=StepVector("Position in the world",point.position);
 point.rotation.x=StepNumber("Look up/down",point.rotation.x,5);point.rotation.y=StepNumber("Turn left/right",point.rotation.y,5);point.rotation.z=StepNumber("Roll / tilt",point.rotation.z,5);point.fov=SliderNumber("Field of view",point.fov,20,110,1);
 // The transition string maps to a tab index. Any unrecognised string shows as Smooth and is
 // written back as "Smooth" on the same pass.
 if(!timing)return;GUILayout.Label("Move into this camera",small);int mode=point.transition=="Cut"?0:point.transition=="Linear"?1:2;mode=EqualColumnTabs(mode,new[]{"Cut","Linear","Smooth"},3,36f);point.transition=mode==0?"Cut":mode==1?"Linear":"Smooth";
 // Travel time is edited only for Linear and Smooth moves, and a Cut keeps its stored
 // travelSeconds.
 if(point.transition!="Cut")point.travelSeconds=SliderNumber("Travel seconds",point.travelSeconds,0,20,.25f);
 point.holdSeconds=SliderNumber("Hold seconds",point.holdSeconds,0,30,.25f);
 GUILayout.Label("The first camera starts immediately. Later cameras use their own incoming travel and hold.",small);
}
/// <summary>
/// A created scene setup opens its graph right away. For a group update, the draft is refreshed
/// from a copy of the world's group. If that group is gone, a draft with the same id is dropped.
/// </summary>
internal void ReceiveSceneWorkshop(Packet packet){if(packet.op=="sceneSetupCreated"){OpenGraph(packet.id);p.SetStatus(packet.text,packet.textPresented||packet.authoredText);return;}
 if(packet.op!="objectGroupCreated")return;var group=p.View.world.objectGroups.Find(x=>x.id==packet.id);if(group!=null)groupDraft=Copy(group);else if(groupDraft?.id==packet.id)groupDraft=null;
 // After a group move, the camera cue, prop and world selection are cleared when they are members
 // of the moved group. Clearing the cue also resets the point index to -1.
 if(packet.a=="objectGroupMove"&&group!=null){if(sceneCue!=null&&group.members.Any(x=>x.kind=="Camera"&&x.id==sceneCue.id)){sceneCue=null;scenePointIndex=-1;}if(decoration!=null&&group.members.Any(x=>x.kind=="Prop"&&x.id==decoration.id))decoration=null;if(worldSelectionTarget!=null&&group.members.Any(x=>x.Key==worldSelectionTarget.Key))worldSelectionTarget=null;}
 p.SetStatus(packet.text,packet.textPresented||packet.authoredText);}
void ResetWorkshopUI(){EndWorldSelection(false);ResetMediaUI();groupDraft=null;setupPlan=null;worldSelection.Clear();timelineDrag=-1;}
/// <summary>
/// Unnamed camera points are labelled by their 1-based position, so the third point reads "Camera
/// 3". A cue or point that cannot be found yields "Missing camera".
/// </summary>
string ObjectLabel(WorldObjectRef item){if(item.kind=="Prop"){var prop=p.View.world.decorations.Find(x=>x.id==item.id);return prop!=null?prop.kind+" · "+prop.name:"Missing prop";}var cue=p.View.world.cameraCues.Find(x=>x.id==item.id);int index=cue!=null?cue.points.FindIndex(x=>x.id==item.pointId):-1;if(index<0)return"Missing camera";string label=cue.points[index].label;return cue.name+" · "+(string.IsNullOrWhiteSpace(label)?"Camera "+(index+1):label);}
/// <summary>
/// A shot counts as locked when any locked group lists its cue as a Camera member.
/// </summary>
bool ShotLocked(CameraCue cue)=>cue!=null&&p.View.world.objectGroups.Any(g=>g.locked&&g.members.Any(m=>m.kind=="Camera"&&m.id==cue.id));
/// <summary>
/// The lookup passes a reference with only the id set. A prop with no group reads as unlocked.
/// </summary>
bool PropLocked(WorldDecoration prop)=>prop!=null&&WorldGroups.GroupFor(p.View.world,new WorldObjectRef{id=prop.id})?.locked==true;
/// <summary>
/// Validation runs before the menu closes, so a rejected cue leaves the menu open with its
/// exception message. The index picks the starting point, and pause is sent as the packet flag.
/// </summary>
void PreviewSceneCamera(CameraCue cue,int index=0,bool pause=false){if(cue==null||cue.points.Count==0)throw new InvalidOperationException("Place at least one camera first.");SceneRules.ValidateCamera(cue);Open=false;
 p.Net.Request(new Packet{op="previewCameraCue",id=cue.id,json=Transport.Json(cue),number=index,flag=pause});}

/// <summary>
/// New server values are copied into the cached social and trade views so the open page reflects
/// them at once. The refresh flags make the next draw fetch fresh data.
/// </summary>
internal void ServerConfigurationUpdated(ISet<string> sections){
 if(sections.Contains("Player menu visibility"))RefreshPlayerMenuVisibility();
 if(sections.Contains("Community")||sections.Contains("Personal travel")||sections.Contains("Integrations")){
  socialSettingsRefresh=true;
  if(social!=null){social.clansEnabled=p.ClansEnabled.Value;social.homesEnabled=p.HomesEnabled.Value;social.homesRequireOwnedWard=p.HomesRequireOwnedWard.Value;social.checkpointsEnabled=p.CheckpointsEnabled.Value;social.homesLimit=p.HomesPerPlayer.Value;social.clanLimit=p.ClanMembersLimit.Value;}
 }
 if(sections.Contains("Economy"))walletSettingsRefresh=true;
 if(sections.Contains("Economy")||sections.Contains("Player trading")){tradeSettingsRefresh=true;if(tradeView!=null){tradeView.enabled=p.DirectTradeEnabled.Value;tradeView.economyEnabled=p.EconomyEnabled.Value;}}
}
/// <summary>
/// Every social field returns to its idle state, including the wait flag, so a later request is not
/// blocked by one that never answered.
/// </summary>
void ResetSocialUI(){CheckpointRespawn.Reset();ResetTradeUI();social=null;socialWaiting=false;socialToken=socialMessage=socialPicker=socialPickerSearch="";socialConfirmation=null;socialClanSelection=socialPlayerSelection=socialRankSelection="";socialScroll=Vector2.zero;socialSettingsRefresh=false;}
/// <summary>
/// A parsed view replaces social even when its token is stale, but only a matching token ends the
/// wait and clears "Refreshing…". A parse failure ends the wait whatever the token. Status replies
/// with an empty token are always shown, while those with another request's token are ignored.
/// </summary>
public void ReceiveSocial(Packet packet){
 if(packet.op=="socialView")
  try{var view=Transport.Parse<SocialView>(packet.json);
   if(view==null)throw new InvalidOperationException("The community list could not be read.");social=view;
   if(packet.token==socialToken){socialWaiting=false;if(socialMessage=="Refreshing…")socialMessage="";}
  }catch(Exception ex){socialWaiting=false;socialMessage=ex.Message;}
 else if(packet.op=="socialStatus"){if(packet.token!=""&&packet.token!=socialToken)return;socialMessage=packet.text;p.SetStatus(packet.text,packet.textPresented||packet.authoredText);if(packet.token==socialToken)socialWaiting=false;}
}
/// <summary>
/// A request made while another is pending is silently dropped. When refreshOnly is set, an open
/// picker and pending confirmation survive, which lets the settings refresh avoid disturbing a
/// half-made choice.
/// </summary>
void SendSocial(Packet packet,bool refreshOnly=false){if(socialWaiting)return;packet.op="social";packet.token=Id.New();socialToken=packet.token;socialWaiting=true;socialRequestAt=p.Now;if(!refreshOnly){socialPicker="";socialConfirmation=null;}socialMessage=packet.a=="browse"?"Refreshing…":"Saving…";p.Net.Request(packet);}
/// <summary>
/// Page index 5 is the player menu's community page. Admins also land on the Community hub tab.
/// </summary>
public void OpenSocialMenu(string page="Clans"){OpenPlayerMenu(false);SelectSocialPage(page);playerPage=5;if(HasAdminMenu)tab="Community hub";if(!socialWaiting)SendSocial(new Packet{a="browse"});}
public bool HandleSocialCommand(string text){
 // Only the first word is lower-cased, and the rest keeps its case. Example: "/home  Lake House"
 // gives "/home" and the trimmed "Lake House".
 string command=text.Split(new[]{' '},2)[0].ToLowerInvariant();string rest=text.Length>command.Length?text.Substring(command.Length).Trim():"";
 switch(command){
  case "/clan":OpenSocialMenu("Clans");return true;
  case "/home":if(rest=="")OpenSocialMenu("Homes");else SendSocial(new Packet{a="homeVisit",text=rest});return true;
  // A bare /sethome saves under the name "Home".
  case "/sethome":SendSocial(new Packet{a="homeSave",text=rest==""?"Home":rest});return true;
  case "/delhome":if(rest=="")OpenSocialMenu("Homes");else SendSocial(new Packet{a="homeRemove",text=rest});return true;
  case "/checkpoint":OpenSocialMenu("Checkpoint");return true;
  case "/ranks":OpenSocialMenu("Ranks");return true;
  case "/trade":OpenSocialMenu("Trade");return true;case "/wallet":OpenSocialMenu("Wallet");return true;
  // With no name the travel page opens, as /home does for Homes.
  case "/warp":WarpAccess.TryCommand(text,out var destination);if(destination=="")OpenPlayerMenu(false);else p.Net.Request(new Packet{op="warp",a="name",text=destination});return true;
  case "/return":p.Net.Request(new Packet{op="weaverReturn"});return true;
  // Unknown commands return false so the caller can handle the text elsewhere.
  case "/tp":p.Net.Request(new Packet{op="teleportPlayer",a="name",text=rest});return true;default:return false;
 }
}
static string SocialPageDescription(string page){switch(page){case"Clans":return"Your clan, invitations and guild membership.";case"Homes":return"Save a home and return when you need it.";case"Checkpoint":return"Your saved checkpoint and return after death.";case"Ranks":return"Earned ranks and progress towards the next one.";case"Trade":return"Exchange items or wallet funds with another player.";case"Wallet":return"Your balance, deposits and withdrawals.";case"Events":return"Join a server event and see when the next round starts.";default:return"Choose a community section.";}}
/// <summary>
/// A page name not in SocialPages falls back to Clans, and any open picker, confirmation and scroll
/// position are reset.
/// </summary>
void SelectSocialPage(string page){socialPage=SocialPages.Contains(page)?page:"Clans";socialPicker="";socialConfirmation=null;socialScroll=Vector2.zero;}
/// <summary>
/// A hidden current page gives index -1, so the first tab is drawn selected. Any non-negative
/// result then differs from -1 and switches to a visible page.
/// </summary>
void DrawSocialNavigation(){var pages=VisibleSocialPages();if(pages.Length==0)return;int current=Array.IndexOf(pages,socialPage);int selected=EqualColumnTabs(Math.Max(0,current),pages,4,36f);if(selected!=current){SelectSocialPage(pages[selected]);GUI.FocusControl(null);}}
void DrawSocialMenu(bool scrollContent=false){
 // The refresh after a settings change uses refreshOnly, so it leaves the user's open picker or
 // confirmation in place.
 if(socialSettingsRefresh&&!socialWaiting){socialSettingsRefresh=false;SendSocial(new Packet{a="browse"},true);}
 RefreshPlayerMenuVisibility();if(VisibleSocialPages().Length==0){GUILayout.Label("Community pages are hidden in the player menu on this server.",small);return;}
 if(social==null&&!socialWaiting)SendSocial(new Packet{a="browse"});
 // A request still unanswered once p.Now has moved more than 35 past its send time is abandoned,
 // so the page does not stay disabled.
 if(socialWaiting&&p.Now-socialRequestAt>35d){socialWaiting=false;socialMessage="No reply yet. Refresh before trying again.";}
 // The header and Refresh button are skipped in the player menu for the Trade and Wallet pages.
 var enabled=GUI.enabled;if(!ShowingPlayerMenu||(socialPage!="Trade"&&socialPage!="Wallet")){GUILayout.BeginHorizontal();GUILayout.Label(ShowingPlayerMenu?socialPage:"Community",heading);GUILayout.FlexibleSpace();
 GUI.enabled=enabled&&!socialWaiting;
 if(GUILayout.Button("Refresh",GUILayout.Width(TextButtonWidth("Refresh",80)),GUILayout.MinHeight(32)))SendSocial(new Packet{a="browse"});GUI.enabled=enabled;GUILayout.EndHorizontal();}
 DrawSocialNavigation();
 GUILayout.Label(SocialPageDescription(socialPage),small,GUILayout.MinHeight(26));
 GUILayout.Space(6);if(socialMessage!="")GUILayout.Label(socialMessage,small,GUILayout.MinHeight(30));
 // Nothing below the message shows until a first view has arrived.
 if(social==null)return;if(scrollContent)socialScroll=GUILayout.BeginScrollView(socialScroll,GUILayout.ExpandHeight(true));
 GUI.enabled=enabled&&!socialWaiting;
 // A pending confirmation replaces the page content. Confirm sends the stored packet, and that
 // send clears the confirmation.
 if(socialConfirmation!=null){BeginPanel();GUILayout.Label("Please confirm",heading);GUILayout.Label(socialConfirmationText,GUILayout.MinHeight(45));GUILayout.BeginHorizontal();if(MenuButton("Confirm",34))SendSocial(socialConfirmation);if(MenuButton("Cancel",34))socialConfirmation=null;GUILayout.EndHorizontal();EndPanel();}
 else switch(socialPage){
  case "Clans":DrawSocialClans();break;case "Homes":DrawSocialHomes();break;case "Checkpoint":DrawSocialCheckpoint();break;
  case "Ranks":DrawSocialRanks();break;case "Trade":DrawTradeMenu();break;case "Wallet":DrawEconomyMenu();break;
  case "Events":DrawCustomEventTools();break;}
 // GUI.enabled is restored to its value from before this menu, so later panels are not left
 // disabled.
 if(scrollContent)GUILayout.EndScrollView();GUI.enabled=enabled;
}
void ConfirmSocial(Packet packet,string description){socialConfirmation=packet;socialConfirmationText=description;socialPicker="";GUI.FocusControl(null);}
/// <summary>
/// An identity without a known player shows as the raw identity.
/// </summary>
string SocialPlayerName(string identity)=>social.players.Find(player=>player.identity==identity)?.name??identity;
/// <summary>
/// Each picker is keyed, and pressing its button toggles it open or closed. Only one picker can be
/// open at a time, since socialPicker holds a single key.
/// </summary>
void SocialChoice(string key,string label,string selected,IEnumerable<(string id,string name)>choices,Action<string>choose){
 // When no option matches, the default tuple has a null name, so "Choose…" is shown.
 var options=choices.ToArray();string selectedName=options.FirstOrDefault(option=>option.id==selected).name??"Choose…";
 GUILayout.BeginHorizontal();GUILayout.Label(label,small,GUILayout.Width(144));
 if(GUILayout.Button(selectedName+"  ▾",GUILayout.MinHeight(32))){socialPicker=socialPicker==key?"":key;socialPickerSearch="";socialPickerPage=0;}GUILayout.EndHorizontal();
 if(socialPicker!=key)return;
 BeginPanel();socialPickerSearch=GUILayout.TextField(socialPickerSearch,100,GUILayout.MinHeight(30));
 // Matches are paged eight at a time; 17 matches give (17+7)/8 = 3 pages. The page is clamped
 // again each draw, because a narrower search can leave fewer pages.
 var filtered=options.Where(option=>option.name.IndexOf(socialPickerSearch,StringComparison.OrdinalIgnoreCase)>=0).ToArray();var pageCount=Math.Max(1,(filtered.Length+7)/8);socialPickerPage=Math.Max(0,Math.Min(socialPickerPage,pageCount-1));
 // Choosing an option closes the picker after passing its id to the callback.
 foreach(var option in filtered.Skip(socialPickerPage*8).Take(8))if(GUILayout.Button(option.name,GUILayout.MinHeight(30))){choose(option.id);socialPicker="";}
 GUILayout.BeginHorizontal();if(MenuButton("Previous",30))socialPickerPage=Math.Max(0,socialPickerPage-1);GUILayout.Label((socialPickerPage+1)+" / "+pageCount,small);if(MenuButton("Next",30))socialPickerPage=Math.Min(pageCount-1,socialPickerPage+1);GUILayout.EndHorizontal();EndPanel();
}
}}
