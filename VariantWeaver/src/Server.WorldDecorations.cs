/*
 * Handles server-side requests that place, edit and delete admin warp portals and world
 * decorations (lights, images and notes), and tracks the state of WeaverEditor teleports and
 * /return trips. Each edit takes a JSON snapshot of World first, changes the lists, and restores
 * the snapshot if a step throws. The networked game objects are updated only after the data change
 * has succeeded. The Reconcile methods match existing networked objects to saved entries by the id
 * stored on each object, and TickWarpPortals repeats the portal sync on a timer. Travel runs in
 * stages: PrepareWeaverTeleport stages a trip, WeaverTravelConfirm checks it and replies, and
 * CompleteWeaverTeleport settles it.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
    public sealed partial class Server:IGraphHost,IGraphCooldownBypass
    {
        /// <summary>
        /// Returns false for ops it does not handle, so the caller can try other handlers.
        /// warpPortalUse is handled before the admin check, so any peer can use a portal, while
        /// save and delete need Owner, the world.edit permission and a matching revision.
        /// </summary>
        private bool WarpPortalRequest(long peer,Packet request){
            // Declared outside the try so the object step after it can use the saved or removed
            // portal.
            VariantWeaver.Core.WarpPortal changed;
            if(request.op=="warpPortalUse"){UseWarpPortal(peer,request.id);return true;}
            if(request.op!="warpPortalSave"&&request.op!="warpPortalDelete")return false;
            if(!Owner(peer))throw new InvalidOperationException("Only server admins can place or edit world portals.");
            Demand(peer,"world.edit");
            CheckRevision(request);
            // The rollback in the catch restores this snapshot only if saveGeneration has not
            // moved during the attempt.
            string before=Transport.Json(World);long generation=saveGeneration;
            try{
                // The limit of 200 applies only to new ids. Copying the old entry's ZDO ids lets
                // SyncWarpPortal reuse the placed object instead of spawning a second one.
                // RemoveAll followed by Add keeps one entry per id and moves it to the end of the
                // list.
                if(request.op=="warpPortalSave"){changed=Transport.Parse<VariantWeaver.Core.WarpPortal>(request.json);ValidateWarpPortal(changed);
                VariantWeaver.Core.WarpPortal old=World.warpPortals.Find(x=>x.id==changed.id);if(old==null&&World.warpPortals.Count>=200)throw new InvalidOperationException("Portal limit is 200.");changed.zdoUser=old?.zdoUser??0;changed.zdoId=old?.zdoId??0;World.warpPortals.RemoveAll(x=>x.id==changed.id);World.warpPortals.Add(changed);Changed(peer,request.op,changed.name);}
                else{changed=World.warpPortals.Find(x=>x.id==request.id)??throw new InvalidOperationException("Portal missing. Refresh the list.");World.warpPortals.Remove(changed);Changed(peer,request.op,changed.name);}
            }catch{if(saveGeneration==generation)World=Transport.Parse<VariantWeaver.Core.WorldData>(before);throw;}
            // Runs outside the try, so a failure while touching game objects does not roll back
            // the saved data.
            if(request.op=="warpPortalDelete")DestroyWarpPortal(changed);else SyncWarpPortal(changed);
            return true;
        }
        /// <summary>
        /// The id must be a 32-digit "N" Guid. The name must be 1–80 characters with no control
        /// characters or angle brackets. Height must be between -1000 and 10000, with no x/z bound
        /// here, scale must be 0.5–3, and the warp must exist. Yaw is then wrapped into [0,360), so
        /// -90 becomes 270 and 450 becomes 90.
        /// </summary>
        private void ValidateWarpPortal(VariantWeaver.Core.WarpPortal portal){if(portal==null||!Guid.TryParseExact(portal.id,"N",out _)||string.IsNullOrWhiteSpace(portal.name)||portal.name.Length>80||portal.name.Any(char.IsControl)||portal.name.Contains("<")||portal.name.Contains(">")||!portal.position.Finite||portal.position.y<-1000||portal.position.y>10000||float.IsNaN(portal.yaw)||float.IsInfinity(portal.yaw)||float.IsNaN(portal.scale)||portal.scale<0.5f||portal.scale>3)throw new InvalidOperationException("Choose a name, valid position and a portal size from 0.5 to 3.");if(World.warps.All(x=>x.id!=portal.warp))throw new InvalidOperationException("Choose an existing warp destination.");portal.yaw=Mathf.Repeat(portal.yaw,360);}
        /// <summary>
        /// The iterative query fills values a chunk at a time and is called repeatedly until it
        /// reports that it has finished.
        /// </summary>
        private List<ZDO> WarpPortalObjects(){List<ZDO> values=new();int index=0;do{}while(!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VW_WarpPortal",values,ref index));return values;}
        /// <summary>
        /// An object counts as this portal's only if its prefab hash is the portal prefab and its
        /// vw_portal string equals the portal id.
        /// </summary>
        private static bool IsWarpPortalObject(ZDO zdo,VariantWeaver.Core.WarpPortal portal){return zdo!=null&&zdo.GetPrefab()==StringExtensionMethods.GetStableHashCode("VW_WarpPortal")&&zdo.GetString("vw_portal","")==portal.id;}
        /// <summary>
        /// The first pass keeps one object per enabled portal and destroys objects whose id is
        /// unknown or disabled. It also destroys any second object with an id already claimed. It
        /// records the kept object's ids and sets dirty when they differ from the saved ones. The
        /// second pass then spawns or updates every portal.
        /// </summary>
        private void ReconcileWarpPortals()
        {
            VariantWeaver.Core.WorldData data=World; if(data.warpPortals==null)data.warpPortals=new();
            HashSet<string> claimed=new();
            foreach(ZDO zdo in WarpPortalObjects()){string id=zdo.GetString("vw_portal","");VariantWeaver.Core.WarpPortal portal=World.warpPortals.Find(x=>x.id==id&&x.enabled);
                if(portal==null||!claimed.Add(id))DestroyPortalObject(zdo);else{if(portal.zdoUser!=zdo.m_uid.UserID||portal.zdoId!=zdo.m_uid.ID)dirty=true;portal.zdoUser=zdo.m_uid.UserID;portal.zdoId=zdo.m_uid.ID;}}
            foreach(VariantWeaver.Core.WarpPortal portal in World.warpPortals)SyncWarpPortal(portal);
        }
        /// <summary>
        /// Takes ownership before destroying. Decoration cleanup uses this method as well.
        /// </summary>
        private static void DestroyPortalObject(ZDO zdo){zdo.SetOwner(ZNet.GetUID());ZDOMan.instance.DestroyZDO(zdo);}
        private void DestroyWarpPortal(VariantWeaver.Core.WarpPortal portal)
        {
            // Removes every matching object, not only the one whose ids are recorded, then clears
            // the stored ids.
            foreach(ZDO zdo in WarpPortalObjects().Where(z=>IsWarpPortalObject(z,portal)))DestroyPortalObject(zdo);portal.zdoUser=0;portal.zdoId=0;
        }
        private void SyncWarpPortal(VariantWeaver.Core.WarpPortal portal)
        {
            // Disabled portals lose their object only when an id is recorded, which avoids a full
            // object scan on every tick.
            if(!portal.enabled){if(portal.zdoId!=0)DestroyWarpPortal(portal);return;}
            ZDO zdo=ZDOMan.instance.GetZDO(new ZDOID(portal.zdoUser,portal.zdoId));
            // A missing object, or an id now held by some other object, leads to a fresh spawn.
            if(!IsWarpPortalObject(zdo,portal))
            {
                // If the prefab is not registered the method returns with the ids cleared, and the
                // next tick tries again.
                portal.zdoUser=0;portal.zdoId=0;GameObject prefab=ZNetScene.instance.GetPrefab("VW_WarpPortal");if(!prefab)return;
                // Instantiating the prefab creates the networked object. A null ZDO means
                // networking is not ready, and the method throws.
                zdo=UnityEngine.Object.Instantiate(prefab,Plugin.Unity(portal.position),Quaternion.Euler(0,portal.yaw,0)).GetComponent<ZNetView>().GetZDO()
                    ??throw new InvalidOperationException("Portal networking is not ready.");
                zdo.Set("vw_portal",portal.id);portal.zdoUser=zdo.m_uid.UserID;portal.zdoId=zdo.m_uid.ID;dirty=true;
            }
            VariantWeaver.Core.Warp warp=World.warps.Find(x=>x.id==portal.warp);
            // The destination is the warp's name, or empty when the warp is gone. In that case
            // ready is false, so the portal shows as not usable.
            string config=Transport.Json(portal),destination=warp?.name??"";bool ready=warp!=null&&portal.enabled;
            // Skips all writes when the config, destination and ready flag on the object already
            // match, so the periodic tick does not resend unchanged data.
            if(zdo.GetString("vw_portalConfig","")==config&&zdo.GetString("vw_portalDestination","")==destination&&zdo.GetBool("vw_portalReady")==ready)return;
            // Takes ownership before setting the values and moving the object to the saved
            // position and rotation.
            zdo.SetOwner(ZNet.GetUID()); zdo.Set("vw_portalDestination",destination); zdo.Set("vw_portalReady",ready); zdo.Set("vw_portalConfig",config);
            zdo.SetPosition(Plugin.Unity(portal.position)); zdo.SetRotation(Quaternion.Euler(0,portal.yaw,0));
        }
        private void TickWarpPortals()
        {
            // Syncs at most every 3 seconds. After an exception it waits 30 seconds before
            // retrying and logs only the message.
            if(Now<nextPortalSync || ZDOMan.instance==null)return;
            nextPortalSync=Now+3;
            try{foreach(VariantWeaver.Core.WarpPortal portal in World.warpPortals)SyncWarpPortal(portal);}
            catch(Exception ex){nextPortalSync=Now+30;p.LogWarning("Portals: "+ex.Message);}
        }

        /// <summary>
        /// Peer 0 stands for the local host player. The key is "account|characterID", so two
        /// characters on one account get separate return points.
        /// </summary>
        private string ReturnIdentity(long peer){
            string guid=peer==0?(Player.m_localPlayer?Player.m_localPlayer.GetPlayerID().ToString():""):(ZNet.instance?.GetPeer(peer)?.m_characterID.ToString()??"");
            string account=Identity(peer);
            if(account==""||guid=="")throw new InvalidOperationException("Player is not ready.");
            return account+"|"+guid;
        }
        private void ClearWeaverReturns(){returnTrips.Clear();returnCooldowns.Clear();travelProposals.Clear();}
        /// <summary>
        /// Players whose identity is not ready are left out of the online set. After the trips are
        /// ticked, proposals whose trip is gone are dropped, and cooldowns are dropped for anyone
        /// offline.
        /// </summary>
        private void TickWeaverReturns(){HashSet<string>online=new HashSet<string>();foreach(Person candidate in People())try{online.Add(ReturnIdentity(candidate.peer));}catch(InvalidOperationException){}returnTrips.Tick(Now,online);foreach(string id in travelProposals.Keys.Where(id=>!returnTrips.Contains(id)).ToArray())travelProposals.Remove(id);foreach(string key in returnCooldowns.Keys.Where(k=>!online.Contains(k)).ToArray())returnCooldowns.Remove(key);}
        /// <summary>
        /// Only Teleport and WeaverReturn effects are staged. The trip's origin is the actor's
        /// current position, and its deadlines are set to Now plus 240 and Now plus 120. The stored
        /// proposal is a separate object made by a JSON round trip, so later edits to effect do not
        /// change it.
        /// </summary>
        private void PrepareWeaverTeleport(long peer,Packet effect){if(effect.a!="Teleport"&&effect.a!="WeaverReturn")return;ApplyTravelPolicy(effect);if(!effect.position.Finite)throw new InvalidOperationException("Invalid WeaverEditor destination.");Person actor=People().Find(x=>x.peer==peer)??throw new InvalidOperationException("Player not found.");returnTrips.Stage(effect.id,ReturnIdentity(peer),peer,effect.token,actor.position,effect.a=="WeaverReturn",Now+240,Now+120);travelProposals[effect.id]=Transport.Parse<Packet>(Transport.Json(effect));BeginCostumeTravel(peer);}
        /// <summary>
        /// Copies the current travel policy onto the packet, turning null item lists into empty
        /// strings.
        /// </summary>
        private void ApplyTravelPolicy(Packet effect){effect.travelRules=VariantWeaver.Core.TravelRules.FromPolicy(p.Policy);effect.blockedTravelItems=p.Policy.BlockedTravelItems??"";effect.allowedTravelItems=p.Policy.AllowedTravelItems??"";effect.travelRulesRevision=p.Policy.TravelRulesRevision;effect.travelWithCompanions=p.Policy.TravelWithCompanions;effect.companionTravelRange=p.Policy.CompanionTravelRange;effect.companionTravelLimit=p.Policy.CompanionTravelLimit;}
        /// <summary>
        /// Always replies and returns true for weaverTravelConfirm. A failure goes back as the base
        /// exception message in response.b, with flag left false.
        /// </summary>
        private bool WeaverTravelRequest(long peer,Packet request){
            if(request.op!="weaverTravelConfirm")return false;Packet response=new Packet{op="weaverTravelReady",id=request.id,token=request.token,text=request.text};
            // The request must carry an "N" Guid in text and the staged token, and returnTrips
            // must still allow the trip for this identity and peer. The hold time comes back from
            // CanDispatch.
            try{if(!Guid.TryParseExact(request.text,"N",out _)||!travelProposals.TryGetValue(request.id,out Packet effect)||effect.token!=request.token||!returnTrips.CanDispatch(request.id,ReturnIdentity(peer),peer,request.token,Now,out double hold))throw new InvalidOperationException("This travel request expired. Please try again.");
                // A command receipt qualifies when it belongs to this peer, has the same token and
                // has not expired.
                bool commandReceipt=commandReceipts.TryGetValue(request.id,out var receipt)&&receipt.Item1==peer&&receipt.Item3==request.token&&receipt.Item6>=Now;
                // A direct portal route qualifies when a pending route for this peer and token is
                // unexpired and an unfinished engine run for the same player is waiting on that
                // token.
                bool directPortal=pending.TryGetValue(request.id,out var route)&&route.Item1==peer&&route.Item2==request.token&&route.Item4>=Now&&Engine.Runs.Any(run=>run.id==request.id&&!run.done&&run.peer==peer&&run.player==Identity(peer)&&run.waiting==request.token);
                if(!commandReceipt && !directPortal)throw new InvalidOperationException("This travel request is no longer active.");
                // The policy is applied again so the reply carries the current rules. The hold is
                // capped, so a hold of 300 is sent as 120.
                RequireSafeTravel(peer);ApplyTravelPolicy(effect);response.flag=true;response.value=Math.Min(120,hold);response.json=Transport.Json(effect);}
            catch(Exception ex){response.b=ex.GetBaseException().Message;}
            p.Net.Reply(peer,response);return true;
        }
        /// <summary>
        /// Unknown ids are ignored. The proposal is removed only when Complete accepts the result,
        /// and a notice is sent only when Complete reports a normal trip.
        /// </summary>
        private void CompleteWeaverTeleport(long peer,Packet result){if(!returnTrips.Contains(result.id))return;if(!returnTrips.Complete(result.id,ReturnIdentity(peer),peer,result.token,result.flag,Now,out bool normal))return;travelProposals.Remove(result.id);if(normal)p.Net.Reply(peer,new Packet{op="notice",text=result.flag?"Returned to your last WeaverEditor departure point.":"Return failed. Your WeaverEditor return point has been kept."});}
        private void RequestWeaverReturn(long peer){
            // Errors here are sent to the player as a notice instead of being thrown.
            try{RequireSafeTravel(peer);string key=ReturnIdentity(peer);returnTrips.RequireReady(key);if(!returnTrips.TryGetOrigin(key,out VariantWeaver.Core.Vec origin))throw new InvalidOperationException("No WeaverEditor return point. Use a WeaverEditor teleport first; regular portals do not count.");
                // The 5-second cooldown is neither checked nor set for players allowed the admin
                // debug bypass.
                if(!CanUseAdminDebugBypass(peer)&&returnCooldowns.TryGetValue(key,out var ready)&&ready>Now)throw new InvalidOperationException("Wait a moment before using /return again.");if(!CanUseAdminDebugBypass(peer))returnCooldowns[key]=Now+5;SendEffect(peer,new Packet{a="WeaverReturn",position=origin});}
            catch(Exception ex){p.Net.Reply(peer,new Packet{op="notice",text=ex.Message});}
        }
        /// <summary>
        /// Light preset requests are tried first. Image and note reads are open to any nearby
        /// player, while save and delete follow the same admin, permission, revision and rollback
        /// pattern as portals.
        /// </summary>
        private bool WorldDecorationRequest(long peer,Packet request){
            if(LightPresetRequest(peer,request))return true;
            VariantWeaver.Core.WorldDecoration changed;
            // Each peer may request an image at most every 0.2 seconds and must be within 100
            // metres (squared distance 10000). The hash in a must match the current image. Data
            // stored inline is sent as is; otherwise the bytes are read from the image store by
            // hash and Base64-encoded.
            if(request.op=="worldImageGet"){if(worldImageRequests.TryGetValue(peer,out var last)&&Now-last<0.2)throw new InvalidOperationException("Please wait a moment for the image.");worldImageRequests[peer]=Now;VariantWeaver.Core.WorldDecoration image=World.decorations.Find(x=>x.id==request.id&&x.enabled&&x.kind=="Image")??throw new InvalidOperationException("This image is unavailable.");Person asker=People().Find(x=>x.peer==peer);if(asker==null||asker.position.DistanceSquared(image.position)>10000)throw new InvalidOperationException("Move closer to load the image.");if(request.a!=image.imageHash)throw new InvalidOperationException("This image changed. Refresh its frame.");string encoded=image.imageData;if(encoded==""&&image.imageHash!=""){byte[] bytes=imageStore?.ReadAll(image.imageHash)??throw new InvalidOperationException("This image is unavailable.");encoded=Convert.ToBase64String(bytes);}if(encoded=="")throw new InvalidOperationException("This image is unavailable.");p.Net.Reply(peer,new Packet{op="worldImageData",id=image.id,a=image.imageHash,text=encoded});return true;}
            // A note can be read only within 5 metres (squared distance 25).
            if(request.op=="worldNoteRead"){VariantWeaver.Core.WorldDecoration note=World.decorations.Find(x=>x.id==request.id&&x.enabled&&x.kind=="Note")??throw new InvalidOperationException("This note is unavailable.");Person reader=People().Find(x=>x.peer==peer);if(reader==null||reader.position.DistanceSquared(note.position)>25)throw new InvalidOperationException("Move closer to read the note.");p.Net.Reply(peer,new Packet{op="worldNote",a=note.name,text=note.text});return true;}
            if(request.op!="worldDecorationSave"&&request.op!="worldDecorationDelete")return false;
            if(!Owner(peer))throw new InvalidOperationException("Only server admins can place or edit world decorations.");
            Demand(peer,"world.edit");CheckRevision(request);string before=Transport.Json(World);long generation=saveGeneration;
            // Existing entries must not be locked by a world group, and a placed light cannot
            // change its preset. A preset's values are applied unless the light overrides them. An
            // image save with no new media, data or URL keeps the old hash and upload flag. The
            // upload budget counts inline data of other entries against max(2 MiB, 4 × the content
            // limit); for example, a limit of 1,000,000 bytes allows 4,000,000. At most eight
            // enabled lights may cast shadows.
            try{if(request.op=="worldDecorationSave"){changed=Transport.Parse<VariantWeaver.Core.WorldDecoration>(request.json)??throw new InvalidOperationException("Decoration missing.");VariantWeaver.Core.WorldDecoration old=World.decorations.Find(x=>x.id==changed.id);if(old!=null)VariantWeaver.Core.WorldGroups.DemandUnlocked(World,new VariantWeaver.Core.WorldObjectRef{id=old.id});if(old!=null&&!string.IsNullOrEmpty(old.lightPresetId)&&(changed.kind!="Light"||changed.lightPresetId!=old.lightPresetId))throw new InvalidOperationException("A placed light must keep its saved light type.");if(changed.kind=="Light"&&!changed.overrideLight&&!string.IsNullOrEmpty(changed.lightPresetId))VariantWeaver.Core.LightPresets.Apply(LightPresetById(changed.lightPresetId),changed);if(old!=null&&string.IsNullOrEmpty(changed.mediaId)&&string.IsNullOrEmpty(old.mediaId)&&changed.imageData==""&&changed.imageUrl==""){changed.imageHash=old.imageHash;changed.uploaded=old.uploaded;}ValidateDecoration(changed);VariantWeaver.Core.WorldDecoration existingDecoration=old;if(existingDecoration==null&&World.decorations.Count>=200)throw new InvalidOperationException("World decoration limit is 200.");int uploadedBytes=World.decorations.Where(x=>x.id!=changed.id).Sum(x=>x.imageData?.Length??0);int uploadedLimit=Math.Max(2097152,p.ContentLimitBytes*4);if(uploadedBytes+changed.imageData.Length>uploadedLimit)throw new InvalidOperationException("Uploaded world images are full. Use approved image URLs or remove an unused upload.");bool lightShadow=changed.kind=="Light"&&changed.shadows&&changed.enabled;int lightShadows=World.decorations.Count(x=>x.id!=changed.id&&x.kind=="Light"&&x.shadows&&x.enabled);if(lightShadow&&lightShadows>=8)throw new InvalidOperationException("Only eight custom lights can cast shadows. Turn off shadows on another light first.");
                changed.zdoUser=existingDecoration?.zdoUser??0;changed.zdoId=existingDecoration?.zdoId??0;
                // Uploaded bytes move into the image store and inline data is cleared, so the
                // world JSON keeps only the hash.
                if(changed.imageData!=""){imageStore.Save(Convert.FromBase64String(changed.imageData));changed.imageData="";changed.uploaded=true;}
                // Migrate runs after the list changes so that preset data stays consistent with
                // the new entry.
                World.decorations.RemoveAll(x=>x.id==changed.id);World.decorations.Add(changed);VariantWeaver.Core.LightPresets.Migrate(World);Changed(peer,request.op,changed.name);}
            else{changed=World.decorations.Find(x=>x.id==request.id)??throw new InvalidOperationException("Decoration missing. Refresh the list.");VariantWeaver.Core.WorldGroups.DemandUnlocked(World,new VariantWeaver.Core.WorldObjectRef{id=changed.id});World.decorations.Remove(changed);Changed(peer,request.op,changed.name);}}
            catch{if(saveGeneration==generation)World=Transport.Parse<VariantWeaver.Core.WorldData>(before);throw;}
            // Objects are updated only after the data change has succeeded.
            if(request.op=="worldDecorationDelete")DestroyDecoration(changed);else SyncDecoration(changed);return true;
        }
        /// <summary>
        /// Validates and normalises the entry in place, clearing fields that do not apply to its
        /// kind. Later checks depend on the defaults set by earlier ones.
        /// </summary>
        private void ValidateDecoration(VariantWeaver.Core.WorldDecoration value){
            if(value==null||!Guid.TryParseExact(value.id,"N",out _)||!new[]{"Light","Image","Note"}.Contains(value.kind)||string.IsNullOrWhiteSpace(value.name)||value.name.Length>80||value.name.Any(char.IsControl)||value.name.Contains("<")||value.name.Contains(">")||!value.position.Finite||Math.Abs(value.position.x)>20000||Math.Abs(value.position.z)>20000||value.position.y<-1000||value.position.y>10000||float.IsNaN(value.yaw)||float.IsInfinity(value.yaw)||float.IsNaN(value.scale)||float.IsInfinity(value.scale)||value.scale<0.25f||value.scale>WorldImageRules.MaximumScale)throw new InvalidOperationException("Choose a valid name, position and size.");
            value.mediaId??="";
            // A media-library image takes its fields from the asset through MediaRules; any other
            // entry has its media fields cleared.
            if(value.kind=="Image"&&value.mediaId!="")VariantWeaver.Core.MediaRules.Apply(World.mediaAssets.Find(x=>x.id==value.mediaId&&x.kind=="Image")??throw new InvalidOperationException("Choose an image that exists in the media library."),value);else{value.mediaId="";value.mediaExtension="";value.mediaBytes=0;}
            value.lightPresetId??="";if(value.kind=="Light")VariantWeaver.Core.LightPresets.ValidateModel(value.lightModel);
            value.lightModel=VariantWeaver.Core.LightPresets.Model(value.lightModel);
            // Non-light entries drop their preset id, and a light's preset id must be empty or an
            // "N" Guid.
            if(value.kind!="Light")value.lightPresetId="";else if(value.lightPresetId!=""&&!Guid.TryParseExact(value.lightPresetId,"N",out _))throw new InvalidOperationException("Invalid light type reference.");
            // Notes hold at most 4000 characters, with no angle brackets allowed.
            value.text??="";value.imageUrl??="";value.imageData??="";if(value.text.Length>4000||value.text.Contains("<")||value.text.Contains(">"))throw new InvalidOperationException("Notes can hold 4000 plain-text characters.");
            // Every kind is checked against the light ranges, so images and notes also need valid
            // colour, intensity and range values.
            if(!value.color.Finite||value.color.x<0||value.color.x>1||value.color.y<0||value.color.y>1||value.color.z<0||value.color.z>1||float.IsNaN(value.intensity)||value.intensity<0||value.intensity>5||float.IsNaN(value.range)||value.range<1||value.range>25)throw new InvalidOperationException("Light colour must be 0–1, intensity 0–5 and range 1–25 metres.");
            // Non-image entries lose all image fields.
            if(value.kind!="Image"){value.imageUrl="";value.imageData="";value.imageHash="";value.uploaded=false;}
            else if(value.mediaId==""){
                // The Base64 length is capped at twice the byte limit before decoding. The decoded
                // bytes must pass the server's image rules, and then the hash is computed and any
                // URL is dropped.
                if(value.imageData!=""){if(value.imageData.Length>WorldImageRules.MaximumBytes*2)throw new InvalidOperationException("Use an image up to "+WorldImageRules.LimitDescription+".");byte[] bytes;try{bytes=Convert.FromBase64String(value.imageData);}catch{throw new InvalidOperationException("Upload a valid PNG or JPG image.");}if(!WorldImageRules.ValidImage(bytes,WorldImageRules.ServerLimits))throw new InvalidOperationException("Use a PNG/JPG up to "+WorldImageRules.LimitDescription+".");value.imageUrl="";value.imageHash=WorldImageRules.ImageHash(bytes);value.uploaded=true;}
                else{if(value.imageUrl!=""&&!WorldImageRules.AllowedUrl(value.imageUrl,WorldImageRules.AllowedHosts))throw new InvalidOperationException("Add this image host to the server's World images config first. Use a direct HTTP(S) PNG/JPG link.");if(value.imageUrl!=""){value.imageHash="";value.uploaded=false;}}
            }
            // Wraps yaw into [0,360), the same way as for portals.
            value.yaw=Mathf.Repeat(value.yaw,360);
        }
        private List<ZDO> DecorationObjects(){List<ZDO>values=new();int index=0;do{}while(!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VW_WorldDecoration",values,ref index));return values;}
        private static bool IsDecorationObject(ZDO zdo,VariantWeaver.Core.WorldDecoration value){return zdo!=null&&zdo.GetPrefab()==StringExtensionMethods.GetStableHashCode("VW_WorldDecoration")&&zdo.GetString("vw_decoration","")==value.id;}
        /// <summary>
        /// Migrates light presets, then moves valid inline images into the store; an image that
        /// fails to migrate is logged and left inline. It then claims objects and syncs in the same
        /// way as ReconcileWarpPortals.
        /// </summary>
        private void ReconcileWorldDecorations(){
            VariantWeaver.Core.WorldData data=World;if(data.decorations==null)data.decorations=new();
            if(VariantWeaver.Core.LightPresets.Migrate(World))dirty=true;
            foreach(VariantWeaver.Core.WorldDecoration value in World.decorations.Where(x=>x.kind=="Image"&&x.imageData!="").ToArray())
            {
                try{byte[] bytes=Convert.FromBase64String(value.imageData);
                    if(WorldImageRules.ValidImage(bytes,WorldImageRules.ServerLimits)){imageStore.Save(bytes);value.imageHash=WorldImageRules.ImageHash(bytes);value.uploaded=true;value.imageData="";dirty=true;}}
                catch(Exception ex){p.LogWarning("Saved world image could not be migrated: "+ex.Message);}
            }
            HashSet<string> claimed=new();
            foreach(ZDO zdo in DecorationObjects()){string id=zdo.GetString("vw_decoration","");VariantWeaver.Core.WorldDecoration value=World.decorations.Find(x=>x.id==id&&x.enabled);
                // Orphaned and duplicate decoration objects go through DestroyPortalObject, which
                // takes ownership and destroys them.
                if(value==null||!claimed.Add(id))DestroyPortalObject(zdo);else{if(value.zdoUser!=zdo.m_uid.UserID||value.zdoId!=zdo.m_uid.ID)dirty=true;value.zdoUser=zdo.m_uid.UserID;value.zdoId=zdo.m_uid.ID;}}
            foreach(VariantWeaver.Core.WorldDecoration value in World.decorations)SyncDecoration(value);
        }
        /// <summary>
        /// Also drops the decorationData entry for this id before removing the matching objects and
        /// clearing the stored ids.
        /// </summary>
        private void DestroyDecoration(VariantWeaver.Core.WorldDecoration value){decorationData.Remove(value.id);foreach(ZDO zdo in DecorationObjects().Where(x=>IsDecorationObject(x,value)))DestroyPortalObject(zdo);value.zdoUser=0;value.zdoId=0;}
    }
}
