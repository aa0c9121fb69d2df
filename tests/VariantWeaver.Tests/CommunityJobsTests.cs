using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GameHost;
using UnityEngine;
using VariantWeaver;
using VariantWeaver.Core;
using Xunit;

namespace VariantWeaver.Tests
{
    /// <summary>Community: clans, homes, checkpoints, ranks, custom events, trade, wallets, vendors.</summary>
    [Collection("host")]
    public class CommunityJobsTests
    {
        const string BobId = "Steam_2002";

        /// <summary>A remote player with what the server sent it (chunks joined, as the client's Transport does).</summary>
        sealed class Remote
        {
            public Host Host;
            public Host.RemotePlayer P;
            public readonly List<Packet> Inbox = new();
            public long Peer => P.Peer;
            /// <summary>The server sends a few chunks a frame, so frames run until nothing more arrives.</summary>
            public Packet Last(string op)
            {
                for (int i = 0, quiet = 0, seen = -1; i < 60 && quiet < 3; i++, quiet = Inbox.Count == seen ? quiet + 1 : 0, seen = Inbox.Count)
                { Host.Frame(); P.Client.Update(); }
                return Inbox.LastOrDefault(x => x.op == op);
            }
        }

        static Host Start()
        {
            var host = Host.Start(null, _ => { });
            host.Run("key F8");
            host.Frames(3);
            return host;
        }

        /// <summary>Bob connects (peer 2002, host name Steam_2002) and says hello as his client does.</summary>
        static Remote Join(Host host, Vector3 at = default)
        {
            var remote = new Remote { Host = host, P = host.AddRemotePlayer("Bob", 2002, at) };
            RemoteInbox.Listen(remote.P, remote.Inbox.Add);
            host.Plugin.Server.Receive(remote.Peer, new Packet { op = "hello", number = Transport.ProtocolVersion });
            host.Frames(2);
            return remote;
        }

        /// <summary>Request throttles run on wall-clock time (Plugin.Now), so requests are spaced out.</summary>
        static void Pace(Host host) { Thread.Sleep(260); host.Frames(1); }

        static void Local(Host host, Packet packet) { Pace(host); host.Plugin.Net.Request(packet); host.Frames(2); }
        static void From(Host host, Remote who, Packet packet) { Pace(host); host.Plugin.Server.Receive(who.Peer, packet); host.Frames(2); }
        static Packet Social(string a, string id = "", string b = "", string text = "", int number = 0, bool flag = false, string json = "")
            => new Packet { op = "social", a = a, id = id, b = b, text = text, number = number, flag = flag, json = json, token = Id.New() };

        static WorldData World(Host host) => host.Plugin.Server.World;

        // Clans: create, invite, decline, join, kick, hand over, leave, disband.
        [Fact]
        public void ClanIsCreatedJoinedHandedOverAndDisbanded()
        {
            using var host = Start();
            var bob = Join(host);
            Local(host, Social("clanCreate", text: "Wolves"));
            var clan = World(host).clans.Single();
            Assert.Equal(new[] { "host:1001" }, clan.members);
            Local(host, Social("clanInvite", clan.id, BobId, number: clan.revision));
            From(host, bob, Social("clanDecline", clan.id));
            Assert.Empty(clan.invitations);
            Local(host, Social("clanInvite", clan.id, BobId, number: clan.revision));
            From(host, bob, Social("clanJoin", clan.id));
            Assert.Equal(new[] { "host:1001", BobId }, clan.members);
            Local(host, Social("clanKick", clan.id, BobId, number: clan.revision));
            Assert.DoesNotContain(BobId, clan.members);
            Local(host, Social("clanInvite", clan.id, BobId, number: clan.revision));
            From(host, bob, Social("clanJoin", clan.id));
            Local(host, Social("clanLeader", clan.id, BobId, number: clan.revision));
            Local(host, Social("clanLeave"));
            Assert.Equal(BobId, clan.leader);
            Assert.Equal(new[] { BobId }, clan.members);
            From(host, bob, Social("clanDisband", clan.id, number: clan.revision));
            Assert.Empty(World(host).clans);
            Assert.Equal("Clan disbanded.", bob.Last("socialStatus").text);
            Assert.Empty(host.Errors);
        }

