/*
 * Exercises costume wearing, costume rewards and their claim items, player size and prop hunt
 * rounds against a started host, sometimes with simulated remote players. Local requests go
 * through Req (Net.Request) or Send (UI.Send); a remote player's requests go straight to
 * Server.Receive through By, and every packet sent back to that player is collected in its
 * Remote.Inbox. Each helper sleeps before it sends and then advances frames, so server replies are
 * in place when the next assertion runs. Tests check the server's World, Plugin.Status, the host's
 * screen text and the rosters a remote player receives, and most end by asserting that host.Errors
 * is empty.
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
    // Costumes, player size, prop hunt.
    [Collection("host")]
    public class CostumeJobsTests
    {
        /// <summary>
        /// Starts a host with no options and a no-op callback, presses F8 as scripted input, then
        /// runs three frames before returning; PlayersViewJoinStartAndLeaveARoundFromTheBoard
        /// starts its host without the F8 press.
        /// </summary>
        static GameHost.Host Start()
        {
            var host = GameHost.Host.Start(null, _ => { });
            host.Run("key F8");
            host.Frames(3);
            return host;
        }

        // The local player's request as the menu sends it (Net.Request, or UI.Send which stamps the world revision);
        // requests are spaced past the server's rate limits (75 ms general, 250 ms prop hunt, 750 ms costume changes).
        static void Req(GameHost.Host host, Packet packet, int wait = 80) { Thread.Sleep(wait); host.Plugin.Net.Request(packet); host.Frames(1); }
        /// <summary>
        /// Because the sleep comes before the call, at least the full wait separates this request
        /// from the previous one, whatever ran in between. The default 80 ms clears the 75 ms
        /// general limit by 5 ms; prop hunt callers pass 300 and costume changes pass 800.
        /// </summary>
        static void Send(GameHost.Host host, Packet packet, int wait = 80) { Thread.Sleep(wait); host.Plugin.UI.Send(packet); host.Frames(1); }

        /// <summary>
        /// Polls every 30 ms and advances one frame per poll until done() holds or the deadline
        /// passes. A timeout returns silently, so each caller asserts the condition itself
        /// afterwards. For 10 seconds that is at most about 333 polls, and fewer because frames
        /// also take time.
        /// </summary>
        static void WaitFor(GameHost.Host host, Func<bool> done, double seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // done() is checked before the deadline, so a condition that already holds returns at
            // once without running any frame.
            while (!done() && DateTime.UtcNow < until) { Thread.Sleep(30); host.Frames(1); }
        }

        /// <summary>A second player: a connected client whose replies are collected from its end of the connection.</summary>
        sealed class Remote
        {
            /// <summary>
            /// The handle returned by AddRemotePlayer; By uses its Peer, and tests move or arm its
            /// Player directly.
            /// </summary>
            public GameHost.Host.RemotePlayer P;
            /// <summary>
            /// Tests compare this against the server's per-player records (costumeUnlocks.player,
            /// players.identity, propHuntScores.player); Join builds it as "Steam_" plus the
            /// numeric id.
            /// </summary>
            public string Identity;
            /// <summary>
            /// Only grows for the life of the test and is never cleared, so counts over it (as in
            /// the claim test) include every earlier packet of that op.
            /// </summary>
            public readonly List<Packet> Inbox = new List<Packet>();
            public long Peer => P.Peer;
            /// <summary>
            /// Pumps the client first so packets delivered since the last pump reach Inbox, then
            /// returns the newest packet with that op, or null if none has arrived; callers use ?.
            /// or "{}" fallbacks where null is possible.
            /// </summary>
            public Packet Last(string op) { P.Client.Update(); return Inbox.LastOrDefault(x => x.op == op); }
        }

        /// <summary>
        /// With the defaults the identity is "Steam_2002"; Carol joins with 2003 and becomes
        /// "Steam_2003".
        /// </summary>
        static Remote Join(GameHost.Host host, string name = "Bob", long id = 2002)
        {
            var remote = new Remote { P = host.AddRemotePlayer(name, id), Identity = "Steam_" + id };
            // The listener is attached before hello is sent, so replies to the handshake are
            // captured too.
            RemoteInbox.Listen(remote.P, remote.Inbox.Add);
            // The handshake goes out with no wait, because nothing has been sent from this peer
            // yet.
            By(host, remote, new Packet { op = "hello", number = Transport.ProtocolVersion }, 0);
            return remote;
        }

        // A request by the remote player arrives at Server.Receive exactly as Transport hands it on.
        static void By(GameHost.Host host, Remote remote, Packet packet, int wait = 80)
        {
            Thread.Sleep(wait);
            // Passing the remote peer makes the server treat the packet as coming from that
            // player, so admin checks apply to it and not to the host.
            host.Plugin.Server.Receive(remote.Peer, packet);
            // Two frames run here, one more than Req and Send, before the client is pumped so the
            // server's replies are read into Inbox.
            host.Frames(2);
            remote.P.Client.Update();
        }

        /// <summary>
        /// Text of the most recent status packet the remote player received, or null if it has had
        /// none.
        /// </summary>
        static string Status(Remote remote) => remote.Last("status")?.text;

        // The costumes every client is told about.
        static CostumeState[] Roster(Remote remote) => Transport.Parse<CostumeRoster>(remote.Last("costumeRoster")?.json ?? "{}").states;

        /// <summary>
        /// "Appearance" is the default; passing "Creature" gives a costume whose worn state reports
        /// controlCreature and a separate body object. The returned object's id is what kits,
        /// graphs and costumeRewardUse requests refer to; the tests match the server's copy by that
        /// same id.
        /// </summary>
        static CostumeReward SaveReward(GameHost.Host host, string prefab = "piece_chest_wood", string controls = "Appearance")
        {
            var reward = new CostumeReward { name = "Chest look", controls = controls, costume = new CostumeDefinition { prefab = prefab } };
            Send(host, new Packet { op = "costumeRewardSave", json = Transport.Json(reward, false) });
            return reward;
        }

        static Kit SaveClaimKit(GameHost.Host host, CostumeReward reward)
        {
            // A public kit with zero cooldown, so the host and a remote player can each collect
            // it. Its single VW_CostumeClaim item is tied to the reward through costumeReward =
            // reward.id.
            var kit = new Kit { name = "Costume kit", isPublic = true, cooldown = 0, items = { new ItemAmount { prefab = "VW_CostumeClaim", amount = 1, costumeReward = reward.id } } };
            Send(host, new Packet { op = "saveKit", json = Transport.Json(kit, false) });
            return kit;
        }

        /// <summary>
        /// Unity's bool conversion on m_dropPrefab is false for a missing or destroyed object, so
        /// the name is read only when the prefab is present.
        /// </summary>
        static bool IsClaim(ItemDrop.ItemData item) => item.m_dropPrefab && item.m_dropPrefab.name == "VW_CostumeClaim";

        // The host collects the kit (its client adds the claim item) and uses the item from its inventory.
        static void ClaimWithItem(GameHost.Host host, Kit kit)
        {
            Req(host, new Packet { op = "kit", id = kit.id });
            // Three more frames give the kit's items time to reach the local inventory before it
            // is read.
            host.Frames(3);
            var inventory = host.LocalPlayer.GetInventory();
            // Assert.Single fails unless exactly one claim item is in the inventory, so earlier
            // claim items must already have been used.
            host.LocalPlayer.UseItem(inventory, Assert.Single(inventory.GetAllItems(), IsClaim), true);
            host.Frames(2);
        }

        // A published graph Start -> node -> End, as the graph editor saves it.
        static Graph Publish(GameHost.Host host, Node node)
        {
            var nodes = new[] { new Node { kind = "Start" }, node, new Node { kind = "End" } };
            // Links Start to the given node (i = 0) and that node to End (i = 1); End gets no
            // next. The ids are read before sending, so they are already set on the objects here.
            for (int i = 0; i < 2; i++) nodes[i].next = nodes[i + 1].id;
            var graph = new Graph { name = "Graph " + node.kind, entry = nodes[0].id, nodes = nodes.ToList() };
            Send(host, new Packet { op = "publishGraph", json = Transport.Json(graph, false) });
            return graph;
        }


        /// <summary>
        /// The host wears a chest at scale 2 and Bob's roster shows exactly one admin-only costume
        /// at that scale, bound to the host's character object. The host then hides its bar and
        /// removes the costume, and the Costume menu reflects each state.
        /// </summary>
        [Fact]
        public void AdminWearsHidesTheBarOfAndRemovesACostume()
        {
            using var host = Start();
            var bob = Join(host);
            Req(host, new Packet { op = "costumeWear", json = Transport.Json(new CostumeDefinition { prefab = "piece_chest_wood", scale = 2f }, false) });
            Assert.Equal("Wearing piece_chest_wood. Appearance only.", host.Plugin.Status);
            var worn = Assert.Single(Roster(bob));
            // Comparing tuples checks all three fields in a single assertion, and the failure
            // message shows every field at once.
            Assert.Equal((true, 2f, host.LocalPlayer.GetZDOID().ID), (worn.adminOnly, worn.costume.scale, worn.characterObject));
            host.Run("click Costume");
            Assert.Contains(host.Screen(), l => l.Contains("Current: piece_chest_wood"));

            // flag = true asks for the bar to be hidden; the change reaches Bob as hideBar on the
            // same single roster entry.
            Req(host, new Packet { op = "costumePresentation", flag = true });
            Assert.True(Assert.Single(Roster(bob)).costume.hideBar);

            Req(host, new Packet { op = "costumeRemove" });
            Assert.Empty(Roster(bob));
            // Two frames after the removal before the menu text is read again.
            host.Frames(2);
            Assert.Contains(host.Screen(), l => l.Contains("Current: normal player"));
            Assert.Empty(host.Errors);
        }


        /// <summary>
        /// Saving a reward stores it in the world and lists it in the client view's templates. A
        /// kit row can link to it, and while that link exists costumeRewardDelete keeps the reward
        /// and the status asks for it to be unlinked.
        /// </summary>
        [Fact]
        public void AdminSavesCostumeRewardsAndKitClaimRows()
        {
            using var host = Start();
            var world = host.Plugin.Server.World;
            var reward = SaveReward(host);
            Assert.Equal("piece_chest_wood", Assert.Single(world.costumeRewards).costume.prefab);
            Assert.Contains(host.Plugin.View.costumeRewardTemplates, r => r.id == reward.id);
            var kit = SaveClaimKit(host, reward);
            Assert.Equal(reward.id, Assert.Single(world.kits.Single(k => k.id == kit.id).items).costumeReward);

            Send(host, new Packet { op = "costumeRewardDelete", id = reward.id });
            Assert.Single(host.Plugin.Server.World.costumeRewards);
            Assert.Contains("Unlink this reward", host.Plugin.Status);
            // The kit is deleted first, so the second costumeRewardDelete finds no linking row and
            // removes both the stored reward and its template.
            Send(host, new Packet { op = "deleteKit", id = kit.id });
            Send(host, new Packet { op = "costumeRewardDelete", id = reward.id });
            Assert.Empty(host.Plugin.Server.World.costumeRewards);
            Assert.Empty(host.Plugin.View.costumeRewardTemplates);
            Assert.Empty(host.Errors);
        }


        /// <summary>
        /// The host collects the kit, uses the claim item, and afterwards holds no claim item. Its
        /// single claim is marked used and the reward is offered as available, after which
        /// costumeRewardUse wears it with the same status as an admin costume.
        /// </summary>
        [Fact]
        public void PlayerClaimsACostumeWithTheKitItemAndWearsIt()
        {
            using var host = Start();
            var reward = SaveReward(host);
            ClaimWithItem(host, SaveClaimKit(host, reward));
            Assert.DoesNotContain(host.LocalPlayer.GetInventory().GetAllItems(), IsClaim);
            Assert.True(Assert.Single(host.Plugin.Server.World.costumeClaims).used);
            Assert.Contains(host.Plugin.View.availableCostumes, r => r.id == reward.id);

            Req(host, new Packet { op = "costumeRewardUse", id = reward.id });
            Assert.Equal("Wearing piece_chest_wood. Appearance only.", host.Plugin.Status);
            host.Run("click Costume");
            Assert.Contains(host.Screen(), l => l.Contains("Current: piece_chest_wood"));
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// A "Creature" reward records a body through bodyOwner and bodyObject. The body is
        /// destroyed and the player warps to x = 100; the roster entry then keeps its token but
        /// points at a new, existing body.
        /// </summary>
        [Fact]
        public void ACreatureCostumeGetsItsBodyBackAfterTravel()
        {
            using var host = Start();
            var bob = Join(host);
            var reward = SaveReward(host, "Troll", "Creature");
            ClaimWithItem(host, SaveClaimKit(host, reward));
            Req(host, new Packet { op = "costumeRewardUse", id = reward.id });
            var worn = Assert.Single(Roster(bob));
            Assert.True(worn.costume.controlCreature);
            // The owner and object id from the roster are joined into a ZDOID to look up the live
            // instance.
            var body = ZNetScene.instance.FindInstance(new ZDOID(worn.bodyOwner, worn.bodyObject));
            Assert.NotNull(body);

            // Zero cooldown and public, so the host can warp straight after saving.
            var warp = new Warp { name = "Camp", isPublic = true, position = new Vec(100, 32, 100), cooldown = 0 };
            Send(host, new Packet { op = "saveWarp", json = Transport.Json(warp, false) });
            // The body is left behind (unloaded) as its player travels; on arrival the client sends costumeTravelResume.
            ZNetScene.instance.Destroy(body);
            Req(host, new Packet { op = "warp", id = warp.id });
            // The pattern "is uint id" is false when the roster is empty, because FirstOrDefault
            // gives null then, so polling continues until a body with a different object id
            // appears.
            WaitFor(host, () => Roster(bob).FirstOrDefault()?.bodyObject is uint id && id != worn.bodyObject, 10);
            var after = Assert.Single(Roster(bob));
            Assert.Equal(worn.token, after.token);
            Assert.NotEqual(worn.bodyObject, after.bodyObject);
            Assert.NotNull(ZNetScene.instance.FindInstance(new ZDOID(after.bodyOwner, after.bodyObject)));
            // A precision of 1 compares the x values rounded to one decimal place.
            Assert.Equal(100f, host.LocalPlayer.transform.position.x, 1);
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// A published graph Start, then GrantCostume with reference set to the reward id, then
        /// End, is run with Bob's peer as its target. Bob's snapshot then offers the reward, a
        /// single unlock is stored under his identity, and wearing it shows source "reward:" plus
        /// the id.
        /// </summary>
        [Fact]
        public void AGraphGrantsAPlayerACostume()
        {
            using var host = Start();
            var bob = Join(host);
            var reward = SaveReward(host);
            var graph = Publish(host, new Node { kind = "GrantCostume", reference = reward.id });
            Req(host, new Packet { op = "run", id = graph.id, peer = bob.Peer });
            // Re-parses Bob's newest snapshot on each call, so the polling sees the latest offer
            // list.
            bool Offered() => Transport.Parse<Snapshot>(bob.Last("snapshot").json).availableCostumes.Any(r => r.id == reward.id);
            WaitFor(host, Offered, 10);
            Assert.True(Offered());
            Assert.Equal(bob.Identity, Assert.Single(host.Plugin.Server.World.costumeUnlocks).player);
            By(host, bob, new Packet { op = "costumeRewardUse", id = reward.id });
            Assert.Equal("reward:" + reward.id, Assert.Single(Roster(bob)).source);
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// A remote player cannot wear a reward before claiming it, cannot redeem another player's
        /// claim token or reuse its own, and cannot wear an arbitrary admin costume.
        /// </summary>
        [Fact]
        public void CostumeRewardsNeedTheirOwnUnusedClaimAndAdminCostumesNeedAdminPowers()
        {
            using var host = Start();
            var bob = Join(host);
            var reward = SaveReward(host);
            var kit = SaveClaimKit(host, reward);
            By(host, bob, new Packet { op = "costumeRewardUse", id = reward.id });
            Assert.StartsWith("Claim this costume reward first", Status(bob));
            // The host and Bob each collect the same kit, so there is one claim per player; Token
            // relies on exactly one claim for each identity.
            Req(host, new Packet { op = "kit", id = kit.id });
            By(host, bob, new Packet { op = "kit", id = kit.id });
            string Token(string player) => host.Plugin.Server.World.costumeClaims.Single(c => c.player == player).token;

            // The host's token, identity "host:1001", is presented by Bob and is refused.
            By(host, bob, new Packet { op = "costumeClaim", token = Token("host:1001") });
            Assert.Equal("This costume claim was not issued to you, or was already used.", Status(bob));
            var own = Token(bob.Identity);
            By(host, bob, new Packet { op = "costumeClaim", token = own });
            Assert.Equal(reward.id, Assert.Single(host.Plugin.Server.World.costumeUnlocks).reward);
            By(host, bob, new Packet { op = "costumeClaim", token = own });
            // The whole inbox is counted: one refusal from the foreign token and one from reusing
            // his own token make 2, while costumeClaimed arrived only once.
            Assert.Equal(2, bob.Inbox.Count(x => x.op == "status" && x.text == "This costume claim was not issued to you, or was already used."));
            Assert.Single(bob.Inbox, x => x.op == "costumeClaimed");

            // A costumeWear from a non-admin leaves the roster empty.
            By(host, bob, new Packet { op = "costumeWear", json = Transport.Json(new CostumeDefinition { prefab = "sign" }, false) });
            Assert.Empty(Roster(bob));
            Assert.Empty(host.Errors);
        }


        /// <summary>
        /// An admin removes Bob's worn reward costume, sets his unlock to expire in 48 hours and
        /// then revokes it, which deletes the unlock and takes the costume off again.
        /// </summary>
        [Fact]
        public void AdminRemovesAPlayersCostumeChangesItsExpiryAndRevokesIt()
        {
            using var host = Start();
            var bob = Join(host);
            var reward = SaveReward(host);
            // Bob collects the kit; the single claim in the world is therefore his.
            By(host, bob, new Packet { op = "kit", id = SaveClaimKit(host, reward).id });
            // Bob's client uses the claim item the kit gave it.
            By(host, bob, new Packet { op = "costumeClaim", token = Assert.Single(host.Plugin.Server.World.costumeClaims).token });
            By(host, bob, new Packet { op = "costumeRewardUse", id = reward.id });
            Assert.Equal("reward:" + reward.id, Assert.Single(Roster(bob)).source);

            Req(host, new Packet { op = "costumePlayerRemove", a = bob.Identity });
            Assert.Empty(Roster(bob));

            Req(host, new Packet { op = "costumeRewardExpiration", a = bob.Identity, id = reward.id, value = 48 });
            var unlock = Assert.Single(host.Plugin.Server.World.costumeUnlocks);
            // 48 h is 172800 s, so the remaining time must lie between 172740 and 172800, allowing
            // up to a minute to pass between setting and reading.
            Assert.InRange(unlock.expires - host.Plugin.Now, 48 * 3600 - 60, 48 * 3600);

            // 800 ms clears the 750 ms costume-change limit after Bob's earlier change.
            By(host, bob, new Packet { op = "costumeRewardUse", id = reward.id }, 800);
            Assert.Single(Roster(bob));
            Req(host, new Packet { op = "costumeRewardRevoke", a = bob.Identity, id = reward.id });
            Assert.Empty(host.Plugin.Server.World.costumeUnlocks);
            Assert.Empty(Roster(bob));
            Assert.Empty(host.Errors);
        }


        /// <summary>
        /// Peer 0 is the host, so its size is stored as adminScale on the host:1001 record and
        /// applied to its own transform. Every client gets a playerSizeRoster with the new scale.
        /// </summary>
        [Fact]
        public void AdminSetsPlayerSizesAndEveryoneGetsTheRoster()
        {
            using var host = Start();
            var bob = Join(host);
            // Each playerSizeSet carries a fresh token from Id.New().
            Req(host, new Packet { op = "playerSizeSet", peer = 0, value = 1.5, token = Id.New() });
            host.Frames(2);
            Assert.Equal(1.5f, host.Plugin.Server.World.players.Single(p => p.identity == "host:1001").adminScale);
            Assert.Equal(1.5f, host.LocalPlayer.transform.localScale.y, 3);
            var roster = Transport.Parse<PlayerSizeRoster>(bob.Last("playerSizeRoster").json);
            Assert.Contains(roster.players, e => e.peer == 0 && e.scale == 1.5f);

            // The target's client applies the size and answers playerSizeResult.
            Req(host, new Packet { op = "playerSizeSet", peer = bob.Peer, value = 0.5, token = Id.New() }, 200);
            var apply = bob.Last("playerSizeApply");
            // Acting as Bob's client, the test echoes the apply's id and token, reports success,
            // and returns the scale read from the apply's JSON.
            By(host, bob, new Packet { op = "playerSizeResult", id = apply.id, token = apply.token, flag = true, value = Transport.Parse<PlayerSizeAction>(apply.json).scale });
            Assert.Equal(0.5f, host.Plugin.Server.World.players.Single(p => p.identity == bob.Identity).adminScale);
            Assert.True(bob.Last("playerSizeSettled").flag);
            Assert.Contains(Transport.Parse<PlayerSizeRoster>(bob.Last("playerSizeRoster").json).players, e => e.peer == bob.Peer && e.scale == 0.5f);
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// A zone is saved at the host's position and a graph sets the host's size to 2 for the
        /// duration "Zone". The size applies without being stored as adminScale, and it returns to
        /// 1 once the host moves 40 units along x.
        /// </summary>
        [Fact]
        public void AGraphSizesAPlayerOnlyWhileTheyStayInItsZone()
        {
            using var host = Start();
            var zone = new Zone { name = "Giant hall", position = Plugin.Data(host.LocalPlayer.transform.position) };
            Send(host, new Packet { op = "saveZone", json = Transport.Json(zone, false) });
            var graph = Publish(host, new Node { kind = "SetPlayerSize", number = 2, sizeDuration = "Zone", reference = zone.id });
            Req(host, new Packet { op = "run", id = graph.id, peer = 0 });
            // The 1.9 and 1.1 thresholds wait for the scale to cross the target without relying on
            // exact float equality; the precise values are asserted afterwards.
            WaitFor(host, () => host.LocalPlayer.transform.localScale.y > 1.9f, 10);
            Assert.Equal(2f, host.LocalPlayer.transform.localScale.y, 3);
            Assert.DoesNotContain(host.Plugin.Server.World.players, p => p.adminScale == 2f);

            host.LocalPlayer.transform.position += new Vector3(40, 0, 0);
            WaitFor(host, () => host.LocalPlayer.transform.localScale.y < 1.1f, 10);
            Assert.Equal(1f, host.LocalPlayer.transform.localScale.y, 3);
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// A non-admin's request is refused with a playerSizeStatus message, 20 produces no apply
        /// while 3 does, and only a result carrying the apply's own token settles the change.
        /// </summary>
        [Fact]
        public void PlayerSizeNeedsAnAdminARangeAndTheTargetsOwnConfirmation()
        {
            using var host = Start();
            var bob = Join(host);
            By(host, bob, new Packet { op = "playerSizeSet", peer = 0, value = 2, token = Id.New() });
            Assert.Equal("Only an admin can change player size.", bob.Last("playerSizeStatus").text);
            Req(host, new Packet { op = "playerSizeSet", peer = bob.Peer, value = 20, token = Id.New() });
            Assert.Null(bob.Last("playerSizeApply"));

            Req(host, new Packet { op = "playerSizeSet", peer = bob.Peer, value = 3, token = Id.New() }, 200);
            var apply = bob.Last("playerSizeApply");
            // A result with another token is ignored; the client's refusal settles the change without saving it.
            By(host, bob, new Packet { op = "playerSizeResult", id = apply.id, token = Id.New(), flag = true, value = 3 });
            // The result with a foreign token produced no playerSizeSettled at all.
            Assert.Null(bob.Last("playerSizeSettled"));
            By(host, bob, new Packet { op = "playerSizeResult", id = apply.id, token = apply.token, flag = false });
            Assert.False(bob.Last("playerSizeSettled").flag);
            // After the refusal, no player record for Bob holds 3 as adminScale.
            Assert.DoesNotContain(host.Plugin.Server.World.players, p => p.identity == bob.Identity && p.adminScale == 3f);
            Assert.Empty(host.Errors);
        }

        // --- Prop hunt ------------------------------------------------------------------------------------------

        static readonly string[] Props = { "piece_chest_wood", "sign", "portal_wood" };

        // The arena the menu's "New arena" builds around the admin, with the event's own rules.
        static PropHuntEvent SaveArena(GameHost.Host host, double hide = 30, double ready = 0, double hunt = 60, double whistle = 0, string weapons = "Sword", string late = "Closed")
        {
            var arena = PropHuntArena.Create(Plugin.Data(host.LocalPlayer.transform.position), Props);
            var e = arena.settings;
            // Defaults are 30 s hiding, no ready time, 60 s hunting, no whistle, Sword weapons and
            // Closed late join. With hide set to 0 a round is already in Hunting when StartRound
            // returns, as SeekerTagsAHiddenPropWithTheSword asserts.
            e.name = "Hide and seek"; e.readySeconds = ready; e.hideSeconds = hide; e.huntSeconds = hunt; e.whistleSeconds = whistle;
            e.propChangeCooldownSeconds = 0; e.seekerWeapons = weapons; e.lateJoin = late;
            // 300 ms clears the 250 ms prop hunt limit.
            Send(host, new Packet { op = "propHuntArenaSave", json = Transport.Json(arena, false) }, 300);
            return e;
        }

        /// <summary>
        /// Parses the newest propHuntView Bob received, or an empty object when none has arrived,
        /// which yields a default view.
        /// </summary>
        static PropHuntView View(Remote remote) => Transport.Parse<PropHuntView>(remote.Last("propHuntView")?.json ?? "{}");

        // The round phases the remote player's board went through, after the lobby.
        static List<string> Phases(Remote remote)
        {
            remote.P.Client.Update();
            var phases = new List<string>();
            foreach (var view in remote.Inbox.Where(x => x.op == "propHuntView").Select(x => Transport.Parse<PropHuntView>(x.json).phase))
                if (view != "Lobby" && (phases.Count == 0 || phases[^1] != view)) phases.Add(view);
            return phases;
        }

        // The remote player and the host join from the board; the host starts the round. Returns the seeker's peer.
        static long StartRound(GameHost.Host host, Remote bob, PropHuntEvent e)
        {
            // Bob joins before the host. The start request passes the roundId read from Bob's view
            // in a.
            By(host, bob, new Packet { op = "propHuntJoin", id = e.id }, 300);
            Req(host, new Packet { op = "propHuntJoin", id = e.id }, 300);
            Req(host, new Packet { op = "propHuntStart", id = e.id, a = View(bob).roundId }, 300);
            host.Frames(2);
            Assert.NotEqual("Lobby", View(bob).phase);
            // Bob's view tells whether he is the seeker. The result is his peer in that case,
            // otherwise 0, which Act routes to the host.
            return View(bob).seeker ? bob.Peer : 0;
        }

        static void Act(GameHost.Host host, Remote bob, long peer, Packet packet, int wait = 300)
        {
            // Peer 0 sends as the host through Req; any other peer sends as Bob through By.
            if (peer == 0) Req(host, packet, wait); else By(host, bob, packet, wait);
        }

        // The seeker's event weapon in hand and its lease token: the host's client issues and equips its own;
        // for the remote seeker the test plays its client (the weapon in hand goes on its character's ZDO).
        static string Arm(GameHost.Host host, Remote bob, long seeker, string prefab)
        {
            bool Held(ItemDrop.ItemData i) => i.m_equipped && i.m_dropPrefab && i.m_dropPrefab.name == prefab;
            if (seeker == 0)
            {
                // Waits until the item of that prefab is equipped. If it never appears, the First
                // call below throws.
                WaitFor(host, () => host.LocalPlayer.GetInventory().GetAllItems().Any(Held), 10);
                // The lease token is read from the item's custom data under "vw_prop_hunt_sword";
                // both the sword and the crossbow tests go through this key.
                return host.LocalPlayer.GetInventory().GetAllItems().First(Held).m_customData["vw_prop_hunt_sword"];
            }
            // For Bob, the test plays his client: it clones the item data from the ObjectDB
            // prefab, adds the copy to his inventory and equips it.
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            bob.P.Player.GetInventory().AddItem(item);
            bob.P.Player.EquipItem(item);
            // Bob's lease token is taken from the newest propHuntSword packet he received.
            return bob.Last("propHuntSword").token;
        }

        static Packet Tag(PropHuntEvent e, string round, string token, Player target, Vector3 point)
        {
            var id = target.GetZDOID();
            // The target's ZDOID is split into peer (UserID) and number (ID). unchecked makes ids
            // above int.MaxValue wrap instead of throwing; for example 3000000000 becomes
            // -1294967296.
            return new Packet { op = "propHuntTag", id = e.id, a = round, token = token, peer = id.UserID, number = unchecked((int)id.ID), position = Plugin.Data(point) };
        }


        /// <summary>
        /// Saving an arena creates one prop hunt, a Box zone and a board ZDO at the event's board
        /// position whose text starts with the event name. A rename updates that same ZDO's text,
        /// and deleting the event removes both the event and the ZDO.
        /// </summary>
        [Fact]
        public void AdminCreatesAnArenaPlacesTheBoardEditsAndDeletesIt()
        {
            using var host = Start();
            var e = SaveArena(host);
            var saved = Assert.Single(host.Plugin.Server.World.propHunts);
            Assert.Contains(host.Plugin.Server.World.zones, z => z.id == e.zone && z.shape == "Box");
            // This ZDO reference is kept and read again after the rename, so the check shows the
            // existing board object was updated.
            var board = ZDOMan.instance.GetZDO(new ZDOID(saved.zdoUser, saved.zdoId));
            Assert.StartsWith("Hide and seek", board.GetString("vw_propHuntText", ""));
            Assert.Equal(Plugin.Unity(e.boardPosition), board.GetPosition());

            e.name = "Night hunt";
            Send(host, new Packet { op = "propHuntSave", json = Transport.Json(e, false) }, 300);
            Assert.Equal("Night hunt", Assert.Single(host.Plugin.Server.World.propHunts).name);
            Assert.StartsWith("Night hunt", board.GetString("vw_propHuntText", ""));

            Send(host, new Packet { op = "propHuntDelete", id = e.id }, 300);
            Assert.Empty(host.Plugin.Server.World.propHunts);
            Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(saved.zdoUser, saved.zdoId)));
            Assert.Empty(host.Errors);
        }


        [Fact]
        public void PlayersViewJoinStartAndLeaveARoundFromTheBoard()
        {
            // Started without the F8 press, and without the Start helper.
            using var host = GameHost.Host.Start(null, _ => { });
            host.Frames(3);
            var bob = Join(host);
            var e = SaveArena(host);
            By(host, bob, new Packet { op = "propHuntView", id = e.id, flag = true }, 300);
            Assert.False(View(bob).joined);
            By(host, bob, new Packet { op = "propHuntJoin", id = e.id }, 300);
            Assert.True(View(bob).joined);

            // The host opens the board (as its Interact does) and uses its buttons.
            Req(host, new Packet { op = "propHuntView", id = e.id, flag = true }, 300);
            host.Frames(2);
            Assert.Contains(host.Screen(), l => l.Contains("PROP HUNT  ·  LOBBY"));
            // Clicks go out without a Req helper, so the sleeps keep them past the 250 ms prop
            // hunt limit.
            Thread.Sleep(300);
            host.Run("click Join round");
            host.Frames(2);
            Assert.Contains(host.Screen(), l => l.Contains("You are ready"));
            Thread.Sleep(300);
            host.Run("click Start round");
            host.Frames(2);
            // With the default 30 s hiding time, the round is still in Hiding right after it
            // starts.
            Assert.Equal("Hiding", View(bob).phase);
            // A hider's board shows the phase; a seeker's screen is covered while the props hide.
            Assert.Contains(host.Screen(), l => l.Contains(View(bob).seeker ? "PROP HUNT  ·  HIDING" : "You are a seeker"));

            By(host, bob, new Packet { op = "propHuntLeave", id = e.id }, 300);
            Assert.False(View(bob).joined);
            // After Bob leaves, the host is the only participant left, and the test waits up to 10
            // s for the board to show FINISHED.
            WaitFor(host, () => host.Screen().Any(l => l.Contains("FINISHED")), 10);
            Assert.Contains(host.Screen(), l => l.Contains("PROP HUNT  ·  FINISHED"));
            host.Run("click Close");
            Assert.DoesNotContain(host.Screen(), l => l.Contains("PROP HUNT"));
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// With late join set to "Spectate", Carol can only watch a running round, and the roster
        /// shows her as watching.
        /// </summary>
        [Fact]
        public void ALateArrivalWatchesTheRunningRound()
        {
            using var host = Start();
            var bob = Join(host);
            var carol = Join(host, "Carol", 2003);
            var e = SaveArena(host, late: "Spectate");
            StartRound(host, bob, e);
            By(host, carol, new Packet { op = "propHuntView", id = e.id }, 300);
            Assert.True(View(carol).canSpectate);
            By(host, carol, new Packet { op = "propHuntJoin", id = e.id }, 300);
            Assert.True(View(carol).spectator);
            Assert.Contains("Carol · Watching", View(bob).roster);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void PropHuntRefusesJoinsFromOutsideTooFewPlayersAndNonAdminEdits()
        {
            using var host = Start();
            var bob = Join(host);
            var e = SaveArena(host);
            // Moving Bob 60 units along x puts him outside the arena's zone, so his join is
            // refused.
            bob.P.Player.transform.position += new Vector3(60, 0, 0);
            host.Frames(1);
            By(host, bob, new Packet { op = "propHuntJoin", id = e.id }, 300);
            Assert.Equal("Enter the prop hunt zone before joining.", Status(bob));
            Req(host, new Packet { op = "propHuntJoin", id = e.id }, 300);
            // Only the host has joined, so the start is refused with the two-player minimum.
            Req(host, new Packet { op = "propHuntStart", id = e.id }, 300);
            Assert.Equal("Waiting for at least 2 players.", host.Plugin.Status);

            By(host, bob, new Packet { op = "propHuntReset", id = e.id }, 300);
            Assert.Equal("Only admins can create, edit, reset or delete prop hunts here.", Status(bob));
            By(host, bob, new Packet { op = "propHuntDelete", id = e.id }, 300);
            // Bob's delete request was refused, so the event is still there.
            Assert.Single(host.Plugin.Server.World.propHunts);
            Assert.Empty(host.Errors);
        }


        /// <summary>
        /// The hider wears "sign" from the event's list, then asks for a random prop and gets one
        /// of the other two.
        /// </summary>
        [Fact]
        public void HiderPicksAPropThenRerollsIt()
        {
            using var host = Start();
            var bob = Join(host);
            var e = SaveArena(host);
            long seeker = StartRound(host, bob, e), hider = seeker == 0 ? bob.Peer : 0;
            // 800 ms waits clear the 750 ms costume-change limit between prop picks.
            Act(host, bob, hider, new Packet { op = "costumeRewardUse", id = "prop:sign" }, 800);
            var worn = Assert.Single(Roster(bob));
            // The worn costume's source names the event as "propHunt:" plus its id, and its peer
            // is the hider.
            Assert.Equal(("sign", "propHunt:" + e.id, hider), (worn.costume.prefab, worn.source, worn.peer));

            Act(host, bob, hider, new Packet { op = "costumeRewardUse", id = "prop:random" }, 800);
            // The random pick is never the prop currently worn: with "sign" on, only the other two
            // list entries remain.
            Assert.Contains(Assert.Single(Roster(bob)).costume.prefab, new[] { "piece_chest_wood", "portal_wood" });
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// When the round starts the hider is already dealt one costume. A seeker's pick, a prop
        /// outside the event's list ("Troll") and a random request leave that dealt costume's token
        /// unchanged.
        /// </summary>
        [Fact]
        public void OnlyAHiderCanTakeAPropAndTheFirstMustComeFromTheEventsList()
        {
            using var host = Start();
            var bob = Join(host);
            var e = SaveArena(host);
            long seeker = StartRound(host, bob, e), hider = seeker == 0 ? bob.Peer : 0;
            var dealt = Assert.Single(Roster(bob)).token;
            Act(host, bob, seeker, new Packet { op = "costumeRewardUse", id = "prop:sign" }, 800);
            Act(host, bob, hider, new Packet { op = "costumeRewardUse", id = "prop:Troll" }, 800);
            Act(host, bob, hider, new Packet { op = "costumeRewardUse", id = "prop:random" }, 800);
            Assert.Equal(dealt, Assert.Single(Roster(bob)).token);
            Assert.Empty(host.Errors);
        }


        [Fact]
        public void SeekerTagsAHiddenPropWithTheSword()
        {
            using var host = Start();
            var bob = Join(host);
            // With hide set to 0, the round goes straight to Hunting.
            var e = SaveArena(host, hide: 0);
            long seeker = StartRound(host, bob, e);
            Assert.Equal("Hunting", View(bob).phase);
            // The target is whichever of the two players is not the seeker.
            var target = seeker == 0 ? bob.P.Player : host.LocalPlayer;
            var token = Arm(host, bob, seeker, "VW_PropHuntSword");
            // The tag point lies 0.5 above the target's feet, taken here as the middle of the
            // prop. A successful tag removes the costume and marks the hider Found.
            Act(host, bob, seeker, Tag(e, View(bob).roundId, token, target, target.transform.position + Vector3.up * 0.5f));
            Assert.Empty(Roster(bob));
            Assert.Contains("Found", View(bob).roster);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void SeekerShootsAHiddenPropWithTheCrossbow()
        {
            using var host = Start();
            var bob = Join(host);
            var e = SaveArena(host, hide: 0, weapons: "Crossbow");
            long seeker = StartRound(host, bob, e);
            // The shooter is the seeker and the target is the other player.
            var (shooter, target) = seeker == 0 ? (host.LocalPlayer, bob.P.Player) : (bob.P.Player, host.LocalPlayer);
            var token = Arm(host, bob, seeker, "VW_PropHuntCrossbow");
            // The shooter is turned to face the target, and a frame runs so the rotation is in
            // place before the muzzle origin is computed from it.
            shooter.transform.rotation = Quaternion.LookRotation(target.transform.position - shooter.transform.position);
            host.Frames(1);
            // Aimed from the goggles at the middle of the prop, the client's contact lying on that line.
            var origin = shooter.transform.position + shooter.transform.rotation * new Vector3(0, PropHuntShot.MuzzleHeight, PropHuntShot.MuzzleForward);
            var aim = target.transform.position + Vector3.up * 0.5f;
            var id = target.GetZDOID();
            // The direction runs from the muzzle to a point 0.5 above the target, and the contact
            // names that point and the target's ZDOID owner and object; sequence 1 marks this as
            // the first shot.
            var shot = new PropHuntShot { origin = Plugin.Data(origin), direction = Plugin.Data((aim - origin).normalized), sequence = 1,
                contact = new PropHuntShotContact { point = Plugin.Data(aim), targetOwner = id.UserID, targetObject = id.ID } };
            Act(host, bob, seeker, new Packet { op = "propHuntShot", id = e.id, a = View(bob).roundId, token = token, json = Transport.Json(shot, false) });
            Assert.Empty(Roster(bob));
            Assert.Contains("Found", View(bob).roster);
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// A tag with a foreign token at the prop's middle, and a tag with the right token 1.5
        /// above the middle (2 above the feet), both leave the hider unfound. The status checked is
        /// the newest one the seeker received.
        /// </summary>
        [Fact]
        public void ASwordTagNeedsTheLeaseTokenAndContactWithTheProp()
        {
            using var host = Start();
            var bob = Join(host);
            var e = SaveArena(host, hide: 0);
            long seeker = StartRound(host, bob, e);
            var target = seeker == 0 ? bob.P.Player : host.LocalPlayer;
            var token = Arm(host, bob, seeker, "VW_PropHuntSword");
            var round = View(bob).roundId;
            var middle = target.transform.position + Vector3.up * 0.5f;
            Act(host, bob, seeker, Tag(e, round, Id.New(), target, middle));
            Act(host, bob, seeker, Tag(e, round, token, target, middle + Vector3.up * 1.5f));
            Assert.Single(Roster(bob));
            Assert.DoesNotContain("Found", View(bob).roster);
            // The host's status is checked when the host is the seeker; otherwise Bob's newest
            // status packet is checked.
            Assert.Equal("Use the Pro Hunt Sword for your current round.", seeker == 0 ? host.Plugin.Status : Status(bob));
            Assert.Empty(host.Errors);
        }


        [Fact]
        public void TheRoundCountsDownHidesHuntsWhistlesAndFinishesByItself()
        {
            using var host = Start();
            var bob = Join(host);
            // Runs 1 s ready, 1 s hiding, 10 s hunting and a 5 s whistle. The round must pass
            // through every phase and finish by itself within the 20 s wait.
            var e = SaveArena(host, hide: 1, ready: 1, hunt: 10, whistle: 5);
            long seeker = StartRound(host, bob, e);
            WaitFor(host, () => Phases(bob).Contains("Hunting"), 10);
            // During Hunting the hider still wears one prop costume.
            Assert.Single(Roster(bob));
            var arena = Transport.Parse<PropHuntArenaSnapshot>(bob.Last("propHuntArenaRules").json);
            Assert.Equal(e.id, Assert.Single(arena.arenas).eventId);
            WaitFor(host, () => View(bob).phase == "Finished", 20);
            // Phases drops Lobby and repeats, so this is the complete order the board went
            // through.
            Assert.Equal(new[] { "Countdown", "Hiding", "Hunting", "Finished" }, Phases(bob));
            Assert.Equal("Time is up. The remaining props win", View(bob).result);
            Assert.NotNull(bob.Last("propHuntWhistle"));
            // The hider's identity is Bob's when the host is the seeker, otherwise the host's
            // "host:1001".
            var hider = seeker == 0 ? bob.Identity : "host:1001";
            var score = Assert.Single(host.Plugin.Server.World.propHuntScores, s => s.player == hider);
            // Surviving until time runs out counts as one win in one round.
            Assert.Equal((1, 1), (score.wins, score.rounds));
            Assert.Empty(Roster(bob));
            Assert.Empty(host.Errors);
        }


        /// <summary>
        /// Clearing round finds is refused while a round runs, and an admin reset stops the round
        /// and removes the worn props. A second round that ends when its seeker leaves records a
        /// win for the hider, clearing round scores is audited, and resetting scores sets wins,
        /// catches and rounds to 0 while keeping the record.
        /// </summary>
        [Fact]
        public void AdminStopsTheRoundAndClearsFindsAndTheLeaderboard()
        {
            using var host = Start();
            var bob = Join(host);
            var e = SaveArena(host);
            StartRound(host, bob, e);
            Send(host, new Packet { op = "propHuntResetRoundScores", id = e.id }, 300);
            Assert.Equal("Finish or stop the round before clearing its finds.", host.Plugin.Status);
            Send(host, new Packet { op = "propHuntReset", id = e.id }, 300);
            Assert.Equal("Round stopped by an admin", View(bob).result);
            Assert.Empty(Roster(bob));

            // A finished round (its seeker left) leaves a score for the hider.
            long seeker = StartRound(host, bob, e);
            // The seeker leaves, leaving only the hider, and the test then waits up to 10 s for a
            // score to appear.
            Act(host, bob, seeker, new Packet { op = "propHuntLeave", id = e.id });
            WaitFor(host, () => host.Plugin.Server.World.propHuntScores.Count > 0, 10);
            Assert.Equal(1, Assert.Single(host.Plugin.Server.World.propHuntScores).wins);
            Send(host, new Packet { op = "propHuntResetRoundScores", id = e.id }, 300);
            Assert.Contains(host.Plugin.Server.World.audit, a => a.action == "Clear prop hunt round scores");
            Send(host, new Packet { op = "propHuntResetScores", id = e.id }, 300);
            // The reset keeps the single score record and sets its counters to zero.
            var score = Assert.Single(host.Plugin.Server.World.propHuntScores);
            Assert.Equal((0, 0, 0), (score.wins, score.catches, score.rounds));
            Assert.Empty(host.Errors);
        }
    }
}
