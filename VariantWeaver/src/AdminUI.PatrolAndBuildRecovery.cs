/*
 * Draws two admin panels and the world overlays that support them: a spawner's idle patrol
 * settings, and a player build recovery tool. The patrol part edits the selected spawner draft in
 * place, keeping its ordered point route at no more than 64 points within 2,000 metres of the
 * spawner when added through AddSpawnerPatrolPoint, and draws numbered points and route lines
 * while points are placed. UpdateZoneWalls decides each frame which zone walls are visible near
 * the camera. The build part sends scan, remove, restore and state requests through p.Net, and
 * ReceiveBuildRecovery stores each reply in buildRecoveryView, which DrawBuildRecovery then reads.
 * Removal needs a complete, untruncated preview whose token is confirmed in a second step.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Splatform;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver {
    public sealed partial class AdminUI {
    /// <summary>
    /// Draws the selected spawner's patrol settings inside a collapsible
    /// Patrol section.
    /// </summary>
    void DrawSpawnerPatrol(){
        // Nothing is drawn unless Section reports the section open, which also keeps BeginPanel
        // and EndPanel paired; the current mode is passed as the collapsed summary.
        if(!Section("spawner:patrol","Patrol",false,spawner.patrolMode))return;
        BeginPanel();
        // Each option pairs the stored mode with its label, so only "None" gets a descriptive
        // label and the other modes show their own names.
        Pick("Patrol area",spawner.patrolMode,mode=>spawner.patrolMode=mode,SpawnerPatrolRules.Modes.Select(mode=>(mode,mode=="None"?"Normal creature behaviour":mode)));
        if(spawner.patrolMode=="None")GUILayout.Label("The creature uses its usual movement. A patrol changes idle movement; combat and fleeing still work normally.",small);
        else {
            // A radius bounds wandering independently of the spawn radius,
            // which controls where creatures may first appear.
            if(spawner.patrolMode=="Radius"){spawner.patrolRadius=Number("Patrol radius (m)",spawner.patrolRadius,144);GUILayout.Label("Roam within 1 to 500 metres of the spawner. Spawn radius only controls where the creatures first appear.",small);}
            // Zone lookup is repeated for rendering rather than cached, so zones
            // added, moved or resized later remain authoritative.
            if(spawner.patrolMode=="Zone"){Pick("Patrol zone",spawner.patrolZone,id=>spawner.patrolZone=id,p.View.world.zones.Where(zone=>zone.enabled).Select(zone=>(zone.id,zone.name)));GUILayout.Label("Pick an enabled zone nearby. Patrol destinations stay inside its shape; native pathfinding may take a detour around obstacles.",small);}
            // Points remain ordered and each can be edited, moved or removed.
            if(spawner.patrolMode=="Points"){
                // The list is created on first use so the count label, the row loop and
                // AddSpawnerPatrolPoint never meet a null list.
                spawner.patrolPoints??=new List<Vec>();
                GUILayout.Label($"Ordered route · {spawner.patrolPoints.Count} / 64",heading);
                GUILayout.Label("Follow the points in order, then loop back to the first. Ground creatures use the terrain height. Flying creatures keep each point's height when it is safe.",small);
                ActionButtons(("Place patrol points",()=>SpawnerPatrolPlacement.Begin(p,spawner)),("Add my position",()=>AddSpawnerPatrolPoint(Player.m_localPlayer.transform.position)));
                for(int index=0;index<spawner.patrolPoints.Count;index++){
                    // A per-row copy of the index is captured, because the button lambdas would
                    // otherwise all share the loop variable and see its final value.
                    int point=index;
                    GUILayout.BeginVertical(framedPanel);
                    // The edited vector is written back every frame, so typed changes go straight
                    // into the draft's route.
                    spawner.patrolPoints[point]=Vector("Point "+(point+1).ToString(),spawner.patrolPoints[point]);
                    // Moves swap with a neighbour through MoveSpawnerPatrolPoint; removal shifts
                    // later points down by one.
                    ActionButtons(("Move earlier",()=>MoveSpawnerPatrolPoint(point,-1)),("Move later",()=>MoveSpawnerPatrolPoint(point,1)),("Remove point",()=>spawner.patrolPoints.RemoveAt(point)));
                    GUILayout.EndVertical();
                    // Drawing stops once the list no longer reaches this row, so a removal during
                    // the loop never leads to reading past the end.
                    if(spawner.patrolPoints.Count<=point)break;
                }
                ConfirmButton("Clear patrol points",()=>spawner.patrolPoints.Clear());
            }
            // The pause applies to every patrol mode except None, which returns before this point.
            spawner.patrolWait=Number("Pause at destination (s)",spawner.patrolWait,144);
            GUILayout.Label("Save the spawner before triggering its graph. These settings apply to future spawns. Creatures resume their patrol after combat.",small);
        }
        EndPanel();
    }

    /// <summary>
    /// Records a patrol point, enforcing the 64 point cap and keeping every
    /// point within 2,000 metres of the spawner.
    /// </summary>
    /// <param name="point">The selected world position.</param>
    void AddSpawnerPatrolPoint(Vector3 point){
        // The cap is checked first and reported through the status line instead of throwing, so a
        // full route is left unchanged.
        if(spawner.patrolPoints.Count>=64){p.Status="A patrol can have up to 64 points.";return;}
        // Squared distances avoid a square root: a point 1,500 m off in each of two axes gives
        // 2,250,000 + 2,250,000 = 4,500,000, above 4,000,000, so it is rejected even though each
        // axis alone is inside 2,000.
        if(Plugin.Data(point).DistanceSquared(spawner.position)>2000d*2000d){p.Status="Keep patrol points within 2,000 metres of the spawner.";return;}
        spawner.patrolPoints.Add(Plugin.Data(point));
    }

    /// <summary>
    /// Swaps a point with its neighbour in the requested direction.
    /// </summary>
    /// <param name="index">Zero-based route index.</param>
    /// <param name="direction">
    /// Minus one for earlier and plus one for later. Out-of-range moves leave
    /// the route unchanged.
    /// </param>
    void MoveSpawnerPatrolPoint(int index,int direction){
        // For example, index 0 with direction -1 gives target -1 and returns, and the last index
        // with +1 gives Count and returns; otherwise the tuple assignment swaps both entries in
        // one step.
        var target=index+direction;
        if(target<0||target>=spawner.patrolPoints.Count)return;
        (spawner.patrolPoints[index],spawner.patrolPoints[target])=(spawner.patrolPoints[target],spawner.patrolPoints[index]);
    }

    /// <summary>
    /// Draws the editor-camera overlay used while placing the selected
    /// spawner's ordered patrol route.
    /// </summary>
    /// <param name="draft">Spawner draft whose points are being placed.</param>
    /// <param name="point">
    /// Current preview position. <paramref name="valid"/> controls whether a
    /// final route line is shown to it, while saved points remain numbered.
    /// </param>
    /// <param name="valid">
    /// Whether the preview satisfies the same distance contract as the Add
    /// button.
    /// </param>
    internal void DrawSpawnerPatrolPlacement(Spawner draft,Vector3 point,bool valid){
        // All drawing runs inside the DrawOverlay callback; labels and lines need a main camera,
        // while the instruction notice is drawn even without one.
        DrawOverlay(()=>{
            var camera=Utils.GetMainCamera();
            if(camera){
                var color=new Color(1f,.75f,.3f,.9f);
                for(int index=0;index<draft.patrolPoints.Count;index++){
                    var position=Plugin.Unity(draft.patrolPoints[index]);
                    var screen=camera.WorldToScreenPoint(position);
                    // Labels appear only for points in front of the camera (positive depth);
                    // screen y is flipped because WorldToScreenPoint counts from the bottom while
                    // GUI rectangles count from the top, and the 80 px label is centred and raised
                    // 35 px.
                    if(screen.z>0f)GUI.Label(new Rect(screen.x-40f,Screen.height-screen.y-35f,80f,34f),"Point "+(index+1),small);
                    // Route lines use world geometry so the vertical
                    // relationship remains visible from the editor camera.
                    if(index>0)WorldLine(camera,Plugin.Unity(draft.patrolPoints[index-1]),position,color);
                }
                // The preview segment runs from the last saved point to the cursor, only when the
                // preview is valid and at least one point exists to start from.
                if(valid&&draft.patrolPoints.Count>0)WorldLine(camera,Plugin.Unity(draft.patrolPoints.Last()),point,color);
            }
            DrawTopNotice($"Place patrol points · Click to add · R removes the last point · Esc returns\n{draft.patrolPoints.Count} / 64 points · PgUp / PgDn adjusts height\nPoints stay in this draft. Save the spawner when finished.",760,20);
        });
    }
    /// <summary>
    /// Begin and End bracket every Show call each frame, including frames where the condition below
    /// hides all walls.
    /// </summary>
    void UpdateZoneWalls(){
        zoneWalls.Begin();
        // Walls are hidden while any other camera, selection, note, teleport or vendor tool is
        // active, and shown only while a zone-related view, zone placement or the Zones tab is
        // open.
        var showEveryZone=!SceneClient.CameraActive&&!SceneCameraPlacement.Active&&!WorldSelectionActive&&!HasWorldNote&&!HasTeleportRequest&&!HasVendor&&
            (ViewingWorldMarkers || viewingZone||placement=="zone"||(Open&&!ShowingPlayerMenu&&tab=="Zones"));
        var camera=Utils.GetMainCamera();
        if(showEveryZone&&camera&&p.Can("zones.edit")){
            // Viewing world markers includes disabled zones and drops the separately highlighted
            // current zone.
            bool everyZone=ViewingWorldMarkers;
            var current=everyZone?null:zone;
            var cameraData=Plugin.Data(camera.transform.position);
            foreach(var candidate in p.View.world.zones){
                // The current zone is skipped here and drawn last, highlighted, with its live
                // placement values.
                if(current!=null&&candidate.id==current.id)continue;
                if(!everyZone&&!candidate.enabled)continue;
                // 400 * 400 = 160,000, so only zones whose centre lies within 400 metres of the
                // camera are shown.
                if(candidate.position.DistanceSquared(cameraData)>=400*400)continue;
                zoneWalls.Show(candidate,Plugin.Unity(candidate.position),candidate.yaw,p.ZoneWallOpacity.Value,false);
            }
            if(current!=null){
                // During zone placement the ghost's position and the placement yaw are used, so
                // the highlighted walls follow the preview instead of the saved zone.
                var center=placement=="zone"&&ghost?ghost.transform.position:Plugin.Unity(current.position);
                var yawValue=placement=="zone"?yaw:current.yaw;
                if((center-camera.transform.position).sqrMagnitude<400f*400f)zoneWalls.Show(current,center,yawValue,p.ZoneWallOpacity.Value,true);
            }
        }
        zoneWalls.End();
    }
    /// <summary>
    /// Returns every build recovery field to its empty state and releases the heatmap, so no
    /// preview, selection or confirmation carries over.
    /// </summary>
    internal void ResetBuildRecovery(){buildRecoveryView=new BuildRecoveryView();buildPlayer="";buildSearch="";buildRecoveryStatus="";buildConfirm="";buildRadius=0;buildCenter=default;buildAllPlayers=false;buildActivityFilter="All players";buildPlayerPage=0;buildProfileSource=null;buildMapCenter=Vector2.zero;buildMapSpan=0;DisposeBuildMap();}
    internal void ReceiveBuildRecovery(Packet packet){
        // Status packets only replace the message text and leave the last preview untouched.
        if(packet.op=="buildRecoveryStatus"){buildRecoveryStatus=packet.text;return;}
        // A null parse becomes an empty view, and a non-empty server message replaces the status;
        // if parsing throws, the previous view is kept and only the status changes.
        try{buildRecoveryView=Transport.Parse<BuildRecoveryView>(packet.json)??new BuildRecoveryView();if(buildRecoveryView.message.Length>0)buildRecoveryStatus=buildRecoveryView.message;}
        catch{buildRecoveryStatus="The build preview could not be read. Refresh to try again.";}
    }
    void DrawBuildRecovery(){
        GUILayout.Label("Player builds",heading);GUILayout.Label("Find a player's building clusters, preview a cleanup and keep a restore point.",small);
        var profile=p.View.profiles.Find(player=>player.account==buildPlayer);
        // The player section starts open only when no player and no all-players scope is chosen,
        // and its summary names the current choice.
        if(Section("build:players","Choose player",buildPlayer.Length==0&&!buildAllPlayers,buildAllPlayers?"All players":profile==null?"No player selected":ProfileName(profile))){
            buildSearch=Field("Find player",buildSearch);
            Pick("Last active",buildActivityFilter,value=>buildActivityFilter=value,("All players","All players"),("30 days","Away for at least 30 days"),("60 days","Away for at least 60 days"),("90 days","Away for at least 90 days"),("Unknown","No saved activity date"));
            var players=BuildMapPlayers();DrawAdminPageControls(ref buildPlayerPage,players.Count,PlayerPageSize);
            buildPlayerScroll=GUILayout.BeginScrollView(buildPlayerScroll,GUILayout.Height(150));
            // Choosing a different player, or leaving all-players mode, clears the old preview
            // before the selection changes; the section then collapses, and the highlight colour
            // is reset after the loop.
            foreach(var player in players.Skip(buildPlayerPage*PlayerPageSize).Take(PlayerPageSize)){var account=PlayerProfiles.CanonicalAccount(player.account);GUI.backgroundColor=buildPlayer==account?Theme.Accent:Color.white;var activity=player.online?"Online":"Last active "+BuildLastActive(player);if(AdminListButton(ProfileName(player),account+" · "+activity)){if(buildPlayer!=account||buildAllPlayers)ClearBuildPreview();buildPlayer=account;buildAllPlayers=false;sectionStates["build:players"]=false;}}GUI.backgroundColor=Color.white;
            GUILayout.EndScrollView();if(players.Count==0)GUILayout.Label("No players match this search and activity filter.",small);GUILayout.Label("Dates use real UTC time and stay saved after three months.",small);
        }
        if(profile!=null&&!buildAllPlayers){DrawAdminValue("Last login",BuildActivityDate(profile.lastLogin));DrawAdminValue("Last active",profile.online?"Online now":BuildLastActive(profile));}
        var wholeWorld=MenuToggle(buildAllPlayers,"Include every player's buildings in this area");
        // Changing the scope clears the preview, since it was built for the other scope.
        if(wholeWorld!=buildAllPlayers){buildAllPlayers=wholeWorld;ClearBuildPreview();}
        if(Section("build:area","Scan area",false,buildRadius==0?"Whole saved world":buildRadius.ToString("0")+" metre radius")){
            BeginPanel();GUILayout.Label("Click to select an area. Drag to pan and scroll to zoom. Radius 0 includes the whole saved world.",small);
            // The radius is kept within 0 to 5,000 metres, where 0 means the whole saved world.
            buildRadius=Mathf.Clamp(Number("Radius (metres)",buildRadius,144),0,5000);GUILayout.Label("Centre · X "+buildCenter.x.ToString("0")+" · Z "+buildCenter.z.ToString("0"),small);
            ActionButtons(("Use my position",()=>{if(Player.m_localPlayer)buildCenter=Plugin.Data(Player.m_localPlayer.transform.position);}),("Whole world",()=>buildRadius=0));EndPanel();
        }
        // The previous GUI.enabled value is saved and restored after each gated control, so outer
        // disabling is respected; scanning needs a player or all-players scope and no scan already
        // running.
        var allowed=GUI.enabled;GUI.enabled=allowed&&(buildAllPlayers||buildPlayer.Length>0)&&!buildRecoveryView.busy;
        if(GUILayout.Button("Refresh build preview",GUILayout.MinHeight(34))){
            buildConfirm="";buildRecoveryStatus="Scanning saved structures in small batches…";
            // The packet carries the player in id, the radius in value, the centre in position and
            // the all-players choice in flag.
            p.Net.Request(new Packet{op="buildRecoveryScan",id=buildPlayer,value=buildRadius,position=buildCenter,flag=buildAllPlayers});
        }
        GUI.enabled=allowed;
        GUILayout.Space(8);
        if(buildRecoveryView.busy){
            // Negative counts show as 0, and the checked count is capped at the total, so 1,200
            // checked of 1,000 reads 1000 / 1000; with no total only the phase is shown.
            var checked_=Math.Max(0,buildRecoveryView.checkedObjects);
            var total=Math.Max(0,buildRecoveryView.totalObjects);
            var phase=string.IsNullOrEmpty(buildRecoveryView.phase)?"Scanning saved structures":buildRecoveryView.phase;
            GUILayout.Label(total>0
                ?phase+" · "+Math.Min(checked_,total)+" / "+total+" objects checked"
                :phase,small);
        }
        DrawBuildHeatmap();
        // A non-empty token means the server has returned a preview that can be confirmed.
        if(buildRecoveryView.token.Length>0){
            GUILayout.Label(buildRecoveryView.name+" · "+buildRecoveryView.pieces+" matching pieces",heading);
            GUILayout.Label(buildRecoveryView.truncated?"Preview limit reached. Narrow the area before removing builds.":buildRecoveryView.complete?"Complete saved-world preview":"Scan in progress…",small);
            if(!BuildPreviewMatches()){
                // A pending confirmation is dropped once the preview no longer matches the
                // selection.
                buildConfirm="";
                GUILayout.Label("The selection changed. Refresh its preview before removing anything.",small);
            }
            if(buildRecoveryView.unknown>0)GUILayout.Label($"{buildRecoveryView.unknown} pieces have no recorded creator and are excluded.",small);
            // Removal needs a finished, untruncated, idle preview with at least one piece that
            // still matches the current selection.
            GUI.enabled=allowed&&buildRecoveryView.complete&&!buildRecoveryView.truncated&&!buildRecoveryView.busy&&buildRecoveryView.pieces>0&&BuildPreviewMatches();
            // The first click only records the token; the confirmation panel below shows only
            // while that token is still the current preview's token.
            if(GUILayout.Button("Remove previewed pieces…",GUILayout.MinHeight(34)))buildConfirm=buildRecoveryView.token;
            GUI.enabled=allowed;
            if(BuildPreviewMatches()&&buildConfirm==buildRecoveryView.token&&buildConfirm.Length>0){
                BeginPanel();GUILayout.Label("Remove "+buildRecoveryView.pieces+" pieces for "+buildRecoveryView.name+"?",heading);
                GUILayout.Label("A restore point is saved first. Changed or busy pieces are kept. Shared structures can lose support.",small);
                // The removal request names the confirmed preview by token alone, and the
                // confirmation is cleared either way.
                ActionButtons(("Save restore point and remove",()=>{p.Net.Request(new Packet{op="buildRecoveryRemove",token=buildConfirm});buildConfirm="";}),("Cancel",()=>buildConfirm=""));EndPanel();
            }
        }
        GUILayout.Space(8);BeginPanel();GUILayout.Label("Restore points",heading);
        if(GUILayout.Button("Refresh restore points"))p.Net.Request(new Packet{op="buildRecoveryState"});
        buildRecoveryScroll=GUILayout.BeginScrollView(buildRecoveryScroll,GUILayout.Height(160));
        // Each restore request sends that restore point's id; restore buttons are disabled while a
        // scan is busy.
        foreach(var recovery in buildRecoveryView.recoveries){GUILayout.BeginHorizontal();GUILayout.Label(recovery.name+" · "+recovery.pieces+" pieces\n"+recovery.state,GUILayout.MinWidth(0));GUI.enabled=allowed&&!buildRecoveryView.busy;if(GUILayout.Button("Restore",GUILayout.Width(TextButtonWidth("Restore",100)),GUILayout.MinHeight(36)))p.Net.Request(new Packet{op="buildRecoveryRestore",id=recovery.id});GUI.enabled=allowed;GUILayout.EndHorizontal();}
        if(buildRecoveryView.recoveries.Count==0)GUILayout.Label("No saved cleanup yet.",small);
        GUILayout.EndScrollView();EndPanel();
        if(buildRecoveryStatus.Length>0)GUILayout.Label(buildRecoveryStatus,AdminDetailStyle);
    }

    List<VariantWeaver.Core.PlayerProfile> BuildMapPlayers(){
        // The cached list is reused only while the same profile list instance and the same search
        // and filter are in place; a new list instance from the view forces a rebuild.
        if(ReferenceEquals(buildProfileSource,p.View.profiles)&&buildCachedSearch==buildSearch&&buildCachedActivity==buildActivityFilter)return buildProfileMatches;
        // Rebuilding resets to the first page, because the old page index may lie beyond the new
        // result count.
        buildProfileSource=p.View.profiles;buildCachedSearch=buildSearch;buildCachedActivity=buildActivityFilter;buildPlayerPage=0;
        // Profiles without an account, with a "host:" account or with no characters are excluded;
        // the rest sort online first, then by lastSeen compared as ordinal text, then by name
        // ignoring case.
        buildProfileMatches=PlayerProfiles.Search(p.View.profiles,buildSearch).
            Where(player=>player.account.Length>0&&!player.account.StartsWith("host:",StringComparison.Ordinal)&&player.characters.Count>0&&BuildActivityMatches(player)).
            OrderByDescending(player=>player.online).
            ThenBy(player=>player.lastSeen,StringComparer.Ordinal).
            ThenBy(player=>player.name,StringComparer.OrdinalIgnoreCase)
            .ToList();
        return buildProfileMatches;
    }

    bool BuildActivityMatches(VariantWeaver.Core.PlayerProfile player){
        if(buildActivityFilter=="All players")return true;
        var active=PlayerActivity.LastActive(player).HasValue;
        // "Unknown" keeps only players with no last-active value.
        if(buildActivityFilter=="Unknown")return !active;
        // Any filter other than 90 or 60 days falls back to 30 days.
        var days=buildActivityFilter=="90 days"?90:buildActivityFilter=="60 days"?60:30;
        // Online presence already proves recent use.
        return !player.online&&PlayerActivity.InactiveFor(player,DateTimeOffset.UtcNow,days);
    }

    static string BuildLastActive(VariantWeaver.Core.PlayerProfile player){
        // A missing last-active value becomes an empty string, which fails parsing and shows as
        // "Unknown"; present values are passed in round-trip format.
        return BuildActivityDate(PlayerActivity.LastActive(player)?.ToString("O",CultureInfo.InvariantCulture)??"");
    }

    static string BuildActivityDate(string value){
        // Text without an offset is read as UTC.
        if(!DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var date))
            return "Unknown";
        // Whole days are truncated and future dates count as 0, so 1.9 days reads "1 day ago" and
        // a date ahead of the clock reads "today".
        var elapsed=Math.Max(0,(int)(DateTimeOffset.UtcNow-date).TotalDays);
        var age=elapsed==0?"today":elapsed==1?"1 day ago":elapsed+" days ago";
        // The result reads like "yyyy-MM-dd HH:mm UTC · 3 days ago", always shown in UTC.
        return date.UtcDateTime.ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture)+" UTC · "+age;
    }
    }
}