        /// <summary>Publishes a one-node graph as the graph editor's publish button does.</summary>
        static Graph Publish(Host host, Node node)
        {
            var graph = new Graph { name = "Test graph", nodes = new List<Node> { node }, entry = node.id };
            Pace(host);
            host.Plugin.UI.Send(new Packet { op = "publishGraph", json = Transport.Json(graph) });
            host.Frames(2);
            Assert.Contains(World(host).graphs, g => g.id == graph.id && g.published);
            return graph;
        }

        // Homes: save, visit, remove.
        [Fact]
        public void HomeIsSavedVisitedAndRemoved()
        {
            using var host = Start();
            // The stand-ins can't build a ward that records its builder, so this server lets homes be saved anywhere;
            // the ward rule itself is checked in CommunityRefusesHomesOutsideAWardAndEditsByOthers.
            host.Plugin.HomesRequireOwnedWard.Value = false;
            host.LocalPlayer.transform.position = new Vector3(40f, 32f, 40f);
            Local(host, Social("homeSave", text: "Base"));
            var home = World(host).homes.Single();
            Assert.Equal(40f, home.position.x);
            host.LocalPlayer.transform.position = new Vector3(0f, 32f, 0f);
            Local(host, Social("homeVisit", home.id));
            host.Frames(60);
            Assert.True(Vector3.Distance(host.LocalPlayer.transform.position, new Vector3(40f, 32f, 40f)) < 2f, host.LocalPlayer.transform.position.ToString());
            Local(host, Social("homeRemove", home.id));
            Assert.Empty(World(host).homes);
            Assert.Empty(host.Errors);
        }

        // Checkpoints: a graph sets one, the player turns on return after death, returns, respawns there, clears it.
        [Fact]
        public void CheckpointIsSetByGraphThenReturnedToAndUsedAfterDeath()
        {
            using var host = Start();
            Player.m_debugMode = true; // admin debug bypass: no 5 s personal travel cooldown between the two returns
            try
            {
                var gate = new Vector3(30f, 32f, 30f);
                host.LocalPlayer.transform.position = gate;
                var graph = Publish(host, new Node { kind = "SetCheckpoint", key = "gate", text = "Gate" });
                Local(host, new Packet { op = "run", id = graph.id, peer = 0 });
                host.Frames(10);
                var checkpoint = World(host).checkpoints.Single();
                Assert.Equal(("Gate", 30f), (checkpoint.name, checkpoint.position.x));
                Local(host, Social("checkpointToggle", flag: true));
                host.LocalPlayer.transform.position = Vector3.zero;
                Local(host, Social("checkpointReturn"));
                host.Frames(60);
                Assert.True(Vector3.Distance(host.LocalPlayer.transform.position, gate) < 2f, "return: " + host.LocalPlayer.transform.position);
                host.LocalPlayer.transform.position = Vector3.zero;
                Pace(host); // the respawn's request comes 3 s of game time later, but the social throttle counts wall-clock time
                Game.instance.RequestRespawn(10f, true);
                host.LocalPlayer.OnSpawned(false);
                host.Frames(150);
                Assert.True(Vector3.Distance(host.LocalPlayer.transform.position, gate) < 2f, "respawn: " + host.LocalPlayer.transform.position);
                Local(host, Social("checkpointClear"));
                Assert.Empty(World(host).checkpoints);
                Assert.Empty(host.Errors);
            }
            finally { Player.m_debugMode = false; }
        }

        // Ranks: create, grant, remove; an automatic rule promotes a player who meets it.
        [Fact]
        public void RankIsGrantedRemovedAndEarnedByAnAutomaticRule()
        {
            // No frame runs until the rule is saved: the server's social tick (every 10 s of wall-clock time) first runs on the
            // first frame, after the plug-in reopens the saved world for the session.
            using var host = Host.Start(null, _ => { });
            void Send(Packet packet) { Thread.Sleep(210); host.Plugin.Net.Request(packet); }
            bool Veteran() => World(host).assignments.Any(a => a.identity == "host:1001" && a.role == "Veteran");
            Send(Social("rankCreate", text: "Veteran"));
            Send(Social("rankGrant", b: "host:1001", text: "Veteran"));
            Assert.True(Veteran());
            Send(Social("rankRemove", b: "host:1001", text: "Veteran"));
            Assert.False(Veteran());
            World(host).questProgress.Add(new QuestProgress { player = "host:1001", key = "q", state = "complete" });
            var rule = new RankPromotion { rank = "Veteran", completedQuests = 1 };
            Send(Social("promotionSave", json: Transport.Json(rule)));
            host.Frames(2);
            Assert.True(Veteran());
            Assert.Contains(rule.id, World(host).socialProgress.Single(x => x.player == "host:1001").promotions);
            Send(Social("promotionRemove", rule.id));
            Assert.Empty(World(host).rankPromotions);
            Assert.Empty(host.Errors);
        }

