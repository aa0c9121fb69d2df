/*
 * Exercises shared media, audio tracks, camera shots, scene setups, object groups, placed
 * decorations, content packages and chat commands in a hosted game. The local host opens the admin
 * menu first. Most work is then done through menu clicks, which Menu runs in order, or through
 * UI.Send, which waits one frame so the world can be checked straight away. A second player, Bob,
 * talks to the server through Ask. Upload layers the chunked upload sequence on top of Ask. Until
 * here fails the test with the plugin status and errors if its condition never holds. Requests are
 * spaced past the server's rate limits with short sleeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using VariantWeaver;
using VariantWeaver.Core;
using Xunit;

namespace VariantWeaver.Tests
{
    /// <summary>
    /// Both test classes use the "host" collection, so xUnit runs them one at a time rather than in
    /// parallel.
    /// </summary>
    [Collection("host")]
    public class MediaJobsTests
    {
        static GameHost.Host StartAdmin()
        {
            var host = GameHost.Host.Start(null, _ => { });
            // F8 opens the admin menu before the settling frames, so tests can click menu entries
            // straight away.
            host.Run("key F8");
            host.Frames(3);
            return host;
        }

        static WorldData World(GameHost.Host host) => host.Plugin.Server.World;

        static void Menu(GameHost.Host host, params string[] clicks) { foreach (var text in clicks) host.Run("click " + text); }

        static byte[] Wav(float seconds = 1f)
        {
            // 8000 samples per second of mono 16-bit audio: one second gives 8000 samples and
            // 16000 data bytes.
            int samples = (int)(8000 * seconds);
            var stream = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(stream);
            // The RIFF size counts everything after its own field: 36 header bytes plus data, 36 +
            // 16000 = 16036 for one second. The char arrays are ASCII, so each character is
            // written as one byte.
            w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVEfmt ".ToCharArray());
            // The fmt chunk declares 16 bytes, format 1 (PCM), 1 channel, 8000 Hz, 16000 bytes per
            // second (8000 × 2), 2-byte blocks and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(samples * 2);
            // A sine advancing 0.2 radians per sample at amplitude 8000, about 255 Hz at 8000 Hz,
            // so the clip is not silent.
            for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(i * 0.2) * 8000));
            return stream.ToArray();
        }

        // Imports a file through the media library page of the menu (Import file from path), as an admin on a non-Windows client does.
        static MediaAsset ImportFile(GameHost.Host host, byte[] bytes, string fileName)
        {
            // The file is written into the host's work directory so the menu can import it by
            // path.
            var file = System.IO.Path.Combine(host.WorkDir, fileName);
            System.IO.File.WriteAllBytes(file, bytes);
            int before = World(host).mediaAssets.Count;
            Menu(host, "World", "Scenes", "Media library");
            GuiRecorder.Type(file, "Local file path");
            host.Run("click Import file from path");
            // Waits until both the server world and the client view have one more asset than
            // before.
            Until(host, () => World(host).mediaAssets.Count > before && host.Plugin.View.world.mediaAssets.Count > before);
            // Takes the last server asset as the new one, which assumes imports are appended at
            // the end.
            return World(host).mediaAssets.Last();
        }

        // The game's main camera (made here if the world has none).
        static GameCamera Camera() => GameCamera.instance ? GameCamera.instance : new GameObject("Main Camera").AddComponent<GameCamera>();

        // The networked world objects that show placed decorations, by position.
        static WeaverWorldDecoration Placed(Vec position) => GameObject.All().Select(x => x.GetComponent<WeaverWorldDecoration>())
            .FirstOrDefault(x => x && x.transform.parent == null && Plugin.Data(x.transform.position).DistanceSquared(position) < 0.01);

        /// <summary>
        /// True while any AudioSource on the plugin's object is playing an assigned clip.
        /// </summary>
        static bool Hearing() => Plugin.Instance.GetComponents<AudioSource>().Any(x => x.isPlaying && x.clip);

        // The server refused the request for this reason (it logs the reason; the client shows it in its own words).
        static void Refused(GameHost.Host host, string op, string reason) =>
            Assert.Contains(host.Log, x => x.Contains("WeaverEditor request " + op + ": " + reason));

        // Runs frames (with short real-time pauses for background work) until the condition holds.
        static void Until(GameHost.Host host, Func<bool> done, int frames = 200)
        {
            // A 5 ms pause before each frame gives background work time to finish; the default
            // allows 200 frames.
            for (int i = 0; i < frames && !done(); i++) { Thread.Sleep(5); host.Frames(1); }
            // Checked once more after the loop, so a condition that is never met fails here with
            // the plugin status and all host errors.
            Assert.True(done(), "condition not met; status: " + host.Plugin.Status + " | " + string.Join(" | ", host.Errors));
        }

        // The menu's Send stamps the world revision; requests are spaced past the server's 75 ms rate limit.
        static void Send(GameHost.Host host, Packet packet) { Thread.Sleep(80); host.Plugin.UI.Send(packet); host.Frames(1); }

        static byte[] Png(int size = 4)
        {
            // A size×size gradient, red along x and green along y; Png(8) produces the
            // 8-pixel-wide texture that a later test looks for.
            var texture = new Texture2D(size, size);
            for (int x = 0; x < size; x++) for (int y = 0; y < size; y++) texture.SetPixel(x, y, new Color(x / (float)size, y / (float)size, 0.5f, 1f));
            texture.Apply();
            return texture.EncodeToPNG();
        }

        /// <summary>A second player: his client end of the connection collects what the server sends him.</summary>
        sealed class Remote { public GameHost.Host.RemotePlayer P; public readonly List<Packet> Inbox = new List<Packet>(); }

        static Remote Join(GameHost.Host host)
        {
            // Bob joins as player 2002 and is not on the admin list until a test adds him.
            var r = new Remote { P = host.AddRemotePlayer("Bob", 2002) };
            RemoteInbox.Listen(r.P, r.Inbox.Add);
            // hello must be answered before the server handles Bob's other requests; Ask waits for
            // a "status" reply.
            Ask(host, r, new Packet { op = "hello", number = 9 });
            return r;
        }

        // A remote player's request as Transport hands it to the server; returns the last reply with the given op.
        static Packet Ask(GameHost.Host host, Remote r, Packet packet, string reply = "status")
        {
            Thread.Sleep(80);
            host.Plugin.Server.Receive(r.P.Peer, packet);
            // Always runs at least three frames, then stops once any packet with the reply op is
            // in the inbox, for at most 20 frames. An earlier reply of the same op therefore ends
            // the wait after three frames.
            for (int i = 0; i < 20 && (i < 3 || r.Inbox.All(x => x.op != reply)); i++) { Thread.Sleep(5); host.Frames(1); r.P.Client.Update(); }
            // Returns null if no packet with that op ever arrived.
            return r.Inbox.LastOrDefault(x => x.op == reply);
        }

        // Sends an upload as MediaClient does: mediaBegin, mediaChunk per 49152 bytes, mediaCommit; the server tick checks and applies it.
        static Packet Upload(GameHost.Host host, Remote r, byte[] bytes, MediaAsset asset)
        {
            var token = Id.New();
            // mediaBegin carries the asset description and the current revision; its first
            // mediaUploadState tells whether the upload may go ahead.
            var state = Ask(host, r, new Packet { op = "mediaBegin", token = token, json = Transport.Json(asset), value = World(host).revision }, "mediaUploadState");
            // A refusal such as a non-admin sender stops here, and no chunks are sent.
            if (state.b == "failed") return state;
            for (int offset = 0; offset < bytes.Length; offset += 49152)
                Ask(host, r, new Packet { op = "mediaChunk", token = token, number = offset, text = Convert.ToBase64String(bytes, offset, Math.Min(49152, bytes.Length - offset)) });
            Ask(host, r, new Packet { op = "mediaCommit", token = token });
            // The state stays "validating" while the server checks the commit; this polls up to
            // 100 frames for it to change.
            for (int i = 0; i < 100 && r.Inbox.Last(x => x.op == "mediaUploadState").b == "validating"; i++) { Thread.Sleep(10); host.Frames(1); r.P.Client.Update(); }
            return r.Inbox.Last(x => x.op == "mediaUploadState");
        }

        [Fact]
        public void AdminImportsRenamesAndDeletesSharedMediaFromTheLibrary()
        {
            using var host = StartAdmin();
            var png = Png();
            var asset = ImportFile(host, png, "banner.png");
            // The name is the file name without its extension, the kind follows the PNG type, and
            // hash and size match the bytes.
            Assert.Equal(("banner", "Image", MediaRules.Hash(png), png.Length), (asset.name, asset.kind, asset.hash, asset.bytes));
            // The library's thumbnail came back through mediaGet into this client's media cache.
            var cached = System.IO.Path.Combine(BepInEx.Paths.CachePath, "WeaverEditor", "media", asset.hash + ".png");
            Until(host, () => System.IO.File.Exists(cached) && !host.Screen().Contains("Loading image…"));
            Assert.Equal(png, System.IO.File.ReadAllBytes(cached));

            GuiRecorder.Type("Castle banner", "Library name");
            host.Run("click Rename library entry");
            // The test polls the same object that ImportFile returned, so the rename updates the
            // stored asset in place; the revision moves from 1 to 2.
            Until(host, () => asset.name == "Castle banner");
            Assert.Equal(2, asset.revision);

            Menu(host, "Delete unused library entry", "Confirm: Delete unused library entry");
            Until(host, () => World(host).mediaAssets.Count == 0);
            Assert.Contains("Library updated", host.Plugin.Status);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AdminRecordsCameraShotsAndAudioTracksThenPreviewsAndPreloadsThem()
        {
            using var host = StartAdmin();
            var camera = Camera();
            var song = ImportFile(host, Wav(), "theme.wav");
            // Creates a track, picks the imported song from the library and saves it.
            Menu(host, "Audio tracks", "New audio track", "Choose from media library", "Use this audio", "Save audio");
            Until(host, () => World(host).audioTracks.Count == 1);
            Assert.Equal(song.id, World(host).audioTracks[0].mediaId);
            host.Run("click Preload this audio");
            // Preloading downloads the media into the client cache before it is played.
            Until(host, () => host.Screen().Contains("Ready · cached"));
            host.Run("click Preview this draft");
            Until(host, () => host.Screen().Any(x => x.StartsWith("Playing · preview")) && Hearing());

            var shot = new Vector3(6f, 40f, -3f);
            camera.transform.position = shot;
            Menu(host, "Camera shots", "New camera shot", "Capture current view", "Save shot");
            Until(host, () => World(host).cameraCues.Count == 1);
            // Capturing stores the camera's position, converted with Plugin.Data, as the shot's
            // first point.
            Assert.Equal(Plugin.Data(shot), World(host).cameraCues[0].points[0].position);
            camera.transform.position = Vector3.zero;
            host.Run("click Preview this draft");
            // The camera was moved to the origin first, so arriving back at the shot proves the
            // preview drove it.
            Until(host, () => camera.transform.position == shot);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void PlayersInABossIntroductionZoneHearItsMusicAndSeeItsCameraShot()
        {
            using var host = StartAdmin();
            var camera = Camera();
            var track = new AudioTrack { name = "Boss theme", seconds = 30 };
            // Links the new track to the imported media.
            MediaRules.Apply(ImportFile(host, Wav(), "boss.wav"), track);
            var shot = new Vector3(5f, 36f, 5f);
            var cue = new CameraCue { name = "Boss reveal", seconds = 0.5f, holdSeconds = 0.5f, points = { new CameraPoint { position = Plugin.Data(shot) } } };
            Send(host, new Packet { op = "saveAudioTrack", json = Transport.Json(track) });
            Send(host, new Packet { op = "saveCameraCue", json = Transport.Json(cue) });
            // The setup is placed at the local player's position, so he is already inside its new
            // zone.
            var plan = new SceneSetupPlan { kind = "BossIntroduction", name = "Troll king", track = track.id, camera = cue.id, position = Plugin.Data(host.LocalPlayer.transform.position) };
            Send(host, new Packet { op = "createSceneSetup", json = Transport.Json(plan) });
            // The player stands in the new zone: its enter graph plays the music, runs the camera shot, then triggers the spawner.
            Until(host, Hearing, 300);
            Until(host, () => camera.transform.position == shot);
            // The last step of the enter graph triggers a spawner that brings up a "$enemy_troll".
            Until(host, () => Character.GetAllCharacters().Any(x => x && x.m_name == "$enemy_troll"), 300);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AdminCreatesAMusicZoneSetupAndGroupsObjectsToMoveDuplicateAndUngroup()
        {
            using var host = StartAdmin();
            var track = new AudioTrack { name = "Meadow", seconds = 30 };
            MediaRules.Apply(ImportFile(host, Wav(), "meadow.wav"), track);
            Send(host, new Packet { op = "saveAudioTrack", json = Transport.Json(track) });
            // Picks the saved "Meadow" track for the music zone, then confirms creation.
            Menu(host, "Setups", "Music zone", "Select…", "Meadow", "Create and enable music zone", "Confirm: Create and enable music zone");
            Until(host, () => World(host).zones.Count == 1);
            var zone = World(host).zones[0];
            var enter = World(host).graphs.Single(x => x.id == zone.enter);
            var music = enter.nodes.Single(x => x.kind == "PlayUrlAudio").reference;
            // The setup loops its music, so it plays a looping copy of the saved track's settings.
            Assert.True(enter.published && World(host).audioTracks.Any(x => x.id == music && x.loop && x.mediaId == track.mediaId));
            // The zone's exit graph is only a draft, while its enter graph was published.
            Assert.Contains(World(host).drafts, x => x.id == zone.exit);

            var note = new WorldDecoration { kind = "Note", name = "Camp sign", text = "Rest here", position = new Vec(3, 32, 0) };
            var group = new WorldObjectGroup { name = "Camp", members = { new WorldObjectRef { id = note.id } } };
            Send(host, new Packet { op = "worldDecorationSave", json = Transport.Json(note) });
            Send(host, new Packet { op = "objectGroupSave", json = Transport.Json(group) });
            // Moves the group by an offset: the note goes from (3, 32, 0) to (3, 32, 10).
            Send(host, new Packet { op = "objectGroupMove", id = group.id, position = new Vec(0, 0, 10) });
            Assert.Equal(new Vec(3, 32, 10), World(host).decorations.Single().position);
            // Duplicating adds a copy shifted by (5, 0, 0), so (3, 32, 10) gains a twin at (8, 32,
            // 10) and a second group.
            Send(host, new Packet { op = "objectGroupDuplicate", id = group.id, position = new Vec(5, 0, 0) });
            Assert.Equal(new[] { new Vec(3, 32, 10), new Vec(8, 32, 10) }, World(host).decorations.Select(x => x.position));
            Assert.Equal(2, World(host).objectGroups.Count);
            // Deleting the original group removes only the group. Both decorations stay, and "Camp
            // copy" is the only group left.
            Send(host, new Packet { op = "objectGroupDelete", id = group.id });
            Assert.Equal(new[] { "Camp copy" }, World(host).objectGroups.Select(x => x.name));
            Assert.Equal(2, World(host).decorations.Count);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AdminPlacesALightTypeAnImageAndANoteThatPlayersSeeAndRead()
        {
            using var host = StartAdmin();
            var preset = new LightPreset { name = "Warm lantern", color = new Vec(1, 0.5f, 0.2f) };
            Send(host, new Packet { op = "worldLightPresetSave", json = Transport.Json(preset) });
            // a names the preset and number is the yaw; id is a fresh id.
            Send(host, new Packet { op = "worldLightPlace", id = Id.New(), a = preset.id, position = new Vec(2, 32, 2), number = 90 });
            var image = new WorldDecoration { kind = "Image", name = "Map", imageData = Convert.ToBase64String(Png(8)), position = new Vec(-2, 32, 2) };
            var note = new WorldDecoration { kind = "Note", name = "Notice", text = "The bridge is out.", position = new Vec(1, 32, 1) };
            Send(host, new Packet { op = "worldDecorationSave", json = Transport.Json(image) });
            Send(host, new Packet { op = "worldDecorationSave", json = Transport.Json(note) });
            var light = World(host).decorations.Single(x => x.kind == "Light");
            // The placed light takes its preset id and color from the preset, and 90 as its yaw.
            Assert.Equal((preset.id, preset.color, 90f), (light.lightPresetId, light.color, light.yaw));

            // Each placement is a networked world object: the lamp shines, the frame shows the uploaded picture (fetched by worldImageGet).
            Until(host, () => Placed(light.position)?.GetComponentInChildren<Light>()?.enabled == true);
            // The frame's panel texture is 8 pixels wide once the uploaded 8×8 picture has been
            // fetched.
            Until(host, () => (Placed(image.position)?.transform.Find("Image panel")?.GetComponent<MeshRenderer>().sharedMaterial.mainTexture as Texture2D)?.width == 8);
            // Spacing before the interaction, past the 75 ms request limit.
            Thread.Sleep(80);
            Placed(note.position).Interact(host.LocalPlayer, false, false);
            Until(host, () => host.Screen().Any(x => x.Contains("The bridge is out.")));

            Send(host, new Packet { op = "worldDecorationDelete", id = light.id });
            Until(host, () => !Placed(light.position));
            // Only the light is gone; the other decorations keep their order.
            Assert.Equal(new[] { "Map", "Notice" }, World(host).decorations.Select(x => x.name));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AdminChecksReadinessExportsAZipAndImportsItAtANewOrigin()
        {
            using var host = StartAdmin();
            var image = new WorldDecoration { kind = "Image", name = "Camp map", position = new Vec(2, 32, 0) };
            MediaRules.Apply(ImportFile(host, Png(), "map.png"), image);
            var note = new WorldDecoration { kind = "Note", name = "Camp sign", text = "Rest here", position = new Vec(-2, 32, 0) };
            Send(host, new Packet { op = "worldDecorationSave", json = Transport.Json(image) });
            Send(host, new Packet { op = "worldDecorationSave", json = Transport.Json(note) });
            // Selects the "Welcome conversation" graph and includes nearby content. The readiness
            // list then shows a missing network prefab.
            Menu(host, "Content", "Select…", "Welcome conversation", "Include nearby NPCs, spawners, portals and decorations");
            Assert.Contains(host.Screen(), x => x.Contains("Zone encounter · Missing network prefab: Greydwarf"));
            host.Run("click Export package at my position");
            Until(host, () => host.Plugin.Status.StartsWith("Exported: "));
            // The status carries the written ZIP's path after "Exported: ".
            var zip = host.Plugin.Status.Substring("Exported: ".Length);
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "content.json", "media/" + image.imageHash + ".png" }, archive.Entries.Select(x => x.FullName));

            GuiRecorder.Type(zip, "Content ZIP");
            host.Run("click Preview file");
            Until(host, () => host.Screen().Contains("New placement origin"));
            // With origin 100, the copies land 100 further along x: 2 becomes 102 and -2 becomes
            // 98. Imported decorations start disabled.
            GuiRecorder.Type("100", "New placement origin");
            Menu(host, "Import this package", "Confirm: Import this package");
            Until(host, () => host.Plugin.Status.StartsWith("Imported "));
            // The imported graph is added beside the existing one, giving two drafts with that
            // name.
            Assert.Equal(2, World(host).drafts.Count(x => x.name == "Welcome conversation"));
            // The originals come first, so Skip(2) leaves the imported copies.
            var copies = World(host).decorations.Skip(2).ToList();
            Assert.Equal(new[] { ("Camp map", 102f, false), ("Camp sign", 98f, false) }, copies.Select(x => (x.name, x.position.x, x.enabled)));
            // The imported image reuses the library's only media asset instead of adding a second
            // one.
            Assert.Equal(World(host).mediaAssets.Single().id, copies[0].mediaId);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ChatCommandsSaveVisitAndRemoveHomesTravelReturnAndOpenCommunityPages()
        {
            using var host = StartAdmin();
            // Lets /sethome work without an owned ward.
            host.Plugin.HomesRequireOwnedWard.Value = false;
            // A chat line as the player types it; social requests are spaced past the server's 0.2 s throttle.
            void Chat(string text) { Thread.Sleep(250); host.Run("chat " + text); }
            Chat("/sethome Camp");
            Until(host, () => World(host).homes.Any(x => x.name == "Camp"));
            host.LocalPlayer.transform.position = new Vector3(60f, 32f, 60f);
            Chat("/home camp");
            // /home matched "camp" to the saved "Camp" and moved the player back near where he
            // started, below x = 1.
            Until(host, () => host.LocalPlayer.transform.position.x < 1f, 300);
            Chat("/delhome Camp");
            Until(host, () => World(host).homes.Count == 0);
            Thread.Sleep(80);
            // Stores a public warp with no cooldown through the network client, stamping the
            // current revision.
            host.Plugin.Net.Request(new Packet { op = "saveWarp", value = World(host).revision, json = Transport.Json(new Warp { name = "Ford", isPublic = true, position = new Vec(40, 32, 0), cooldown = 0 }, false) });
            Chat("/warp ford");
            Until(host, () => host.LocalPlayer.transform.position.x > 39f, 300);
            // Thirty frames pass at the warp before /return is used.
            host.Frames(30);
            Chat("/return");
            Until(host, () => host.LocalPlayer.transform.position.x < 1f, 300);
            Chat("/wallet");
            Until(host, () => host.Screen().Contains("Your balance, deposits and withdrawals."));
            Chat("/clan");
            Until(host, () => host.Screen().Contains("Your clan, invitations and guild membership."));
            // An unknown slash command is not handled as a social command, so this returns false.
            Assert.False(host.Plugin.UI.HandleSocialCommand("/dance"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void MediaLibraryRefusesPlayersDamagedUploadsAndDeletingMediaInUse()
        {
            using var host = StartAdmin();
            var png = Png();
            var asset = new MediaAsset { name = "Banner", bytes = png.Length, hash = MediaRules.Hash(png) };
            var bob = Join(host);
            // Bob is not an admin yet, so mediaBegin is refused and Upload returns that state.
            Assert.Equal("Only server admins can import or change shared media.", Upload(host, bob, png, asset).text);
            ZNet.instance.m_adminList.Add("Steam_2002");
            var bytes = (byte[])png.Clone();
            // Flipping every bit of the last byte keeps the size but breaks the hash, so the
            // commit fails the checksum.
            bytes[^1] ^= 0xFF;
            var damaged = Upload(host, bob, bytes, asset);
            Assert.Equal(("failed", "Media checksum failed; the original file was not replaced."), (damaged.b, damaged.text));
            Thread.Sleep(1000); // one import may begin per second
            Assert.Equal("Imported: Banner", Upload(host, bob, png, asset).text);
            // The failed upload left nothing behind; only the good one is stored.
            Assert.Equal(asset.hash, World(host).mediaAssets.Single().hash);

            // Library media that a track plays cannot be deleted; the track keeps working.
            var track = new AudioTrack { name = "Theme", seconds = 30 };
            // A second asset is imported and played by a saved track.
            MediaRules.Apply(ImportFile(host, Wav(), "theme.wav"), track);
            Send(host, new Packet { op = "saveAudioTrack", json = Transport.Json(track) });
            Menu(host, "Delete unused library entry", "Confirm: Delete unused library entry");
            Until(host, () => host.Plugin.Status.Contains("Remove this media's track/image references"));
            // The delete is refused because a track uses the media, so both assets remain.
            Assert.Equal(2, World(host).mediaAssets.Count);
        }

        [Fact]
        public void PlayersReadNotesAndFetchLibraryImagesOnlyWhenNearThem()
        {
            using var host = StartAdmin();
            var asset = ImportFile(host, Png(), "map.png");
            var near = new WorldDecoration { kind = "Note", name = "Near", text = "Welcome, traveller.", position = new Vec(3, 32, 0) };
            var far = new WorldDecoration { kind = "Note", name = "Far", text = "Secret", position = new Vec(300, 32, 0) };
            var farImage = new WorldDecoration { kind = "Image", name = "Far map", position = new Vec(-300, 32, 0) };
            MediaRules.Apply(asset, farImage);
            foreach (var item in new[] { near, far, farImage }) Send(host, new Packet { op = "worldDecorationSave", json = Transport.Json(item) });
            var bob = Join(host);
            // The far note is 300 m from the origin, so Bob is told to move closer, while the near
            // note 3 m away is read.
            Assert.Contains("Move closer to read the note.", Ask(host, bob, new Packet { op = "worldNoteRead", id = far.id }).text);
            Assert.Equal("Welcome, traveller.", Ask(host, bob, new Packet { op = "worldNoteRead", id = near.id }, "worldNote").text);

            var get = new Packet { op = "mediaGet", id = asset.id, a = asset.hash, token = Id.New(), value = 60 };
            // The only image using this media is 300 m away, so the download is refused.
            Assert.Equal("This media changed or is not available to you here.", Ask(host, bob, get, "mediaDownloadState").text);
            var nearImage = new WorldDecoration { kind = "Image", name = "Near map", position = new Vec(0, 32, 4) };
            MediaRules.Apply(asset, nearImage);
            Send(host, new Packet { op = "worldDecorationSave", json = Transport.Json(nearImage) });
            // Once an image near Bob uses the media, the same request returns a chunk.
            var chunk = Ask(host, bob, get, "mediaDownloadState");
            Assert.Equal(("chunk", true), (chunk.b, chunk.flag));
            // The chunk decodes to bytes with the asset's hash, so the whole 4×4 PNG came in this
            // one chunk.
            Assert.Equal(asset.hash, MediaRules.Hash(Convert.FromBase64String(chunk.text)));
        }

        [Fact]
        public void CameraShotsRefuseMissingOrLinkedMusicAndFarApartCameras()
        {
            using var host = StartAdmin();
            var track = new AudioTrack { name = "Theme", seconds = 30 };
            MediaRules.Apply(ImportFile(host, Wav(), "theme.wav"), track);
            var cue = new CameraCue { name = "Intro", points = { new CameraPoint { position = new Vec(0, 40, 0) } }, cues = { new SceneTimelineCue { kind = "Audio", reference = track.id } } };
            Send(host, new Packet { op = "saveCameraCue", json = Transport.Json(cue) });
            // The cue's audio cue names a track that has not been saved yet.
            Refused(host, "saveCameraCue", "Audio track missing.");
            Send(host, new Packet { op = "saveAudioTrack", json = Transport.Json(track) });
            Send(host, new Packet { op = "saveCameraCue", json = Transport.Json(cue) });
            Send(host, new Packet { op = "deleteAudioTrack", id = track.id });
            // The saved cue now links the track, so the track cannot be deleted.
            Refused(host, "deleteAudioTrack", "Remove this audio track's graph and timeline links first.");
            var flyover = new CameraCue { name = "Flyover", points = { new CameraPoint { position = new Vec(0, 40, 0) }, new CameraPoint { position = new Vec(600, 40, 0) } } };
            Send(host, new Packet { op = "saveCameraCue", json = Transport.Json(flyover) });
            // The two points are 600 m apart, over the 500 m limit.
            Refused(host, "saveCameraCue", "Keep consecutive camera points within 500 metres.");
            // Only the cue saved after its track exists was stored.
            Assert.Equal(new[] { "Intro" }, World(host).cameraCues.Select(x => x.name));
            Assert.Single(World(host).audioTracks);
        }

        [Fact]
        public void LockedGroupsAndLightTypesKeepTheirPlacedObjects()
        {
            using var host = StartAdmin();
            var preset = new LightPreset { name = "Torch" };
            Send(host, new Packet { op = "worldLightPresetSave", json = Transport.Json(preset) });
            // Two lights of the preset are placed at x = 2 and x = 4.
            foreach (var x in new[] { 2, 4 }) Send(host, new Packet { op = "worldLightPlace", id = Id.New(), a = preset.id, position = new Vec(x, 32, 2) });
            // The locked group takes every decoration placed so far, that is both lights.
            var group = new WorldObjectGroup { name = "Gate", locked = true, members = World(host).decorations.Select(x => new WorldObjectRef { id = x.id }).ToList() };
            Send(host, new Packet { op = "objectGroupSave", json = Transport.Json(group) });
            // Moving, deleting a member and deleting the preset with flag set are each refused
            // while the group is locked; the positions stay 2 and 4.
            Send(host, new Packet { op = "objectGroupMove", id = group.id, position = new Vec(0, 0, 5) });
            Refused(host, "objectGroupMove", "Unlock this group before moving, duplicating or removing it.");
            Send(host, new Packet { op = "worldDecorationDelete", id = group.members[0].id });
            Refused(host, "worldDecorationDelete", "Unlock the 'Gate' group before editing this object.");
            Send(host, new Packet { op = "worldLightPresetDelete", id = preset.id, flag = true });
            Refused(host, "worldLightPresetDelete", "Unlock the 'Gate' group before editing this object.");
            Assert.Equal(new[] { 2f, 4f }, World(host).decorations.Select(x => x.position.x));

            group.locked = false;
            Send(host, new Packet { op = "objectGroupSave", json = Transport.Json(group) });
            // Without flag the preset delete is refused because lights of that type are placed.
            Send(host, new Packet { op = "worldLightPresetDelete", id = preset.id });
            Refused(host, "worldLightPresetDelete", "Remove this type's placed lights first");
            // With flag set the preset is deleted together with its placed lights.
            Send(host, new Packet { op = "worldLightPresetDelete", id = preset.id, flag = true });
            Assert.Empty(World(host).decorations);
            Assert.Empty(World(host).lightPresets);
        }
    }
}
