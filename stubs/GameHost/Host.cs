// GameHost: plays the host's part (the game on a listen server, with BepInEx) for the plug-in, in text mode.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using VariantWeaver;
using Object = UnityEngine.Object;

namespace GameHost
{
    /// <summary>
    /// One game session in this process: BepInEx folders under WorkDir, the plug-in loaded as BepInEx does,
    /// a listen-server world (ZNet, ZDOMan, ZNetScene, ObjectDB, one local Player who owns it), and frames.
    /// Unity state is static: one Host at a time per process; Dispose tears it down.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const float FrameSeconds = 1f / 30f;
        public string WorkDir { get; private set; }
        public string PlayerName { get; set; } = "Host";
        public long PlayerId { get; set; } = 1001;
        /// <summary>Set before Load to join the server at 127.0.0.1:ConnectPort as a client instead of being the server.</summary>
        public int ConnectPort { get; set; }
        /// <summary>The port Listen opened on 127.0.0.1 (0 when not listening).</summary>
        public int ListenPort { get; private set; }
        /// <summary>Frames keep real time (at most 30 a second), so a networked peer process keeps up.</summary>
        public bool Paced { get; set; }
        readonly Stopwatch clock = Stopwatch.StartNew();
        double nextFrameAt;
        TcpListener listener;
        readonly List<ZTcpSocket> joiningClients = new List<ZTcpSocket>();
        public Plugin Plugin { get; private set; }
        public Player LocalPlayer { get; private set; }
        /// <summary>Every line the plug-in logged, as "[Level:Source] text".</summary>
        public List<string> Log { get; } = new List<string>();
        /// <summary>Error lines: the plug-in's log at Error/Fatal, and Unity's Debug.LogError/LogException.</summary>
        public List<string> Errors { get; } = new List<string>();
        public List<string> LastScreen { get; private set; } = new List<string>();
        readonly Action<string> output;
        GameObject prefabRoot;
        TextWriter originalError;

        public Host(Action<string> output = null) { this.output = output ?? System.Console.WriteLine; }

        public static Host Start(string workDir = null, Action<string> output = null)
        {
            var host = new Host(output);
            host.Load(workDir);
            return host;
        }

        /// <summary>BepInEx loads plug-ins before the world exists, so the plug-in's patches are in place when the world's Awake methods run.</summary>
        public void Load(string workDir)
        {
            WorkDir = Path.GetFullPath(workDir ?? Directory.CreateTempSubdirectory("gamehost-").FullName);
            originalError = System.Console.Error;
            System.Console.SetError(new LineWriter(originalError, line => { lock (Errors) Errors.Add(line); }));
            BepInEx.Logging.Logger.LogWritten += OnLog;
            Paths.SetRoot(WorkDir);
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            CreateWorld();
        }

        void OnLog(LogLevel level, string source, string text)
        {
            string line = "[" + level + ":" + source + "] " + text;
            lock (Log) Log.Add(line);
            if ((level & (LogLevel.Error | LogLevel.Fatal)) != 0) lock (Errors) Errors.Add(line);
        }