        /// <summary>A zone around the spawn and a custom event in it, saved as the zone and event editors save them.</summary>
        static CustomEventDefinition SaveEvent(Host host, System.Action<CustomEventDefinition> configure)
        {
            var zone = new Zone { name = "Arena", position = new Vec(0, 32, 0), size = new Vec(20, 20, 20) };
            Pace(host);
            host.Plugin.UI.Send(new Packet { op = "saveZone", json = Transport.Json(zone) });
            var definition = new CustomEventDefinition { name = "Race", zone = zone.id, readySeconds = 0 };
            configure(definition);
            Pace(host);
            host.Plugin.UI.Send(new Packet { op = "customEventSave", json = Transport.Json(definition) });
            host.Frames(2);
            Assert.Contains(World(host).customEvents, e => e.id == definition.id);
            return definition;
        }

        static CustomEventView EventView(Remote who) => who.Last("customEventView") is { } view ? Transport.Parse<CustomEventView>(view.json) : null;

        // A player views the lobby, joins, leaves, joins again and starts a publicly startable event.
        [Fact]
        public void PlayerJoinsLeavesAndStartsACustomEventLobby()
        {
            using var host = Start();
            var bob = Join(host);
            var race = SaveEvent(host, e => e.publicStart = true);
            From(host, bob, new Packet { op = "customEventView", id = race.id });
            Assert.Equal(("Lobby", true, false), (EventView(bob).state, EventView(bob).canJoin, EventView(bob).joined));
            From(host, bob, new Packet { op = "customEventJoin", id = race.id });
            Assert.True(EventView(bob).joined);
            Assert.True(EventView(bob).canStart);
            From(host, bob, new Packet { op = "customEventLeave", id = race.id });
            Assert.Equal((false, 0), (EventView(bob).joined, EventView(bob).players));
            From(host, bob, new Packet { op = "customEventJoin", id = race.id });
            From(host, bob, new Packet { op = "customEventStart", id = race.id });
            Assert.Equal(("Active", "Phase", true), (EventView(bob).state, EventView(bob).result, EventView(bob).joined));
            Assert.Empty(host.Errors);
        }

        // Admin authors an event and runs it: a phase's Enter graph runs, the tick ends a timed phase, Next phase, Finish, Cancel, Delete.
        [Fact]
        public void AdminRunsACustomEventThroughItsPhasesAndDeletesIt()
        {
            using var host = Start();
            var bob = Join(host);
            var hook = Publish(host, new Node { kind = "SetCheckpoint", key = "start-line", text = "Start line" });
            var race = SaveEvent(host, e => e.phases = new List<CustomEventPhase>
            {
                new CustomEventPhase { name = "Warm-up", seconds = 1, enterGraph = hook.id }, new CustomEventPhase { name = "Heat" }, new CustomEventPhase { name = "Final" }
            });
            void Admin(string op) { Pace(host); host.Plugin.UI.Send(new Packet { op = op, id = race.id }); host.Frames(2); }
            From(host, bob, new Packet { op = "customEventJoin", id = race.id });
            Admin("customEventStart");
            Assert.Equal(("Active", "Warm-up"), (EventView(bob).state, EventView(bob).result));
            Thread.Sleep(1100); // event graphs start and timed phases end on the server's once-a-second event tick
            host.Frames(10);
            Assert.Equal("Heat", EventView(bob).result);
            Assert.Equal((BobId, "Start line"), (World(host).checkpoints.Single().player, World(host).checkpoints[0].name)); // the phase's Enter graph ran for Bob
            Admin("customEventAdvance");
            Assert.Equal("Final", EventView(bob).result);
            Admin("customEventFinish");
            Assert.Equal(("Results", "Event finished"), (EventView(bob).state, EventView(bob).result));
            From(host, bob, new Packet { op = "customEventJoin", id = race.id });
            Admin("customEventStart");
            Admin("customEventStop");
            Assert.Equal(("Cancelled", "Stopped by an admin"), (EventView(bob).state, EventView(bob).result));
            Admin("customEventDelete");
            Assert.Empty(World(host).customEvents);
            Assert.Empty(host.Errors);
        }

