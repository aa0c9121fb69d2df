/*
 * Holds the serializable records for vendor shops and transfers, warps, portals, decorations,
 * object groups and the world save, plus the static helpers and per-peer throttles that read them.
 * VendorPlacementListings filters pending placement transfers down to what one viewer may see.
 * VendorReceiptGate and VendorRequestGate keep per-peer timing state in their own instance
 * dictionaries, use a clock the caller supplies, and drop that state on Clear. WarpAccess parses a
 * /warp command, resolves the name to one accessible warp and checks its destination. GroupCopies
 * turns a group's prop and camera members into new, offset objects that the caller must still add
 * to the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VariantWeaver.Core{
[Serializable] public sealed class VendorState{public int schema=1;public string world="";public List<VendorShop> shops=new List<VendorShop>();public List<VendorTransfer> transfers=new List<VendorTransfer>();}
/// <summary>
/// Removal is recorded with flags and removedAt/removedBy fields rather than by deleting the shop,
/// and revision starts at 1.
/// </summary>
[Serializable] public sealed class VendorShop{public string id="";public bool placed;public bool removed;public long removedAt;public string owner="";public string ownerName="";public Npc npc=new Npc();public string removedBy="";public string removedByName="";public long revision=1;public List<VendorListing> listings=new List<VendorListing>();public List<VendorItem> earnings=new List<VendorItem>();}
[Serializable] public sealed class VendorListing{public string id="";public VendorItem item=new VendorItem();public string paymentPrefab="Coins";public int paymentAmount=1;}
[Serializable] public sealed class VendorItem{public string prefab="";public int amount=1;public int quality=1;public int variant;public int worldLevel;public float durability;public string crafterName="";public long crafterId;public bool equipped;public bool pickedUp;public bool cheated;public Dictionary<string,string> customData=new Dictionary<string,string>();public int gridX=-1;public int gridY=-1;}
/// <summary>
/// A new transfer starts in state "pending" with earningsIndex -1; ForViewer only considers "place"
/// transfers in that state that carry a proposedShop with an npc.
/// </summary>
[Serializable] public sealed class VendorTransfer{public string id="";public string world="";public string owner="";public string shop="";public string operation="";public string state="pending";public long expectedRevision;public string fingerprint="";public string error="";public List<VendorItem> removals=new List<VendorItem>();public List<VendorItem> additions=new List<VendorItem>();public long character;public string paymentPrefab="";public int paymentSlots=256;public bool requireServerSave;public int paymentAmount;public int earningsIndex=-1;public List<VendorItem> removedInventoryItems=new List<VendorItem>();public VendorListing listing;public VendorShop proposedShop;}
[Serializable] public sealed class VendorResult{public bool success;public bool pending;public string id="";public string error="";public List<VendorItem> removed=new List<VendorItem>();}
[Serializable] public sealed class VendorPlacementStatus{public string name="";public string ownerName="";public Vec position;public bool isOwner;public bool canResume;public bool requiresServerSave;}
public static class VendorPlacementListings{
 /// <summary>
 /// Returns an empty list when there are no transfers, or when a caller who is not an admin has no
 /// identity. Admins see every pending placement, while other callers see only transfers whose
 /// owner equals their identity.
 /// </summary>
 public static List<VendorPlacementStatus> ForViewer(VendorState state,string identity,bool admin,long character){var result=new List<VendorPlacementStatus>();if(state?.transfers==null||(!admin&&string.IsNullOrWhiteSpace(identity))) return result;
  // canResume needs ownership, a nonzero character and an exact character match: an owner on
  // character 7 viewing a transfer made by character 9 sees it but cannot resume it. A blank npc
  // name shows as "Vendor placement" and a null ownerName shows as "".
  foreach(var transfer in state.transfers) if(transfer!=null&&transfer.operation=="place"&&transfer.state=="pending"&&transfer.proposedShop?.npc!=null){bool owner=!string.IsNullOrWhiteSpace(identity)&&transfer.owner==identity;if(!admin&&!owner) continue;var npc=transfer.proposedShop.npc;result.Add(new VendorPlacementStatus{name=string.IsNullOrWhiteSpace(npc.name)?"Vendor placement":npc.name,ownerName=transfer.proposedShop.ownerName??"",position=npc.position,isOwner=owner,canResume=owner&&character!=0&&transfer.character==character,requiresServerSave=transfer.requireServerSave});}
  return result;}
}
/// <summary>
/// Token bucket per peer that holds at most 4 tokens and refills at 10 per second, and it also
/// rejects the same transfer id repeated within 0.1 seconds.
/// </summary>
public sealed class VendorReceiptGate{readonly Dictionary<long,PeerReceipts> peers=new Dictionary<long,PeerReceipts>();const int Burst=4;const double PerSecond=10;const double DuplicateSeconds=.1;
 /// <summary>
 /// Bad ids (blank or longer than 128 characters) and non-finite times are rejected before any peer
 /// entry is created. A new peer starts with a full bucket and updated set to now.
 /// </summary>
 public bool Allow(long peer,string transfer,double now){if(string.IsNullOrWhiteSpace(transfer)||transfer.Length>128||double.IsNaN(now)||double.IsInfinity(now))return false;if(!peers.TryGetValue(peer,out var state)){state=new PeerReceipts{updated=now};peers.Add(peer,state);}
  // A clock that goes backwards is refused without touching state. Refill example: 0 tokens and
  // 0.25 s later gives min(4, 0+2.5) = 2.5.
  if(now<state.updated)return false;state.tokens=Math.Min(Burst,state.tokens+(now-state.updated)*PerSecond);state.updated=now;
  // The refill and the updated time are already stored by this point, so a call rejected here
  // still counts the elapsed time.
  if((state.recent.TryGetValue(transfer,out var last)&&now-last<DuplicateSeconds)||state.tokens<1)return false;
  // Keeps at most 4 remembered ids. A new id at that limit evicts the one with the oldest
  // timestamp, while a repeated id just overwrites its own entry.
  if(!state.recent.ContainsKey(transfer)&&state.recent.Count>=Burst){string oldest=null;var oldestAt=double.PositiveInfinity;foreach(var item in state.recent)if(item.Value<oldestAt){oldest=item.Key;oldestAt=item.Value;}if(oldest!=null)state.recent.Remove(oldest);}
  state.tokens--;state.recent[transfer]=now;return true;}
 public void Clear()=>peers.Clear();
 /// <summary>
 /// Starting tokens at Burst lets a new peer make 4 quick receipts with different ids before refill
 /// matters.
 /// </summary>
 sealed class PeerReceipts{public double updated,tokens=Burst;public readonly Dictionary<string,double> recent=new Dictionary<string,double>();}
}
public sealed class VendorRequestGate{
 readonly Dictionary<long,double> actions=new Dictionary<long,double>(), resumes=new Dictionary<long,double>(), browses=new Dictionary<long,double>();
 /// <summary>
 /// Resume, browse and all other operations are timed in separate maps, so a resume never delays a
 /// purchase. Resume and browse allow one call per second and everything else one per 0.1 s. A
 /// rejected call keeps the old timestamp, so repeated attempts do not push the lockout further. If
 /// the clock goes backwards, now-last is negative, and calls stay refused until the stored time
 /// plus the interval is passed.
 /// </summary>
 public bool Allow(long peer,string operation,double now){if(string.IsNullOrEmpty(operation)||double.IsNaN(now)||double.IsInfinity(now))return false;bool resume=operation=="vendorResume";bool browse=operation=="vendorBrowse";var map=resume?resumes:browse?browses:actions;double interval=resume||browse?1:.1;if(map.TryGetValue(peer,out var last)&&now-last<interval)return false;map[peer]=now;return true;}
 public void Clear(){actions.Clear();resumes.Clear();browses.Clear();}
}
/// <summary>
/// Warps are private by default; cooldown is in seconds and CheckDestination accepts 0 to 86400.
/// </summary>
[Serializable] public class Warp{public string id=Id.New();public string name="New warp";public bool isPublic;public Vec position;public float cooldown=30f;}
public static class WarpAccess{
 const int MaximumNameLength=100;const int MaximumCooldownSeconds=86400;
 public static Warp NewPublic(Vec position)=>new Warp{position=position,isPublic=true};
 public static bool CanUse(Warp warp,bool privatePermission)=>warp!=null&&(warp.isPublic||privatePermission);
 /// <summary>
 /// The command must start with "/warp" in any letter case, followed by whitespace or nothing, so
 /// "/warpzone" fails. "/WARP  Home " gives "Home". A bare "/warp" returns true with an empty
 /// destination, which Named would reject, so the caller has to treat that case as a request for
 /// the list.
 /// </summary>
 public static bool TryCommand(string text,out string destination){destination="";text=(text??"").Trim();if(text.Length<5||!text.StartsWith("/warp",StringComparison.OrdinalIgnoreCase))return false;if(text.Length>5&&!char.IsWhiteSpace(text[5]))return false;destination=text.Substring(5).Trim();return true;}
 public static Warp Named(IEnumerable<Warp> warps,string name,bool privatePermission){
  // Strips one pair of surrounding double quotes and trims again, so "\" Home \"" becomes "Home".
  // A lone quote character is left as it is.
  name=(name??"").Trim();if(name.Length>=2&&name[0]=='"'&&name[name.Length-1]=='"')name=name.Substring(1,name.Length-2).Trim();
  if(name.Length==0||name.Length>MaximumNameLength||name.Any(char.IsControl))throw new InvalidOperationException("Use /warp to open the list, or /warp <destination name>.");
  // Compares case-insensitively with the trimmed warp names, over warps the caller may use only. A
  // null collection, null entries and warps with null names all produce no match.
  var matches=(warps??Array.Empty<Warp>()).Where(warp=>CanUse(warp,privatePermission)&&string.Equals(warp.name?.Trim(),name,StringComparison.OrdinalIgnoreCase)).ToArray();
  if(matches.Length==0)throw new InvalidOperationException("No accessible warp matches that name. Type /warp to see available destinations.");
  // Duplicate names among accessible warps raise an error instead of picking one.
  if(matches.Length>1)throw new InvalidOperationException("More than one warp has that name. Type /warp and select a destination from the list.");
  return matches[0];}
 /// <summary>
 /// Returns "" when the warp is usable, otherwise a message meant for the player.
 /// </summary>
 public static string CheckDestination(Warp warp){
  if(warp==null||string.IsNullOrEmpty(warp.id)||!warp.position.Finite)return "This warp has an invalid destination. Ask an admin to save it again.";
  if(float.IsNaN(warp.cooldown)||float.IsInfinity(warp.cooldown)||warp.cooldown<0||warp.cooldown>MaximumCooldownSeconds)return "This warp has an invalid cooldown. Ask an admin to save it again.";
  return "";}
}
[Serializable] public sealed class WarpPortal{public string id=Id.New();public string name="New portal";public string warp="";public Vec position;public float yaw,scale=1;public long zdoUser;public uint zdoId;public bool enabled=true;}
public static class WeaverKeys{
 /// <summary>
 /// Valid, Prefab and FromPrefab compare case-sensitively against these names.
 /// FromPrefab("VW_Key_Frost") gives "Frost", and an unknown prefab gives "".
 /// </summary>
 public static readonly string[] Types={"Ember","Tide","Grove","Frost","Storm","Sun","Moon","Void"};
 public static bool Valid(string type)=>Array.Exists(Types,value=>value==type);
 public static string Prefab(string type)=>"VW_Key_"+type;
 public static string Name(string type)=>type+" Key";
 public static string FromPrefab(string prefab)=>Array.Find(Types,type=>Prefab(type)==prefab)??"";
 /// <summary>
 /// A null issue never matches, and owner, type and binding must all be exactly equal.
 /// </summary>
 public static bool Matches(KeyIssue issue,string owner,string type,string binding)=>issue!=null&&issue.owner==owner&&issue.type==type&&issue.binding==binding;
}
/// <summary>
/// Every new WorldData begins with one Moderator role holding five capabilities. That includes the
/// temporary instance built inside GroupCopies.Create.
/// </summary>
[Serializable] public class WorldData{public int revision;public int schema=1;public string world="";public string welcome="Welcome to the server!";public string rules="Be respectful.";public List<Graph> drafts=new List<Graph>();public List<Graph> graphs=new List<Graph>();public List<Graph> history=new List<Graph>();public List<Npc> npcs=new List<Npc>();public List<Zone> zones=new List<Zone>();public List<Spawner> spawners=new List<Spawner>();public List<QuestState> quests=new List<QuestState>();public List<QuestProgress> questProgress=new List<QuestProgress>();public List<KeyIssue> issuedKeys=new List<KeyIssue>();public List<EventChest> chests=new List<EventChest>();public List<Warp> warps=new List<Warp>();public List<CameraCue> cameraCues=new List<CameraCue>();public List<AudioTrack> audioTracks=new List<AudioTrack>();public List<MediaAsset> mediaAssets=new List<MediaAsset>();public List<WorldObjectGroup> objectGroups=new List<WorldObjectGroup>();public List<WarpPortal> warpPortals=new List<WarpPortal>();public List<WorldDecoration> decorations=new List<WorldDecoration>();public List<LightPreset> lightPresets=new List<LightPreset>();public List<PropHuntEvent> propHunts=new List<PropHuntEvent>();public List<PropHuntScore> propHuntScores=new List<PropHuntScore>();public List<CustomEventDefinition> customEvents=new List<CustomEventDefinition>();public List<CostumeReward> costumeRewards=new List<CostumeReward>();public List<CostumeClaim> costumeClaims=new List<CostumeClaim>();public List<CostumeUnlock> costumeUnlocks=new List<CostumeUnlock>();public List<Kit> kits=new List<Kit>();public List<Role> roles=new List<Role>{new Role{name="Moderator",capabilities=new List<string>{"players.view","players.moderate","players.teleport","community.edit","history.view"}}};public List<Assignment> assignments=new List<Assignment>();public List<PlayerClan> clans=new List<PlayerClan>();public List<PersonalHome> homes=new List<PersonalHome>();public List<PersonalCheckpoint> checkpoints=new List<PersonalCheckpoint>();public List<SocialProgress> socialProgress=new List<SocialProgress>();public List<RankPromotion> rankPromotions=new List<RankPromotion>();public List<Audit> audit=new List<Audit>();public List<Notice> notices=new List<Notice>();public List<PlayerRecord> players=new List<PlayerRecord>();public List<PlayerIdentity> identities=new List<PlayerIdentity>();public List<GraveRecoveryPoint> graveRecoveryPoints=new List<GraveRecoveryPoint>();public List<GraveMoveRecord> graveMoves=new List<GraveMoveRecord>();public List<GraveRecoveryNotice> graveNotices=new List<GraveRecoveryNotice>();public List<WorldEdit> edits=new List<WorldEdit>();public Dictionary<string,string> variables=new Dictionary<string,string>();public Dictionary<string,double> claims=new Dictionary<string,double>();}
[Serializable] public sealed class WorldObjectGroup{public string id=Id.New();public string name="New group";public bool locked,hideMarkers;public List<WorldObjectRef> members=new List<WorldObjectRef>();}
/// <summary>
/// Camera references include the point id, so each camera point is its own group member, for
/// example "Camera:c1:p2", while props give "Prop:d1".
/// </summary>
[Serializable] public sealed class WorldObjectRef{public string kind="Prop",id="",pointId="";public string Key=>kind+":"+id+(kind=="Camera"?":"+pointId:"");}
[Serializable] public sealed class WorldDecoration{public string id=Id.New();public string name="New light";public string kind="Light";public string lightPresetId="";public string lightModel="light_holder";public bool overrideLight;public string mediaId="";public string mediaExtension="";public int mediaBytes;public Vec position;public float yaw,scale=1;public bool enabled=true;public Vec color=new Vec(1,.65f,.3f);public float intensity=1.5f,range=8;public bool shadows;public string text="",imageUrl="";public string imageData="";public string imageHash="";public bool uploaded;public bool backboard=true;public bool flag;public long zdoUser;public uint zdoId;}
public static class WorldDecorationMetadata{
 /// <summary>
 /// Copies every field except imageData, zdoUser and zdoId, and normalizes lightModel through
 /// LightPresets.Model. A null value throws on the first field read.
 /// </summary>
 public static WorldDecoration ForNetwork(WorldDecoration value)=>new WorldDecoration{id=value.id,name=value.name,kind=value.kind,lightPresetId=value.lightPresetId,lightModel=LightPresets.Model(value.lightModel),overrideLight=value.overrideLight,position=value.position,yaw=value.yaw,scale=value.scale,enabled=value.enabled,color=value.color,intensity=value.intensity,range=value.range,shadows=value.shadows,text=value.text,imageUrl=value.imageUrl,imageHash=value.imageHash,uploaded=value.uploaded,flag=value.flag,backboard=value.backboard,mediaId=value.mediaId,mediaExtension=value.mediaExtension,mediaBytes=value.mediaBytes};
}
/// <summary>
/// partialCamera is set when any copied camera took only some of its source points.
/// </summary>
public sealed class WorldGroupCopy{public WorldObjectGroup group;public List<WorldDecoration> props=new List<WorldDecoration>();public List<CameraCue> cameras=new List<CameraCue>();public bool partialCamera;}
public static class GroupCopies{
 /// <summary>
 /// Nothing is added to world, so the caller must store result.props, result.cameras and
 /// result.group. The copies get fresh ids from the Id.New field initializers, because no id is
 /// copied.
 /// </summary>
 public static WorldGroupCopy Create(WorldData world,WorldObjectGroup original,Vec offset){
  WorldGroups.Validate(world,original);
  if(original.locked) throw new InvalidOperationException("Unlock this group before duplicating it.");
  if(original.members.Count==0) throw new InvalidOperationException("Add objects to this group first.");
  var result=new WorldGroupCopy{group=new WorldObjectGroup{name=CopyName(original.name),hideMarkers=original.hideMarkers}};
  foreach(var member in original.members.Where(x=>x.kind=="Prop")){
   // First throws InvalidOperationException when no decoration has the member's id.
   var source=world.decorations.First(x=>x.id==member.id);
   var copy=new WorldDecoration{name=CopyName(source.name),kind=source.kind,lightPresetId=source.lightPresetId,lightModel=source.lightModel,overrideLight=source.overrideLight,position=source.position,yaw=source.yaw,scale=source.scale,enabled=source.enabled,color=source.color,intensity=source.intensity,range=source.range,shadows=source.shadows,text=source.text,imageUrl=source.imageUrl,imageData=source.imageData,imageHash=source.imageHash,uploaded=source.uploaded,flag=source.flag,backboard=source.backboard,mediaId=source.mediaId,mediaExtension=source.mediaExtension,mediaBytes=source.mediaBytes};
   result.props.Add(copy);result.group.members.Add(new WorldObjectRef{id=copy.id});
  }
  // Members are grouped by cue id, so several selected points of one cue become a single copied
  // cue.
  foreach(var members in original.members.Where(x=>x.kind=="Camera").GroupBy(x=>x.id)){
   var source=world.cameraCues.First(x=>x.id==members.Key);
   // whole is true when every source point is selected, and it is also true when the source has no
   // points at all.
   var keys=new HashSet<string>(members.Select(x=>x.pointId));bool whole=source.points.All(x=>keys.Contains(x.id));
   var camera=new CameraCue{name=CopyName(source.name),seconds=source.seconds,holdSeconds=source.holdSeconds,timeline=source.timeline,stopAudioAtEnd=source.stopAudioAtEnd};
   // Points are copied in the source's own order, each given a new id, and each one is registered
   // as its own group member.
   foreach(var old in source.points.Where(x=>keys.Contains(x.id))){var point=CameraTimeline.CopyPoint(old,false);point.id=Id.New();camera.points.Add(point);result.group.members.Add(new WorldObjectRef{kind="Camera",id=camera.id,pointId=point.id});}
   // Timeline cues are kept only for whole copies. A partial timeline copy shorter than 0.1 s gets
   // a 1-second hold on its first point.
   if(whole)foreach(var cue in source.cues)camera.cues.Add(new SceneTimelineCue{kind=cue.kind,at=cue.at,reference=cue.reference,text=cue.text,seconds=cue.seconds,textColor=cue.textColor,textSpeed=cue.textSpeed});
   else{result.partialCamera=true;if(camera.timeline&&CameraTimeline.Duration(camera)<.1f)camera.points[0].holdSeconds=1;}
   result.cameras.Add(camera);
  }
  // Translating a throwaway WorldData that holds only the copies moves the new objects by offset
  // and leaves the originals in place.
  WorldGroups.Translate(new WorldData{decorations=result.props,cameraCues=result.cameras},result.group,offset);
  // Validation runs after translation, so it checks the final positions.
  foreach(var camera in result.cameras)SceneRules.ValidateCamera(camera);
  return result;
 }
 /// <summary>
 /// Cuts names to 73 characters before adding " copy", so an 80-character name becomes 78
 /// characters. A null name throws.
 /// </summary>
 static string CopyName(string name)=>(name.Length>73?name.Substring(0,73):name)+" copy";
}
[Serializable] public class WorldEdit{public string id=Id.New();public string actor="",label="",kind="",target="",before="",after="";public double time;}
}