        void CreateWorld()
        {
            prefabRoot = new GameObject("Prefabs");
            prefabRoot.SetActive(false);
            var main = new GameObject("_GameMain");
            PlayerProfile.s_directory = Path.Combine(WorkDir, "characters");
            main.AddComponent<Game>().m_playerProfile = new PlayerProfile(PlayerName);
            main.AddComponent<ZoneSystem>();
            // A few of the game's named environments (the weather the World page offers).
            var envMan = main.AddComponent<EnvMan>();
            foreach (var env in new[] { "Clear", "Misty", "Rain", "ThunderStorm", "Snow" }) envMan.m_environments.Add(new EnvSetup { m_name = env });
            main.AddComponent<MessageHud>();
            main.AddComponent<Chat>();
            main.AddComponent<Minimap>();
            main.AddComponent<Console>();
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<GameCamera>();
            // The world's flat ground, its top at the ground height the world uses (ZoneSystem).
            var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.transform.position = new Vector3(0f, 32f, 0f);
            var groundCollider = ground.AddComponent<BoxCollider>(); groundCollider.center = new Vector3(0f, -0.5f, 0f); groundCollider.size = new Vector3(100000f, 1f, 100000f);
            CreateNetwork(main);
            var db = Inactive("_ObjectDB").AddComponent<ObjectDB>();
            db.m_items.AddRange(new[]
            {
                Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999, 0f),
                Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f),
                Item("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0.8f),
                Item("CrossbowArbalest", "$item_crossbow_arbalest", ItemDrop.ItemData.ItemType.Bow, 1, 3f),
                Item("CryptKey", "$item_cryptkey", ItemDrop.ItemData.ItemType.Misc, 1, 0.1f),
                Item("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f),
                // The look a new NPC starts with (hair and rags), as the game's ObjectDB holds them.
                Item("Hair1", "$customization_hair1", ItemDrop.ItemData.ItemType.Customization, 1, 0f),
                Item("ArmorRagsChest", "$item_chest_rags", ItemDrop.ItemData.ItemType.Chest, 1, 5f),
                Item("ArmorRagsLegs", "$item_legs_rags", ItemDrop.ItemData.ItemType.Legs, 1, 5f),
            });
            db.gameObject.SetActive(true);
            var scene = Inactive("_NetScene").AddComponent<ZNetScene>();
            scene.m_prefabs.Add(Creature("Player", true));
            scene.m_prefabs.Add(scene.m_prefabs[0].GetComponent<Player>().m_tombstone = Tombstone());
            scene.m_prefabs.Add(Creature("Troll", false));
            scene.m_prefabs.Add(Piece("piece_chest_wood", "$piece_chestwood", true));
            scene.m_prefabs.Add(Piece("portal_wood", "$piece_portal", false));
            scene.m_prefabs.Add(Piece("sign", "$piece_sign", false));
            scene.m_prefabs.AddRange(db.m_items);
            scene.gameObject.SetActive(true);
            SpawnLocalPlayer();
            if (ConnectPort != 0)
            {
                ZNet.instance.GetServerRPC()?.Invoke("CharacterID", LocalPlayer.GetZDOID());
                output("GameHost: joined the server at 127.0.0.1:" + ConnectPort + " as " + PlayerName + " (id " + PlayerId + ")");
            }
        }

        /// <summary>The session: this process is the server of a listen server (the local player is peer 0), or with ConnectPort a client joined to one.</summary>
        void CreateNetwork(GameObject main)
        {
            var net = main.AddComponent<ZNet>();
            net.m_isServer = ConnectPort == 0;
            if (ConnectPort != 0) Connect(net);
            net.m_worldName = "GameHostWorld";
            net.m_worldUID = 424242L;
        }

        void SpawnLocalPlayer()
        {
            var prefab = ZNetScene.instance.GetPrefab("Player");
            LocalPlayer = Object.Instantiate(prefab, new Vector3(0f, 32f, 0f), Quaternion.identity).GetComponent<Player>();
            LocalPlayer.SetLocalPlayer();
            LocalPlayer.SetPlayerID(PlayerId, PlayerName);
            Game.instance.m_playerProfile.SavePlayerData(LocalPlayer);
            LocalPlayer.OnSpawned(false);
        }

        /// <summary>A second player in this process: a connected peer (host name "Steam_ID") with a character in the world.</summary>
        public sealed class RemotePlayer { public long Peer; public Player Player; public ZNetPeer NetPeer; public ZRpc Client; }

