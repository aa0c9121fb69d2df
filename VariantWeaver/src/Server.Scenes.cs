/*
 * Handles the scene side of the server: camera shots and audio tracks stored in World, the graph
 * nodes that play them, per-peer audio preload lists and zone scopes, and the combat timers that
 * gate travel. Edit requests check permission and revision, change World, and restore a JSON
 * snapshot if a step throws. Graph effects validate the node, pick a scope string, record a
 * pending entry with an expiry time and pass an effect packet to p.Net.Reply. Playback tracks come
 * from AudioForPlayback, which resolves media on a parsed JSON copy rather than on the stored
 * track and grants the media to the peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    /// <summary>
    /// The role check is bound to run.player, so each rank QuestDialogueCards tests is checked
    /// against the player of this run.
    /// </summary>
    void DecorateQuestReplies(Run run, Node speech) => QuestDialogueCards.Decorate(World, Engine, run, speech, rank => HasRole(run.player, rank));
    void DialogueReaction(Run run, Node speech, Npc npc, bool resume)
    {
        // dialogueReactions remembers the last waiting token per run. Gesture and voice therefore
        // fire once per waiting step: a second call with the same run.waiting, or any resumed
        // call, does nothing.
        if (resume || dialogueReactions.TryGetValue(run.id, out var previous) && previous == run.waiting) return;
        dialogueReactions[run.id] = run.waiting;
        // The gesture needs gesture text and non-zero ZDO user and id. It goes to everyone within
        // a squared distance of 1024 from the NPC, so someone 31 units away receives it and
        // someone 33 units away does not.
        if (npc != null && speech.dialogueGesture != "" && npc.zdoUser != 0 && npc.zdoId != 0)
            foreach (var person in People().Where(x => x.position.DistanceSquared(NpcPosition(npc)) <= 1024))
                p.Net.Reply(person.peer, new() { op = "effect", a = "NpcDialogueGesture", b = npc.id, text = speech.dialogueGesture, peer = npc.zdoUser, value = npc.zdoId });
        // Voice audio plays only when the speech names a track and audio scripts are enabled.
        if (speech.dialogueAudio == "" || !p.AudioScriptsEnabled.Value) return;
        try
        {
            // AudioById and ResolveAudio throw InvalidOperationException for a missing or invalid
            // track. The catch below logs it, so a bad voice line does not stop the dialogue.
            var track = AudioForPlayback(run.peer, AudioById(speech.dialogueAudio));
            track.loop = false;
            // Priority is raised to at least 80: a track with priority 50 plays at 80, one with
            // 120 stays at 120. The channel name includes the run id.
            p.Net.Reply(run.peer, new() { op = "effect", a = "PlayUrlAudio", b = "dialogue:" + run.id, number = Math.Max(80, track.priority), json = Transport.Json(track, false) });
        }
        catch (InvalidOperationException e) { p.LogWarning("NPC voice: " + e.Message); }
    }
    /// <summary>
    /// Sends each person the nearby tracks to preload, at most once every 2 seconds. Turning audio
    /// scripts off clears the cache, so everything is sent again when they come back on.
    /// </summary>
    void TickAudioWarmup(List<Person>people)
    {
        if(!p.AudioScriptsEnabled.Value){audioWarmups.Clear();return;}
        if(Now<nextAudioWarmup)return;nextAudioWarmup=Now+2;
        // Drops cache entries for peers who are no longer in the people list.
        foreach(var id in audioWarmups.Keys.Where(id=>!people.Any(person=>person.peer==id)).ToArray())audioWarmups.Remove(id);
        // Tracks that fail to resolve for this person are skipped silently, so one broken track
        // does not block the rest of the list.
        foreach(var person in people){var tracks=new List<AudioTrack>();foreach(var track in AudioPreloadPlan.Nearby(World,person.position))try{tracks.Add(AudioForPlayback(person.peer,track));}catch(Exception){}
         var arguments=tracks.ToArray();
         // An empty list removes the cache entry, so the next non-empty list is sent even if it
         // matches an older one.
         if(arguments.Length==0){audioWarmups.Remove(person.peer);continue;}
         // A list is resent only when its JSON changed or the last send is older than
         // PlayerTeleportLifetime.
         var json=Transport.Json(arguments,false);if(audioWarmups.TryGetValue(person.peer,out var previous)&&previous.Json==json&&Now<previous.At+PlayerTeleportLifetime)continue;audioWarmups[person.peer]=(json,Now);p.Net.Reply(person.peer,new(){op="preloadAudio",json=json});}
    }
    void TickAudioScopes(List<Person>people)
    {
        // Zone scopes are recomputed every half second. With audio scripts disabled every person
        // gets an empty list.
        if(Now<nextAudioScopeCheck)return;nextAudioScopeCheck=Now+.5;
        foreach(var id in audioScopes.Keys.Where(id=>!people.Any(x=>x.peer==id)).ToArray())audioScopes.Remove(id);
        foreach(var person in people)
        {
            // A person is in a zone's scope only if they are inside it, are not an owner when the
            // zone ignores admins, and the zone has no occupant cap, no occupant set yet, or lists
            // their identity. Sorting keeps the JSON stable whatever the order of World.zones, so
            // the change check below is not fooled.
            var ids=!p.AudioScriptsEnabled.Value?Array.Empty<string>():World.zones.Where(x=>x.Contains(person.position)&&
                (!x.ignoreAdmins||!Owner(person.peer))&&
                (x.maxOccupants==0||!occupants.TryGetValue(x.id,out var set)||set.Contains(person.identity))).Select(x=>"zone:"+x.id).OrderBy(x=>x).ToArray();
            var json=Transport.Json(ids,false);if(audioScopes.TryGetValue(person.peer,out var previous)&&previous.Json==json&&Now<previous.At+PlayerTeleportLifetime)continue;
            audioScopes[person.peer]=(json,Now);p.Net.Reply(person.peer,new() { op = "audioZoneScopes", json = json});
        }
    }
    /// <summary>
    /// Zeroing both timers makes the next ticks run at once, and clearing both caches makes them
    /// resend every list.
    /// </summary>
    void CloseAudioScopes()
        { nextAudioScopeCheck = 0;audioScopes.Clear();nextAudioWarmup=0;audioWarmups.Clear(); }
    /// <summary>
    /// Returns false for any op outside this set so the caller can try other handlers. Every
    /// handled op requires world.edit.
    /// </summary>
    bool SceneRequest(long peer, Packet packet)
    {
        if (!new[]{ "saveCameraCue", "deleteCameraCue", "previewCameraCue", "saveAudioTrack", "deleteAudioTrack", "previewAudioTrack", "previewMediaAudio", "preloadAudioTrack" }.Contains(packet.op)) return false;
        Demand(peer, "world.edit");
        // Previews and preloads leave World unchanged, so they skip the revision check and the
        // snapshot.
        if (packet.op.StartsWith("preview", StringComparison.Ordinal) || packet.op == "preloadAudioTrack")
        {
            if (packet.op == "previewCameraCue")
            {
                if (!p.CameraScriptsEnabled.Value) throw new InvalidOperationException("Camera scripts are disabled by the server.");
                var cue = string.IsNullOrEmpty(packet.json) ? CameraById(packet.id) : Transport.Parse<CameraCue>(packet.json);
                ValidateCameraContent(cue);
                // Clamps the requested arrival point into range: 7 with 4 points gives 3, and -2
                // gives 0.
                var arrived = Math.Max(0, Math.Min(cue.points.Count - 1, packet.number));
                var effect = CameraEffect(peer, cue);
                // A fresh id keeps the preview from matching any running graph's pending entry.
                effect.id = Id.New();effect.b = "preview";effect.flag = packet.flag;effect.value = CameraTimeline.Arrival(cue, arrived);
                p.Net.Reply(peer, effect);
            }
            else
            {
                if (!p.AudioScriptsEnabled.Value) throw new InvalidOperationException("Audio scripts are disabled by the server.");
                AudioTrack preview;
                if (packet.op == "previewMediaAudio")
                {
                    // Only an asset of kind Audio is accepted. The preview gets 30 seconds with
                    // short fades before MediaRules.Apply copies the asset's data, and the peer is
                    // granted the media.
                    var asset = World.mediaAssets.Find(x => x.id == packet.id && x.kind == "Audio") ?? throw new InvalidOperationException("Choose imported audio in the media library.");
                    preview = new() { name = asset.name, seconds = 30, fadeInSeconds = .3f, fadeOutSeconds = .5f };
                    MediaRules.Apply(asset, preview);GrantMedia(peer, asset.id);
                }
                else preview = AudioForPlayback(peer, string.IsNullOrEmpty(packet.json)?AudioById(packet.id):Transport.Parse<AudioTrack>(packet.json));
                // A preload is sent as a one-element array, the same shape as the warmup lists.
                if (packet.op == "preloadAudioTrack")p.Net.Reply(peer, new Packet { op = "preloadAudio", json = Transport.Json(new AudioTrack[] { preview }, false) });
                else p.Net.Reply(peer, new() { op = "effect", a = "PlayUrlAudio", b = "preview", id = Id.New(), number = 900, json = Transport.Json(preview, false) });
            }
            return true;
        }
        // Edits check the revision first, then snapshot World as JSON along with the current
        // saveGeneration.
        CheckRevision(packet);
        var saved = Transport.Json(World, false);
        var generation = saveGeneration;
        // If any step throws, World is restored from the snapshot, unless saveGeneration changed
        // during the attempt. The exception is then rethrown to the caller.
        try
        {
            if (packet.op == "saveCameraCue")
            {
                var cue = Transport.Parse<CameraCue>(packet.json);ValidateCameraContent(cue);WorldGroups.DemandCameraUnlocked(World,cue.id);
                // The 100 limit applies only to new ids, so an existing shot can still be replaced
                // when the list is full.
                if (!World.cameraCues.Any(x => x.id == cue.id) && World.cameraCues.Count >= 100) throw new InvalidOperationException("Camera shot limit is 100.");
                // Removing and then adding acts as an upsert. The saved shot ends up last in the
                // list.
                World.cameraCues.RemoveAll(x => x.id == cue.id);World.cameraCues.Add(cue);
            }
            else if (packet.op == "saveAudioTrack")
            {
                var track = Transport.Parse<AudioTrack>(packet.json);ResolveAudio(track);
                if (!World.audioTracks.Any(x => x.id == track.id) && World.audioTracks.Count >= 100) throw new InvalidOperationException("Audio track limit is 100.");
                World.audioTracks.RemoveAll(x => x.id == track.id);World.audioTracks.Add(track);
            }
            else if (packet.op == "deleteCameraCue")
            {
                WorldGroups.DemandCameraUnlocked(World,packet.id);
                // A shot cannot be deleted while any authored graph has a CameraCue node pointing
                // at it.
                if (AuthoredGraphs().Any(g => g.nodes.Any(n => n.kind == "CameraCue" && n.reference == packet.id))) throw new InvalidOperationException("Remove this camera shot's graph links first.");
                World.cameraCues.RemoveAll(x => x.id == packet.id);
            }
            else
            {
                // This branch handles deleteAudioTrack. It refuses while any graph PlayUrlAudio
                // node or any camera timeline Audio cue still references the track.
                if (AuthoredGraphs().Any(g => g.nodes.Any(n => n.kind == "PlayUrlAudio" && n.reference == packet.id)) || World.cameraCues.Any(x=>x.cues.Any(c=>c.kind=="Audio"&&c.reference==packet.id))) throw new InvalidOperationException("Remove this audio track's graph and timeline links first.");
                World.audioTracks.RemoveAll(x => x.id == packet.id);
            }
            Changed(peer, packet.op, packet.id);
        }
        catch { if (generation == saveGeneration) World = Transport.Parse<WorldData>(saved); throw; }
        return true;
    }
    CameraCue CameraById(string id) => World.cameraCues.Find(x => x.id == id) ?? throw new InvalidOperationException("Camera shot missing.");
    AudioTrack AudioById(string id) => World.audioTracks.Find(x => x.id == id) ?? throw new InvalidOperationException("Audio track missing.");
    internal static void ValidateCamera(CameraCue cue) => SceneRules.ValidateCamera(cue);
    /// <summary>
    /// Checks the shot's structure, then requires every Audio cue to name a stored track that
    /// resolves.
    /// </summary>
    void ValidateCameraContent(CameraCue cue)
    {
        ValidateCamera(cue);
        foreach (var link in cue.cues.Where(x => x.kind == "Audio"))ResolveAudio(AudioById(link.reference));
    }
    /// <summary>
    /// A track with a mediaId takes its data from the matching Audio asset. Without one, the media
    /// fields are blanked so a URL track keeps no leftover media data. Both cases end in
    /// ValidateAudio.
    /// </summary>
    void ResolveAudio(AudioTrack track)
    {
        if (track == null) throw new InvalidOperationException("Audio track missing.");
        if (!string.IsNullOrEmpty(track.mediaId)) MediaRules.Apply(World.mediaAssets.Find(x => x.id == track.mediaId && x.kind == "Audio") ?? throw new InvalidOperationException("Choose an audio file in the server media library."), track);
        else { track.mediaId = track.mediaHash = track.mediaExtension = ""; track.mediaBytes = 0; }
        ValidateAudio(track);
    }
    AudioTrack AudioForPlayback(long peer, AudioTrack source)
    {
        // Resolving the parsed copy means media data applied for playback is not written onto the
        // track stored in World.
        var track = Transport.Parse<AudioTrack>(Transport.Json(source, false));ResolveAudio(track);
        if (!string.IsNullOrEmpty(track.mediaId))GrantMedia(peer, track.mediaId);
        return track;
    }
    /// <summary>
    /// A media-backed track must pass MediaRules validation and be of kind Audio. Any other track
    /// must have a URL that SceneClient.AudioUrl accepts.
    /// </summary>
    internal static void ValidateAudio(AudioTrack track)
    {
        SceneRules.ValidateAudioParameters(track);
        if (!string.IsNullOrEmpty(track.mediaId))
        {
            var asset = MediaRules.FromTrack(track);MediaRules.Validate(asset, 16777216);
            if (asset.kind != "Audio") throw new InvalidOperationException("Choose an audio file, not an image.");
        }
        else if (!SceneClient.AudioUrl(track.url, out _)) throw new InvalidOperationException("Choose imported library audio or a direct public HTTP(S) MP3, OGG or WAV URL.");
    }
    Packet CameraEffect(long peer, CameraCue cue)
    {
        ValidateCameraContent(cue);
        // Each distinct audio reference is resolved once for this peer, even if the timeline uses
        // it several times. The tracks travel in text beside the shot JSON.
        var tracks = cue.cues.Where(x => x.kind == "Audio").Select(x => x.reference).Distinct().Select(id => AudioForPlayback(peer, AudioById(id))).ToArray();
        return new () { op = "effect", a = "CameraCue", json = Transport.Json(cue, false), text = Transport.Json(tracks, false) };
    }
    /// <summary>
    /// When a template is given and GraphParameters.DeclaredToken accepts the reference for it, the
    /// stored shot or track lookup is skipped.
    /// </summary>
    void ValidateSceneNode(Node node, Graph template = null)
    {
        if (node.kind == "CameraCue")
        {
            if (template == null || !GraphParameters.DeclaredToken(template, node.reference, "Camera")) ValidateCameraContent(CameraById(node.reference));
        }
        else if (node.kind == "PlayUrlAudio")
        {
            if (template == null || !GraphParameters.DeclaredToken(template, node.reference, "Audio")) ResolveAudio(AudioById(node.reference));
        }
        else if (node.kind == "SetSkillLevel" || node.kind == "IsSkillRange")
        {
            // Enum.TryParse also accepts numeric strings, so IsDefined is needed as well. None and
            // the value 999 are rejected, and the level must be a finite number from 0 to 100.
            if (!Enum.TryParse<Skills.SkillType>(node.reference, out var skill) || !Enum.IsDefined(typeof(Skills.SkillType), skill) ||
                skill == Skills.SkillType.None || (int)skill == 999 || double.IsNaN(node.number) || double.IsInfinity(node.number) ||
                node.number < 0 || node.number > 100) throw new InvalidOperationException("Choose a skill and a level from 0 to 100.");
            // For IsSkillRange, timerSeconds holds the maximum. With number 20, a maximum of 50
            // passes and a maximum of 10 throws.
            if (node.kind == "IsSkillRange" && (double.IsNaN(node.timerSeconds) || double.IsInfinity(node.timerSeconds) ||
                node.timerSeconds < node.number || node.timerSeconds > 100)) throw new InvalidOperationException("The maximum skill level must be between the minimum and 100.");
        }
    }
    /// <summary>
    /// Returns false for other node kinds. Runs without a player, or whose script type is disabled,
    /// are completed as failed rather than throwing.
    /// </summary>
    bool SceneGraphEffect(Run run, Node node)
    {
        if (!new[] { "CameraCue", "StopCamera", "PlayUrlAudio", "StopUrlAudio", "SetSkillLevel", "IsSkillRange" }.Contains(node.kind)) return false;
        if (!run.HasPlayer) { Engine.Complete(run.id, run.peer, false); return true; }
        ValidateSceneNode(node);
        if ((node.kind == "CameraCue" && !p.CameraScriptsEnabled.Value) || (node.kind == "PlayUrlAudio" && !p.AudioScriptsEnabled.Value)) { Engine.Complete(run.id, run.peer, false); return true; }
        var zone = World.zones.Find(x => x.id == run.source);
        // Scope is "zone:" plus the id when run.source names a zone. Otherwise it is "graph:" plus
        // the source, or plus the graph id when the source is empty.
        var scope = zone == null ? "graph:" + (string.IsNullOrEmpty(run.source) ? run.graph.id : run.source) : "zone:" + zone.id;
        if (node.kind == "PlayUrlAudio" && zone != null)
        {
            var person = People().Find(x => x.peer == run.peer);
            // Zone audio starts only while the player is still inside that zone, and the run fails
            // otherwise.
            if (person == null || !zone.Contains(person.position)) { Engine.Complete(run.id, run.peer, false); return true; }
        }
        var effect = node.kind == "CameraCue" ? CameraEffect(run.peer, CameraById(node.reference)) : new Packet { op = "effect", a = node.kind };
        // The run id and waiting token let a returning packet be matched to this exact step.
        effect.id = run.id;effect.token=run.waiting;effect.b = scope;
        if (node.kind == "PlayUrlAudio")
        {
            var track = AudioForPlayback(run.peer, AudioById(node.reference));
            effect.json = Transport.Json(track, false);
            // Zone priority is added on top: track 10 in a zone with 5 gives 15.
            effect.number = track.priority + (zone == null ? 0 : zone.audioPriority);
            effect.flag=node.waitForAudio;
        }
        else if (node.kind != "CameraCue")
        {
            effect.json = Transport.Json(node, false);
            // Only StopUrlAudio uses the flag, carrying the node's global setting.
            effect.flag=node.kind=="StopUrlAudio"&&node.@global;
        }
        // The pending entry expires at Now plus a lifetime: camera and audio get receipt times
        // from their content, and other kinds get PlayerTeleportLifetime.
        var lifetime = node.kind=="CameraCue" ? SceneLimits.CameraReceiptSeconds(CameraById(node.reference), true)
            : node.kind=="PlayUrlAudio" ? AudioGraphWaitRules.ReceiptSeconds(AudioById(node.reference), node.waitForAudio) : PlayerTeleportLifetime;
        pending[run.id] = (run.peer, run.waiting, node.kind, Now + lifetime);
        p.Net.Reply(run.peer, effect);
        return true;
    }
    void CancelGraphAudio(string runId, long peer, string token, string kind)
    {
        // Only camera and audio waits get a cancel packet. Other kinds return without sending
        // anything.
        var action = kind=="CameraCue" ? "CancelGraphCamera" : kind=="PlayUrlAudio" ? "CancelGraphAudio" : "";
        if(action=="")return;
        p.Net.Reply(peer,new(){op="effect",a=action,id=runId,token=token});
    }
    void CancelDisconnectedAudioWaits(List<Person>people)
    {
        // Cancels and forgets camera or audio waits whose peer has left the people list, so those
        // runs do not wait until expiry.
        foreach (var old in pending.Where(x => (x.Value.kind == "PlayUrlAudio"||x.Value.kind=="CameraCue") && !people.Any(person => person.peer == x.Value.peer)).ToArray())
        { Engine.Cancel(old.Key); pending.Remove(old.Key); }
    }
    bool SceneSetupRequest(long peer,Packet request)
    {
        if(request.op!="createSceneSetup")return false;
        // Needs owner status plus four permissions, and a boss introduction also needs
        // spawners.edit.
        if(!Owner(peer))throw new InvalidOperationException("Only server admins can create a scene setup.");
        foreach(var permission in new[]{"world.edit","zones.edit","graphs.edit","graphs.publish"})Demand(peer,permission);
        CheckRevision(request);
        var plan=Transport.Parse<SceneSetupPlan>(request.json);if(plan?.kind=="BossIntroduction")Demand(peer,"spawners.edit");
        if(!p.AudioScriptsEnabled.Value)throw new InvalidOperationException("Enable server audio scripts before creating a music setup.");
        if(plan?.kind=="BossIntroduction"&&!p.CameraScriptsEnabled.Value)throw new InvalidOperationException("Enable server camera scripts before creating a boss introduction.");
        var setup=SceneSetups.Create(World,plan);
        // Capacity is checked before any change. With 99 graphs, a setup adding 2 is refused
        // because 101 exceeds 100.
        if(World.zones.Count>=200||World.graphs.Count+setup.graphs.Count>100||World.drafts.Count+setup.graphs.Count>100||(setup.track!=null&&World.audioTracks.Count>=100)||(setup.spawner!=null&&World.spawners.Count>=100))throw new InvalidOperationException("Remove unused scenes, zones or graphs before creating another setup.");
        if(setup.spawner!=null)ValidateSpawner(setup.spawner);
        var saved=Transport.Json(World,false);var generation=saveGeneration;
        try
        {
            if(setup.track!=null){ResolveAudio(setup.track);World.audioTracks.Add(setup.track);}if(setup.spawner!=null)World.spawners.Add(setup.spawner);World.zones.Add(setup.zone);
            // Each graph must pass node validation and reference checks. It is stored as
            // published, and a JSON copy with published false goes into the drafts.
            foreach(var graph in setup.graphs){var errors=Nodes.Validate(graph,p.Catalog.HasItem,p.Catalog.HasPrefab);if(errors.Count>0)throw new InvalidOperationException(errors[0]);foreach(var node in graph.nodes)ValidateReference(node,graph);World.graphs.Add(graph);var draft=Transport.Parse<Graph>(Transport.Json(graph,false));draft.published=false;World.drafts.Add(draft);}
            ValidateZone(setup.zone);Changed(peer,"Create scene setup",plan.name);
        }catch{if(generation==saveGeneration)World=Transport.Parse<WorldData>(saved);throw;}
        p.Net.Reply(peer,new(){op="sceneSetupCreated",id=setup.graphs[0].id,a=setup.zone.id,text=plan.name+" created. Its zone and published graphs are normal, editable content."});
        return true;
    }
    public double Now => p.Now;
    /// <summary>
    /// Combat lasts 20 seconds from the latest mark. The combatState notice is sent at most once a
    /// second per peer.
    /// </summary>
    internal void MarkCombat(long peer)
    {
        if(!TryCombatCharacter(peer,out var identity,out var character))return;
        combatUntil[identity]=Now+20;combatCharacters[identity]=(peer,character);
        if(!combatNotices.TryGetValue(peer,out var last)||Now-last>=1)
        {combatNotices[peer]=Now;p.Net.Reply(peer,new(){op="combatState",value=20});}
    }
    /// <summary>
    /// Peer 0 means the local player, and other peers must be ready. Identity is the host name, and
    /// the call succeeds only for a live character body.
    /// </summary>
    bool TryCombatCharacter(long peer,out string identity,out ZDOID character)
    {
        identity="";character=ZDOID.None;
        if(peer==0)
        {
            if(!Player.m_localPlayer||Player.m_localPlayer.IsDead())return false;
            identity=LocalIdentity();character=Player.m_localPlayer.GetZDOID();
        }
        else
        {
            var remote=ZNet.instance?.GetPeer(peer);if(remote==null||!remote.IsReady())return false;
            identity=remote.m_socket.GetHostName();character=remote.m_characterID;
        }
        var body=ZDOMan.instance?.GetZDO(character);
        return identity!=""&&!character.IsNone()&&body!=null&&!body.GetBool(ZDOVars.s_dead,false);
    }
    void ClearCombat(string identity){combatUntil.Remove(identity);combatCharacters.Remove(identity);}
    void ReportCombat(long peer)
    {
        // Reports are limited to one mark per second per peer.
        if(!combatReports.TryGetValue(peer,out var last)||Now-last>=1){combatReports[peer]=Now;MarkCombat(peer);}
    }
    /// <summary>
    /// Clears the timer when the character is gone or is now held by another peer or character, so
    /// a new body does not inherit it. A timer ending at Now+12 returns 12.
    /// </summary>
    internal double CombatRemaining(long peer)
    {
        var identity=Identity(peer);
        if(!TryCombatCharacter(peer,out var current,out var character)){ClearCombat(identity);return 0;}
        if(combatCharacters.TryGetValue(current,out var owner)&&(owner.Peer!=peer||owner.Character!=character))ClearCombat(current);
        CombatTravel.ObserveTargets();
        return combatUntil.TryGetValue(current,out var until)?Math.Max(0,until-Now):0;
    }
    void RequireSafeTravel(long peer)
    {
        // Throws while combat time remains. For the local player, travel restrictions from the
        // policy are also checked.
        var combat=CombatRemaining(peer);if(combat>0)throw new InvalidOperationException(CombatTravel.Message(combat));
        if(peer==0&&Player.m_localPlayer){var source=TravelRestrictions.BlockReason(Player.m_localPlayer,TravelRules.FromPolicy(p.Policy),p.Policy);if(source!="")throw new InvalidOperationException(source);}
    }
}
