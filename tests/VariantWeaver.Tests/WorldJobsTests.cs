/*
 * Drives a hosted game session through the plug-in's server, network and menu entry points to
 * check the world-editing jobs. Each test starts its own host and builds content with small
 * helpers. The helpers serialize objects with Transport.Json and send them as Packet operations.
 * The test then advances frames and wall-clock time and asserts on the server's WorldData, game
 * ZDOs, inventory counts, on-screen text and status messages. Requests are spaced with 80 ms
 * sleeps so the per-peer rate limit never drops one, and tick-driven effects are awaited with
 * Until. Tests share the "host" collection, so xUnit runs them one after another.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using VariantWeaver;
using VariantWeaver.Core;
using Xunit;
using Object = UnityEngine.Object;
using Remote = GameHost.Host.RemotePlayer;

namespace VariantWeaver.Tests
{
    /// <summary>NPCs, zones, spawners, encounters, world tools, chests and keys.</summary>
    [Collection("host")]
    public class WorldJobsTests
    {
        // A few frames first, as the game runs them before anyone acts: the plug-in opens the world's session on its first Update.
        static GameHost.Host Start() { var host = GameHost.Host.Start(null, _ => { }); host.Frames(2); return host; }
        /// <summary>
        /// Reads the server's own world model. Assertions check saved content here rather than the
        /// objects the test built, which are only serialized copies.
        /// </summary>
        static WorldData World(GameHost.Host host) => host.Plugin.Server.World;
        // The server takes one request per peer every 75 ms of wall-clock time.
        static void Request(GameHost.Host host, Packet m) { Thread.Sleep(80); host.Plugin.Net.Request(m); }
        // The menu's Send, which stamps the world revision the server checks on edits.
        static void Edit(GameHost.Host host, Packet m) { Thread.Sleep(80); host.Plugin.UI.Send(m); }
        /// <summary>
        /// Hands a packet to the server as if it came from a remote player's peer, skipping the
        /// local client. The server then applies its per-peer checks (permission, distance, run
        /// ownership). Replies reach that player's inbox only after Pump.
        /// </summary>
        static void Say(GameHost.Host host, Remote player, Packet m) { Thread.Sleep(80); host.Plugin.Server.Receive(player.Peer, m); }

        // Frames with wall-clock time passing (the server ticks zones, spawners and graphs on it) until done or 3 s.
        static void Until(GameHost.Host host, System.Func<bool> done, int ms = 3000)
        {
            // The timeout is measured in real time, not frames: with a 20 ms sleep per pass, 3000
            // ms allows at most about 150 frames.
            var clock = Stopwatch.StartNew();
            // done is checked before each frame, so a condition already true costs no frame.
            // Passing () => false spends the full time, which tests use to show that nothing
            // happens.
            while (!done() && clock.ElapsedMilliseconds < ms) { Thread.Sleep(20); host.Frame(); }
        }

        /// <summary>
        /// Puts items straight into the local player's inventory without a server request, so a
        /// trade sees them as already owned.
        /// </summary>
        static void Give(GameHost.Host host, string item, int amount) => host.LocalPlayer.GetInventory().AddItem(item, amount, 1, 0, 0, "", new Vector2i(-1, -1), false, false, false);
        /// <summary>
        /// Counts by item label, not prefab name: vanilla items are passed as "$item_..." tokens,
        /// the issued key by its plain display text.
        /// </summary>
        static int Count(GameHost.Host host, string label) => host.LocalPlayer.GetInventory().CountItems(label);
        /// <summary>
        /// Returns null once the object is destroyed, which the delete tests rely on.
        /// </summary>
        static ZDO Zdo(long user, uint id) => ZDOMan.instance.GetZDO(new ZDOID(user, id));
        /// <summary>
        /// Keeps live characters whose ZDO string under key equals value. The c &amp;&amp; test
        /// uses Unity's object truth check to skip destroyed characters, and ?. skips any without a
        /// ZDO.
        /// </summary>
        static List<Character> Tagged(string key, string value) => Character.GetAllCharacters().Where(c => c && Zdo(c.GetZDOID().UserID, c.GetZDOID().ID)?.GetString(key, "") == value).ToList();

        /// <summary>
        /// The graph's entry is always the first node passed, so argument order matters; later
        /// nodes are reached only through their own next, otherwise and choice targets.
        /// </summary>
        static Graph Publish(GameHost.Host host, string name, params Node[] nodes)
        {
            var graph = new Graph { name = name, entry = nodes[0].id };
            graph.nodes.AddRange(nodes);
            // Sent through Edit so the publish carries the current world revision. Callers link
            // NPCs and zones to the returned graph's id.
            Edit(host, new Packet { op = "publishGraph", json = Transport.Json(graph) });
            return graph;
        }

        /// <summary>
        /// A one-node graph whose GiveItem node hands amount of item to the player it runs for;
        /// tests use it as a zone event so the reward shows in the inventory.
        /// </summary>
        static Graph Gift(GameHost.Host host, string item, int amount) => Publish(host, "Gift " + item, new Node { kind = "GiveItem", reference = item, number = amount });

        /// <summary>
        /// Places the NPC a few meters from the origin, where the tests keep the local player, so
        /// Talk passes the distance check. An empty graph saves the NPC with no linked
        /// conversation.
        /// </summary>
        static Npc SaveNpc(GameHost.Host host, string graph = "")
        {
            var npc = new Npc { name = "Ferryman", graph = graph, position = new Vec(3, 32, 0) };
            Edit(host, new Packet { op = "saveNpc", json = Transport.Json(npc) });
            return npc;
        }

        // Presses Use on the NPC's world object, as the local player does.
        static void Talk(GameHost.Host host, Npc npc)
        {
            // The test's Npc was only serialized, so the ZDO ids set on save are read back from
            // the server's copy.
            var saved = World(host).npcs.Find(x => x.id == npc.id);
            // Gives the scene frames to create the NPC's instance before FindInstance looks for
            // it.
            host.Frames(2);
            Thread.Sleep(80);
            // Interact must return true; a false result fails the helper before any dialogue wait.
            Assert.True(ZNetScene.instance.FindInstance(Zdo(saved.zdoUser, saved.zdoId)).GetComponent<WeaverNpc>().Interact(host.LocalPlayer, false, false));
            // The dialogue arrives after server and client round trips. The 30 extra frames let
            // the menu draw it before tests read Screen.
            Until(host, () => host.Plugin.UI.Dialogue != null);
            host.Frames(30);
        }

        /// <summary>
        /// One kit of 6 Wood. Chest tests expect 6 wood per claim, and 12 after two claims.
        /// </summary>
        static Kit SaveKit(GameHost.Host host)
        {
            var kit = new Kit { name = "Ferry loot", items = { new ItemAmount { prefab = "Wood", amount = 6 } } };
            Edit(host, new Packet { op = "saveKit", json = Transport.Json(kit) });
            return kit;
        }

        /// <summary>
        /// Each call saves a fresh kit and places the chest at x = 4. An empty key lets any nearby
        /// player claim; a key item name makes the chest need a personal key.
        /// </summary>
        static EventChest SaveChest(GameHost.Host host, string key = "")
        {
            var chest = new EventChest { name = "Ferry chest", kit = SaveKit(host).id, keyItem = key, position = new Vec(4, 32, 0) };
            Edit(host, new Packet { op = "saveChest", json = Transport.Json(chest) });
            return chest;
        }


        // A remote player who joined and said hello; returns what its client receives, reassembled from Transport's chunks.
        static (Remote, List<Packet>) Join(GameHost.Host host, string name, long id, bool admin = false, Vector3 at = default)
        {
            // at defaults to Vector3.zero, so a remote player stands at the origin unless a test
            // moves them.
            var player = host.AddRemotePlayer(name, id, at);
            // Makes the player an admin by adding the prefixed id to the game's admin list before
            // the hello, so the server sees the right role from the first packet.
            if (admin) ZNet.instance.m_adminList.Add("Steam_" + id);
            var got = new List<Packet>();
            // The listener is attached before the hello so the replies to it, such as
            // zoneEnemyRules, are captured too.
            RemoteInbox.Listen(player, got.Add);
            host.Plugin.Server.Receive(player.Peer, new Packet { op = "hello", number = 9 });
            Pump(host, player);
            return (player, got);
        }

        /// <summary>
        /// Five rounds of a host frame followed by the client's update, so server sends go out and
        /// the client can reassemble chunked packets into got.
        /// </summary>
        static void Pump(GameHost.Host host, Remote player) { for (int i = 0; i < 5; i++) { host.Frame(); player.Client.Update(); } }

        // ---- NPCs: saveNpc, deleteNpc ----
        [Fact]
        public void AdminSavesEditsAndDeletesAnNpc()
        {
            using var host = Start();
            var npc = new Npc { name = "Ferryman", position = new Vec(3, 32, 0), greeting = "Hail", right = "Club" };
            // The local host player is the admin here, so Edit's saves go through.
            Edit(host, new Packet { op = "saveNpc", json = Transport.Json(npc) });
            var saved = World(host).npcs.Single();
            var zdo = Zdo(saved.zdoUser, saved.zdoId);
            // The ZDO carries the NPC's id under vw_id, tying the world object back to the saved
            // entry.
            Assert.Equal(npc.id, zdo.GetString("vw_id", ""));
            npc.name = "Old Ferryman"; npc.position = new Vec(5, 32, 0);
            // Saving again with the same id updates the entry; the Single calls below prove no
            // second NPC was added.
            Edit(host, new Packet { op = "saveNpc", json = Transport.Json(npc) });
            Assert.Equal("Old Ferryman", World(host).npcs.Single().name);
            Assert.Equal(5f, zdo.GetPosition().x);
            // The same ZDO is moved in place rather than destroyed and recreated; its x follows
            // the new position, 5.
            Assert.Same(zdo, Zdo(World(host).npcs.Single().zdoUser, World(host).npcs.Single().zdoId));
            Edit(host, new Packet { op = "deleteNpc", id = npc.id });
            Assert.Empty(World(host).npcs);
            // Deleting removes both the saved entry and the world object.
            Assert.Null(Zdo(saved.zdoUser, saved.zdoId));
            Assert.Empty(host.Errors);
        }

        // ---- Talk: interact, effectResult, closeConversation ----
        [Fact]
        public void PlayerTalksToAnNpcPicksAReplyAndLeaves()
        {
            using var host = Start();
            var bye = new Node { kind = "Dialogue", text = "Hold on tight." };
            var yes = new Node { kind = "Option", text = "Yes", next = bye.id };
            var no = new Node { kind = "Option", text = "No" };
            // Choices point at Option nodes, and an Option's next leads on: "Yes" goes to the
            // farewell line, while "No" has no next.
            var ask = new Node { kind = "Dialogue", text = "Need a ride?", choices = { new Choice { text = "Yes", target = yes.id }, new Choice { text = "No", target = no.id } } };
            var npc = SaveNpc(host, Publish(host, "Ferry talk", ask, yes, no, bye).id);
            Talk(host, npc);
            Assert.Contains("Need a ride?", host.Screen());
            Thread.Sleep(80);
            // Alpha1 picks the first choice, "Yes", so the path runs ask → yes → bye.
            host.Run("key Alpha1"); host.Frames(30);
            Assert.Contains("Hold on tight.", host.Screen());
            // The run stays open after the last dialogue line until the player closes the
            // conversation.
            Assert.Contains(host.Plugin.Server.Engine.Runs, r => !r.done);
            Thread.Sleep(80);
            // Escape closes the conversation; afterwards no DIALOGUE panel is shown and every run
            // is done.
            host.Run("key Escape"); host.Frames(10);
            Assert.DoesNotContain(host.Screen(), l => l.Contains("DIALOGUE"));
            Assert.All(host.Plugin.Server.Engine.Runs, r => Assert.True(r.done));
            Assert.Empty(host.Errors);
        }

        // ---- Trade node in a dialogue ----
        static Npc Merchant(GameHost.Host host)
        {
            var thanks = new Node { kind = "Dialogue", text = "Pleasure doing business." };
            var short_ = new Node { kind = "Dialogue", text = "Come back with coin." };
            // The player receives reference (Wood, 10 of it) and pays with key (Coins) at the
            // price held in text, 5. Success follows next, and a shortfall follows otherwise. With
            // 7 coins: 7 − 5 = 2 left; with 3 coins the menu reports 2 more needed.
            var trade = new Node { kind = "Trade", reference = "Wood", key = "Coins", number = 10, text = "5", next = thanks.id, otherwise = short_.id };
            var buy = new Node { kind = "Option", text = "Buy wood", next = trade.id };
            var wares = new Node { kind = "Dialogue", text = "Fine wares.", choices = { new Choice { text = "Buy wood", target = buy.id } } };
            // wares is the entry: its one choice leads through the Option into the Trade node.
            return SaveNpc(host, Publish(host, "Wood merchant", wares, buy, trade, thanks, short_).id);
        }

        [Fact]
        public void PlayerBuysGoodsThroughATradeNodeInADialogue()
        {
            using var host = Start();
            var npc = Merchant(host);
            // Seven coins cover the price of 5.
            Give(host, "Coins", 7);
            Talk(host, npc);
            // The offer line names the amount bought, 10.
            Assert.Contains(host.Screen(), l => l.StartsWith("Buy 10 × "));
            Thread.Sleep(80);
            host.Run("click Exchange items");
            Until(host, () => host.Screen().Contains("Pleasure doing business."));
            // 7 − 5 leaves 2 coins, and the full 10 wood arrives.
            Assert.Equal(2, Count(host, "$item_coins"));
            Assert.Equal(10, Count(host, "$item_wood"));
            Assert.Empty(host.Errors);
        }

        // ---- Zones: saveZone, tryZone, deleteZone ----
        [Fact]
        public void AdminSavesAZoneTriesItsEnterEventAndDeletesIt()
        {
            using var host = Start();
            var gift = Gift(host, "Wood", 3);
            // The zone sits far from the player, so only tryZone can fire its enter event here.
            var zone = new Zone { name = "Ferry dock", position = new Vec(200, 32, 200), enter = gift.id };
            Edit(host, new Packet { op = "saveZone", json = Transport.Json(zone) });
            Assert.Equal(gift.id, World(host).zones.Single().enter);
            // tryZone runs the zone's enter graph for the requester directly; it goes through
            // Request, with no revision stamp.
            Request(host, new Packet { op = "tryZone", id = zone.id });
            Until(host, () => Count(host, "$item_wood") > 0);
            Assert.Equal(3, Count(host, "$item_wood"));
            Edit(host, new Packet { op = "deleteZone", id = zone.id });
            Assert.Empty(World(host).zones);
            Assert.Empty(host.Errors);
        }

        // ---- Zone events while moving (TickZones) ----
        [Fact]
        public void ZoneEventsFireAsThePlayerMovesInAndOut()
        {
            using var host = Start();
            var enter = Gift(host, "Wood", 2);
            var exit = Gift(host, "Coins", 4);
            var zone = new Zone { name = "Ferry dock", position = new Vec(40, 32, 0), enter = enter.id, exit = exit.id, cooldown = 0 };
            Edit(host, new Packet { op = "saveZone", json = Transport.Json(zone) });
            // 700 ms of ticks with the player at the origin, 40 m from the zone, shows nothing
            // fires while outside.
            Until(host, () => false, 700);
            Assert.Equal(0, Count(host, "$item_wood"));
            // Moving to x = 42 puts the player inside, so the zone tick fires the enter gift only.
            host.LocalPlayer.transform.position = new Vector3(42, 32, 0);
            Until(host, () => Count(host, "$item_wood") > 0);
            Assert.Equal(2, Count(host, "$item_wood"));
            Assert.Equal(0, Count(host, "$item_coins"));
            // Leaving fires the exit gift (4 coins) and leaves the wood from entering untouched.
            host.LocalPlayer.transform.position = new Vector3(0, 32, 0);
            Until(host, () => Count(host, "$item_coins") > 0);
            Assert.Equal(4, Count(host, "$item_coins"));
            Assert.Equal(2, Count(host, "$item_wood"));
            Assert.Empty(host.Errors);
        }

        // ---- zoneEnemyRules, ZoneEnemyProtection ----
        [Fact]
        public void AZoneKeepsOrdinaryEnemiesOut()
        {
            using var host = Start();
            // keepEnemiesOut with a size of 10 around x = 60.
            var zone = new Zone { name = "Safe harbour", position = new Vec(60, 32, 0), size = new Vec(10, 10, 10), keepEnemiesOut = true };
            Edit(host, new Packet { op = "saveZone", json = Transport.Json(zone) });
            // An ordinary troll placed 3 m from the centre, inside the protected area.
            var troll = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), new Vector3(63, 32, 0), Quaternion.identity);
            host.Frames(3);
            // Three frames are enough for the protection to push the troll out past 10 m.
            Assert.True(Vector3.Distance(troll.transform.position, new Vector3(60, 32, 0)) > 10f, "troll at " + troll.transform.position);
            var (_, got) = Join(host, "Bob", 2002);
            // A joining client is sent the zone's enemy rules as well, with the zone id in the
            // payload.
            Assert.Contains(got, x => x.op == "zoneEnemyRules" && x.json.Contains(zone.id));
            Assert.Empty(host.Errors);
        }

        // ---- Spawners: saveSpawner, triggerSpawner, spawnerStatus, deleteSpawner ----
        [Fact]
        public void AdminSavesTriggersReadsAndDeletesASpawner()
        {
            using var host = Start();
            // count is the group size per trigger and maxAlive the cap; cooldown is left unset.
            var spawner = new Spawner { name = "Troll den", prefab = "Troll", count = 2, maxAlive = 2, position = new Vec(30, 32, 0) };
            Edit(host, new Packet { op = "saveSpawner", json = Transport.Json(spawner) });
            Assert.Equal("Troll den", World(host).spawners.Single().name);
            Request(host, new Packet { op = "triggerSpawner", id = spawner.id });
            // Counted right after the request, so the local trigger spawns within the call. Each
            // spawn is tagged vw_spawner with the spawner id.
            Assert.Equal(2, Tagged("vw_spawner", spawner.id).Count);
            // The Spawners page polls spawnerStatus for the selected spawner.
            host.Run("key F8"); host.Run("click Spawners"); host.Run("click Troll den");
            Until(host, () => host.Screen().Any(l => l.StartsWith("Alive: 2 / 2")));
            // With cooldown left unset, the page shows 300s, beside 2 of 2 alive and a next group
            // of 2.
            Assert.Contains("Alive: 2 / 2 · Next group: 2 · Cooldown: 300s", host.Screen());
            Edit(host, new Packet { op = "deleteSpawner", id = spawner.id });
            Assert.Empty(World(host).spawners);
            Assert.Empty(host.Errors);
        }

        // ---- createEncounter ----
        [Fact]
        public void AdminCreatesAOneClickEncounterThatRunsWhenAPlayerEnters()
        {
            using var host = Start();
            var kit = SaveKit(host);
            var plan = new EncounterPlan { name = "Bridge trolls", prefab = "Troll", kit = kit.id, position = new Vec(80, 32, 0), radius = 5, count = 2 };
            // One request builds a whole encounter: a spawner, a chest with the plan's kit, a
            // graph named after the plan, and a zone whose enter event runs that graph.
            Edit(host, new Packet { op = "createEncounter", json = Transport.Json(plan) });
            var world = World(host);
            var spawner = world.spawners.Single();
            var chest = world.chests.Single();
            Assert.Equal(world.graphs.Single(g => g.name == "Bridge trolls").id, world.zones.Single().enter);
            Assert.Equal(kit.id, chest.kit);
            // The chest exists as a world object at once, not only as saved data.
            Assert.NotNull(Zdo(chest.zdoUser, chest.zdoId));
            // x = 81 is within the plan's radius of 5 around x = 80, so entering fires the graph.
            host.LocalPlayer.transform.position = new Vector3(81, 32, 0);
            // The graph spawns the plan's 2 trolls, then the chest shows as locked.
            Until(host, () => Tagged("vw_spawner", spawner.id).Count == 2);
            Assert.Equal(2, Tagged("vw_spawner", spawner.id).Count);
            Until(host, () => World(host).chests.Single().locked);
            Assert.True(World(host).chests.Single().locked);
            Assert.Empty(host.Errors);
        }

        // ---- spawn, world ----
        [Fact]
        public void AdminSpawnsPrefabsAndSetsTimeAndWeather()
        {
            using var host = Start();
            // Admin spawns are tagged vw_encounter "admin", which later cleanup and counting use.
            Request(host, new Packet { op = "spawn", a = "Troll", number = 3, position = new Vec(0, 32, 4) });
            Assert.Equal(3, Tagged("vw_encounter", "admin").Count);
            // The Noon button on the World page sets the time of day; the sleep keeps the click
            // clear of the rate limit.
            host.Run("key F8"); host.Run("click World"); Thread.Sleep(80); host.Run("click Noon");
            var day = EnvMan.instance.m_dayLengthSec;
            // The fraction of the day is time modulo day length over day length. If a day were
            // 1200 s, a time of 3000 s gives 600 / 1200 = 0.5.
            Assert.Equal(0.5, ZNet.instance.GetTimeSeconds() % day / day, 3);
            Request(host, new Packet { op = "world", a = "weather", text = "Misty" });
            // A weather request forces the named environment and reports it in the status.
            Assert.Equal("Misty", EnvMan.instance.m_forceEnv);
            Assert.Equal("Weather: Misty", host.Plugin.Status);
            Assert.Empty(host.Errors);
        }

        // ---- inspect, cleanupPreview, cleanupConfirm ----
        [Fact]
        public void AdminInspectsAnObjectAndCleansUpNearbyCreatures()
        {
            using var host = Start();
            Request(host, new Packet { op = "spawn", a = "Troll", number = 2, position = new Vec(0, 32, 4) });
            // A troll 300 m away, well outside the 20 m cleanup radius used below.
            var far = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), new Vector3(300, 32, 0), Quaternion.identity).GetComponent<Character>();
            // The menu aims with a physics ray, which is not here: a remote admin asks for the report the aim would.
            var (admin, got) = Join(host, "Moderator", 2002, admin: true);
            var troll = Tagged("vw_encounter", "admin")[0].GetZDOID();
            // The inspect id is the ZDO's user and id joined by a colon.
            Say(host, admin, new Packet { op = "inspect", id = troll.UserID + ":" + troll.ID });
            Pump(host, admin);
            // The report comes back to the asking peer as a single inspection packet.
            var report = got.Single(x => x.op == "inspection").text;
            Assert.Contains("Object: Troll", report);
            Assert.Contains("WeaverEditor encounter: admin", report);
            // Creatures within 20 m of the origin: the two spawned trolls at z = 4 are selected,
            // the far troll is not.
            Request(host, new Packet { op = "cleanupPreview", a = "Creatures", value = 20, position = new Vec(0, 32, 0) });
            var preview = host.Plugin.UI.CleanupPreview;
            Assert.StartsWith("2 Creatures selected", preview.text);
            // Confirm refers to the preview by its id, so only what was previewed is removed.
            Request(host, new Packet { op = "cleanupConfirm", id = preview.id });
            Assert.Equal("Removed 2 previewed entities.", host.Plugin.Status);
            Assert.Empty(Tagged("vw_encounter", "admin"));
            Assert.NotNull(Zdo(far.GetZDOID().UserID, far.GetZDOID().ID));
            // The local player, also a character within range, survives the cleanup.
            Assert.NotNull(Zdo(host.LocalPlayer.GetZDOID().UserID, host.LocalPlayer.GetZDOID().ID));
            Assert.Empty(host.Errors);
        }

        // ---- saveChest, deleteChest ----
        [Fact]
        public void AdminPlacesAndDeletesAnEventChest()
        {
            using var host = Start();
            var chest = SaveChest(host);
            var saved = World(host).chests.Single();
            var zdo = Zdo(saved.zdoUser, saved.zdoId);
            // The chest's ZDO carries its id under vw_chest, and it sits at the saved x = 4.
            Assert.Equal(chest.id, zdo.GetString("vw_chest", ""));
            Assert.Equal(4f, zdo.GetPosition().x);
            Edit(host, new Packet { op = "deleteChest", id = chest.id });
            Assert.Empty(World(host).chests);
            // Deleting the chest destroys its world object as well as the entry.
            Assert.Null(Zdo(saved.zdoUser, saved.zdoId));
            Assert.Empty(host.Errors);
        }

        // ---- peekChest, claimChest ----
        // Presses Use on the chest's world object, then the menu's reply 1 ("Claim reward").
        static void OpenAndClaim(GameHost.Host host, EventChest chest)
        {
            // Reads the ZDO ids from the server's copy of the chest, as Talk does for NPCs.
            var saved = World(host).chests.Find(x => x.id == chest.id);
            host.Frames(2);
            Thread.Sleep(80);
            Assert.True(ZNetScene.instance.FindInstance(Zdo(saved.zdoUser, saved.zdoId)).GetComponent<WeaverChest>().Interact(host.LocalPlayer, false, false));
            host.Frames(5);
            // The chest menu must offer "Claim reward" before Alpha1 is pressed.
            Assert.Contains("Claim reward", host.Screen());
            Thread.Sleep(80);
            host.Run("key Alpha1"); host.Frames(10);
        }

        [Fact]
        public void PlayerOpensAChestAndClaimsItsReward()
        {
            using var host = Start();
            var chest = SaveChest(host);
            OpenAndClaim(host, chest);
            Assert.Equal(6, Count(host, "$item_wood"));
            // The claim is stored under the chest id plus the local player's identity, which is
            // what blocks a second claim.
            Assert.Contains("chest:" + chest.id + ":host:1001", World(host).claims.Keys);
            Assert.Empty(host.Errors);
        }

        // ---- giveChestKey, keyInventoryResult ----
        [Fact]
        public void PersonalChestKeysAreIssuedCheckedAndConsumed()
        {
            using var host = Start();
            var chest = SaveChest(host, "VW_Key_Ember");
            // Issues one key item into the local inventory and records it in issuedKeys.
            Edit(host, new Packet { op = "giveChestKey", id = chest.id });
            Assert.Equal(1, Count(host, "Ember Key"));
            Assert.Single(World(host).issuedKeys);
            // HasKey and ConsumeKey ask the client's inventory, which answers with keyInventoryResult.
            var reward = new Node { kind = "GiveItem", reference = "Wood", number = 2 };
            var consume = new Node { kind = "ConsumeKey", reference = chest.id, next = reward.id };
            // HasKey is the entry; only if the key is found does ConsumeKey run, then the GiveItem
            // reward.
            var graph = Publish(host, "Key door", new Node { kind = "HasKey", reference = chest.id, next = consume.id }, consume, reward);
            Request(host, new Packet { op = "run", id = graph.id, peer = 0 });
            // Wood arrives only after both key checks answer back from the client's inventory.
            Until(host, () => Count(host, "$item_wood") > 0);
            Assert.Equal(2, Count(host, "$item_wood"));
            // The key item is taken and its issued record dropped in the same run.
            Assert.Equal(0, Count(host, "Ember Key"));
            Assert.Empty(World(host).issuedKeys);
            Assert.Empty(host.Errors);
        }

        // ---- Rules and refusals the jobs rest on ----
        [Fact]
        public void WorldEditsNeedPermissionAndACurrentViewAndChangeNothingWhenRefused()
        {
            using var host = Start();
            var (bob, got) = Join(host, "Bob", 2002);
            var spawner = new Spawner { name = "Troll den", prefab = "Troll", position = new Vec(30, 32, 0) };
            var requests = new[]
            {
                new Packet { op = "saveNpc", json = Transport.Json(new Npc()) },
                new Packet { op = "saveZone", json = Transport.Json(new Zone()) },
                new Packet { op = "saveSpawner", json = Transport.Json(spawner) },
                new Packet { op = "spawn", a = "Troll", number = 1, position = new Vec(0, 32, 4) },
                new Packet { op = "createEncounter", json = Transport.Json(new EncounterPlan()) },
                new Packet { op = "cleanupPreview", a = "Creatures", value = 20, position = new Vec(0, 32, 0) },
                new Packet { op = "world", a = "time", value = 0.5 },
            };
            // Each packet is stamped with the current revision, except world, whose value is its
            // time fraction. That way any refusal comes from the missing permission, not a stale
            // view.
            foreach (var m in requests) { m.value = m.op == "world" ? m.value : World(host).revision; Say(host, bob, m); }
            Pump(host, bob);
            // One permission refusal per request, each a status with flag set.
            Assert.Equal(requests.Length, got.Count(x => x.op == "status" && x.flag && x.text.Contains("Permission required")));
            // The admin's own edit, sent from a view older than the server's, is refused as a conflict.
            Edit(host, new Packet { op = "saveSpawner", json = Transport.Json(spawner) });
            spawner.name = "Stale den";
            // The renamed spawner is sent with a revision one behind the server's, as a view that
            // missed the last change.
            Request(host, new Packet { op = "saveSpawner", json = Transport.Json(spawner), value = World(host).revision - 1 });
            Assert.StartsWith("Server content changed.", host.Plugin.Status);
            // The refused save leaves the earlier name in place.
            Assert.Equal("Troll den", World(host).spawners.Single().name);
            // None of the non-admin's requests left anything behind.
            Assert.Empty(World(host).npcs); Assert.Empty(World(host).zones); Assert.Empty(Tagged("vw_encounter", "admin"));
        }

        [Fact]
        public void NpcsAndZonesMustLinkPublishedGraphsAndLinkedOnesCannotBeDeleted()
        {
            using var host = Start();
            // A graph id that was never published is refused, and the NPC is not saved.
            SaveNpc(host, "unpublished");
            Assert.Equal("Publish the NPC's graph first.", host.Plugin.Status);
            Edit(host, new Packet { op = "saveZone", json = Transport.Json(new Zone { enter = "unpublished" }) });
            Assert.Equal("Publish the zone's graphs first.", host.Plugin.Status);
            Assert.Empty(World(host).npcs); Assert.Empty(World(host).zones);
            var npc = SaveNpc(host);
            // A published graph whose EnableNpc node names the NPC makes that NPC undeletable.
            Publish(host, "Wake", new Node { kind = "EnableNpc", reference = npc.id, number = 1 });
            Edit(host, new Packet { op = "deleteNpc", id = npc.id });
            Assert.Equal("Unlink graphs and waiting quests from this NPC first.", host.Plugin.Status);
            var saved = World(host).npcs.Single();
            Assert.NotNull(Zdo(saved.zdoUser, saved.zdoId));
            var zone = new Zone { name = "Den", position = new Vec(30, 32, 0) };
            Edit(host, new Packet { op = "saveZone", json = Transport.Json(zone) });
            // A spawner patrolling the zone ties the zone down the same way.
            Edit(host, new Packet { op = "saveSpawner", json = Transport.Json(new Spawner { prefab = "Troll", position = new Vec(30, 32, 0), patrolMode = "Zone", patrolZone = zone.id }) });
            Edit(host, new Packet { op = "deleteZone", id = zone.id });
            Assert.StartsWith("Choose another patrol area", host.Plugin.Status);
            Assert.Single(World(host).zones);
        }

        [Fact]
        public void ConversationsAnswerOnlyTheirOwnPlayerNearTheNpc()
        {
            using var host = Start();
            var ask = new Node { kind = "Dialogue", text = "Need a ride?", choices = { new Choice { text = "Yes" } } };
            var npc = SaveNpc(host, Publish(host, "Ferry talk", ask).id);
            Talk(host, npc);
            var run = host.Plugin.Server.Engine.Runs.Single(r => !r.done);
            // The second player stands 40 m away, far from the NPC at x = 3.
            var (bob, got) = Join(host, "Bob", 2002, at: new Vector3(40, 32, 0));
            // Too far to talk: that player gets "Move closer to the NPC.".
            Say(host, bob, new Packet { op = "interact", id = npc.id });
            // Close and answer packets for a run started by the local player are ignored from
            // another peer, even with the right token.
            Say(host, bob, new Packet { op = "closeConversation", id = run.id });
            Say(host, bob, new Packet { op = "effectResult", id = run.id, token = host.Plugin.UI.Dialogue.token, flag = true, number = -2 });
            // A forged token from the run's own player is ignored too.
            Request(host, new Packet { op = "effectResult", id = run.id, token = "forged", flag = true, number = -2 });
            Request(host, new Packet { op = "interact", id = "no-such-npc" });
            Assert.Equal("NPC is unavailable.", host.Plugin.Status);
            Pump(host, bob);
            Assert.Contains(got, x => x.op == "status" && x.text == "Move closer to the NPC.");
            // After all of these, the local run is still open and its dialogue still on screen.
            Assert.False(run.done);
            Assert.Single(host.Plugin.Server.Engine.Runs, r => !r.done);
            Assert.Contains("Need a ride?", host.Screen());
        }

        [Fact]
        public void ATradeTheBuyerCannotPayTakesNothingAndFollowsFalse()
        {
            using var host = Start();
            var npc = Merchant(host);
            // Three coins against a price of 5, so the menu reports 2 more needed.
            Give(host, "Coins", 3);
            Talk(host, npc);
            Assert.Contains("Need 2 more item_coins", host.Screen());
            // The menu disables the exchange; a client that answers anyway gets the graph's False branch.
            Request(host, new Packet { op = "effectResult", id = host.Plugin.UI.Dialogue.id, token = host.Plugin.UI.Dialogue.token, flag = true, number = 0 });
            Until(host, () => host.Screen().Contains("Come back with coin."));
            Assert.Contains("Come back with coin.", host.Screen());
            // Nothing changes hands: the coins stay at 3 and no wood is given.
            Assert.Equal(3, Count(host, "$item_coins"));
            Assert.Equal(0, Count(host, "$item_wood"));
        }

        [Fact]
        public void AOnceZoneFiresOnlyOncePerPlayer()
        {
            using var host = Start();
            // once limits the enter gift to one per player across visits.
            var zone = new Zone { name = "Shrine", position = new Vec(40, 32, 0), enter = Gift(host, "Wood", 1).id, once = true, cooldown = 0 };
            Edit(host, new Packet { op = "saveZone", json = Transport.Json(zone) });
            // Two visits, each spending 700 ms inside and then 700 ms outside at the origin.
            for (int visit = 0; visit < 2; visit++)
            {
                host.LocalPlayer.transform.position = new Vector3(41, 32, 0);
                Until(host, () => false, 700);
                host.LocalPlayer.transform.position = new Vector3(0, 32, 0);
                Until(host, () => false, 700);
            }
            // Only the first entry paid out.
            Assert.Equal(1, Count(host, "$item_wood"));
            Assert.Contains("zone:" + zone.id + ":enter:host:1001", World(host).claims.Keys);
        }

        [Fact]
        public void EnemyProtectionSparesPlayersAndEventCreatures()
        {
            using var host = Start();
            var zone = new Zone { name = "Safe harbour", position = new Vec(60, 32, 0), size = new Vec(10, 10, 10), keepEnemiesOut = true };
            Edit(host, new Packet { op = "saveZone", json = Transport.Json(zone) });
            // radius = 0 spawns at the spawner's exact spot, x = 62, inside the protected zone.
            var spawner = new Spawner { name = "Guards", prefab = "Troll", position = new Vec(62, 32, 0), radius = 0 };
            Edit(host, new Packet { op = "saveSpawner", json = Transport.Json(spawner) });
            Request(host, new Packet { op = "triggerSpawner", id = spawner.id });
            var (bob, _) = Join(host, "Bob", 2002, at: new Vector3(61, 32, 0));
            var intruder = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), new Vector3(63, 32, 0), Quaternion.identity);
            host.Frames(3);
            // The ordinary intruder is moved off x = 63.
            Assert.NotEqual(63f, intruder.transform.position.x);
            Assert.Equal(61f, bob.Player.transform.position.x);
            // Remote players and the spawner's own tagged troll keep their places.
            Assert.Equal(62f, Tagged("vw_spawner", spawner.id).Single().transform.position.x);
            // A disabled zone stops protecting: a new troll placed at x = 63 stays there.
            zone.enabled = false;
            Edit(host, new Packet { op = "saveZone", json = Transport.Json(zone) });
            var troll = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), new Vector3(63, 32, 0), Quaternion.identity);
            host.Frames(3);
            Assert.Equal(63f, troll.transform.position.x);
        }

        [Fact]
        public void ASpawnerWaitsForItsCooldownAndRoomAndStaysOffWhenDisabled()
        {
            using var host = Start();
            // Groups of 2 with a cap of 3 and no cooldown.
            var spawner = new Spawner { name = "Troll den", prefab = "Troll", count = 2, maxAlive = 3, cooldown = 0, position = new Vec(30, 32, 0) };
            Edit(host, new Packet { op = "saveSpawner", json = Transport.Json(spawner) });
            Request(host, new Packet { op = "triggerSpawner", id = spawner.id });
            // Refused: a second group of 2 on top of the 2 alive would pass 3.
            Request(host, new Packet { op = "triggerSpawner", id = spawner.id });
            Assert.Equal("Spawner maximum living count reached.", host.Plugin.Status);
            // With a 600 s cooldown and room for 10, the next trigger spawns and the one after it
            // waits.
            spawner.cooldown = 600; spawner.maxAlive = 10;
            Edit(host, new Packet { op = "saveSpawner", json = Transport.Json(spawner) });
            Request(host, new Packet { op = "triggerSpawner", id = spawner.id });
            Request(host, new Packet { op = "triggerSpawner", id = spawner.id });
            Assert.StartsWith("Spawner cooldown: ", host.Plugin.Status);
            spawner.enabled = false;
            Edit(host, new Packet { op = "saveSpawner", json = Transport.Json(spawner) });
            Request(host, new Packet { op = "triggerSpawner", id = spawner.id });
            // A disabled spawner refuses outright.
            Assert.Equal("Spawner is disabled.", host.Plugin.Status);
            // Two successful groups of 2 give 4 trolls in all.
            Assert.Equal(4, Tagged("vw_spawner", spawner.id).Count);
        }

        [Fact]
        public void WorldToolsRefuseBadInputAndCleanupPreviewsAreSingleUse()
        {
            using var host = Start();
            var refused = new[]
            {
                (new Packet { op = "spawn", a = "Dragon", number = 1, position = new Vec(0, 32, 4) }, "Network prefab unavailable."),
                (new Packet { op = "world", a = "time", value = 1.5 }, "Time must be 0–0.99."),
                (new Packet { op = "world", a = "weather", text = "Ashrain" }, "Environment unavailable."),
                (new Packet { op = "cleanupPreview", a = "Items", value = 500, position = new Vec(0, 32, 0) }, "Cleanup needs a 1–100 meter radius and Items or Creatures."),
                (new Packet { op = "createEncounter", json = Transport.Json(new EncounterPlan { radius = 1 }) }, "Choose a name, radius 2–100m"),
            };
            // createEncounter is an edit, so it gets the current revision. The other packets keep
            // their value, which is the input being refused (time 1.5, radius 500).
            foreach (var (m, reason) in refused) { m.value = m.op == "createEncounter" ? World(host).revision : m.value; Request(host, m); Assert.StartsWith(reason, host.Plugin.Status); }
            Assert.Empty(World(host).spawners);
            Request(host, new Packet { op = "spawn", a = "Troll", number = 500, position = new Vec(0, 32, 4) });
            // A request for 500 spawns yields 20, so the count is capped.
            Assert.Equal(20, Tagged("vw_encounter", "admin").Count);
            Request(host, new Packet { op = "cleanupPreview", a = "Creatures", value = 20, position = new Vec(0, 32, 0) });
            var preview = host.Plugin.UI.CleanupPreview;
            var (admin, got) = Join(host, "Moderator", 2002, admin: true);
            // Another admin confirming this preview gets it reported as expired, so a preview
            // works only for the admin who made it.
            Say(host, admin, new Packet { op = "cleanupConfirm", id = preview.id });
            Pump(host, admin);
            Assert.Contains(got, x => x.op == "status" && x.text == "Preview expired. Generate a new preview.");
            Request(host, new Packet { op = "cleanupConfirm", id = preview.id });
            // The first confirm removes the trolls; the repeat finds the preview used up.
            Request(host, new Packet { op = "cleanupConfirm", id = preview.id });
            Assert.Equal("Preview expired. Generate a new preview.", host.Plugin.Status);
            Assert.Empty(Tagged("vw_encounter", "admin"));
        }

        [Fact]
        public void ChestClaimsNeedToBeCloseUnlockedUnclaimedAndKeyed()
        {
            using var host = Start();
            var chest = SaveChest(host);
            // x = 20 is 16 m from the chest at x = 4, too far to claim.
            host.LocalPlayer.transform.position = new Vector3(20, 32, 0);
            Request(host, new Packet { op = "claimChest", id = chest.id });
            Assert.Equal("Move closer to the chest.", host.Plugin.Status);
            host.LocalPlayer.transform.position = new Vector3(0, 32, 0);
            chest.locked = true;
            // A locked chest refuses even a peek.
            Edit(host, new Packet { op = "saveChest", json = Transport.Json(chest) });
            Request(host, new Packet { op = "peekChest", id = chest.id });
            Assert.Equal("Ferry chest is locked by an event.", host.Plugin.Status);
            chest.locked = false;
            Edit(host, new Packet { op = "saveChest", json = Transport.Json(chest) });
            OpenAndClaim(host, chest);
            // A second claim by the same player is refused, and the wood stays at 6.
            Request(host, new Packet { op = "claimChest", id = chest.id });
            Assert.Equal("This chest reward has already been claimed.", host.Plugin.Status);
            Assert.Equal(6, Count(host, "$item_wood"));
            // A keyed chest opens only with a personal key issued to this player, which the claim consumes.
            var keyed = SaveChest(host, "VW_Key_Ember");
            // Without a key the keyed chest refuses.
            Request(host, new Packet { op = "claimChest", id = keyed.id });
            Assert.StartsWith("You need an unused personal Ember Key", host.Plugin.Status);
            Edit(host, new Packet { op = "giveChestKey", id = keyed.id });
            var (bob, got) = Join(host, "Bob", 2002, at: new Vector3(5, 32, 0));
            // Another player presenting the local player's key token is refused: keys are
            // personal.
            Say(host, bob, new Packet { op = "claimChest", id = keyed.id, text = World(host).issuedKeys.Single().token });
            Pump(host, bob);
            Assert.Contains(got, x => x.op == "status" && x.text.StartsWith("You need an unused personal Ember Key"));
            OpenAndClaim(host, keyed);
            // Two kits of 6 make 12 wood; the claim consumed the key and its issued record.
            Assert.Equal(12, Count(host, "$item_wood"));
            Assert.Equal(0, Count(host, "Ember Key"));
            Assert.Empty(World(host).issuedKeys);
        }
    }
}