        public RemotePlayer AddRemotePlayer(string name, long id, Vector3 position = default)
        {
            var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position == default ? new Vector3(2f, 32f, 0f) : position, Quaternion.identity).GetComponent<Player>();
            player.SetPlayerID(id, name);
            var client = ZNet.instance.AddLoopbackPeer(id, "Steam_" + id, name, out var peer);
            peer.m_characterID = player.GetZDOID();
            peer.m_refPos = player.transform.position;
            return new RemotePlayer { Peer = peer.m_uid, Player = player, NetPeer = peer, Client = client };
        }

        /// <summary>Server: accepts clients on 127.0.0.1:port (0 picks a free port, see ListenPort); Frame lets them join as peers.</summary>
        public void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            ListenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Client: connects, introduces itself (session id, name, player id) and waits at most 10 s for the server's
        /// session id, as the game joins before it spawns the player.</summary>
        void Connect(ZNet net)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, ConnectPort);
            var socket = new ZTcpSocket(tcp, "127.0.0.1:" + ConnectPort);
            var hello = new ZPackage();
            hello.Write(ZNet.GetUID()); hello.Write(PlayerName); hello.Write(PlayerId);
            socket.Send(hello);
            var waited = Stopwatch.StartNew();
            ZPackage welcome;
            while ((welcome = socket.Recv()) == null)
            {
                if (!socket.IsConnected() || waited.Elapsed.TotalSeconds > 10) { socket.Close(); throw new IOException("The server at 127.0.0.1:" + ConnectPort + " did not let " + PlayerName + " join."); }
                Thread.Sleep(10);
            }
            net.ConnectToServer(socket, welcome.ReadLong());
        }

        /// <summary>Server: a client's first package names it; it joins as peer "Steam_ID" and is answered with the server's session id.
        /// Client: the reference position follows the local player.</summary>
        void PumpNetwork()
        {
            while (listener != null && listener.Pending()) joiningClients.Add(new ZTcpSocket(listener.AcceptTcpClient(), ""));
            foreach (var socket in joiningClients.ToArray())
            {
                var hello = socket.Recv();
                if (hello == null && socket.IsConnected()) continue;
                joiningClients.Remove(socket);
                if (hello == null) continue;
                long uid; string name; long id;
                try { uid = hello.ReadLong(); name = hello.ReadString(); id = hello.ReadLong(); }
                catch (EndOfStreamException) { socket.Close(); continue; }
                socket.m_hostName = "Steam_" + id;
                var peer = ZNet.instance.AddPeer(socket, uid, name, ZDOID.None);
                if (peer == null) continue;
                peer.m_playerID = id;
                var welcome = new ZPackage();
                welcome.Write(ZNet.GetUID());
                socket.Send(welcome);
                output("GameHost: " + name + " (" + socket.m_hostName + ") joined as peer " + uid);
            }
            if (ConnectPort != 0 && LocalPlayer && ZNet.instance) ZNet.instance.SetReferencePosition(LocalPlayer.transform.position);
        }

        static GameObject Inactive(string name) { var go = new GameObject(name); go.SetActive(false); return go; }

        GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            go.AddComponent<ZNetView>().m_persistent = true;
            foreach (var type in components) go.AddComponent(type);
            return go;
        }

        GameObject Item(string name, string label, ItemDrop.ItemData.ItemType type, int stack, float weight)
        {
            var go = Prefab(name, typeof(ZSyncTransform), typeof(Rigidbody), typeof(BoxCollider));
            go.layer = LayerMask.NameToLayer("item");
            var drop = go.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = label; shared.m_description = label + "_description"; shared.m_itemType = type;
            shared.m_maxStackSize = stack; shared.m_weight = weight; shared.m_questItem = name == "CryptKey";
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        /// <summary>The grave a dead player leaves (Player.m_tombstone): a container holding the dead player's items.</summary>
        GameObject Tombstone()
        {
            var go = Prefab("Player_tombstone", typeof(BoxCollider), typeof(Rigidbody));
            var c = go.AddComponent<Container>(); c.m_name = "$piece_tombstone"; c.m_width = 8; c.m_height = 4;
            go.AddComponent<TombStone>();
            return go;
        }

        GameObject Creature(string name, bool player)
        {
            var go = Prefab(name, typeof(ZSyncTransform), typeof(ZSyncAnimation), typeof(Rigidbody), typeof(CapsuleCollider), typeof(VisEquipment), typeof(FootStep));
            go.layer = LayerMask.NameToLayer(player ? "player" : "character");
            go.GetComponent<CapsuleCollider>().center = Vector3.up;
            if (player)
            {
                go.AddComponent<Player>().m_name = "Human";
                go.AddComponent<PlayerController>();
                go.GetComponent<VisEquipment>().m_isPlayer = true;
            }
            else
            {
                var troll = go.AddComponent<Humanoid>();
                troll.m_name = "$enemy_troll"; troll.m_faction = Character.Faction.ForestMonsters; troll.m_health = 600f;
                go.AddComponent<MonsterAI>();
                go.AddComponent<CharacterDrop>();
            }
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<CharacterAnimEvent>();
            if (!player) visual.AddComponent<SkinnedMeshRenderer>().sharedMesh = Box(name);
            return go;
        }

        /// <summary>A one-metre box standing on the origin, so pieces and creatures have a visible mesh as the game's do.</summary>
        static Mesh Box(string name)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1) & 1, ((i >> 2) & 1) - 0.5f);
            return new Mesh { name = name, vertices = corners, bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one) };
        }

        GameObject Piece(string name, string label, bool chest)
        {
            var go = Prefab(name, typeof(WearNTear), typeof(BoxCollider));
            go.layer = LayerMask.NameToLayer("piece");
            go.GetComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
            go.AddComponent<Piece>().m_name = label;
            if (chest) { var c = go.AddComponent<Container>(); c.m_name = label; c.m_width = 5; c.m_height = 2; }
            var model = new GameObject(name == "portal_wood" ? "small_portal" : "New");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Box(name);
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = name + "_mat" };
            if (name == "portal_wood")
            {
                var mist = new GameObject("blue flames");
                mist.transform.SetParent(go.transform, false);
                mist.AddComponent<ParticleSystem>();
                mist.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "portal_sparcs" };
            }
            return go;
        }

        /// <summary>One frame: Time advances, Update/LateUpdate/coroutines, then OnGUI (Layout, the key's KeyDown if any, Repaint).</summary>
        public void Frame(KeyCode key = KeyCode.None)
        {
            if (Paced)
            {
                double wait = nextFrameAt - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                nextFrameAt = Math.Max(nextFrameAt, clock.Elapsed.TotalSeconds) + FrameSeconds;
            }
            if (key != KeyCode.None) Input.Press(key);
            PumpNetwork();
            EngineHost.Frame(FrameSeconds);
            GuiRecorder.BeginFrame(EventType.Layout);
            EngineHost.Send("OnGUI");
            if (key != KeyCode.None)
            {
                GuiRecorder.BeginFrame(EventType.KeyDown);
                Event.current.keyCode = key;
                EngineHost.Send("OnGUI");
            }
            GuiRecorder.BeginFrame(EventType.Repaint);
            EngineHost.Send("OnGUI");
            var screen = new List<string>(GuiRecorder.Lines);
            screen.AddRange(GuiRecorder.CanvasLines());
            LastScreen = screen;
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        /// <summary>What OnGUI drew in the last frame, then the canvas texts; requests not yet answered are noted.</summary>
        public List<string> Screen()
        {
            var lines = new List<string>(LastScreen);
            foreach (var p in GuiRecorder.Pending) lines.Add("(pending: " + p + ")");
            return lines;
        }

        /// <summary>Runs one command line; returns false on quit. key/click/type/chat run one frame after queuing their input.</summary>
        public bool Run(string line)
        {
            line = line?.Trim() ?? "";
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int space = line.IndexOf(' ');
            string cmd = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (cmd)
            {
                // A script's frames and walks keep real time, as the plug-in's own throttles and zone ticks do.
                case "frames": RealTime(() => Frames(arg.Length == 0 ? 1 : int.Parse(arg, CultureInfo.InvariantCulture))); break;
                // A player acts at human speed, never faster than the server's 75 ms limit on a player's actions.
                case "key": Thread.Sleep(80); Frame(Enum.Parse<KeyCode>(arg, true)); break;
                case "click": Thread.Sleep(80); GuiRecorder.Click(Text(arg), Near(arg)); Frame(); break;
                case "type": Thread.Sleep(80); GuiRecorder.Type(Text(arg), Near(arg)); Frame(); break;
                // The line goes into the game's chat input and is sent with Return, as the player types it.
                case "chat": Thread.Sleep(80); Chat.instance.m_input.text = arg; Frame(KeyCode.Return); break;
                case "look": { var a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries); Look(Number(a[0]), Number(a[1])); Frame(); Look(0f, 0f, false); break; }
                case "walk": { var a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries); RealTime(() => Walk(Number(a[0]), Number(a[1]))); break; }
                case "screen": foreach (var s in Screen()) output(s); break;
                case "quit": return false;
                default: output("Unknown command: " + line + " (frames N, key KEY, click TEXT [@ LABEL], type TEXT [@ LABEL], chat LINE, look YAW PITCH, walk X Z, screen, quit)"); break;
            }
            return true;
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        void RealTime(Action action) { bool paced = Paced; Paced = true; try { action(); } finally { Paced = paced; } }

        /// <summary>The mouse moves (for the next frame) by what turns the local player to this yaw and pitch (degrees, pitch
        /// positive looks down); with turn false it rests.</summary>
        void Look(float yaw, float pitch, bool turn = true)
        {
            Input.SetAxis("Mouse X", turn ? Mathf.DeltaAngle(LocalPlayer.transform.eulerAngles.y, yaw) : 0f);
            Input.SetAxis("Mouse Y", turn ? LookPitch() - pitch : 0f);
        }

        float LookPitch() => -Mathf.Asin(Mathf.Clamp(LocalPlayer.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg;

        /// <summary>Walks the local player to (x, z) with W held, turning toward it every frame, for at most a minute of frames.</summary>
        void Walk(float x, float z)
        {
            float pitch = LookPitch();
            Input.SetHeld(KeyCode.W, true);
            for (int i = 0; i < 1800; i++)
            {
                var to = new Vector3(x, 0f, z) - new Vector3(LocalPlayer.transform.position.x, 0f, LocalPlayer.transform.position.z);
                if (to.magnitude < 0.2f) break;
                Look(Quaternion.LookRotation(to).eulerAngles.y, pitch);
                Frame();
            }
            Input.SetHeld(KeyCode.W, false);
            Look(0f, 0f, false);
            Frame();
        }

        // "TEXT @ LABEL": the control drawn after the label LABEL.
        static string Text(string arg) { int at = arg.LastIndexOf(" @ ", StringComparison.Ordinal); return at < 0 ? arg : arg.Substring(0, at); }
        static string Near(string arg) { int at = arg.LastIndexOf(" @ ", StringComparison.Ordinal); return at < 0 ? null : arg.Substring(at + 3).Trim(); }

        /// <summary>Destroys every object (the plug-in's OnDestroy saves and removes its patches) and restores the console.</summary>
        public void Dispose()
        {
            listener?.Stop();
            foreach (var socket in joiningClients) socket.Close();
            if (ZNet.instance) foreach (var peer in ZNet.instance.GetPeers()) peer.m_socket?.Close();
            foreach (var go in GameObject.All()) if (go && go.transform.parent == null) Object.Destroy(go);
            BepInEx.Logging.Logger.LogWritten -= OnLog;
            if (originalError != null) { System.Console.Error.Flush(); System.Console.SetError(originalError); originalError = null; }
            Chainloader.PluginInfos.Clear();
            GuiRecorder.ClearPending();
        }

        sealed class LineWriter : TextWriter
        {
            readonly TextWriter inner; readonly Action<string> onLine; readonly StringBuilder line = new StringBuilder();
            public LineWriter(TextWriter inner, Action<string> onLine) { this.inner = inner; this.onLine = onLine; }
            public override Encoding Encoding => inner.Encoding;
            public override void Write(char value)
            {
                inner.Write(value);
                if (value == '\n') { onLine(line.ToString().TrimEnd('\r')); line.Clear(); } else line.Append(value);
            }
            public override void Flush() => inner.Flush();
        }
    }
}
