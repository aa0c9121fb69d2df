/*
 * Exercises the core rule types directly, without a running game. A fake host drives the graph
 * engine, and small node chains feed the graph and package validators. Fresh ledgers check trade
 * and vendor settlement, including reserved funds, revisions and payment amounts. Prop hunt and
 * custom event rounds are advanced by passing explicit timestamps rather than waiting in real
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;
using Xunit;

namespace VariantWeaver.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// Fake host with a fixed clock at 100 that records every trace and effect. It grants no
        /// roles and has a persist step that does nothing.
        /// </summary>
        sealed class Host : IGraphHost
        {
            public double Now { get; set; } = 100;
            public WorldData World { get; } = new WorldData();
            public List<string> Traces = new List<string>();
            public List<Node> Effects = new List<Node>();
            /// <summary>
            /// Each trace is recorded as "kind:result", with an empty kind when no node is given.
            /// </summary>
            public void Trace(Run run, Node node, string result) => Traces.Add((node?.kind ?? "") + ":" + result);
            public void Effect(Run run, Node node) => Effects.Add(node);
            public bool HasRole(string player, string role) => false;
            public void Persist() { }
        }

        /// <summary>
        /// Links the nodes in argument order and starts the published graph at the first node. For
        /// nodes A, B and C, A.next is B.id, B.next is C.id and C.next is "". At least one node is
        /// required, because nodes[0] is read unconditionally.
        /// </summary>
        static Graph Chain(params Node[] nodes)
        {
            var graph = new Graph { published = true };
            for (int i = 0; i < nodes.Length; i++) { nodes[i].next = i + 1 < nodes.Length ? nodes[i + 1].id : ""; graph.nodes.Add(nodes[i]); }
            graph.entry = nodes[0].id;
            return graph;
        }

        [Fact]
        public void GraphEngineRunsAGraphThroughAnEffectToItsEnd()
        {
            var host = new Host();
            var message = new Node { kind = "Message", text = "Hello" };
            var graph = Chain(new Node { kind = "Start" }, new Node { kind = "SetVariable", key = "greeted", text = "yes" }, message, new Node { kind = "End" });
            host.World.graphs.Add(graph);
            var engine = new GraphEngine(host);
            var run = engine.Start(graph.id, "player1", 7, "test", default);
            // A single tick runs Start and SetVariable, then reaches Message, which is emitted as
            // an effect and leaves the run waiting.
            engine.Tick();
            // Variables are stored under the player and key joined by a colon.
            Assert.Equal("yes", host.World.variables["player1:greeted"]);
            Assert.Equal(message.id, Assert.Single(host.Effects).id);
            Assert.False(run.done);
            // Completing the run with the same value 7 given to Start lets the next tick carry it
            // on to End.
            engine.Complete(run.id, 7, true);
            engine.Tick();
            Assert.True(run.done);
            Assert.False(run.failed);
            // Starting a graph id that is not in the world throws.
            Assert.Throws<InvalidOperationException>(() => engine.Start("missing", "player1", 7, "test", default));
        }

        [Fact]
        public void NodesValidationReportsABrokenConnection()
        {
            var start = new Node { kind = "Start" };
            var graph = Chain(start, new Node { kind = "End" });
            Assert.Empty(Nodes.Validate(graph));
            // Pointing next at an id that no node has breaks the chain.
            start.next = "nowhere";
            Assert.Contains(Nodes.Validate(graph), issue => issue.Contains("missing node"));
            // A null graph yields exactly one issue instead of throwing.
            Assert.Equal(new[] { "Missing graph." }, Nodes.Validate(null));
        }

        /// <summary>
        /// Each test gets its own ledger, so balances never leak between tests.
        /// </summary>
        static TradeLedger Ledger() => new TradeLedger(new TradeState { world = "w" });

        [Fact]
        public void TradeSettlesWalletPaymentsWhenBothConfirm()
        {
            var ledger = Ledger();
            ledger.Adjust("a", 100);
            ledger.Adjust("b", 50);
            var session = ledger.Invite(Id.New(), new TradeParty { identity = "a", name = "A", character = 1 }, new TradeParty { identity = "b", name = "B", character = 2 }, 1000);
            ledger.Accept("b", session.id, session.revision);
            // Offering 30 reserves it: Available drops from 100 to 70, while the balance itself
            // changes only at settlement.
            ledger.SetWallet("a", session.id, session.revision, 30);
            Assert.Equal(70, ledger.Available("a"));
            // The first confirmation returns false; the second one settles the session.
            Assert.False(ledger.Confirm("a", session.id, session.revision));
            Assert.True(ledger.Confirm("b", session.id, session.revision));
            Assert.Equal("settled", session.state);
            // After settlement, a has 100 − 30 = 70 and b has 50 + 30 = 80.
            Assert.Equal(70, ledger.Account("a").balanceMinor);
            Assert.Equal(80, ledger.Account("b").balanceMinor);
        }

        [Fact]
        public void TradeRefusesOverspendingStaleRevisionsAndEmptyTrades()
        {
            var ledger = Ledger();
            ledger.Adjust("a", 10);
            // A party cannot trade with their own identity.
            Assert.Throws<InvalidOperationException>(() => ledger.Invite(Id.New(), new TradeParty { identity = "a", character = 1 }, new TradeParty { identity = "a", character = 2 }, 1000));
            var session = ledger.Invite(Id.New(), new TradeParty { identity = "a", character = 1 }, new TradeParty { identity = "b", character = 2 }, 1000);
            // A party who is already in an open session cannot be invited again.
            Assert.Throws<InvalidOperationException>(() => ledger.Invite(Id.New(), new TradeParty { identity = "a", character = 1 }, new TradeParty { identity = "c", character = 3 }, 1000));
            ledger.Accept("b", session.id, session.revision);
            // An offer of 11 exceeds a's balance of 10.
            Assert.Throws<InvalidOperationException>(() => ledger.SetWallet("a", session.id, session.revision, 11));
            long stale = session.revision;
            // Confirming raises the revision, so the revision saved just before it is now stale.
            ledger.Confirm("a", session.id, session.revision);
            Assert.Throws<InvalidOperationException>(() => ledger.Confirm("b", session.id, stale));
            // Even with the current revision, confirmation fails because neither side has offered
            // anything.
            Assert.Throws<InvalidOperationException>(() => ledger.Confirm("b", session.id, session.revision));
            // Refused steps leave the balance untouched.
            Assert.Equal(10, ledger.Account("a").balanceMinor);
        }

        [Fact]
        public void VendorPurchaseMovesPaymentIntoEarnings()
        {
            var ledger = new VendorLedger(new VendorState { world = "w" });
            var shop = ledger.CreateShop("owner", "Owner", new Npc());
            var stock = ledger.ReserveStock("owner", shop.id, shop.revision, Id.New(), new VendorItem { prefab = "Wood", amount = 5, gridX = 0, gridY = 0 }, "Coins", 50);
            // The owner acknowledges handing over the reserved wood, which turns the reservation
            // into a listing priced at 50 Coins.
            ledger.Acknowledge("owner", stock.id, true, new List<VendorItem> { new VendorItem { prefab = "Wood", amount = 5, gridX = 0, gridY = 0 } });
            var listing = Assert.Single(shop.listings);
            var purchase = ledger.ReservePurchase("buyer", shop.id, shop.revision, Id.New(), listing.id);
            // Coins totalling 49 fall short of the price of 50, so this acknowledgement is
            // refused.
            Assert.Throws<InvalidOperationException>(() => ledger.Acknowledge("buyer", purchase.id, true, new List<VendorItem> { new VendorItem { prefab = "Coins", amount = 49 } }));
            // Payment may be split across stacks: 30 + 20 = 50 meets the price.
            ledger.Acknowledge("buyer", purchase.id, true, new List<VendorItem> { new VendorItem { prefab = "Coins", amount = 30 }, new VendorItem { prefab = "Coins", amount = 20 } });
            Assert.Equal("committed", purchase.state);
            Assert.Empty(shop.listings);
            Assert.Equal(50, shop.earnings.Sum(item => item.amount));
        }

        [Fact]
        public void PropHuntRoundAdvancesFromCountdownToAWinner()
        {
            var settings = new PropHuntEvent { seekers = 1, minimumPlayers = 2, hideSeconds = 30, huntSeconds = 60, readySeconds = 5 };
            var round = new PropHuntRound();
            Assert.True(round.Join("s", "S", 1, 20));
            // With only one member, below minimumPlayers of 2, the round refuses to start.
            Assert.Throws<InvalidOperationException>(() => round.Start(settings, 0, new Random(1)));
            Assert.True(round.Join("h", "H", 2, 20));
            // Joining twice with the same player returns false.
            Assert.False(round.Join("h", "H", 2, 20));
            // The seeded Random fixes the seeker choice, and the test looks up the roles
            // afterwards rather than assuming them.
            round.Start(settings, 0, new Random(1));
            Assert.Equal("Countdown", round.phase);
            // Tick returns an empty string when nothing changes. At t=1 the 5-second countdown is
            // still running.
            Assert.Equal("", round.Tick(settings, 1));
            round.Tick(settings, 5);
            Assert.Equal("Hiding", round.phase);
            // At 35, which is 5 seconds of countdown plus 30 of hiding, Tick reports the move to
            // Hunting.
            Assert.Equal("Hunting", round.Tick(settings, 35));
            var seeker = round.members.Single(member => member.seeker).player;
            var hider = round.members.Single(member => !member.seeker).player;
            // A hider cannot tag a seeker.
            Assert.False(round.Tag(hider, seeker));
            Assert.True(round.Tag(seeker, hider));
            // With the only hider tagged, the next tick ends the round and names Seekers as the
            // winner.
            Assert.Equal("Seekers", round.Tick(settings, 36));
            Assert.Equal("Finished", round.phase);
        }

        [Fact]
        public void CustomEventRulesAndRoundPhases()
        {
            var world = new WorldData();
            var zone = new Zone();
            world.zones.Add(zone);
            var settings = new CustomEventDefinition { zone = zone.id, readySeconds = 5 };
            settings.phases.Add(new CustomEventPhase { seconds = 30 });
            // An existing zone and one phase pass the check, which returns an empty string.
            Assert.Equal("", CustomEventRules.Check(settings, world));
            settings.winGraph = "unpublished";
            // The win hook names a graph that is not published in the world, so it is rejected.
            Assert.Equal("Event hooks need published graphs.", CustomEventRules.Check(settings, world));
            settings.winGraph = "";
            settings.lateJoin = "Open";
            // An "Open" late join is rejected with these settings, while "Spectate" is accepted
            // below.
            Assert.NotEqual("", CustomEventRules.Check(settings, world));
            settings.lateJoin = "Spectate";
            var round = new CustomEventRound { eventId = settings.id };
            Assert.True(round.Join("a", "A", 1, 2, false));
            round.Start(settings, 0);
            Assert.Equal("Countdown", round.state);
            // Joining after Start, with "Spectate" set, adds the player only as a spectator.
            Assert.True(round.Join("b", "B", 2, 2, true));
            Assert.True(round.members.Single(member => member.player == "b").spectator);
            // Advancing at 5 ends the 5-second countdown, and Advance returns true when the state
            // changes.
            Assert.True(round.Advance(settings, 5));
            Assert.Equal((EventStates.Active, 0, 65.0), (round.state, round.phase, round.deadline));
            round.Advance(settings, 65);
            round.Advance(settings, 95);
            Assert.Equal(EventStates.Results, round.state);
            // Once in Results, advancing changes nothing and returns false.
            Assert.False(round.Advance(settings, 100));
        }

        [Fact]
        public void ContentPackageValidationRefusesDuplicateIds()
        {
            var package = new ContentPackage();
            var graph = Chain(new Node { kind = "Start" }, new Node { kind = "End" });
            package.graphs.Add(graph);
            // A package with unique ids passes validation without throwing.
            ContentPackages.Validate(package);
            package.graphs.Add(graph);
            // Adding the same graph twice duplicates its ids, and validation throws
            // InvalidDataException.
            Assert.Throws<System.IO.InvalidDataException>(() => ContentPackages.Validate(package));
        }
    }
}