        // A winner who leaves the results gets the win graph and no loss graph on top.
        [Fact]
        public void AWinnerLeavingTheEventResultsGetsNoLoss()
        {
            using var host = Start();
            var bob = Join(host);
            var loss = Publish(host, new Node { kind = "AddVariable", key = "losses", number = 1 });
            var race = SaveEvent(host, e => e.loseGraph = loss.id);
            race.phases[0].enterGraph = Publish(host, new Node { kind = "WinEvent", reference = race.id }).id;
            void Admin(string op, string json = null) { Pace(host); host.Plugin.UI.Send(new Packet { op = op, id = race.id, json = json }); host.Frames(2); }
            Admin("customEventSave", Transport.Json(race));
            From(host, bob, new Packet { op = "customEventJoin", id = race.id });
            Admin("customEventStart");
            Thread.Sleep(1100); host.Frames(10); // the phase's Enter graph makes Bob the winner
            Admin("customEventFinish");
            From(host, bob, new Packet { op = "customEventLeave", id = race.id });
            Thread.Sleep(1100); host.Frames(10);
            Assert.Equal(("Results", false), (EventView(bob).state, EventView(bob).joined));
            Assert.DoesNotContain(World(host).variables.Keys, key => key.EndsWith(":losses"));
            Assert.Empty(host.Errors);
        }

        static ItemDrop.ItemData Give(Player player, string prefab, int amount)
            => player.GetInventory().AddItem(prefab, amount, 1, 0, 0, "", new Vector2i(-1, -1), false, false, true);
        static int Count(Player player, string prefab)
            => player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>The stack snapshot the inventory panels send (VendorInventory.Capture).</summary>
        static string Capture(ItemDrop.ItemData item, int amount)
            => Transport.Json(typeof(Plugin).Assembly.GetType("VariantWeaver.VendorInventory").GetMethod("Capture").Invoke(null, new object[] { item, amount }));

