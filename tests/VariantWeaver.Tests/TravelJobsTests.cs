/*
 * Drives quests, kits, warps, portals and teleport requests through one in-process host. Packets
 * are sent as the local admin (Ask), as the editor menu (Edit) or as a loopback remote player
 * (From). Tests then assert on the server's world data, the plugin's view, the screen text, the
 * host's status and the packets a remote receives. Ask, From, Edit and Settle sleep 80 ms first,
 * so the per-peer 75 ms limit doesn't drop the packet. They then run enough frames for it to be
 * handled. Chain, WoodQuest and HuntQuest build node graphs and publish them to NPCs, which the
 * tests trigger with interact packets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameHost;
using UnityEngine;
using VariantWeaver.Core;
using Xunit;

namespace VariantWeaver.Tests
{
    /// <summary>Quests, kits and travel, driven as the menu, the world objects and a second player send them.</summary>
    [Collection("host")]
    public class TravelJobsTests
    {
        /// <summary>
        /// Inbox is filled by RemoteInbox when the remote's client processes incoming RPCs. From
        /// and the tests call Client.Update after frames for that reason.
        /// </summary>
        sealed class Remote { public Host.RemotePlayer P; public long Peer => P.Peer; public readonly List<Packet> Inbox = new List<Packet>(); }

        static Host Start()
        {
            var host = Host.Start(null, _ => { });
            host.Frames(1); // the plug-in's first frame opens its world session
            // Announces the protocol version before any other request, as Join does for each
            // remote.
            Ask(host, new Packet { op = "hello", number = Transport.ProtocolVersion });
            return host;
        }

        /// <summary>Bob on a loopback peer; what the server sends him is read back from his end of the RPC.</summary>
        static Remote Join(Host host, string name = "Bob", long id = 2002, Vector3 at = default)
        {
            var remote = new Remote { P = host.AddRemotePlayer(name, id, at) };
            // Subscribed before the hello, so replies to the hello are captured too.
            RemoteInbox.Listen(remote.P, remote.Inbox.Add);
            From(host, remote, new Packet { op = "hello", number = Transport.ProtocolVersion });
            return remote;
        }

        // The server takes one action per peer per 75 ms of wall time.
        static void Ask(Host host, Packet packet) { Thread.Sleep(80); host.Plugin.Net.Request(packet); host.Frames(1); }
        /// <summary>
        /// Two frames and then Update on Bob's client, so the server's reply is already in the
        /// inbox when From returns.
        /// </summary>
        static void From(Host host, Remote who, Packet packet) { Thread.Sleep(80); host.Plugin.Server.Receive(who.Peer, packet); host.Frames(2); who.P.Client.Update(); }
        /// <summary>The menu's editor send, which stamps the revision of the view it edits.</summary>
        static void Edit(Host host, Packet packet) { Thread.Sleep(80); host.Plugin.UI.Send(packet); host.Frames(1); }
        /// <summary>A second of game time: four server ticks, and room for the travel coroutines.</summary>
        static void Settle(Host host) { Thread.Sleep(80); host.Frames(30); }
        static WorldData World(Host host) => host.Plugin.Server.World;
        static void Give(Player player, string prefab, int amount) => player.GetInventory().AddItem(prefab, amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, true);
        /// <summary>
        /// Sums stack sizes over every slot whose drop prefab has the name, so split stacks count
        /// together. Items without a drop prefab fail Unity's truthiness check and are skipped.
        /// </summary>
        static int Count(Player player, string prefab) => player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        static float Distance(Player player, Vec to) => Vector3.Distance(player.transform.position, Plugin.Unity(to));

        static Npc SaveNpc(Host host, string name, float x)
        {
            // The caller keeps this same object, so its id matches the saved NPC that later
            // packets address.
            var npc = new Npc { name = name, position = new Vec(x, 32, 0), hair = "", chest = "", legs = "" };
            Edit(host, new Packet { op = "saveNpc", json = Transport.Json(npc) });
            return npc;
        }
        /// <summary>
        /// The default 30 s cooldown is what refuses the second warp in the travel-guard test.
        /// </summary>
        static Warp SaveWarp(Host host, string name, Vec at, float cooldown = 30f)
        {
            var warp = new Warp { name = name, isPublic = true, position = at, cooldown = cooldown };
            Edit(host, new Packet { op = "saveWarp", json = Transport.Json(warp) });
            return warp;
        }
        /// <summary>Start → nodes… → End along the true ports; false ports end the graph unless set.</summary>
        static Graph Chain(string name, params Node[] nodes)
        {
            var graph = new Graph { name = name };
            var start = new Node { kind = "Start" }; var end = new Node { kind = "End" };
            graph.nodes.Add(start); graph.entry = start.id;
            var previous = start;
            // Only an otherwise equal to "" is redirected to End; any other preset value is kept.
            foreach (var node in nodes) { graph.nodes.Add(node); previous.next = node.id; if (node.otherwise == "") node.otherwise = end.id; previous = node; }
            previous.next = end.id; graph.nodes.Add(end);
            return graph;
        }
        static void PublishTo(Host host, Graph graph, Npc npc) => Edit(host, new Packet { op = "publishGraph", json = Transport.Json(graph), a = "Npc", b = npc.id });

        /// <summary>A talk graph: the first talk gives a timed quest (bring five wood), the next talk turns the wood in and pays the reward kit.</summary>
        static (Npc smith, Kit reward) WoodQuest(Host host, double timerSeconds = 600)
        {
            var smith = SaveNpc(host, "Smith", 3);
            // Chance 100 makes the 20 coins certain, so the exact count can be asserted.
            var reward = new Kit { name = "Smith's pay", cooldown = 0, items = { new ItemAmount { prefab = "Coins", amount = 20, chance = 100 } } };
            Edit(host, new Packet { op = "saveKit", json = Transport.Json(reward) });
            var has = new Node { kind = "HasQuest", key = "wood" };
            var graph = Chain("Smith", has, new Node { kind = "AdvanceQuestStage", key = "wood" }, new Node { kind = "ClaimQuestReward", key = "wood", reference = reward.id });
            var give = new Node { kind = "GiveQuest", key = "wood", text = "Wood for the smith", reference = "Bring five wood", timerSeconds = timerSeconds,
                questObjectives = { new QuestObjective { kind = "Item", reference = "Wood", count = 5 } } };
            // Both of give's ports lead to End. HasQuest's false port is rerouted from End to
            // give, so the first talk hands out the quest. Later talks take the true path through
            // advance and claim.
            give.next = give.otherwise = graph.nodes.Last().id; has.otherwise = give.id; graph.nodes.Add(give);
            PublishTo(host, graph, smith);
            return (smith, reward);
        }

        [Fact]
        public void PlayerTakesAQuestFromAnNpcTurnsInTheItemsAndGetsTheReward()
        {
            using var host = Start();
            var (smith, _) = WoodQuest(host);
            Ask(host, new Packet { op = "interact", id = smith.id });
            Settle(host);
            // One interact leaves a single progress record: "wood", active, stage 1.
            var progress = Assert.Single(World(host).questProgress);
            Assert.Equal(("wood", "active", 1), (progress.key, progress.state, progress.stage));
            // The 590–600 band allows for the game time that passes while settling against the 600
            // s timer.
            Assert.InRange(progress.expiresAt - host.Plugin.Now, 590, 600);
            Assert.Equal("Wood for the smith", Assert.Single(host.Plugin.View.quests).name);

            // Seven wood against five required: the turn-in should take exactly five, leaving the
            // two checked below.
            Give(host.LocalPlayer, "Wood", 7);
            Ask(host, new Packet { op = "interact", id = smith.id });
            Settle(host);
            Assert.Equal("complete", World(host).questProgress.Single().state);
            Assert.Equal(2, Count(host.LocalPlayer, "Wood"));
            Assert.Equal(20, Count(host.LocalPlayer, "Coins"));
            Assert.Empty(host.Errors);
        }

        /// <summary>Elder gives the hunt and hands it off to the Hunter, who completes it.</summary>
        static (Npc elder, Npc hunter, Warp camp) HuntQuest(Host host)
        {
            var elder = SaveNpc(host, "Elder", 3);
            var hunter = SaveNpc(host, "Hunter", -3);
            var camp = SaveWarp(host, "Camp", new Vec(100, 32, 50));
            PublishTo(host, Chain("Hunt",
                new Node { kind = "GiveQuest", key = "hunt", text = "The hunt", reference = "Find the hunter", destination = camp.id, timerSeconds = 600 },
                new Node { kind = "HandoffQuest", key = "hunt", reference = hunter.id, text = "The hunt" },
                new Node { kind = "CompleteQuest", key = "hunt" }), elder);
            // The first talk runs GiveQuest and then HandoffQuest. The quest then waits at the
            // Hunter, and CompleteQuest has not yet run.
            Ask(host, new Packet { op = "interact", id = elder.id });
            Settle(host);
            return (elder, hunter, camp);
        }

        [Fact]
        public void HandedOffQuestWaitsAtTheNextNpcAndContinuesThere()
        {
            using var host = Start();
            var (_, hunter, _) = HuntQuest(host);
            var waiting = Assert.Single(World(host).quests);
            Assert.Equal(hunter.id, waiting.npc);
            Assert.Equal("Continue with Hunter", Assert.Single(host.Plugin.View.quests).instruction);

            // The host player stands at the origin, near the Hunter at x = -3, so the continue
            // goes through. The rules test moves the player to x = 30 to see it refused.
            Ask(host, new Packet { op = "questContinue", id = waiting.id });
            Settle(host);
            Assert.Empty(World(host).quests);
            Assert.Equal("complete", Assert.Single(World(host).questProgress).state);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void JournalShowsTheQuestAndAbandonRemovesIt()
        {
            using var host = Start();
            var (smith, _) = WoodQuest(host);
            Ask(host, new Packet { op = "interact", id = smith.id });
            Settle(host);
            host.Run("key F8"); host.Frames(2);
            host.Run("click Quests"); host.Frames(2);
            var journal = host.Screen();
            Assert.Contains("Wood for the smith", journal);
            Assert.Contains("Bring five wood", journal);
            // Stage 1 shows 0 / 5 because no wood is held yet.
            Assert.Contains(journal, l => l.StartsWith("Stage 1") && l.EndsWith(": 0 / 5"));

            // Abandon takes a second click on the confirm button. Both clicks run before Settle.
            host.Run("click Abandon Wood for the smith");
            host.Run("click Confirm: Abandon Wood for the smith");
            Settle(host);
            Assert.Empty(World(host).questProgress);
            Assert.Empty(host.Plugin.View.quests);
            Assert.Contains("No active quests to show.", host.Screen());
        }

        [Fact]
        public void QuestHudTracksTheQuestAndTheMapMarksItsDestination()
        {
            using var host = Start();
            // A Minimap component is added, so that Minimap.instance and its pin list exist for
            // the marker.
            new GameObject("_Minimap").AddComponent<Minimap>();
            var (_, _, camp) = HuntQuest(host);
            var hud = host.Screen();
            Assert.Contains("QUESTS", hud);
            Assert.Contains("The hunt", hud);
            Assert.Contains("Continue with Hunter", hud);

            host.Run("key F8"); host.Frames(2);
            host.Run("click Quests"); host.Frames(2);
            host.Run("click Map destinations");
            host.Run("key F8"); Settle(host);
            // m_pins is non-public, so it is read by reflection and treated as a plain IList.
            var pins = (System.Collections.IList)typeof(Minimap).GetField("m_pins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Minimap.instance);
            var pin = Assert.Single(pins.Cast<Minimap.PinData>());
            Assert.Equal("The hunt", pin.m_name);
            // The one pin sits at the Hunter's spot (x = -3), not at the Camp warp given as
            // GiveQuest's destination.
            Assert.True(Vector3.Distance(pin.m_pos, new Vector3(-3, 32, 0)) < 1f, "pin at " + pin.m_pos);
            Assert.Empty(host.Errors);
            Assert.DoesNotContain(host.Log, l => l.Contains("Journal icon"));
        }

        [Fact]
        public void AdminCreatesEditsAndDeletesAKit()
        {
            using var host = Start();
            var kit = new Kit { name = "Starter", isPublic = true, items = { new ItemAmount { prefab = "Wood", amount = 5, chance = 100 } } };
            Edit(host, new Packet { op = "saveKit", json = Transport.Json(kit) });
            Assert.Equal("Starter", Assert.Single(host.Plugin.View.world.kits).name);

            // Same object and id, so the second save replaces the first: one kit, a new name, two
            // rows.
            kit.name = "Builder"; kit.items.Add(new ItemAmount { prefab = "SwordBronze", amount = 1, chance = 50 });
            Edit(host, new Packet { op = "saveKit", json = Transport.Json(kit) });
            var saved = Assert.Single(World(host).kits);
            Assert.Equal(("Builder", 2), (saved.name, saved.items.Count));

            // No graph gives this kit, so the delete goes through. The rules test shows a delete
            // refused while a graph refers to the kit.
            Edit(host, new Packet { op = "deleteKit", id = kit.id });
            Assert.Empty(World(host).kits);
            Assert.Empty(host.Plugin.View.world.kits);
        }

        [Fact]
        public void PlayerClaimsAPublicKitFromTheMenu()
        {
            using var host = Start();
            var kit = new Kit { name = "Starter", isPublic = true, cooldown = 3600, items = { new ItemAmount { prefab = "Wood", amount = 5, chance = 100 }, new ItemAmount { prefab = "Coins", amount = 12, chance = 100 } } };
            Edit(host, new Packet { op = "saveKit", json = Transport.Json(kit) });
            host.Run("key F8"); host.Frames(2);
            // The button label carries the count of public kits, here 1.
            host.Run("click Kits · 1 public kits"); host.Frames(2);
            Assert.Contains("Starter", host.Screen());
            host.Run("click Claim kit");
            Settle(host);
            Assert.Equal((5, 12), (Count(host.LocalPlayer, "Wood"), Count(host.LocalPlayer, "Coins")));
            // After the claim, the 3600 s cooldown shows as an "Available in" line.
            Assert.Contains(host.Screen(), l => l.StartsWith("Available in"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AdminSavesAndDeletesWarps()
        {
            using var host = Start();
            var camp = SaveWarp(host, "Camp", new Vec(100, 32, 50));
            // Same id, so saving again updates the warp in place and does not add a second one.
            camp.name = "Lake camp"; camp.isPublic = false;
            Edit(host, new Packet { op = "saveWarp", json = Transport.Json(camp) });
            var saved = Assert.Single(World(host).warps);
            Assert.Equal(("Lake camp", false), (saved.name, saved.isPublic));
            Assert.Single(host.Plugin.View.world.warps);

            Edit(host, new Packet { op = "deleteWarp", id = camp.id });
            Assert.Empty(World(host).warps);
            Assert.Empty(host.Plugin.View.world.warps);
        }

        [Fact]
        public void PlayerTravelsToASavedWarp()
        {
            using var host = Start();
            var camp = SaveWarp(host, "Camp", new Vec(100, 32, 50));
            Ask(host, new Packet { op = "warp", id = camp.id });
            Settle(host);
            Assert.True(Distance(host.LocalPlayer, camp.position) < 0.1f, "at " + host.LocalPlayer.transform.position);
            Assert.Equal("Teleport: completed", host.Plugin.Status);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void PlayerReturnsToTheDeparturePoint()
        {
            using var host = Start();
            var camp = SaveWarp(host, "Camp", new Vec(100, 32, 50));
            Ask(host, new Packet { op = "warp", id = camp.id });
            Settle(host);
            // With no argument, the return goes to where the last warp started, here the origin
            // (0, 32, 0).
            Ask(host, new Packet { op = "weaverReturn" });
            Settle(host);
            Assert.True(Distance(host.LocalPlayer, new Vec(0, 32, 0)) < 0.1f, "at " + host.LocalPlayer.transform.position);
            Assert.Equal("WeaverReturn: completed", host.Plugin.Status);
        }

        [Fact]
        public void CombatLocksTravelAndCompanionsTravelAlong()
        {
            using var host = Start();
            var camp = SaveWarp(host, "Camp", new Vec(100, 32, 50));
            // Tamed both on its Tameable and in its ZDO, and following the player, so the warp
            // should bring it along.
            var troll = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), new Vector3(3, 32, 0), Quaternion.identity);
            troll.AddComponent<Tameable>().m_tamed = true;
            troll.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, true);
            troll.GetComponent<MonsterAI>().SetFollowTarget(host.LocalPlayer.gameObject);
            Ask(host, new Packet { op = "warp", id = camp.id });
            Settle(host);
            Assert.True(Distance(host.LocalPlayer, camp.position) < 0.1f);
            // Within 15 m of the player at the camp, about 100 m from where it stood, so it
            // travelled with the player, yet at least 1 m apart.
            Assert.InRange(Vector3.Distance(troll.transform.position, host.LocalPlayer.transform.position), 1f, 15f);

            var bob = Join(host, at: new Vector3(2, 32, 0));
            From(host, bob, new Packet { op = "combat" });
            // Sent while Bob is in combat, so it is refused: a combat status and no Teleport
            // effect reach him.
            From(host, bob, new Packet { op = "warp", id = camp.id });
            Assert.Contains(bob.Inbox, x => x.op == "combatState" && x.value == 20);
            Assert.Contains(bob.Inbox, x => x.op == "status" && x.flag && x.text.Contains("combat"));
            Assert.DoesNotContain(bob.Inbox, x => x.op == "effect" && x.a == "Teleport");
        }

        [Fact]
        public void AdminPlacesAPortalAndAPlayerUsesIt()
        {
            using var host = Start();
            var camp = SaveWarp(host, "Camp", new Vec(100, 32, 50));
            var portal = new WarpPortal { name = "Gate", warp = camp.id, position = new Vec(2, 32, 0) };
            // Settle gives the portal object time to appear in the scene.
            Edit(host, new Packet { op = "warpPortalSave", json = Transport.Json(portal) });
            Settle(host);
            // FindObjectsOfTypeAll also returns inactive objects, so only the one active in the
            // hierarchy is taken.
            var gate = Resources.FindObjectsOfTypeAll<WeaverPortal>().Single(x => x.gameObject.activeInHierarchy);
            Assert.Equal("Gate", gate.GetHoverName());
            // The player is 2 m away at the origin, so the portal accepts the use and the warp
            // follows.
            Assert.True(gate.Interact(host.LocalPlayer, false, false));
            Settle(host);
            Assert.True(Distance(host.LocalPlayer, camp.position) < 0.1f, "at " + host.LocalPlayer.transform.position);

            Edit(host, new Packet { op = "warpPortalDelete", id = portal.id });
            host.Frames(2);
            Assert.Empty(World(host).warpPortals);
            // Unity's bool conversion is false once the object is destroyed, so this proves the
            // scene object went away, not only the record.
            Assert.False(gate);
        }

        [Fact]
        public void AdminTeleportsToAPlayerWhoApproves()
        {
            using var host = Start();
            var bob = Join(host, at: new Vector3(40, 32, 40));
            // teleportPlayer takes the admin to Bob, so Bob's prompt reads "visit" with the host's
            // name.
            Ask(host, new Packet { op = "teleportPlayer", peer = bob.Peer });
            host.Frames(2); bob.P.Client.Update();
            var prompt = Assert.Single(bob.Inbox, x => x.op == "teleportRequest");
            Assert.Equal(("visit", "Host"), (prompt.a, prompt.text));

            // The decision echoes the prompt's id and token. flag = true approves it.
            From(host, bob, new Packet { op = "teleportDecision", id = prompt.id, token = prompt.token, flag = true });
            Settle(host);
            Assert.True(Vector3.Distance(host.LocalPlayer.transform.position, new Vector3(40, 32, 40)) < 0.1f, "at " + host.LocalPlayer.transform.position);
        }

        // Rules the quest jobs rest on: a timer runs out, an expired quest is dismissed, a waiting quest needs its NPC near.
        [Fact]
        public void QuestTimersExpireAndWaitingQuestsNeedTheirNpcNear()
        {
            using var host = Start();
            // A 1 s timer, so it runs out within the test.
            var (smith, _) = WoodQuest(host, timerSeconds: 1);
            Ask(host, new Packet { op = "interact", id = smith.id });
            Settle(host);
            // 1.1 s of wall time passes the timer before the next ticks check it.
            Thread.Sleep(1100); Settle(host);
            Assert.Equal("expired", World(host).questProgress.Single().state);
            var expired = Assert.Single(host.Plugin.View.quests);
            Assert.Equal("expired", expired.state);
            // Abandon is how an expired quest is dismissed. It is handled within Ask's single
            // frame, as the next assertion runs without a Settle.
            Ask(host, new Packet { op = "abandonQuest", id = expired.id });
            Assert.Empty(World(host).questProgress);

            var (_, hunter, _) = HuntQuest(host);
            // x = 30 is 33 m from the Hunter at x = -3, far enough that the continue is refused
            // and the quest keeps waiting.
            host.LocalPlayer.transform.position = new Vector3(30, 32, 0);
            Ask(host, new Packet { op = "questContinue", id = World(host).quests.Single().id });
            Settle(host);
            Assert.Single(World(host).quests);
            Assert.Equal("active", World(host).questProgress.Single(q => q.key == "hunt").state);
            Assert.Contains("closer", host.Plugin.Status);
        }

        // Kit rules: bad rows, deleting a kit a graph still gives, a second claim inside the cooldown, a private kit for a player without rights.
        [Fact]
        public void KitEditsAndClaimsAreRefusedWhereTheRulesSaySo()
        {
            using var host = Start();
            // Chance 150 is refused, so no kit is stored.
            var bad = new Kit { name = "Bad", items = { new ItemAmount { prefab = "Wood", amount = 1, chance = 150 } } };
            Edit(host, new Packet { op = "saveKit", json = Transport.Json(bad) });
            Assert.Empty(World(host).kits);

            var kit = new Kit { name = "Daily", isPublic = true, cooldown = 3600, items = { new ItemAmount { prefab = "Wood", amount = 3, chance = 100 } } };
            var secret = new Kit { name = "Staff", isPublic = false, items = { new ItemAmount { prefab = "Coins", amount = 99, chance = 100 } } };
            Edit(host, new Packet { op = "saveKit", json = Transport.Json(kit) });
            Edit(host, new Packet { op = "saveKit", json = Transport.Json(secret) });
            // The graph's GiveKit node still refers to Daily, so the delete that follows is
            // refused and both kits remain.
            Edit(host, new Packet { op = "publishGraph", json = Transport.Json(Chain("Gift", new Node { kind = "GiveKit", reference = kit.id })) });
            Edit(host, new Packet { op = "deleteKit", id = kit.id });
            Assert.Equal(2, World(host).kits.Count);

            // Within Daily's 3600 s cooldown, only the first claim pays three wood. The second
            // leaves a cooldown status.
            Ask(host, new Packet { op = "kit", id = kit.id }); Settle(host);
            Ask(host, new Packet { op = "kit", id = kit.id }); Settle(host);
            Assert.Equal(3, Count(host.LocalPlayer, "Wood"));
            Assert.Contains("cooldown", host.Plugin.Status);

            var bob = Join(host);
            // Bob, a plain joined player, asks for the private Staff kit. He gets a flagged status
            // and no effect.
            From(host, bob, new Packet { op = "kit", id = secret.id });
            Assert.Contains(bob.Inbox, x => x.op == "status" && x.flag);
            Assert.DoesNotContain(bob.Inbox, x => x.op == "effect");
        }

        // Travel guards on the host: restricted items, encumbrance, a second warp inside the cooldown, /return with no departure point.
        [Fact]
        public void TravelIsRefusedWithRestrictedItemsWhenEncumberedOnCooldownAndWithoutADeparture()
        {
            using var host = Start();
            var camp = SaveWarp(host, "Camp", new Vec(100, 32, 50));
            var home = host.LocalPlayer.transform.position;
            // No warp has been taken yet, so there's no departure point and the return leaves the
            // player at home.
            Ask(host, new Packet { op = "weaverReturn" }); Settle(host);
            Assert.Equal(home, host.LocalPlayer.transform.position);

            host.Plugin.BlockedTravelItems.Value = "Wood";
            Give(host.LocalPlayer, "Wood", 1);
            Ask(host, new Packet { op = "warp", id = camp.id }); Settle(host);
            Assert.Equal(home, host.LocalPlayer.transform.position);
            Assert.Contains("cannot travel with", host.Plugin.Status);

            host.Plugin.BlockedTravelItems.Value = "";
            // Binding an already bound section and key yields that same entry, so setting Value
            // turns the rule on. 150 wood then counts as too heavy.
            host.Plugin.Config.Bind("Server rules", "Block travel while encumbered", false).Value = true;
            for (int i = 0; i < 3; i++) Give(host.LocalPlayer, "Wood", 50);
            Ask(host, new Packet { op = "warp", id = camp.id }); Settle(host);
            Assert.Equal(home, host.LocalPlayer.transform.position);
            Assert.Contains("carrying too much", host.Plugin.Status);

            // An empty inventory lifts both the item rule and the weight rule, so this warp goes
            // through.
            host.LocalPlayer.GetInventory().RemoveAll();
            Ask(host, new Packet { op = "warp", id = camp.id }); Settle(host);
            Assert.True(Distance(host.LocalPlayer, camp.position) < 0.1f);
            Ask(host, new Packet { op = "weaverReturn" }); Settle(host);
            // The Camp warp's 30 s cooldown from SaveWarp is still running, so the player stays at
            // home.
            Ask(host, new Packet { op = "warp", id = camp.id }); Settle(host);
            Assert.Equal(home, host.LocalPlayer.transform.position);
            Assert.Contains("cooldown", host.Plugin.Status);
        }

        // Portal rules: a player must stand near it, it needs an existing warp, and only server admins place one.
        [Fact]
        public void PortalUseNeedsThePlayerNearAndOnlyAdminsPlacePortals()
        {
            using var host = Start();
            var camp = SaveWarp(host, "Camp", new Vec(100, 32, 50));
            // A portal whose warp id matches no saved warp is refused.
            Edit(host, new Packet { op = "warpPortalSave", json = Transport.Json(new WarpPortal { name = "Nowhere", warp = Id.New(), position = new Vec(2, 32, 0) }) });
            Assert.Empty(World(host).warpPortals);
            // The gate stands 20 m from the player at the origin, so using it only asks the player
            // to move closer.
            var portal = new WarpPortal { name = "Gate", warp = camp.id, position = new Vec(20, 32, 0) };
            Edit(host, new Packet { op = "warpPortalSave", json = Transport.Json(portal) });
            Ask(host, new Packet { op = "warpPortalUse", id = portal.id }); Settle(host);
            Assert.Equal(new Vector3(0, 32, 0), host.LocalPlayer.transform.position);
            Assert.Contains("Move closer", host.Plugin.Status);

            var bob = Join(host);
            // The current revision is sent, so a stale revision can't be the cause. The delete is
            // refused because Bob is no admin.
            From(host, bob, new Packet { op = "warpPortalDelete", id = portal.id, value = World(host).revision });
            Assert.Single(World(host).warpPortals);
            Assert.Contains(bob.Inbox, x => x.op == "status" && x.flag);
        }

        // Teleport request rules: a denial moves nobody, one request at a time, and a player without the right can't ask.
        [Fact]
        public void DeniedTeleportRequestMovesNobodyAndPlayersWithoutTheRightCannotAsk()
        {
            using var host = Start();
            var bob = Join(host, at: new Vector3(40, 32, 40));
            Ask(host, new Packet { op = "bringPlayer", peer = bob.Peer });
            host.Frames(2); bob.P.Client.Update();
            var prompt = Assert.Single(bob.Inbox, x => x.op == "teleportRequest");
            Assert.Equal("bring", prompt.a);
            // A second request while the bring is still open adds no new prompt; Bob's inbox still
            // holds one.
            Ask(host, new Packet { op = "teleportPlayer", peer = bob.Peer });
            host.Frames(2); bob.P.Client.Update();
            Assert.Single(bob.Inbox, x => x.op == "teleportRequest");

            // flag = false denies the request: it is closed, a notice names Bob, and the host
            // stays at the origin.
            From(host, bob, new Packet { op = "teleportDecision", id = prompt.id, token = prompt.token, flag = false });
            Settle(host); bob.P.Client.Update();
            Assert.Contains(bob.Inbox, x => x.op == "teleportRequestClosed" && x.id == prompt.id);
            Assert.Contains(bob.Inbox, x => x.op == "notice" && x.text == "Bob denied the teleport request.");
            Assert.DoesNotContain(bob.Inbox, x => x.op == "effect");
            Assert.Equal(new Vector3(0, 32, 0), host.LocalPlayer.transform.position);

            bob.Inbox.Clear();
            // Bob asks himself, without the right to do so. He gets a notice, and the host ends up
            // with no pending request.
            From(host, bob, new Packet { op = "teleportPlayer", peer = 0 });
            Assert.Contains(bob.Inbox, x => x.op == "notice");
            Assert.False(host.Plugin.UI.HasTeleportRequest);
        }
    }
}
