/*
 * Draws the vendor and world-portal sections of the admin menu with immediate-mode GUI, redrawing
 * every frame from fields shared across this partial class. The appearance controls and the outfit
 * picker edit the shared vendorAppearance object. The picker is driven by vendorOutfitSlot and
 * keeps a filtered item list cached per slot and search. DrawMyVendors lists myVendors and pending
 * placements, and asks the server for the list again when needed. Portal editing works on the
 * warpPortal field, which is sent to the server as warpPortalSave or warpPortalDelete; the
 * placement mode saves position and yaw once it is confirmed.
 */
using BepInEx; using Splatform; using System; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions; using UnityEngine; using UnityEngine.UI; using static ItemDrop.ItemData; using VariantWeaver.Core;
namespace VariantWeaver{
public sealed partial class AdminUI{
 /// <summary>
 /// Rows sit at fixed offsets 50 apart. Each Body button highlights when model equals its value, 0
 /// or 1. The colour rows assign the return value back because VendorColorSwatches takes the Vec by
 /// value.
 /// </summary>
 void DrawVendorFeatureControls(){VendorAppearanceField("Name","WeaverVendorName",0,ref vendorAppearance.name,64);VendorAppearanceField("Title","WeaverVendorTitle",50,ref vendorAppearance.title,80);GUI.Label(new Rect(0,108,111,30),"Body",vendorSmall);if(GUI.Button(new Rect(120,100,232,36),"Masculine",vendorAppearance.model==0?vendorSelectedStyle:vendorButton))vendorAppearance.model=0;if(GUI.Button(new Rect(364,100,233,36),"Feminine",vendorAppearance.model==1?vendorSelectedStyle:vendorButton))vendorAppearance.model=1;VendorAppearanceChoice("Hair","Hair",150,ref vendorAppearance.hair);VendorAppearanceChoice("Beard","Beard",200,ref vendorAppearance.beard);vendorAppearance.skin=VendorColorSwatches("Skin",vendorAppearance.skin,skinSwatches,250);vendorAppearance.hairColor=VendorColorSwatches("Hair color",vendorAppearance.hairColor,hairSwatches,300);}
 /// <summary>
 /// A null value is drawn as an empty string. The control name lets other code set or clear focus
 /// by name, and the text is capped at max characters.
 /// </summary>
 void VendorAppearanceField(string label,string control,float y,ref string value,int max){GUI.Label(new Rect(0,y+7,111,30),label,vendorSmall);GUI.SetNextControlName(control);value=GUI.TextField(new Rect(120,y,477,36),value??"",max,vendorField);}
 /// <summary>
 /// Rebuilds the choice list on every call from ObjectDB items whose names start with prefix,
 /// ignoring case. Index 0 is "" and shows as None. A value not in the list gives IndexOf -1, which
 /// Max turns into 0, so it behaves as None. The arrows wrap: with three names, pressing ‹ at index
 /// 0 gives (0+3-1)%3=2, the last one.
 /// </summary>
 void VendorAppearanceChoice(string label,string prefix,float y,ref string value){List<string> names=ObjectDB.instance?ObjectDB.instance.m_items.Where(x=>x&&x.name.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)&&x.GetComponent<ItemDrop>()).Select(x=>x.name).Distinct().OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToList():new List<string>();names.Insert(0,"");int index=Math.Max(0,names.IndexOf(value));GUI.Label(new Rect(0,y+7,111,30),label,vendorSmall);if(GUI.Button(new Rect(120,y,40,36),"‹",vendorButton))value=names[(index+names.Count-1)%names.Count];GUI.Label(new Rect(172,y+7,374,31),string.IsNullOrEmpty(value)?"None":VendorName(value),vendorLabel);if(GUI.Button(new Rect(557,y,40,36),"›",vendorButton))value=names[(index+1)%names.Count];}
 /// <summary>
 /// A swatch counts as selected when the RGB differences add up to less than .02; alpha is ignored.
 /// Clicking a swatch returns its colour, otherwise the input is returned unchanged. Swatches are
 /// 51 apart, and each colour fill is inset 5 from its button.
 /// </summary>
 Vec VendorColorSwatches(string label,Vec value,Color[]swatches,float y){GUI.Label(new Rect(0,y+7,111,31),label,vendorSmall);for(int i=0;i<swatches.Length;i++){Color c=swatches[i];Rect rect=new Rect(120+i*51,y,40,36);bool selected=Mathf.Abs(value.x-c.r)+Mathf.Abs(value.y-c.g)+Mathf.Abs(value.z-c.b)<.02f;if(GUI.Button(rect,"",selected?vendorSelectedStyle:vendorButton))value=new Vec(c.r,c.g,c.b);DialogueFill(new Rect(rect.x+5,rect.y+5,rect.width-10,rect.height-10),c);}return value;}
 /// <summary>
 /// An unrecognised slot is labelled "Outfit".
 /// </summary>
 static string VendorOutfitLabel(string slot)=>slot switch{"helmet"=>"Helmet","chest"=>"Chest","legs"=>"Legs","cape"=>"Cape","left"=>"Left hand","right"=>"Right hand",_=>"Outfit"};
 /// <summary>
 /// An unrecognised slot yields "", which the picker treats as the None row.
 /// </summary>
 string VendorOutfitValue(string slot)=>slot switch{"helmet"=>vendorAppearance.helmet,"chest"=>vendorAppearance.chest,"legs"=>vendorAppearance.legs,"cape"=>vendorAppearance.cape,"left"=>vendorAppearance.left,"right"=>vendorAppearance.right,_=>""};
 /// <summary>
 /// Clearing vendorOutfitSlot closes the picker even for an unknown slot, where nothing is stored.
 /// Dropping focus stops the search field from keeping keyboard input.
 /// </summary>
 void SelectVendorOutfit(string slot,string prefab){switch(slot){case"helmet":vendorAppearance.helmet=prefab;break;case"chest":vendorAppearance.chest=prefab;break;case"legs":vendorAppearance.legs=prefab;break;case"cape":vendorAppearance.cape=prefab;break;case"left":vendorAppearance.left=prefab;break;case"right":vendorAppearance.right=prefab;break;}vendorOutfitSlot="";GUI.FocusControl(null);}
 /// <summary>
 /// The cape slot takes Shoulder items, and Torch is accepted for both the left and the right hand.
 /// </summary>
 static bool VendorOutfitMatches(string slot,ItemType type)=>slot switch{"helmet"=>type==ItemType.Helmet,"chest"=>type==ItemType.Chest,"legs"=>type==ItemType.Legs,"cape"=>type==ItemType.Shoulder,"left"=>type==ItemType.Shield||type==ItemType.Bow||type==ItemType.TwoHandedWeaponLeft||type==ItemType.Torch,"right"=>type==ItemType.OneHandedWeapon||type==ItemType.TwoHandedWeapon||type==ItemType.Tool||type==ItemType.Torch,_=>false};
 /// <summary>
 /// A translucent fill dims the whole 1040×760 area behind the dialog. The × button clears the slot
 /// and returns before anything else is drawn.
 /// </summary>
 void DrawVendorOutfitPicker(){DialogueFill(new Rect(0,0,1040,760),new Color(0,0,0,.72f));DrawNorseFrame(new Rect(215,100,610,555));GUI.Label(new Rect(242,121,460,34),"Choose outfit · "+VendorOutfitLabel(vendorOutfitSlot),vendorHeading);if(GUI.Button(new Rect(750,121,48,34),"×",vendorButton)){vendorOutfitSlot="";return;}
 // When the search text changes, the scroll resets to the top so the shorter filtered list is not
 // left scrolled past its end.
 GUI.SetNextControlName("WeaverVendorOutfitSearch");string nextSearch=GUI.TextField(new Rect(242,169,556,36),vendorOutfitSearch,100,vendorField);if(nextSearch!=vendorOutfitSearch){vendorOutfitSearch=nextSearch;vendorOutfitScroll=Vector2.zero;}
 // The list is rebuilt only when the ObjectDB instance changes or the slot:search key changes (for
 // example "chest:iron"). Otherwise the cached items are reused between frames. Items are sorted
 // by display name, ignoring case.
 string cacheKey=vendorOutfitSlot+":"+vendorOutfitSearch;if(vendorOutfitDatabase!=ObjectDB.instance||vendorCachedOutfitKey!=cacheKey){vendorOutfitItems.Clear();vendorOutfitDatabase=ObjectDB.instance;vendorCachedOutfitKey=cacheKey;if(ObjectDB.instance)vendorOutfitItems.AddRange(ObjectDB.instance.m_items.Where(item=>item&&item.GetComponent<ItemDrop>()).Where(item=>VendorOutfitAvailable(item,vendorOutfitSlot)&&VendorMatches(vendorOutfitSearch,item.name,VendorName(item.name))).Distinct().OrderBy(item=>VendorName(item.name),StringComparer.OrdinalIgnoreCase));}
 // Content height counts one extra row for None at 58 per row. It is never less than the 407
 // viewport.
 string selected=VendorOutfitValue(vendorOutfitSlot);vendorOutfitScroll=GUI.BeginScrollView(new Rect(242,221,556,407),vendorOutfitScroll,new Rect(0,0,532,Mathf.Max(407,(vendorOutfitItems.Count+1)*58)));
 // Only rows that overlap the visible window are drawn. With scroll 300, row 4 (y 232, bottom 290)
 // is skipped and row 5 (y 290) is drawn. Row 0 is None with an empty prefab, so it gets no icon.
 for(int i=0;i<=vendorOutfitItems.Count;i++){float y=i*58;if(y+58<vendorOutfitScroll.y||y>vendorOutfitScroll.y+407)continue;string prefab=i==0?"":vendorOutfitItems[i-1].name;if(GUI.Button(new Rect(0,y,528,52),"",selected==prefab?vendorSelectedStyle:vendorButton))SelectVendorOutfit(vendorOutfitSlot,prefab);if(i>0)VendorPaymentIcon(new Rect(8,y+5,42,42),prefab);GUI.Label(new Rect(62,y+11,450,36),i==0?"None":VendorName(prefab),vendorLabel);}
 // The empty message sits at y 78, below the None row, which is always shown.
 if(vendorOutfitItems.Count==0)GUI.Label(new Rect(12,78,500,60),"No outfit items match this search.",vendorMuted);GUI.EndScrollView();}
 /// <summary>
 /// Expects the caller to have checked for ItemDrop. An item must fit the slot, have a non-blank
 /// shared name and have at least one icon with a texture.
 /// </summary>
 static bool VendorOutfitAvailable(GameObject prefab,string slot){ItemDrop.ItemData.SharedData shared=prefab.GetComponent<ItemDrop>().m_itemData.m_shared;return VendorOutfitMatches(slot,shared.m_itemType)&&!string.IsNullOrWhiteSpace(shared.m_name)&&shared.m_icons!=null&&shared.m_icons.Any(icon=>icon&&icon.texture);}
 /// <summary>
 /// The caller's GUI.enabled is saved, and the header controls are disabled while a server reply is
 /// pending or a removal is being confirmed. Toggling Show removed resets the scroll and fetches
 /// again. GUI.enabled is restored before the removal panel so its buttons stay usable.
 /// </summary>
 public void DrawMyVendors(){VendorStyles();bool enabled=GUI.enabled;GUI.enabled=enabled&&!vendorWaiting&&vendorRemovalSelection==null;GUILayout.BeginHorizontal();GUILayout.Label("My Vendors",heading);GUILayout.FlexibleSpace();if(vendorAdmin){bool show=MenuToggleAtWidth(vendorShowRemoved,"Show removed",MenuToggleWidth("Show removed",140));if(show!=vendorShowRemoved){vendorShowRemoved=show;vendorBrowseScroll=Vector2.zero;RequestMyVendors();}}if(GUILayout.Button("Refresh",GUILayout.Width(TextButtonWidth("Refresh",92)),GUILayout.MinHeight(32)))RequestMyVendors();GUILayout.EndHorizontal();GUILayout.Label(vendorAdmin?"Admin view · All player vendors. Remove a vendor when needed; its stock and earnings remain available to its owner.":"Use a vendor deed from a server kit to place a new shop. Packed vendors keep their stock and earnings here.",small,GUILayout.MinWidth(0),GUILayout.ExpandWidth(true));GUI.enabled=enabled;if(vendorRemovalSelection!=null)DrawVendorListRemoval();if(vendorWaiting)GUILayout.Label("Waiting for the server…",small,GUILayout.MinHeight(26));
 // Fetches automatically while the list is unloaded or placements are pending, but only once p.Now
 // is more than 8 past the last request. RequestMyVendors does nothing while vendorWaiting is set.
 GUI.enabled=enabled&&!vendorWaiting&&vendorRemovalSelection==null;if((!vendorBrowseLoaded||pendingVendorPlacements.Count>0)&&!vendorWaiting&&vendorRemovalSelection==null&&p.Now-vendorBrowseRequestedAt>8)RequestMyVendors();
 // The list scrolls only in the player menu; elsewhere it flows in the surrounding layout.
 bool useScroll=ShowingPlayerMenu;if(useScroll)vendorBrowseScroll=GUILayout.BeginScrollView(vendorBrowseScroll,GUILayout.ExpandHeight(true));
 DrawPendingVendorPlacements();
 // Entries with a null vendor or npc are skipped. The status text checks removed first, then
 // placed, then falls back to Packed. Manage clears vendorListRemovalViewId and sends vendorOpen
 // with a fresh token.
 foreach(VendorShop vendor in myVendors.Where(x=>x!=null&&x.npc!=null)){BeginPanel();GUILayout.BeginHorizontal();GUILayout.BeginVertical();GUILayout.Label(vendor.npc.name,heading);GUILayout.Label((vendor.removed?"Removed · Stock and earnings recovery":vendor.placed?"In the world":"Packed · Stock and earnings stored")+"  ·  "+vendor.ownerName,small);if(!string.IsNullOrWhiteSpace(vendor.npc.title))GUILayout.Label(vendor.npc.title,small);GUILayout.EndVertical();GUILayout.FlexibleSpace();float controlWidth=Mathf.Max(TextButtonWidth("View recovery",135),TextButtonWidth("Remove vendor",135));GUILayout.BeginVertical(GUILayout.Width(controlWidth));if(GUILayout.Button(vendor.removed?"View recovery":"Manage",GUILayout.MinHeight(34))){vendorListRemovalViewId="";p.Net.Request(new Packet{op="vendorOpen",id=vendor.id,token=Id.New()});}
 // Only packed vendors that are not removed can be placed again. The menu closes so the placement
 // can proceed in the world.
 if(!vendor.removed&&!vendor.placed&&GUILayout.Button("Place again",GUILayout.MinHeight(34))){Open=false;BeginVendorPlacement(vendor.id);}
 // The selection is built by serializing and parsing the vendor rather than holding the list
 // entry. While it is set, the list controls are disabled and the confirmation panel shows.
 if(vendorAdmin&&!vendor.removed&&GUILayout.Button("Remove vendor",GUILayout.MinHeight(34))){vendorRemovalSelection=Transport.Parse<VendorShop>(Transport.Json(vendor,false));GUI.FocusControl(null);}
 GUILayout.EndVertical();GUILayout.EndHorizontal();EndPanel();}
 // Shows a loading message until the first list arrives, then the empty-state text that matches
 // admin or player view.
 if(myVendors.Count==0&&pendingVendorPlacements.Count==0){BeginPanel();string emptyTitle=vendorAdmin?"No vendors in this view":"No vendors yet";string emptyBody=vendorAdmin?"Use Show removed to check archived vendors. Refresh to load the latest list.":"Claim a kit containing a vendor deed, then use the deed from your inventory to place your shop.";GUILayout.Label(vendorBrowseLoaded?emptyTitle:"Loading your vendors…",heading);GUILayout.Label(vendorBrowseLoaded?emptyBody:"Waiting for the server.",small);EndPanel();}
 if(useScroll)GUILayout.EndScrollView();GUI.enabled=enabled;}
 /// <summary>
 /// The message checks in order: not the owner, cannot resume, then reserved. Retry is disabled
 /// until p.Now is more than 1 past the last request. Pressing it sends vendorResume and marks the
 /// list unloaded. Because it also stamps vendorBrowseRequestedAt, the automatic refetch waits the
 /// usual 8. The position uses invariant culture with one decimal.
 /// </summary>
 void DrawPendingVendorPlacements(){foreach(VendorPlacementStatus pending in pendingVendorPlacements.Where(value=>value!=null)){BeginPanel();GUILayout.Label(pending.name,heading);GUILayout.Label("Placement waiting for confirmation  ·  "+pending.ownerName,small);GUILayout.Label(!pending.isOwner?"Waiting for the owner's original character to confirm its inventory save. The vendor is not placed yet.":!pending.canResume?"Rejoin with the character used to place this vendor to finish its inventory confirmation.":"Your placement is reserved. Retry confirmation with this character; you do not need another deed.",small,GUILayout.MinWidth(0),GUILayout.ExpandWidth(true));if(pending.requiresServerSave)GUILayout.Label("Waiting for ServerCharacters to confirm the saved inventory.",small);GUILayout.Label(string.Format(System.Globalization.CultureInfo.InvariantCulture,"Reserved position: X {0:0.0}  Y {1:0.0}  Z {2:0.0}",pending.position.x,pending.position.y,pending.position.z),small);if(pending.canResume){GUILayout.BeginHorizontal();GUILayout.FlexibleSpace();bool enabled=GUI.enabled;GUI.enabled=enabled&&p.Now-vendorBrowseRequestedAt>1;if(GUILayout.Button("Retry confirmation",GUILayout.Width(TextButtonWidth("Retry confirmation",190)),GUILayout.MinHeight(34))){p.Net.Request(new Packet{op="vendorResume"});vendorBrowseLoaded=false;vendorBrowseRequestedAt=p.Now;p.Status="Retrying the saved vendor placement. Waiting for inventory confirmation.";}GUI.enabled=enabled;GUILayout.EndHorizontal();}EndPanel();}}
 /// <summary>
 /// The selection is cleared before the request is sent, so the list is usable again immediately.
 /// The removed id is kept in vendorListRemovalViewId. The null check covers Cancel having cleared
 /// the selection earlier in the same frame.
 /// </summary>
 void DrawVendorListRemoval(){BeginPanel();GUILayout.Label("Remove this vendor?",heading);GUILayout.Label(VendorRemovalDetails(vendorRemovalSelection),vendorLabel);GUILayout.BeginHorizontal();GUILayout.FlexibleSpace();if(GUILayout.Button("Cancel",GUILayout.Width(TextButtonWidth("Cancel",120)),GUILayout.MinHeight(36)))vendorRemovalSelection=null;if(GUILayout.Button("Remove vendor",GUILayout.Width(TextButtonWidth("Remove vendor",160)),GUILayout.MinHeight(36))&&vendorRemovalSelection!=null){VendorShop removed=vendorRemovalSelection;vendorRemovalSelection=null;vendorListRemovalViewId=removed.id;VendorRequest(VendorRemoveAction(removed));}GUILayout.EndHorizontal();EndPanel();}
 /// <summary>
 /// Removed vendors are requested only for admins who turned on Show removed.
 /// </summary>
 public void RequestMyVendors(){if(vendorWaiting)return;vendorBrowseRequestedAt=p.Now;p.Net.Request(new Packet{op="vendorBrowse",flag=vendorAdmin&&vendorShowRemoved,token=Id.New()});}
 void DrawWarpPortals(){
  if(!p.View.isAdmin){GUILayout.Label("Only server admins can place or edit world portals.",small);return;}
  GUILayout.Space(12);BeginPanel();GUILayout.Label("World portals",heading);
  GUILayout.Label("Place an amber portal, link a travel point, then press E to travel.",small);
  foreach(WarpPortal portal in p.View.world.warpPortals){
   // Looks up the linked travel point by id; an unknown id shows "Destination missing".
   Warp destination=p.View.world.warps.Find(x=>x.id==portal.warp);string destinationText=destination==null?"Destination missing":destination.name+(destination.isPublic?" · Public /warp":" · Portal only");
   // Clicking loads Copy(portal) into warpPortal for editing rather than the list entry itself.
   if(GUILayout.Button(portal.name+" · "+destinationText))warpPortal=Copy(portal);
  }
  // A new portal starts at the local player's position. Its travel point defaults to the current
  // warp selection, then the first warp, then "".
  Button("New portal",()=>warpPortal=new WarpPortal{position=Plugin.Data(Player.m_localPlayer.transform.position),warp=warp?.id??p.View.world.warps.FirstOrDefault()?.id??""});
  // The width is never less than 200.
  float controlWidth=Mathf.Max(200,ContentPanelWidth-framedPanel.padding.horizontal-31);
  if(warpPortal!=null){
   // At 710 or wider the preview sits beside the settings, which get controlWidth-252 (240 preview
   // plus 12 spacing); for example, 800 leaves 548.
   bool landscape=controlWidth>=710;if(landscape)GUILayout.BeginHorizontal();
   float settingsWidth=landscape?controlWidth-252:controlWidth;GUILayout.BeginVertical(GUILayout.Width(settingsWidth));
   warpPortal.name=Field("Portal name",warpPortal.name);Pick("Travel point",warpPortal.warp,id=>warpPortal.warp=id,p.View.world.warps.Select(x=>(x.id,x.name+(x.isPublic?" · Public /warp":" · Portal only"))));
   // Size is clamped to 0.5–3 after each edit; Facing is not clamped.
   warpPortal.enabled=MenuToggle(warpPortal.enabled,"Enabled");warpPortal.scale=Mathf.Clamp(Number("Size (0.5–3)",warpPortal.scale,144),.5f,3);warpPortal.yaw=Number("Facing",warpPortal.yaw,144);warpPortal.position=Vector("Position",warpPortal.position);GUILayout.Label("Enabled portals work for everyone, even when the travel point is hidden from /warp. Cooldown, combat and item rules still apply.",small);
   GUILayout.BeginHorizontal();Button("Place in world",BeginWarpPortalPlacement);Button("Use my position",()=>warpPortal.position=Plugin.Data(Player.m_localPlayer.transform.position));GUILayout.EndHorizontal();
   // Delete sends only the id, then clears the editor and disposes of the preview.
   Button("Save portal",()=>Send(new Packet{op="warpPortalSave",json=Transport.Json(warpPortal,false)}));ConfirmButton("Delete portal",()=>{Send(new Packet{op="warpPortalDelete",id=warpPortal.id});warpPortal=null;DisposeWarpPortalPreview();});
   GUILayout.EndVertical();
   // The horizontal group opened here in the narrow layout, or at the top in the wide one, is
   // closed after the preview. In the narrow layout the flexible spaces centre the preview.
   if(landscape)GUILayout.Space(12);else {GUILayout.Space(10);GUILayout.BeginHorizontal();GUILayout.FlexibleSpace();}
   float previewSize=landscape?240:Mathf.Min(240,controlWidth);
   GUILayout.BeginVertical(GUILayout.Width(previewSize));DrawWarpPortalPreview(previewSize);GUILayout.EndVertical();if(!landscape)GUILayout.FlexibleSpace();GUILayout.EndHorizontal();
  }EndPanel();
 }
 /// <summary>
 /// Ends any earlier placement, then resets the placement state and takes yaw from the portal. The
 /// ghost gets the portal visual and scale while inactive, and the menu closes. Any exception ends
 /// placement and shows its message in the status line.
 /// </summary>
 void BeginWarpPortalPlacement(){if(warpPortal==null)return;try{EndPlacement();placement="portal";placementAnchored=false;placementHeight=0;placementValid=false;placingClickHeld=true;yaw=warpPortal.yaw;ghost=new GameObject("WeaverEditor portal placement");ghost.SetActive(false);RegisterWarpPortal.Visual(ghost);ghost.transform.localScale=Vector3.one*warpPortal.scale;Open=false;}catch(Exception e){EndPlacement();p.Status=e.Message;}}
 /// <summary>
 /// Writes the placement point and current yaw back into warpPortal, then saves it just as the Save
 /// portal button does.
 /// </summary>
 void ConfirmWarpPortalPlacement(){warpPortal.position=Plugin.Data(placementPoint);warpPortal.yaw=yaw;Send(new Packet{op="warpPortalSave",json=Transport.Json(warpPortal,false)});}
}}
