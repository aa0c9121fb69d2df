/*
 * Draws the immediate-mode admin and player menus for costumes, and handles custom event view
 * packets. The admin page browses a catalog of models, edits a shared draft costume definition and
 * sends wear, remove and presentation requests to the server. The same draft feeds the reward
 * editor, which saves named templates that kits reference through a claim row. Players see the
 * rewards the server lists in the view and request one by id. No method changes a costume locally:
 * each button sends a packet and waits for the server's reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI {
  /// <summary>
  /// Nothing is drawn unless the user holds the admin powers permission.
  /// </summary>
  void DrawCostume(){ if(!Need("admin.powers"))return; GUILayout.Label("Costume",heading);
    var current=CostumeClient.LocalCostume();
    // The live costume's own flag wins; the saved setting is used only when no costume is worn.
    var hidden=current?.costume.hideBar??p.HideOwnCostumeBar.Value;
    var nextHidden=MenuToggle(hidden,"Hide costume name and health bar for everyone");
    // The new value is always stored in the setting and the draft. It is pushed to the live
    // costume only when the worn costume is admin-only.
    if(hidden!=nextHidden){p.HideOwnCostumeBar.Value=nextHidden;costumeDraft.hideBar=nextHidden; if(current?.adminOnly==true) p.Net.Request(new Packet{op="costumePresentation",flag=nextHidden});}
    GUILayout.Label("Wear a creature or object. Creature controls use its movement, flight and native attacks. Objects use appearance mode. Your inventory and equipment stay with your player.",small);
    BeginPanel(); GUILayout.BeginHorizontal(); GUILayout.Label(current==null?"Current: normal player":"Current: "+current.costume.prefab,heading);
    GUILayout.FlexibleSpace(); Button("Remove costume",()=>p.Net.Request(new Packet{op="costumeRemove"})); GUILayout.EndHorizontal();
    if(current!=null)Button("Edit current fit",()=>costumeDraft=current.costume.Copy());EndPanel();
    DrawCostumePlayerAdministration();
    DrawCostumeRewardTemplates();
    RefreshCostumeCatalog();
    BeginPanel();
    if(costumeScanIndex<costumeCatalogSource.Count)GUILayout.Label($"Finding usable models… {costumeScanIndex} / {costumeCatalogSource.Count}",small);
    var newSearch=Field("Search models",costumeSearch);if(newSearch!=costumeSearch){costumeSearch=newSearch;costumePage=0;}
    Pick("Category",costumeKind,v=>{costumeKind=v;costumePage=0;},new[]{"All","NPCs & creatures","Objects","Buildings","Items"}.Select(k=>(k,k)));
    // Matches on either the display name (a null name counts as empty) or the id, ignoring case.
    // An empty search matches every row because IndexOf with an empty string returns zero.
    var matches=costumeCatalog.Where(row=>(costumeKind=="All"||row.kind==costumeKind)&&((row.content.name??"").IndexOf(costumeSearch,StringComparison.OrdinalIgnoreCase)>=0||row.content.id.IndexOf(costumeSearch,StringComparison.OrdinalIgnoreCase)>=0)).ToArray();
    // Eight rows per page, rounded up: 17 matches gives (17+7)/8 = 3 pages, and 0 matches still
    // gives one page. The clamp keeps the page valid after a search or category change shrinks the
    // list.
    var pageCount=Math.Max(1,(matches.Length+7)/8);costumePage=Mathf.Clamp(costumePage,0,pageCount-1);
    foreach(var row in matches.Skip(costumePage*8).Take(8)){var label=(costumeDraft.prefab==row.content.id?"Selected  ·  ":"")+row.content.name+"  ·  "+row.content.id;
      // Picking a row replaces the whole draft, so earlier size, facing and offset edits are lost.
      // Creature control starts on only for the NPC and creature category.
      if(GUILayout.Button(label,costumeDraft.prefab==row.content.id?navSelected:navStyle,GUILayout.MinWidth(0),GUILayout.MinHeight(TextButtonHeight(label,MenuContentWidth,32f,navStyle))))costumeDraft=new CostumeDefinition{prefab=row.content.id,controlCreature=row.kind=="NPCs & creatures",hideBar=p.HideOwnCostumeBar.Value};}
    GUILayout.BeginHorizontal(); var pageButton=Mathf.Max(TextButtonWidth("Previous",90f),TextButtonWidth("Next",90f));
    if(GUILayout.Button("Previous",GUILayout.Width(pageButton)))costumePage=Math.Max(0,costumePage-1);
    GUILayout.Label($"{matches.Length} models  ·  Page {costumePage+1} / {pageCount}",small);
    if(GUILayout.Button("Next",GUILayout.Width(pageButton)))costumePage=Math.Min(pageCount-1,costumePage+1);GUILayout.EndHorizontal();
    GUILayout.Label("The list uses registered models from the game and your installed mods. Effects, generated-only visuals and oversized models are excluded. Rescan in Mods when new content is registered.",small);EndPanel();
    // The fit panel and the reward editor need a chosen model, so the page ends here until one is
    // picked.
    if(string.IsNullOrEmpty(costumeDraft.prefab))return;
    BeginPanel(); GUILayout.Label("Fit: "+costumeDraft.prefab,heading);
    // Size is kept between 0.1 and 5 times the model's original size.
    costumeDraft.scale=Mathf.Clamp(Number("Size ×",costumeDraft.scale),0.1f,5f);
    var prefabObject=CostumeModel.FindPrefab(costumeDraft.prefab);
    // Control is forced off for models that cannot be driven, even if an earlier draft or template
    // had it on.
    if(CostumeBody.SupportsControl(prefabObject))costumeDraft.controlCreature=MenuToggle(costumeDraft.controlCreature,"Control creature movement and attacks");
    else costumeDraft.controlCreature=false;
    if(costumeDraft.controlCreature)GUILayout.Label(prefabObject.GetComponent<RandomFlyingBird>()!=null?"WASD walks or flies. Shift moves faster. B takes off or lands, Space rises and Crouch descends. Birds use their wing animation and have no native attack.":"WASD moves, Shift runs, mouse buttons attack, R changes attack. Flying creatures use B to take off or land, Space to rise and Crouch to descend. Camera height fits the creature.",small);
    else {
      // Facing and offset apply only to appearance mode; controlled bodies do not show these
      // fields.
      costumeDraft.yaw=Mathf.Clamp(Number("Facing degrees",costumeDraft.yaw),-360f,360f);
      // Each axis is clamped on its own to ±5 metres, so an offset of (8, 0, -7) is stored as (5,
      // 0, -5).
      costumeDraft.offset=Vector("Offset from your feet (metres)",costumeDraft.offset);costumeDraft.offset.x=Mathf.Clamp(costumeDraft.offset.x,-5f,5f);costumeDraft.offset.y=Mathf.Clamp(costumeDraft.offset.y,-5f,5f);costumeDraft.offset.z=Mathf.Clamp(costumeDraft.offset.z,-5f,5f);
      costumeDraft.animate=MenuToggle(costumeDraft.animate,"Use available idle / movement animation");
    }
    GUILayout.Label("Models are centred at your feet. Size 1 keeps the model's original size. Special modded rigs or scripted equipment may display as a static or simpler model.",small);
    GUILayout.BeginHorizontal();Button("Wear / update costume",()=>p.Net.Request(new Packet{op="costumeWear",json=Transport.Json(costumeDraft,false)}));
    // Reset keeps only the model and control choice. Size, facing, offset and animation go back to
    // the defaults of a new definition, and the bar flag is taken again from the saved setting.
    Button("Reset fit",()=>costumeDraft=new CostumeDefinition{prefab=costumeDraft.prefab,controlCreature=costumeDraft.controlCreature,hideBar=p.HideOwnCostumeBar.Value});
    GUILayout.EndHorizontal();EndPanel();
    GUILayout.Label("Remove costume to return to your player. Controlled bodies are temporary, invulnerable and drop no loot. Death, logout, world change or loss of admin powers ends the costume.",small);
    DrawCostumeRewardFit();
  }
  /// <summary>
  /// Lists the server's saved reward templates in a scroll area, and lets the admin load one into
  /// the drafts or start a new one.
  /// </summary>
  void DrawCostumeRewardTemplates(){
    BeginPanel();GUILayout.Label("Player costume rewards",heading);
    GUILayout.Label("Save a look here, add Costume Claim to a kit, then choose its saved costume. Give Kit works in graphs too. Grant Costume unlocks it directly.",small);
    var rewards=p.View.costumeRewardTemplates??new List<CostumeReward>();
    // The list's full height is the sum of its row heights. BeginBoundedList receives that sum
    // together with a 180 limit.
    var rewardViewport=rewards.Sum(reward=>ListRowHeight(reward.name+"  ·  "+reward.costume.prefab,navStyle,30f));
    var visibleReward=BeginBoundedList(ref costumeRewardScroll,rewardViewport,180f);
    // Selecting a template copies both the reward and its costume, so edits stay in the drafts
    // until saved. Creature control is turned on only if the template was not saved as
    // appearance-only and the model still supports it.
    foreach(var reward in rewards){var label=reward.name+"  ·  "+reward.costume.prefab;if(GUILayout.Button(label,costumeRewardDraft.id==reward.id?navSelected:navStyle,GUILayout.MinWidth(0),GUILayout.MinHeight(TextButtonHeight(label,MenuContentWidth,30f,navStyle)))){costumeRewardDraft=reward.Copy();costumeDraft=reward.costume.Copy();costumeDraft.controlCreature=reward.controls!="Appearance"&&CostumeBody.SupportsControl(CostumeModel.FindPrefab(costumeDraft.prefab));}}
    if(rewards.Count==0)GUILayout.Label("No rewards saved yet. Choose a model below to make one.",small);
    EndBoundedList(visibleReward);
    Button("New costume reward",()=>costumeRewardDraft=new CostumeReward());EndPanel();
  }
  /// <summary>
  /// Edits the reward draft around the current costume draft and sends the save or delete request.
  /// </summary>
  void DrawCostumeRewardFit(){
    BeginPanel();GUILayout.Label("Save this look as a player reward",heading);
    costumeRewardDraft.name=Field("Reward name",costumeRewardDraft.name);
    // A negative duration means the reward follows the server's costume duration. Leaving that
    // mode copies the server's current hours into the draft.
    var serverDefault=costumeRewardDraft.durationHours<0d;var useServer=MenuToggle(serverDefault,"Use the server's costume duration");
    if(useServer!=serverDefault)costumeRewardDraft.durationHours=useServer?-1:p.CostumeRewardHours.Value;
    // A server value of 0 is shown as unlimited access.
    if(useServer)GUILayout.Label(p.CostumeRewardHours.Value==0?"Server default: unlimited access":"Server default: "+p.CostumeRewardHours.Value+" real hours, including offline time",small);
    else{var unlimited=costumeRewardDraft.durationHours==0d;var nextUnlimited=MenuToggle(unlimited,"Unlimited access to this reward");
      if(nextUnlimited!=unlimited)costumeRewardDraft.durationHours=nextUnlimited?0:PlayerPageSize;
      // Finite durations are capped at 8760 hours.
      if(!nextUnlimited)costumeRewardDraft.durationHours=Mathf.Clamp(Number("Access hours",(float)costumeRewardDraft.durationHours),MinZoom,8760f);
      GUILayout.Label("The timer starts on a successful claim or graph reward. Removing the costume does not pause it.",small);}
    costumeDraft.hideBar=MenuToggle(costumeDraft.hideBar,"Hide this reward's name and health bar for everyone");
    // The control mode that is saved is worked out again from the model's support, not taken only
    // from the draft flag.
    var controls=CostumeBody.SupportsControl(CostumeModel.FindPrefab(costumeDraft.prefab))&&costumeDraft.controlCreature;
    GUILayout.Label(controls?"Players get this creature's movement, flight and native attacks. They stay visible, take normal damage and keep their own health and equipment.":"Players wear this look with normal player controls. They stay visible and take normal damage.",small);
    // The saved costume is first passed through CostumeRewardRules.PlayerDefinition, and the
    // controls field stores "Creature" or "Appearance", which the lists compare against.
    GUILayout.BeginHorizontal();Button("Save costume reward",()=>{costumeRewardDraft.costume=CostumeRewardRules.PlayerDefinition(costumeDraft);costumeRewardDraft.controls=controls?"Creature":"Appearance";Send(new Packet{op="costumeRewardSave",json=Transport.Json(costumeRewardDraft,false)});});
    // Delete appears only when the draft's id matches a template the server has already stored.
    if(p.View.costumeRewardTemplates?.Any(reward=>reward.id==costumeRewardDraft.id)==true)ConfirmButton("Delete reward",()=>Send(new Packet{op="costumeRewardDelete",id=costumeRewardDraft.id}));GUILayout.EndHorizontal();EndPanel();
  }
  /// <summary>
  /// Acts only on kit rows for the costume claim item, and forces their amount to 1 so each row
  /// maps to one reward id.
  /// </summary>
  void DrawKitCostumeEntry(ItemAmount selected){if(selected.prefab!="VW_CostumeClaim")return;selected.amount=1;var rewards=(p.View.costumeRewardTemplates??new List<CostumeReward>()).Select(reward=>(reward.id,reward.name));
    Pick("Costume reward",selected.costumeReward,value=>selected.costumeReward=value,rewards);GUILayout.Label("Use one claim per row. It unlocks only the saved look issued to the player by the server.",small);}
  /// <summary>
  /// Player-facing page: the current costume, a Wear button for each unlocked reward, then the prop
  /// hunt choices, all inside one scroll view.
  /// </summary>
  internal void DrawPlayerCostumeRewards(){
    costumeRewardScroll=GUILayout.BeginScrollView(costumeRewardScroll,GUILayout.ExpandHeight(true));
    BeginPanel();GUILayout.Label("Your costumes",heading);
    GUILayout.Label("Use a Costume Claim from a server kit to unlock a look. Creature rewards can include movement and attacks. You keep your own health, equipment and normal damage.",small);
    // In menu preview the local costume is not looked up, so the label shows the preview message
    // instead.
    var current=PlayerMenuPreviewActive?null:CostumeClient.LocalCostume();
    GUILayout.Label(PlayerMenuPreviewActive?"Current transformation is not checked in preview.":current==null?"Current: normal player":"Current: "+current.costume.prefab,small);
    Button("Remove costume",()=>p.Net.Request(new Packet{op="costumeRemove"}));EndPanel();
    var available=p.View.availableCostumes??new List<CostumeReward>();
    foreach(var reward in available){BeginPanel();GUILayout.BeginHorizontal();GUILayout.BeginVertical();
      // A reward counts as a creature reward only if it was not saved as appearance-only and this
      // client can find a controllable model for it.
      GUILayout.Label(reward.name,heading);GUILayout.Label(reward.costume.prefab,small);GUILayout.Label(reward.controls!="Appearance"&&CostumeBody.SupportsControl(CostumeModel.FindPrefab(reward.costume.prefab))?"Creature movement and native attacks":"Appearance only",small);
      GUILayout.Label(CostumeAccessLabel(reward.accessExpires),small);
      GUILayout.EndVertical();GUILayout.FlexibleSpace();Button("Wear",()=>p.Net.Request(new Packet{op="costumeRewardUse",id=reward.id}));GUILayout.EndHorizontal();EndPanel();}
    if(available.Count==0)GUILayout.Label("No costumes unlocked yet. Ask your server's admins about costume rewards.",small);
    DrawPropHuntCostumeChoices();
    GUILayout.EndScrollView();
  }
  /// <summary>
  /// The expiry and p.Now are compared in seconds, and an expiry of 0 means unlimited. For example,
  /// 3725 seconds left gives "Expires in 1h 2m 5s", while under one hour the hours part is left
  /// out.
  /// </summary>
  string CostumeAccessLabel(double expires){if(expires==0)return "Unlimited access";var left=Math.Max(0,expires-p.Now);if(left<=0)return "Expired";var span=TimeSpan.FromSeconds(left);
    return "Expires in "+(span.TotalHours>=1?Math.Floor(span.TotalHours)+"h ":"")+span.Minutes+"m "+span.Seconds+"s. Offline time counts.";}
  /// <summary>
  /// Clears every field of the custom event view so the next view starts from nothing.
  /// </summary>
  void ResetCustomEventUI(){customEventDraft=null;viewedCustomEvent="";customEventView=null;nextCustomEventView=0;}
  /// <summary>
  /// Returns false only for packets of another op. A customEventView packet is always consumed,
  /// even when it is rejected.
  /// </summary>
  internal bool ReceiveCustomEvent(Packet packet){
    if(packet.op!="customEventView")return false;
    // Missing bodies or bodies over 8192 characters are dropped before parsing.
    if(packet.json==null||packet.json.Length>8192)return true;
    var view=Transport.Parse<CustomEventView>(packet.json);
    // The event id must be a 32-digit GUID in "N" format, and the seconds value must pass
    // PropHuntRound.Finite.
    Guid id;if(view==null||!Guid.TryParseExact(view.eventId,"N",out id)||!PropHuntRound.Finite(view.seconds))return true;
    // A view is kept only if it belongs to the event currently open, so late replies for another
    // event are ignored.
    if(viewedCustomEvent==view.eventId)customEventView=view;return true;
  }
}
