/*
 * Handles admin requests that place lights and save or delete light presets, the chunked upload,
 * validation, rename and delete of shared media, paced chunked media downloads, and a
 * once-per-second pass that records verified player sessions. Each world-changing path serializes
 * the world to JSON and notes saveGeneration first. On failure it restores that snapshot only if
 * saveGeneration is unchanged, and it syncs or destroys affected decorations only after the change
 * succeeds. An upload is keyed by peer and token: a commit starts file validation on a background
 * Task, and TickMediaTransfers later applies the finished result, re-checking permissions, limits
 * and that the asset's hash and revision still match what was seen at begin. The same tick expires
 * idle uploads, stale downloads and old read grants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
        /// <summary>
        /// Returns false for ops it does not handle, and true once handled; failures are rethrown
        /// after any rollback. worldLightPlace adds one light built from a preset,
        /// worldLightPresetSave upserts a preset and reapplies it to non-overridden lights of that
        /// type, and worldLightPresetDelete removes a preset, with request.flag allowing its placed
        /// lights to be removed as well.
        /// </summary>
        private bool LightPresetRequest(long peer, Packet request)
        {
            bool world = request.op=="worldLightPlace";
            if (!world && request.op!="worldLightPresetSave" && request.op!="worldLightPresetDelete") return false;

            // snapshot stays null until the revision check passes, so errors before that point
            // restore nothing.
            string snapshot=null;
            long generation=saveGeneration;
            WorldDecoration placed=null;
            // typed holds the decorations to sync, or to destroy on delete, after the try block;
            // an empty array means no follow-up.
            WorldDecoration[] typed=Array.Empty<WorldDecoration>();
            bool delete=request.op=="worldLightPresetDelete";
            try
            {
                if(!Owner(peer)) throw new InvalidOperationException("Only server admins can place or edit light types.");
                Demand(peer,"world.edit");
                WorldData d=World;
                if(d.lightPresets==null)d.lightPresets=new List<LightPreset>();

                if(world)
                {
                    // The placement ID must be a GUID in "N" format: 32 hex digits with no
                    // hyphens.
                    if(!Guid.TryParseExact(request.id,"N",out _))throw new InvalidOperationException("Invalid light placement ID.");
                    LightPreset lightPreset=LightPresetById(request.a);
                    placed=LightPresets.Create(lightPreset,request.id,request.position,(float)request.number);
                    ValidateDecoration(placed);
                    // An existing decoration with the same ID counts as a repeat of this placement
                    // only if it is a Light of the same preset, within 0.01 units (squared
                    // distance 0.0001) and with the same yaw. In that case it replies with success
                    // without adding anything; any other collision is an error.
                    WorldDecoration existingLight=World.decorations.Find(x=>x.id==placed.id);
                    if(existingLight!=null)
                    {
                        if(existingLight.kind!="Light" || existingLight.lightPresetId!=lightPreset.id ||
                            existingLight.position.DistanceSquared(placed.position)>0.0001 || existingLight.yaw!=placed.yaw)
                            throw new InvalidOperationException("This placement ID is already in use.");
                        PublishView(peer,null);
                        LightPlacementReply(peer,request,true,"Light already placed.");
                        return true;
                    }
                }

                // The repeat-placement branch above returns before this revision check.
                CheckRevision(request);
                // The snapshot is taken after validation and just before the first mutation.
                snapshot=Transport.Json(World);
                if(world)
                {
                    // The 200 limit counts every placed decoration, not only lights.
                    if(World.decorations.Count>=200)throw new InvalidOperationException("World decoration limit is 200 placed objects.");
                    // The shadow cap applies only when the new light is enabled and casts shadows;
                    // with eight shadow casters already placed, a ninth is refused.
                    if(placed.enabled && placed.shadows && LightPresets.ShadowCount(World.decorations)>=8)throw new InvalidOperationException("Only eight placed lights can cast shadows. Turn shadows off to place more.");
                    World.decorations.Add(placed);
                    typed=new[]{placed};
                    Changed(peer,request.op,placed.name);
                }
                else if(!delete)
                {
                    LightPreset preset=Transport.Parse<LightPreset>(request.json);
                    LightPresets.Validate(preset,WorldImageRules.MaximumScale);
                    // The 200-type limit applies only when the preset ID is new, so an existing
                    // preset can still be updated when the list is full.
                    if(!World.lightPresets.Any(x=>x.id==preset.id) && World.lightPresets.Count>=200)throw new InvalidOperationException("Light type limit is 200.");
                    // The JSON round-trip yields new decoration objects, so Apply and
                    // ValidateDecoration change copies, and World.decorations keeps its old
                    // objects until the swap loop below.
                    typed=World.decorations.Where(x=>x.kind=="Light" && x.lightPresetId==preset.id && !x.overrideLight)
                        .Select(x=>Transport.Parse<WorldDecoration>(Transport.Json(x))).ToArray();
                    foreach(WorldDecoration affected in typed)
                    {
                        // Every affected light must be outside a locked group; one locked light
                        // blocks the whole save.
                        WorldGroups.DemandUnlocked(World,new WorldObjectRef{id=affected.id});
                        LightPresets.Apply(preset,affected);
                        ValidateDecoration(affected);
                    }
                    // The total is the shadow casters not governed by this preset (other presets
                    // or overridden lights) plus the updated copies. For example, 6 others plus 3
                    // updated copies gives 9, which is over 8 and is refused; a total of exactly 8
                    // is allowed.
                    if(LightPresets.ShadowCount(World.decorations.Where(x=>x.lightPresetId!=preset.id||x.overrideLight))+LightPresets.ShadowCount(typed)>8)
                        throw new InvalidOperationException("This change would exceed eight shadow-casting lights. Turn off shadows for this type.");
                    // Remove followed by Add acts as an upsert, and the saved preset moves to the
                    // end of the list.
                    World.lightPresets.RemoveAll(x=>x.id==preset.id);
                    World.lightPresets.Add(preset);
                    foreach(WorldDecoration affected in typed)
                    {
                        // Each updated copy replaces the live decoration with the same ID.
                        int index=World.decorations.FindIndex(x=>x.id==affected.id);
                        World.decorations[index]=affected;
                    }
                    Changed(peer,request.op,preset.name);
                }
                else
                {
                    // For deletes, request.id holds the preset ID.
                    LightPreset preset=LightPresetById(request.id);
                    // Unlike the save path, overridden lights of this preset are included here and
                    // are removed with it.
                    typed=World.decorations.Where(x=>x.kind=="Light" && x.lightPresetId==preset.id).ToArray();
                    // A preset that still has placed lights is deleted only when request.flag is
                    // set, and then all its lights go with it.
                    if(typed.Length!=0 && !request.flag)
                        throw new InvalidOperationException("Remove this type's placed lights first, or use Delete type and all copies.");
                    foreach(WorldDecoration affected in typed)WorldGroups.DemandUnlocked(World,new WorldObjectRef{id=affected.id});
                    World.decorations.RemoveAll(x=>x.kind=="Light" && x.lightPresetId==preset.id);
                    World.lightPresets.Remove(preset);
                    Changed(peer,request.op,preset.name);
                }
            }
            catch(Exception e)
            {
                // The snapshot is restored only when a snapshot exists and saveGeneration has not
                // moved since the method started.
                if(snapshot!=null && generation==saveGeneration) World=Transport.Parse<WorldData>(snapshot);
                // Only placement requests get a lightPlacementResult failure reply here; every
                // failure is still rethrown to the caller.
                if(world) LightPlacementReply(peer,request,false,e.GetBaseException().Message);
                throw;
            }

            // Each decoration is synced or destroyed in its own try block, so one failure only
            // logs a warning and the committed change stands.
            foreach(WorldDecoration affected in typed)
            {
                try
                {
                    if(delete)DestroyDecoration(affected);
                    else SyncDecoration(affected);
                }
                catch(Exception e){p.LogWarning("Light placement sync: "+e.Message);}
            }
            if(world)LightPlacementReply(peer,request,true,"Light placed. Click to place another; Esc to finish.");
            return true;
        }

        /// <summary>
        /// Throws instead of returning null when no preset has this ID.
        /// </summary>
        private LightPreset LightPresetById(string id)
        {
            return World.lightPresets.Find(x=>x.id==id)
                ?? throw new InvalidOperationException("Light type missing. Save it or refresh the list first.");
        }

        private void LightPlacementReply(long peer,Packet request,bool success,string message)
        {
            // The reply echoes the request's id and token so the client can match it to its
            // placement.
            p.Net.Reply(peer,new Packet{op="lightPlacementResult",id=request.id,token=request.token,flag=success,text=message});
        }

        private void InitMediaStore(string directory,long world)
        {
            // Each world gets its own folder, named "media-" followed by the world number, under
            // the given directory.
            mediaStore=new MediaStore(Path.Combine(directory,"media-"+world));
            WorldGroups.Repair(World);
        }

        /// <summary>
        /// Grants read access for 300 seconds under the key "peer:id"; a repeat grant extends it,
        /// and an empty ID is ignored.
        /// </summary>
        private void GrantMedia(long peer,string id)
        {
            if(!string.IsNullOrEmpty(id))mediaGrants[peer+":"+id]=Now+300.0;
        }

        /// <summary>
        /// Access is allowed with world.edit, with an unexpired grant, or for an Image asset used
        /// by an enabled Image decoration within 100 units of the player (squared distance 10000).
        /// Audio assets are readable only through the first two.
        /// </summary>
        private bool CanReadMedia(long peer,MediaAsset asset)
        {
            if(Can(peer,"world.edit"))return true;
            if(mediaGrants.TryGetValue(peer+":"+asset.id,out double until)&&until>Now)return true;
            Person person=People().Find(x=>x.peer==peer);
            return person!=null && asset.kind=="Image" && World.decorations.Any(x=>x.kind=="Image" && x.enabled && x.mediaId==asset.id &&
                x.position.DistanceSquared(person.position)<=10000.0);
        }

        /// <summary>
        /// Claims every op starting with "media" and returns true for all of them. Unlike the light
        /// handler, errors are sent back as a "failed" state reply instead of being rethrown.
        /// mediaGet and mediaReadCancel skip the admin check.
        /// </summary>
        private bool MediaRequest(long peer,Packet request)
        {
            if(request.op==null || !request.op.StartsWith("media",StringComparison.Ordinal))return false;
            try
            {
                // Every media op, reads included, must carry an "N"-format GUID token.
                if(!Guid.TryParseExact(request.token,"N",out _))throw new InvalidOperationException("Invalid media request token.");
                if(request.op=="mediaGet"){ReadMedia(peer,request);return true;}
                if(request.op=="mediaReadCancel"){mediaReads.Remove(peer+":"+request.token);return true;}
                if(!Owner(peer))throw new InvalidOperationException("Only server admins can import or change shared media.");
                Demand(peer,"world.edit");
                if(request.op=="mediaBegin")BeginMediaUpload(peer,request);
                else if(request.op=="mediaChunk")AppendMedia(peer,request);
                else if(request.op=="mediaCommit")CommitMedia(peer,request);
                else if(request.op=="mediaCancel")
                {
                    if(mediaUploads.TryGetValue(peer,out MediaUpload cancelled) && cancelled.token==request.token)CloseMediaUpload(cancelled);
                    MediaUploadReply(peer,request.token,"cancelled",0,"Import cancelled; existing references were kept.");
                }
                else if(request.op=="mediaRename" || request.op=="mediaDelete")EditMedia(peer,request);
                else throw new InvalidOperationException("Unknown media request.");
            }
            catch(Exception e)
            {
                // An active upload is closed only if its token matches this request, so a bad
                // request with another token leaves it running.
                if(request.op!="mediaGet" && mediaUploads.TryGetValue(peer,out MediaUpload failed) && failed.token==request.token)CloseMediaUpload(failed);
                p.Net.Reply(peer,new Packet{op=request.op=="mediaGet"?"mediaDownloadState":"mediaUploadState",token=request.token,id=request.id,b="failed",text=e.GetBaseException().Message});
            }
            return true;
        }

        private void BeginMediaUpload(long peer,Packet request)
        {
            CheckRevision(request);
            // The per-peer time is recorded before the later checks, so a refused attempt still
            // starts a new one-second wait.
            if(mediaBeginRate.TryGetValue(peer,out double last) && Now-last<1.0)throw new InvalidOperationException("Wait a second before starting another import.");
            mediaBeginRate[peer]=Now;
	        if(!p.MediaUploadsEnabled.Value)throw new InvalidOperationException("Media uploads are disabled on this server.");
	        // A peer may have one upload at a time, and the total is capped by the configured slot
	        // count.
	        if(mediaUploads.ContainsKey(peer) || mediaUploads.Count>=MediaPerformance.Uploads(p.MediaUploadSlots.Value))
	            throw new InvalidOperationException("Another upload is in progress. Finish or cancel it first.");
            // Audio files are capped at the configured megabytes times 1024*1024, so 20 MB gives
            // 20971520 bytes; images use the server image byte limit.
            MediaAsset asset=Transport.Parse<MediaAsset>(request.json);MediaRules.Validate(asset,asset?.kind=="Audio"
	                ?p.AudioMaximumFileMb.Value*1024*1024:WorldImageRules.ServerLimits.maxBytes);
            MediaAsset old=World.mediaAssets.Find(x=>x.id==asset.id);
			if(old!=null)
			{
	            // Replacing an existing entry needs request.flag, and the kind and revision the
	            // client saw must still match.
	            if(!request.flag || old.kind!=asset.kind || old.revision != asset.revision)throw new InvalidOperationException("This media changed. Refresh it and confirm Replace everywhere again.");
	            foreach(WorldDecoration affected in World.decorations.Where(x=>x.mediaId==old.id))
	                WorldGroups.DemandUnlocked(World,new WorldObjectRef{id=affected.id});
			}
			if(old==null && World.mediaAssets.Count>=200)
	            throw new InvalidOperationException("The media library holds up to 200 entries.");
            // An empty previousHash and a previousRevision of 0 mean there was no earlier asset;
            // the tick compares both to detect a change made by another admin.
            mediaUploads[peer]=new MediaUpload{peer=peer,token=request.token,asset=asset,previousHash=old?.hash??"",previousRevision=old?.revision??0,touched=Now,
                stage=mediaStore.Begin(asset)};
            MediaUploadReply(peer,request.token,"uploading",0,"Ready to receive the selected file.");
        }

        private MediaUpload Upload(long peer,string token)
        {
            MediaUpload upload;
            // Each successful lookup refreshes touched, so an upload that keeps receiving requests
            // stays clear of the 300-second idle timeout.
            if(!mediaUploads.TryGetValue(peer,out upload) || upload.token!=token)throw new InvalidOperationException("The upload expired or was cancelled. Import the file again.");
            upload.touched=Now;return upload;
        }

        private void AppendMedia(long peer,Packet request)
        {
            MediaUpload upload=Upload(peer,request.token);
            // Chunks are refused once a commit has started. Base64 text is capped at 65536
            // characters, which is at most 49152 bytes.
            if(upload.validation!=null || request.text==null || request.text.Length>65536)
                throw new InvalidOperationException("Invalid media chunk.");
            byte[] bytes=Convert.FromBase64String(request.text);
            upload.stage.Append(bytes,request.number);
            MediaUploadReply(peer,upload.token,"uploading",upload.stage.Written,"Uploading to the host/server media folder…");
        }

        private void CommitMedia(long peer,Packet request)
        {
            MediaUpload upload=Upload(peer,request.token);
            // A repeated commit is ignored while validation exists.
            if(upload.validation!=null)return;
            // The store, quota and limits are copied into locals, so the background task keeps
            // using them even if the fields change later. Megabytes are converted to bytes in long
            // arithmetic.
            MediaStore store=mediaStore;long quota=p.MediaStorageMb.Value*1024L*1024L;ImageLimits limits=WorldImageRules.ServerLimits;
			// The task returns an empty string on success or the error message, so a failure
			// arrives as a result string and not as a faulted task.
			upload.validation=Task.Run(() => {
				try{ store.Commit(upload.stage,upload.asset,quota,upload.cancel.Token,limits); return ""; }
				catch(Exception e){ return e.GetBaseException().Message; }
			});
            MediaUploadReply(peer,upload.token,"validating",upload.asset.bytes,"Checking the file and checksum…");
        }

        private void TickMediaTransfers()
        {
            // The values are copied with ToArray because CloseMediaUpload removes entries from
            // mediaUploads during the loop.
            foreach(MediaUpload upload in mediaUploads.Values.ToArray())
            {
                if(Now-upload.touched>300.0)CloseMediaUpload(upload);
                else if(upload.validation!=null && upload.validation.IsCompleted)
                {
                    string rollback=Transport.Json(World);long generation=saveGeneration;
                    try
                    {
                        // Permissions, limits and the asset's state are checked again, because
                        // they may have changed while the file was being validated.
                        if(upload.validation.Result!="")throw new InvalidDataException(upload.validation.Result);
	                        if(!Owner(upload.peer)||!p.MediaUploadsEnabled.Value)throw new InvalidOperationException("Upload permission changed.");
						Demand(upload.peer,"world.edit");
						MediaRules.Validate(upload.asset,upload.asset.kind=="Audio"?p.AudioMaximumFileMb.Value*1024*1024:WorldImageRules.ServerLimits.maxBytes);
                        MediaAsset old=World.mediaAssets.Find(x=>x.id==upload.asset.id);
	                        if(old==null && World.mediaAssets.Count>=200)
	                            throw new InvalidOperationException("The library filled while this upload was in progress. Existing media was kept.");
	                        string current= old?.hash ?? "";
	                        if(current!=upload.previousHash || (old?.revision ?? 0)!=upload.previousRevision)
	                            throw new InvalidOperationException("Another admin changed this media. The old references were kept; refresh and retry.");
						foreach(WorldDecoration affected in World.decorations.Where(x=>x.mediaId==upload.asset.id))
							WorldGroups.DemandUnlocked(World,new WorldObjectRef{id=affected.id});
						// The revision always comes from the value recorded at begin: replacing
						// revision 3 gives 4, and a new asset gets 1.
						upload.asset.revision=upload.previousRevision+1;
						World.mediaAssets.RemoveAll(x=>x.id==upload.asset.id);World.mediaAssets.Add(upload.asset);
	                        foreach(AudioTrack affected in World.audioTracks.Where(x=>x.mediaId==upload.asset.id))MediaRules.Apply(upload.asset,affected);
						foreach(WorldDecoration affected in World.decorations.Where(x=>x.mediaId==upload.asset.id))MediaRules.Apply(upload.asset,affected);
						Changed(upload.peer,"mediaImport",upload.asset.name);
						// Each decoration using the asset has its decorationData entry removed
						// before it is synced, and a failure only logs a warning.
						foreach(WorldDecoration affected in World.decorations.Where(x=>x.mediaId==upload.asset.id))
						{
							try { decorationData.Remove(affected.id);SyncDecoration(affected);}
							catch(Exception e){p.LogWarning("Media image sync: "+e.Message);}
						}
                        p.Net.Reply(upload.peer,new Packet{op="mediaUploadState",token=upload.token,b="complete",id=upload.asset.id,number=upload.asset.bytes,json=Transport.Json(upload.asset),text="Imported: "+upload.asset.name});
                    }
                    catch(Exception e)
                    {
                        if(generation==saveGeneration)World=Transport.Parse<WorldData>(rollback);
                        MediaUploadReply(upload.peer,upload.token,"failed",0,e.GetBaseException().Message);
                    }
                    // The upload is closed after success or failure alike.
                    CloseMediaUpload(upload);
                }
            }
			// A read is dropped when it has been idle longer than its retention or its peer is
			// gone. Peer 0 is the local player, treated as gone when Player.m_localPlayer
			// evaluates false.
			foreach(string key in mediaReads.Where(x => Now-x.Value.touched>x.Value.retention || (x.Value.peer==0L? !Player.m_localPlayer : ZNet.instance?.GetPeer(x.Value.peer)==null)).Select(x => x.Key).ToArray())
                mediaReads.Remove(key);
            foreach(string key in mediaGrants.Where(x=>x.Value<Now).Select(x=>x.Key).ToArray())mediaGrants.Remove(key);
        }

        /// <summary>
        /// Renames or deletes a library entry. Delete is refused while any track or decoration
        /// still references the asset. Rename validates with a 1&lt;&lt;24 (16777216) byte cap and
        /// bumps the revision.
        /// </summary>
        private void EditMedia(long peer,Packet request)
        {
            CheckRevision(request);
            MediaAsset asset=World.mediaAssets.Find(x=>x.id==request.id)??throw new InvalidOperationException("Media is missing.");
            string rollback=Transport.Json(World);long generation=saveGeneration;
            try
            {
                if(request.op=="mediaDelete")
                {
                    if(World.audioTracks.Any(x=>x.mediaId==asset.id) || World.decorations.Any(x=>x.mediaId==asset.id))
                        throw new InvalidOperationException("Remove this media's track/image references before deleting its library entry.");
                    World.mediaAssets.Remove(asset);
                }
                else
                {
                    // The name is set before validation; on failure the rollback replaces World,
                    // discarding the renamed object.
                    asset.name=request.text;MediaRules.Validate(asset,1<<24);asset.revision++;
                }
                Changed(peer,request.op,asset.name);
                MediaUploadReply(peer,request.token,"complete",0,"Library updated. Old media files are retained for world backups.");
            }
            catch{if(generation==saveGeneration)World=Transport.Parse<WorldData>(rollback);throw;}
        }

		/// <summary>
		/// Clients send the expected hash in request.a and their byte offset in request.number. A
		/// new transfer must start at offset 0 and only begins when total and per-player slots are
		/// free; otherwise a "busy" reply is sent.
		/// </summary>
		private void ReadMedia(long peer,Packet request)
        {
            MediaAsset asset=World.mediaAssets.Find(x=>x.id==request.id)??throw new InvalidOperationException("This shared media is unavailable.");
            if(request.a!=asset.hash || !CanReadMedia(peer,asset))throw new InvalidOperationException("This media changed or is not available to you here.");
            string id=peer+":"+request.token;MediaRead read;
            if(!mediaReads.TryGetValue(id,out read))
            {
                if(request.number!=0)throw new InvalidOperationException("This media transfer expired. Retry it.");
				int maxTotal=MediaPerformance.Downloads(p.MediaDownloadSlots.Value);
				int maxPlayer=MediaPerformance.DownloadsPerPlayer(p.MediaDownloadsPerPlayer.Value,maxTotal);
				if(mediaReads.Count>=maxTotal || mediaReads.Keys.Count(x=>x.StartsWith(peer+":",StringComparison.Ordinal))>=maxPlayer)
				{p.Net.Reply(peer,new Packet{op="mediaDownloadState",token=request.token,id=request.id,b="busy",text="Waiting for a server media transfer slot…"});return;}
                read=new MediaRead{id=asset.id,hash=asset.hash,peer=peer};mediaReads[id]=read;
            }
			// The offset must equal where the server left off, so chunks are served strictly in
			// order.
			if(read.id!=asset.id||read.hash!=asset.hash||read.offset!=request.number)throw new InvalidOperationException("The media transfer is out of order. Retry it.");
			read.retention=MediaPerformance.ReadRetention(request.value);
			double ready;
			// Chunk pacing is per peer across all of that peer's reads; a "busy" reply carries the
			// remaining wait in seconds in value.
			if(mediaChunkReady.TryGetValue(peer,out ready)&&Now<ready)
			{read.touched=Now;p.Net.Reply(peer,new Packet{op="mediaDownloadState",token=request.token,id=request.id,b="busy",value=ready-Now,text="Waiting for the next media chunk."});return;}
            byte[] bytes=mediaStore.ReadChunk(asset,read.offset);
			// The configured interval is in milliseconds and is converted to seconds here.
			mediaChunkReady[peer]=Now+MediaPerformance.ChunkInterval(p.MediaChunkInterval.Value)/1000d;
            int old=read.offset;read.offset+=bytes.Length;read.touched=Now;
            // A finished read is removed at once, and the reply sets flag to mark the last chunk.
            if(read.offset==asset.bytes)mediaReads.Remove(id);
            p.Net.Reply(peer,new Packet{op="mediaDownloadState",id=asset.id,a=asset.hash,token=request.token,b="chunk",
				number=old,value=asset.bytes,text=Convert.ToBase64String(bytes),flag=read.offset==asset.bytes});
        }

        private void MediaUploadReply(long peer,string token,string state,int offset,string message)
        {
            p.Net.Reply(peer,new Packet{op="mediaUploadState",token=token,b=state,number=offset,text=message});
        }

        private void CloseMediaUpload(MediaUpload upload)
        {
			// The cancellation token is signalled first. Disposal waits for a running validation
			// to finish, because that task still uses the stage and the token.
			mediaUploads.Remove(upload.peer);upload.cancel.Cancel();
			if(upload.validation!=null && !upload.validation.IsCompleted)
				upload.validation.ContinueWith(_=>{upload.stage.Dispose();upload.cancel.Dispose();},TaskScheduler.Default);
			else {upload.stage.Dispose();upload.cancel.Dispose();}
        }

        private void CloseMedia()
        {
            foreach(MediaUpload upload in mediaUploads.Values.ToArray())CloseMediaUpload(upload);
			// Clears all per-peer media state and drops the store reference.
			mediaReads.Clear();mediaGrants.Clear();mediaBeginRate.Clear();mediaChunkReady.Clear();mediaStore=null;
        }

		private void ClearPlayerActivity()
		{
			playerActivitySessions.Clear();
			// Resetting both times to 0 makes the next tick poll and send a heartbeat immediately.
			nextPlayerActivityPoll=nextPlayerActivitySeen=0;
		}

		private void TickPlayerActivity(List<Person>people)
		{
			// Polls at most once per second and sends a heartbeat Observe every 60 seconds.
			if(Now<nextPlayerActivityPoll)return;
			nextPlayerActivityPoll=Now+1.0;
			bool heartbeat=Now>=nextPlayerActivitySeen;
			if(heartbeat)nextPlayerActivitySeen=Now+60.0;

			HashSet<long>online=new HashSet<long>();
			Dictionary<long,string>accounts=PlayerProfiles.VerifiedAccounts(World.identities);
			DateTimeOffset observedAt=DateTimeOffset.UtcNow;
			foreach(Person player in people)
			{
				long character=ProfileCharacter(player.peer);
				// The local player (peer 0) takes its account from the platform's local user;
				// remote peers use the socket host name and are skipped if missing, a server, or
				// not ready.
				string account=player.peer==0L?(Splatform.PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString()??""):null;
				if(player.peer!=0L)
				{
					ZNetPeer remote=ZNet.instance.GetPeer(player.peer);
					if(remote==null||remote.m_server||!remote.IsReady())continue;
					account=remote.m_socket?.GetHostName()??"";
				}
				account=PlayerProfiles.CanonicalAccount(account);
				// A player counts only if the character is nonzero, its verified account equals
				// the canonical account, and the player's identity resolves to the same account.
				if(character==0L||!accounts.TryGetValue(character,out string expected)||expected!=account||PlayerProfiles.ResolveAccount(player.identity,World.identities)!=account)continue;
				online.Add(player.peer);
				string session=account+":"+character;
				// Observe runs when a peer's account:character session changes or on a heartbeat,
				// and its result is ORed into dirty.
				bool changed=!playerActivitySessions.TryGetValue(player.peer,out string oldSession)||oldSession!=session;
				if(changed||heartbeat)dirty|=PlayerActivity.Observe(World,player.identity,account,character,player.name,observedAt,changed);
				playerActivitySessions[player.peer]=session;
			}
			// Sessions of peers not seen this poll are forgotten, so a returning player counts as
			// changed.
			foreach(long peer in playerActivitySessions.Keys.Where(peer=>!online.Contains(peer)).ToArray())playerActivitySessions.Remove(peer);
		}
}