        /// <summary>The trade and wallet ledger as the server saved it.</summary>
        static TradeState Ledger(Host host)
            => Transport.Parse<TradeState>(System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "VariantWeaver", "trades-world-424242.json")));
        static long Balance(Host host, string owner) => Ledger(host).accounts.Single(a => a.owner == owner).balanceMinor;

        static Packet Op(string op, string id = "", long number = 0, string json = "", string text = "", string a = "", string b = "")
            => new Packet { op = op, id = id, number = (int)number, value = number, json = json, text = text, a = a, b = b, token = Id.New() };

        // Two nearby players trade: invite, accept, offer an item, take it back, offer again, add wallet funds, both confirm.
        [Fact]
        public void TwoPlayersTradeAnItemForWalletFunds()
        {
            using var host = Start();
            host.Plugin.EconomyEnabled.Value = true;
            var bob = Join(host);
            var wood = Give(host.LocalPlayer, "Wood", 20);
            From(host, bob, Op("economyBrowse"));
            Local(host, Op("economyAdjust", a: BobId, text: "25.00"));
            Local(host, new Packet { op = "tradeInvite", peer = bob.Peer, token = Id.New() });
            TradeSession Session() => Transport.Parse<TradeView>(bob.Last("tradeView").json).session;
            From(host, bob, Op("tradeAccept", Session().id, Session().revision));
            Local(host, Op("tradeDeposit", Session().id, Session().revision, Capture(wood, 10)));
            Assert.Equal((10, "Wood"), (Count(host.LocalPlayer, "Wood"), Session().first.items.Single().item.prefab));
            Local(host, Op("tradeWithdraw", Session().id, Session().revision, b: Session().first.items[0].id));
            Assert.Equal(20, Count(host.LocalPlayer, "Wood"));
            Local(host, Op("tradeDeposit", Session().id, Session().revision, Capture(wood, 10)));
            From(host, bob, Op("tradeWallet", Session().id, Session().revision, text: "5"));
            Local(host, Op("tradeConfirm", Session().id, Session().revision));
            From(host, bob, Op("tradeConfirm", Session().id, Session().revision));
            Assert.Equal("settled", Session().state);
            Assert.Equal((500L, 2000L), (Balance(host, "host:1001"), Balance(host, BobId)));
            Thread.Sleep(1100); // the trade tick (once a second) sends Bob his parcel
            host.Frames(12);
            var delivery = Transport.Parse<VendorTransfer>(bob.Last("vendorTransfer").json);
            Assert.Equal(("tradeDelivery", "Wood", 10), (delivery.operation, delivery.additions.Single().prefab, delivery.additions[0].amount));
            Assert.Equal(10, Count(host.LocalPlayer, "Wood"));
            Assert.Empty(host.Errors);
        }

        // Bob finds the host nearby and invites; the host offers wood and cancels. The return finds the inventory full,
        // so it waits as a parcel until the host makes room and collects it.
        [Fact]
        public void CancelledTradeReturnsTheOfferAsAParcelToCollect()
        {
            using var host = Start();
            var bob = Join(host);
            From(host, bob, Op("tradeBrowse"));
            TradeView View() => Transport.Parse<TradeView>(bob.Last("tradeView").json);
            Assert.Equal((0L, "Host"), (View().nearby.Single().peer, View().nearby[0].name));
            From(host, bob, new Packet { op = "tradeInvite", peer = 0, token = Id.New() });
            Local(host, Op("tradeAccept", View().session.id, View().session.revision));
            Local(host, Op("tradeDeposit", View().session.id, View().session.revision, Capture(Give(host.LocalPlayer, "Wood", 10), 10)));
            while (host.LocalPlayer.GetInventory().GetEmptySlots() > 0) Give(host.LocalPlayer, "Club", 1);
            Local(host, Op("tradeCancel", View().session.id, View().session.revision));
            Assert.Equal(("cancelled", "Trade cancelled."), (View().session.state, View().session.reason));
            Thread.Sleep(1100); // the trade tick tries to return the wood: no room
            host.Frames(12);
            var parcel = Ledger(host).parcels.Single(x => x.owner == "host:1001");
            Assert.Equal((false, "", 0), (parcel.delivered, parcel.transfer, Count(host.LocalPlayer, "Wood")));
            host.LocalPlayer.GetInventory().RemoveItem(host.LocalPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Club"));
            Local(host, Op("tradeRecover", parcel.id));
            Assert.Equal(10, Count(host.LocalPlayer, "Wood"));
            Assert.True(Ledger(host).parcels.Single(x => x.owner == "host:1001").delivered);
            Assert.Empty(host.Errors);
        }

        // A player deposits currency items into the wallet and withdraws some again.
        [Fact]
        public void PlayerDepositsCoinsToTheWalletAndWithdrawsThem()
        {
            using var host = Start();
            host.Plugin.EconomyEnabled.Value = true;
            host.Plugin.EconomyItemPrefab.Value = "Coins";
            var coins = Give(host.LocalPlayer, "Coins", 50);
            Local(host, Op("economyBrowse"));
            Local(host, Op("economyDeposit", json: Capture(coins, 30)));
            Assert.Equal((20, 3000L), (Count(host.LocalPlayer, "Coins"), Balance(host, "host:1001")));
            Local(host, new Packet { op = "economyWithdraw", number = 12, token = Id.New() });
            Assert.Equal((32, 1800L), (Count(host.LocalPlayer, "Coins"), Balance(host, "host:1001")));
            Assert.Empty(host.Errors);
        }

        // Admin changes the economy settings, adjusts a wallet, runs PayDay and TaxMan.
        [Fact]
        public void AdminSetsUpTheEconomyAdjustsAWalletAndRunsPaydayAndTax()
        {
            using var host = Start();
            var bob = Join(host);
            From(host, bob, Op("economyBrowse"));
            var settings = new EconomySettings { enabled = true, label = "Gold", paydayAmount = "10", taxPercent = "50" };
            Local(host, Op("economySettings", json: Transport.Json(settings)));
            Assert.Equal((true, "Gold", "10.00"), (host.Plugin.EconomyEnabled.Value, host.Plugin.EconomyLabel.Value, host.Plugin.EconomyPaydayAmount.Value));
            Local(host, Op("economyAdjust", a: BobId, text: "20"));
            Assert.Equal(2000L, Balance(host, BobId));
            Assert.Equal(2000L, Transport.Parse<EconomyView>(bob.Last("economyView").json).balanceMinor);
            Local(host, Op("economyPayday"));
            Assert.Equal((1000L, 3000L), (Balance(host, "host:1001"), Balance(host, BobId)));
            Local(host, Op("economyTax"));
            Assert.Equal((500L, 1500L), (Balance(host, "host:1001"), Balance(host, BobId)));
            Assert.Empty(host.Errors);
        }

        /// <summary>The vendor ledger as the server saved it.</summary>
        static VendorShop Shop(Host host)
            => Transport.Parse<VendorState>(System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "VariantWeaver", "vendors-world-424242.json"))).shops.Single();

        /// <summary>The host uses a Vendor Deed and confirms the spot, as the placement mode sends it (the click itself needs
        /// a camera ray against world geometry, which the stand-ins don't have).</summary>
        static VendorShop PlaceVendor(Host host)
        {
            var deed = Give(host.LocalPlayer, "VW_VendorDeed", 1);
            host.LocalPlayer.UseItem(null, deed, false);
            Assert.StartsWith("Place your vendor.", host.Plugin.Status);
            Local(host, new Packet { op = "vendorPlace", json = Capture(deed, 1), position = new Vec(4, 32, 0), value = 90, token = Id.New() });
            return Shop(host);
        }

        /// <summary>A lot for sale as the vendor's stock page sends it.</summary>
        static string Listing(ItemDrop.ItemData item, int amount, int price)
            => Transport.Json(new VendorListing { item = Transport.Parse<VendorItem>(Capture(item, amount)), paymentPrefab = "Coins", paymentAmount = price });
        static Packet Vendor(string op, VendorShop shop, string b = "", string json = "") => Op(op, shop.id, shop.revision, json, b: b);

        // A player places a vendor with a Vendor Deed: the deed is used up and the vendor stands in the world.
        [Fact]
        public void PlayerPlacesAVendorWithADeed()
        {
            using var host = Start();
            var shop = PlaceVendor(host);
            Assert.Equal(("host:1001", true, 4f, 90f), (shop.owner, shop.placed, shop.npc.position.x, shop.npc.yaw));
            Assert.Equal(0, Count(host.LocalPlayer, "VW_VendorDeed"));
            Assert.NotNull(ZDOMan.instance.GetZDO(new ZDOID(shop.npc.zdoUser, shop.npc.zdoId)));
            Assert.Empty(host.Errors);
        }

        // The owner stocks a lot, takes it back, restyles, packs and places the packed vendor again.
        [Fact]
        public void OwnerStocksRestylesPacksAndReplacesAVendor()
        {
            using var host = Start();
            var shop = PlaceVendor(host);
            var wood = Give(host.LocalPlayer, "Wood", 20);
            Local(host, Vendor("vendorDeposit", shop, json: Listing(wood, 10, 5)));
            shop = Shop(host);
            Assert.Equal((10, "Wood", 10, 5), (Count(host.LocalPlayer, "Wood"), shop.listings.Single().item.prefab, shop.listings[0].item.amount, shop.listings[0].paymentAmount));
            Local(host, Vendor("vendorWithdraw", shop, shop.listings[0].id));
            shop = Shop(host);
            Assert.Equal((20, 0), (Count(host.LocalPlayer, "Wood"), shop.listings.Count));
            Local(host, Vendor("vendorAppearance", shop, json: Transport.Json(new Npc { name = "Wood & Co", title = "Fine timber" })));
            shop = Shop(host);
            Assert.Equal(("Wood & Co", "Fine timber"), (shop.npc.name, shop.npc.title));
            Local(host, Vendor("vendorPack", shop));
            Assert.False(Shop(host).placed);
            Local(host, new Packet { op = "vendorPlace", id = shop.id, number = (int)Shop(host).revision, position = new Vec(0, 32, 6), token = Id.New() });
            shop = Shop(host);
            Assert.Equal((true, 6f), (shop.placed, shop.npc.position.z));
            Assert.Empty(host.Errors);
        }

        /// <summary>Bob's client applies a vendor transfer to his inventory and answers with its receipt (VendorClient does this in his game).</summary>
        static VendorTransfer Apply(Host host, Remote bob, params VendorItem[] removed)
        {
            var transfer = Transport.Parse<VendorTransfer>(bob.Last("vendorTransfer").json);
            var receipt = new VendorResult { id = transfer.id, success = true, removed = removed.ToList() };
            From(host, bob, new Packet { op = "vendorResult", id = transfer.id, json = Transport.Json(receipt) });
            return transfer;
        }

        // A player opens a vendor, buys its lot and pays; the owner collects the earnings.
        [Fact]
        public void PlayerBuysFromAVendorAndTheOwnerCollectsThePayment()
        {
            using var host = Start();
            var bob = Join(host);
            var shop = PlaceVendor(host);
            Local(host, Vendor("vendorDeposit", shop, json: Listing(Give(host.LocalPlayer, "Wood", 10), 10, 5)));
            Give(host.LocalPlayer, "Coins", 7);
            From(host, bob, Op("vendorOpen", shop.id));
            var seen = Transport.Parse<VendorShop>(bob.Last("vendorView").json);
            Assert.Equal(("buyer", "", 1), (bob.Last("vendorView").a, seen.owner, seen.listings.Count));
            From(host, bob, Vendor("vendorBuy", seen, seen.listings[0].id));
            var purchase = Apply(host, bob, new VendorItem { prefab = "Coins", amount = 5 });
            Assert.Equal(("purchase", "Wood", 10), (purchase.operation, purchase.additions.Single().prefab, purchase.additions[0].amount));
            Assert.Equal("Trade saved.", bob.Last("vendorStatus").text);
            shop = Shop(host);
            Assert.Equal((0, "Coins", 5), (shop.listings.Count, shop.earnings.Single().prefab, shop.earnings[0].amount));
            Local(host, Vendor("vendorEarnings", shop, "all"));
            Assert.Equal((12, 0), (Count(host.LocalPlayer, "Coins"), Shop(host).earnings.Count));
            Assert.Empty(host.Errors);
        }

        // Admin removes a player's vendor; it leaves the world, takes no more sales, and its owner can still recover the stock.
        [Fact]
        public void AdminRemovesAPlayersVendor()
        {
            using var host = Start();
            var bob = Join(host);
            var deed = new VendorItem { prefab = "VW_VendorDeed", amount = 1 };
            From(host, bob, new Packet { op = "vendorPlace", json = Transport.Json(deed), position = new Vec(3, 32, 0), token = Id.New() });
            Apply(host, bob, deed);
            var shop = Shop(host);
            From(host, bob, Vendor("vendorDeposit", shop, json: Transport.Json(new VendorListing { item = new VendorItem { prefab = "Club" }, paymentAmount = 3 })));
            Apply(host, bob, new VendorItem { prefab = "Club" });
            shop = Shop(host);
            Assert.Equal((BobId, 1), (shop.owner, shop.listings.Count));
            Local(host, new Packet { op = "vendorRemove", id = shop.id, number = (int)shop.revision, value = shop.revision, token = Id.New() });
            shop = Shop(host);
            Assert.Equal((true, false, "host:1001"), (shop.removed, shop.placed, shop.removedBy));
            Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(shop.npc.zdoUser, shop.npc.zdoId)));
            From(host, bob, new Packet { op = "vendorBrowse", token = Id.New() });
            Assert.True(Transport.Parse<List<VendorShop>>(bob.Last("vendorList").json).Single().removed);
            From(host, bob, Vendor("vendorWithdraw", shop, shop.listings[0].id));
            From(host, bob, Op("vendorResume")); // a client that lost the transfer asks for it again
            var withdrawal = bob.Last("vendorTransfer").id;
            Assert.Equal(2, bob.Inbox.Count(x => x.op == "vendorTransfer" && x.id == withdrawal));
            Assert.Equal("Club", Apply(host, bob).additions.Single().prefab);
            Assert.Empty(Shop(host).listings);
            Assert.Empty(host.Errors);
        }

        // Refusals: /sethome needs an owned ward (the default), only the leader edits a clan, a stale clan view is refused,
        // players can't manage ranks.
        [Fact]
        public void CommunityRefusesHomesOutsideAWardAndEditsByOthers()
        {
            using var host = Start();
            var bob = Join(host);
            Pace(host);
            host.Plugin.UI.HandleSocialCommand("/sethome Base");
            host.Frames(2);
            Assert.Equal(("Set your home inside an active ward owned by you or bound to your guild.", 0), (host.Plugin.Status, World(host).homes.Count));
            Local(host, Social("clanCreate", text: "Wolves"));
            var clan = World(host).clans.Single();
            From(host, bob, Social("clanDisband", clan.id, number: clan.revision));
            Assert.Equal("Only the clan leader or a server admin can do that.", bob.Last("socialStatus").text);
            Local(host, Social("clanInvite", clan.id, BobId, number: clan.revision));
            From(host, bob, Social("clanJoin", clan.id));
            Local(host, Social("clanKick", clan.id, BobId, number: clan.revision - 1));
            Assert.Contains(BobId, clan.members);
            From(host, bob, Social("rankCreate", text: "Boss"));
            Assert.Equal(("Only a server admin can do that.", true), (bob.Last("socialStatus").text, bob.Last("socialStatus").flag));
            Assert.Single(World(host).clans);
            Assert.DoesNotContain(World(host).roles, r => r.name == "Boss");
        }

        // Refusals: joining from outside the zone, starting without public start, a player running admin steps, deleting a running event.
        [Fact]
        public void CustomEventRefusesOutsidersPlayerStartsAndDeletingWhileRunning()
        {
            using var host = Start();
            var bob = Join(host, at: new Vector3(50f, 32f, 0f));
            var race = SaveEvent(host, e => { });
            From(host, bob, new Packet { op = "customEventJoin", id = race.id });
            Assert.Equal(("Join with a living character inside the event zone.", null), (bob.Last("status").text, EventView(bob)));
            bob.P.Player.transform.position = new Vector3(2f, 32f, 0f);
            From(host, bob, new Packet { op = "customEventJoin", id = race.id });
            From(host, bob, new Packet { op = "customEventStart", id = race.id });
            Assert.Equal(("Lobby", false, "An admin or a joined player starts this event."), (EventView(bob).state, EventView(bob).canStart, EventView(bob).startHint));
            Pace(host);
            host.Plugin.UI.Send(new Packet { op = "customEventStart", id = race.id });
            From(host, bob, new Packet { op = "customEventStop", id = race.id });
            Pace(host);
            host.Plugin.UI.Send(new Packet { op = "customEventDelete", id = race.id });
            Assert.Equal("Stop this event before deleting it.", host.Plugin.Status);
            Assert.Equal("Active", EventView(bob).state);
            Assert.Single(World(host).customEvents);
        }

        // Refusals: a wallet offer above the available balance, a player adjusting wallets, a buyer out of reach, buying from a packed vendor.
        [Fact]
        public void TradeAndVendorRefuseOverdraftsOutsidersAndPackedVendors()
        {
            using var host = Start();
            host.Plugin.EconomyEnabled.Value = true;
            var bob = Join(host);
            From(host, bob, Op("economyAdjust", a: "host:1001", text: "100"));
            Assert.Equal("Only an admin can adjust a wallet.", bob.Last("economyStatus").text);
            Local(host, new Packet { op = "tradeInvite", peer = bob.Peer, token = Id.New() });
            var session = Transport.Parse<TradeView>(bob.Last("tradeView").json).session;
            From(host, bob, Op("tradeAccept", session.id, session.revision));
            From(host, bob, Op("tradeWallet", session.id, session.revision + 1, text: "5"));
            Assert.Equal("Your available wallet balance is too low.", bob.Last("tradeStatus").text);
            var shop = PlaceVendor(host);
            Local(host, Vendor("vendorDeposit", shop, json: Listing(Give(host.LocalPlayer, "Wood", 10), 10, 5)));
            shop = Shop(host);
            bob.P.Player.transform.position = new Vector3(30f, 32f, 0f);
            From(host, bob, Vendor("vendorBuy", shop, shop.listings[0].id));
            Assert.Equal("Move closer to this vendor to trade.", bob.Last("vendorStatus").text);
            bob.P.Player.transform.position = new Vector3(2f, 32f, 0f);
            Local(host, Vendor("vendorPack", shop));
            From(host, bob, Vendor("vendorBuy", Shop(host), shop.listings[0].id));
            Assert.Equal("Move closer to this vendor to trade.", bob.Last("vendorStatus").text);
            Assert.Single(Shop(host).listings);
        }
    }
}
