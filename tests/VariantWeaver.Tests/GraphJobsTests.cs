/*
 * Drives a hosted game instance end to end to check what graphs do. A graph is saved, published,
 * bound or run through one of three routes: the admin menu (Send), the plugin's network client
 * (Request), or a packet the server receives from a simulated remote player (Receive). The test
 * then pumps frames until the server world, the client view or a remote inbox shows the effect.
 * Each test starts its own host. Every route sleeps 80 ms first so that consecutive requests stay
 * outside the server's per-peer rate limit. Join returns only after the new player has been sent a
 * snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using VariantWeaver.Core;
using Xunit;

namespace VariantWeaver.Tests
{
    // Graphs and events.
    [Collection("host")]
    public class GraphJobsTests
    {
        // ---- helpers -------------------------------------------------------------------------

        static GameHost.Host Start(string dir = null)
        {
            // The directory is passed straight through. The persistence test reuses one directory
            // for two hosts in turn, and a counter written by the first host is read back by the
            // second.
            var host = GameHost.Host.Start(dir, _ => { });
            // Three frames are run before the host is handed to the test.
            host.Frames(3);
            return host;
        }

        /// <summary>
        /// This is the server's world. Tests check host.Plugin.View.world separately when they need
        /// to show that the client's copy followed.
        /// </summary>
        static WorldData World(GameHost.Host host) => host.Plugin.Server.World;

        // The menu's own send (AdminUI.Send adds the world revision). The server's per-peer rate
        // limit is 75 ms of wall time, so requests are spaced a little.
        static void Send(GameHost.Host host, Packet m) { Thread.Sleep(80); host.Plugin.UI.Send(m); }
        /// <summary>
        /// This goes through the network client rather than the menu, so the packet keeps whatever
        /// revision the caller put in value. The stale-edit check relies on this to send revision -
        /// 1.
        /// </summary>
        static void Request(GameHost.Host host, Packet m) { Thread.Sleep(80); host.Plugin.Net.Request(m); }
        /// <summary>
        /// The server sees the packet as coming from the remote player's peer, so rights are
        /// checked against that player and not the local admin.
        /// </summary>
        static void Receive(GameHost.Host host, GameHost.Host.RemotePlayer who, Packet m) { Thread.Sleep(80); host.Plugin.Server.Receive(who.Peer, m); }

        /// <summary>
        /// Unset fields default to an empty key, text and reference, number 1 and scope "Player".
        /// The scope decides the variable's prefix: SetVariable "joined" run for Bob is stored as
        /// "Steam_2002:joined", while scope "Global" gives "global:boots".
        /// </summary>
        static Node N(string kind, string key = "", string text = "", string reference = "", double number = 1, string scope = "Player")
            => new Node { kind = kind, key = key, text = text, reference = reference, number = number, scope = scope };

        // A graph whose nodes run one after the other from the first.
        static Graph Chain(string name, string trigger, params Node[] nodes)
        {
            var g = new Graph { name = name, trigger = trigger };
            g.nodes.AddRange(nodes);
            // Links each node to the one after it; the last node's next is left as it was. For
            // nodes A, B, C this sets A.next = B.id and B.next = C.id.
            for (int i = 0; i + 1 < nodes.Length; i++) nodes[i].next = nodes[i + 1].id;
            // Execution starts at the first node. Passing no nodes throws here, because nodes[0]
            // does not exist.
            g.entry = nodes[0].id;
            return g;
        }

        /// <summary>
        /// a, b and text optionally bind the graph while publishing it. For example, ("Zone",
        /// zone.id, "enter") makes it the zone's enter graph and ("Npc", id) ties it to an NPC.
        /// With all three empty the graph is published unbound.
        /// </summary>
        static void Publish(GameHost.Host host, Graph g, string a = "", string b = "", string text = "")
            => Send(host, new Packet { op = "publishGraph", json = Transport.Json(g, false), a = a, b = b, text = text });

        /// <summary>
        /// Returns null when the key is unset, so waits can poll for "!= null". Keys are
        /// "host:1001:…" for the local player, "Steam_&lt;id&gt;:…" for a remote one and "global:…"
        /// for global scope.
        /// </summary>
        static string Var(GameHost.Host host, string key) => World(host).variables.TryGetValue(key, out var v) ? v : null;

        // A remote player whose client end records every packet the server sends it.
        sealed class Remote { public GameHost.Host.RemotePlayer P; public List<Packet> Inbox = new List<Packet>(); }

        static Remote Join(GameHost.Host host, string name, long id, bool admin = false)
        {
            var r = new Remote { P = host.AddRemotePlayer(name, id) };
            // The admin entry uses the same "Steam_" + id form that prefixes this player's
            // variables.
            if (admin) ZNet.instance.m_adminList.Add("Steam_" + id);
            // Every packet the server sends this peer is appended to Inbox, which the assertions
            // later search by op.
            RemoteInbox.Listen(r.P, r.Inbox.Add);
            // One frame passes before hello is sent.
            host.Frames(1);
            Receive(host, r.P, new Packet { op = "hello", number = 9 });
            // This returns once a snapshot has reached the inbox. Because Until does not assert,
            // it also returns after its frame limit if no snapshot ever arrives, and the test then
            // fails later.
            Until(host, () => r.Inbox.Any(m => m.op == "snapshot"), r);
            return r;
        }

        static void Pump(GameHost.Host host, Remote r, int frames)
        {
            // The remote client is updated after each host frame so that packets the server sent
            // reach Inbox. With r null only the host advances.
            for (int i = 0; i < frames; i++) { host.Frame(); r?.P.Client.Update(); }
        }

        // Runs frames (the server ticks every 0.25 s of frame time) until done() holds, at most 20 s of frames.
        static void Until(GameHost.Host host, System.Func<bool> done, Remote r = null)
        {
            // done() is checked before every frame, so a condition that already holds costs no
            // frames. If it never holds, the loop simply ends after 600 frames without failing.
            for (int i = 0; i < 600 && !done(); i++) Pump(host, r, 1);
        }

        // ---- one test per job ----------------------------------------------------------------

        [Fact]
        public void AdminSavesPublishesToAZoneRepublishesLaysOutAndDeletesGraphs()
        {
            // Saving puts the graph only in drafts. Publishing then creates the live copy, and
            // publishing again raises its revision and keeps the older one in history.
            using var host = Start();
            var zone = new Zone { name = "Gate", position = new Vec(50, 32, 50) };
            Send(host, new Packet { op = "saveZone", json = Transport.Json(zone, false) });
            var g = Chain("Gate greeting", "ZoneEnter", N("SetVariable", "greeted", "yes"));
            Send(host, new Packet { op = "saveGraph", json = Transport.Json(g, false) });
            Assert.Contains(World(host).drafts, d => d.id == g.id && d.name == "Gate greeting");
            Assert.DoesNotContain(World(host).graphs, x => x.id == g.id);

            // Publishes and binds in one request: the zone's enter field becomes the graph id.
            Publish(host, g, "Zone", zone.id, "enter");
            Assert.Equal(g.id, World(host).zones.Single(z => z.id == zone.id).enter);
            g.name = "Gate welcome";
            // Republished without binding arguments after a rename. The live copy moves to
            // revision 2, and history keeps revision 1 under its old name.
            Publish(host, g);
            var live = Assert.Single(World(host).graphs, x => x.id == g.id);
            Assert.True(live.published);
            Assert.Equal((2, "Gate welcome"), (live.revision, live.name));
            Assert.Contains(World(host).history, x => x.id == g.id && x.revision == 1 && x.name == "Gate greeting");
            Assert.Contains(host.Plugin.View.world.graphs, x => x.id == g.id && x.revision == 2);

            var layout = new GraphLayout { nodes = { new NodePosition { id = g.entry, x = 420, y = 260, width = 320, height = 200 } } };
            // The layout applies to every copy with this id, so the assertion checks both the
            // draft and the published graph for x = 420.
            Request(host, new Packet { op = "graphLayout", id = g.id, json = Transport.Json(layout, false) });
            Assert.All(World(host).drafts.Concat(World(host).graphs).Where(x => x.id == g.id), x => Assert.Equal(420f, x.Find(g.entry).x));

            // Deleted from the menu with the inspector shown.
            var template = World(host).drafts.First(d => d.name == "Daily gift");
            // Each step is one host.Run; deletion needs the inspector section opened and then a
            // separate confirm click.
            foreach (var step in new[] { "key F8", "click WeaverEditor", "click Daily gift", "click Show inspector", "click ▸  Setup and links", "click Delete graph", "click Confirm: Delete graph" }) host.Run(step);
            host.Frames(2);
            // With the selected graph gone, the editor falls back to its empty-selection prompt.
            Assert.Contains(host.Screen(), l => l.StartsWith("Choose a graph or create one."));
            Assert.DoesNotContain(World(host).drafts, d => d.id == template.id);
            Assert.DoesNotContain(host.Plugin.View.world.drafts, d => d.id == template.id);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AdminLiveTestsAGraphOnAPlayerGetsTracesAndStopsIt()
        {
            using var host = Start();
            // The 600 delay holds the run on this node so it can be cancelled partway through.
            var wait = N("Delay", number: 600);
            var g = Chain("Slow test", "Manual", N("SetVariable", "step", "1"), wait, N("SetVariable", "step", "2"));
            Publish(host, g);
            var admin = Join(host, "Bob", 2002, admin: true);

            // Peer 0 runs the graph on the host's own player, which is why the variable is read
            // under "host:1001".
            Receive(host, admin.P, new Packet { op = "run", id = g.id, peer = 0 });
            Until(host, () => admin.Inbox.Any(m => m.op == "trace" && m.b == wait.id), admin);
            Assert.Equal("1", Var(host, "host:1001:step"));
            Assert.Contains(admin.Inbox, m => m.op == "trace" && m.a == g.id && m.b == wait.id);
            var view = Transport.Parse<Snapshot>(admin.Inbox.Last(m => m.op == "snapshot").json);
            // Each entry in the snapshot's runs list is a string whose text before the first '|'
            // is the run id used by cancel.
            string run = Assert.Single(view.runs).Split('|')[0].Trim();

            Receive(host, admin.P, new Packet { op = "cancel", id = run });
            Pump(host, admin, 10);
            // After cancel no run is left unfinished. The step stays "1" because the node after
            // the delay never ran.
            Assert.DoesNotContain(host.Plugin.Server.Engine.Runs, r => !r.done);
            Assert.Equal("1", Var(host, "host:1001:step"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AdminPreviewsADraftAsAPlayerWithoutChangingTheWorld()
        {
            using var host = Start();
            var speech = N("Dialogue", text: "Welcome to the preview.");
            speech.textSpeed = 0;
            var g = Chain("Preview me", "Interact", N("SetVariable", "seen", "yes"), speech);
            Send(host, new Packet { op = "saveGraph", json = Transport.Json(g, false) });
            host.Run("key F8");
            host.Run("click WeaverEditor");
            host.Run("click Preview me");
            host.Frames(3);
            host.Run("click Preview as player");
            Until(host, () => host.Screen().Any(l => l.Contains("Welcome to the preview.")));
            Assert.Contains("PLAYER PREVIEW · Simulated rewards and world actions · Esc returns to WeaverEditor", host.Screen().Select(l => l.Trim('|', ' ')));
            Assert.Contains("Welcome to the preview.", host.Screen());
            // The preview showed the dialogue that follows SetVariable, yet the server's variable
            // stays unset.
            Assert.Null(Var(host, "host:1001:seen"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void QuestBuilderFormBuildsAQuestGraphThatIsSavedAndPublishes()
        {
            using var host = Start();
            host.Run("key F8");
            host.Run("click WeaverEditor");
            host.Run("click Quest builder");
            GuiRecorder.Type("Wolf pelts", "Quest name"); host.Frame();
            GuiRecorder.Type("wolfpelts", "Quest key"); host.Frame();
            host.Run("click Add Item");
            // Opens the item picker for the objective just added; the next click chooses
            // "item_wood · Wood".
            GuiRecorder.Click("Select…", "Label"); host.Frame();
            host.Run("click item_wood · Wood");
            host.Run("click Create graph");
            host.Frames(2);
            host.Run("click Save draft");
            host.Frames(2);
            var draft = Assert.Single(World(host).drafts, d => d.name == "Wolf pelts");
            var give = Assert.Single(draft.nodes, n => n.kind == "GiveQuest");
            Assert.Equal("wolfpelts", give.key);
            // The objective refers to the item as "Wood", not by the item_wood token shown in the
            // picker.
            Assert.Equal("Wood", Assert.Single(give.questObjectives).reference);
            Assert.Empty(Nodes.Validate(draft));
            host.Run("click Publish");
            host.Run("click Publish revision");
            host.Frames(2);
            // The plugin status is the failure message, so a refused publish shows its reason.
            Assert.True(World(host).graphs.Any(x => x.id == draft.id), host.Plugin.Status);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void GraphsRunOnServerStartPlayerJoinAndPlayerLeave()
        {
            // A fresh temporary directory is shared by the two hosts below; the second starts on
            // what the first one saved.
            string dir = System.IO.Directory.CreateTempSubdirectory("graphjobs-").FullName;
            using (var host = Start(dir))
            {
                // Published after the first host has already started, so this ServerStart graph
                // does not run in that session; the null check further down shows that.
                Publish(host, Chain("Boot", "ServerStart", N("AddVariable", "boots", scope: "Global")));
                Publish(host, Chain("Hello", "PlayerJoin", N("SetVariable", "joined", "yes")));
                Publish(host, Chain("Bye", "PlayerLeave", N("SetVariable", "left", "yes")));
                var bob = Join(host, "Bob", 2002);
                Until(host, () => Var(host, "Steam_2002:joined") != null);
                Assert.Equal("yes", Var(host, "Steam_2002:joined"));
                // Disconnecting Bob's peer is what triggers the PlayerLeave graph.
                ZNet.instance.Disconnect(bob.P.NetPeer);
                Until(host, () => Var(host, "Steam_2002:left") != null);
                Assert.Equal("yes", Var(host, "Steam_2002:left"));
                Assert.Null(Var(host, "global:boots"));
                Assert.Empty(host.Errors);
            }
            using (var again = Start(dir))
            {
                // On restart from the same directory the saved ServerStart graph runs once: boots
                // goes from unset to "1".
                Until(again, () => Var(again, "global:boots") != null);
                Assert.Equal("1", Var(again, "global:boots"));
                Assert.Empty(again.Errors);
            }
        }

        [Fact]
        public void NpcTalkAndZoneEntryRunTheirGraphsAndClientEffectsReportBack()
        {
            using var host = Start();
            var gift = Chain("Wood gift", "Interact", N("GiveItem", reference: "Wood", number: 3), N("SetVariable", "gifted", "yes"));
            var entry = Chain("Camp", "ZoneEnter", N("SetVariable", "entered", "camp"));
            Publish(host, gift);
            Publish(host, entry);
            // The NPC's conversation graph is the gift graph. Its hair, chest and legs are set to
            // empty strings.
            var npc = new Npc { name = "Hilda", graph = gift.id, position = new Vec(2, 32, 0), hair = "", chest = "", legs = "" };
            Send(host, new Packet { op = "saveNpc", json = Transport.Json(npc, false) });
            host.Frames(5);
            // Exactly one active object carries WeaverNpc: the body spawned for Hilda.
            var body = GameObject.All().Where(x => x.activeInHierarchy).Select(x => x.GetComponent<WeaverNpc>()).Single(x => x);
            // Spacing before the interaction, the same 80 ms the request helpers use.
            Thread.Sleep(80);
            Assert.True(body.Interact(host.LocalPlayer, false, false));
            Until(host, () => Var(host, "host:1001:gifted") != null);
            // GiveItem with number 3 and reference "Wood" leaves three items counted under
            // "$item_wood".
            Assert.Equal(3, host.LocalPlayer.GetInventory().CountItems("$item_wood"));
            Assert.Equal("yes", Var(host, "host:1001:gifted"));

            // The enter graph is published but no zone uses it yet, so nothing has run.
            Assert.Null(Var(host, "host:1001:entered"));
            // The zone is saved with enter already set. That alone makes the enter graph run for
            // the local player, without moving him.
            Send(host, new Packet { op = "saveZone", json = Transport.Json(new Zone { name = "Camp", position = new Vec(0, 32, 0), enter = entry.id }, false) });
            Until(host, () => Var(host, "host:1001:entered") != null);
            Assert.Equal("camp", Var(host, "host:1001:entered"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ScheduleAnnouncesAndRunsItsGraphOnTheServerTick()
        {
            using var host = Start();
            var g = Chain("Hourly", "Manual", N("AddVariable", "ticks", scope: "Global"));
            Publish(host, g);
            var bob = Join(host, "Bob", 2002);
            // An interval of 30 is accepted here, while the rights test sees 10 refused.
            var notice = new Notice { text = "Market opens soon", graph = g.id, interval = 30 };
            Send(host, new Packet { op = "saveNotice", json = Transport.Json(notice, false) });
            Assert.Contains(World(host).notices, x => x.id == notice.id);
            Pump(host, bob, 10);
            // Ten frames pass without the announcement, because the notice is not yet due.
            Assert.DoesNotContain(bob.Inbox, m => m.op == "notice" && m.text == "Market opens soon");
            // Marks the notice as due so the next server tick fires it, instead of waiting out the
            // interval.
            Elapse(host, notice.id);
            // One tick both sends the notice to Bob and runs its graph, which raises the global
            // counter to "1".
            Until(host, () => Var(host, "global:ticks") != null && bob.Inbox.Any(m => m.op == "notice" && m.text == "Market opens soon"), bob);
            Assert.Contains(bob.Inbox, m => m.op == "notice" && m.text == "Market opens soon");
            Assert.Equal("1", Var(host, "global:ticks"));

            Send(host, new Packet { op = "deleteNotice", id = notice.id });
            Assert.Empty(World(host).notices);
            Assert.Empty(host.Errors);
        }

        // ---- rules and error paths ------------------------------------------------------------

        [Fact]
        public void GraphEditsThatAreLinkedStaleUnpublishableOrMisboundAreRefusedAndLeaveTheWorldAsItWas()
        {
            using var host = Start();
            var zone = new Zone { name = "Gate", position = new Vec(50, 32, 50) };
            Send(host, new Packet { op = "saveZone", json = Transport.Json(zone, false) });
            var linked = Chain("Linked", "ZoneEnter", N("SetVariable", "x", "1"));
            Publish(host, linked, "Zone", zone.id, "enter");

            // Deleting a graph still bound to a zone is refused, and the graph stays published.
            Send(host, new Packet { op = "deleteGraph", id = linked.id });
            Assert.StartsWith("Unlink this graph from NPCs, zones", host.Plugin.Status);
            Assert.Contains(World(host).graphs, x => x.id == linked.id);

            int revision = World(host).revision;
            linked.name = "Stale edit";
            // Sends a revision one behind the world's. The save is refused and the draft keeps the
            // name "Linked", which shows that publishing also stored a draft.
            Request(host, new Packet { op = "saveGraph", json = Transport.Json(linked, false), value = revision - 1 });
            Assert.Equal("Linked", World(host).drafts.Single(x => x.id == linked.id).name);

            var gift = Chain("Odd gift", "Manual", N("GiveItem", reference: "NoSuchItem"));
            // An unknown item reference can be saved as a draft but cannot be published.
            Send(host, new Packet { op = "saveGraph", json = Transport.Json(gift, false) });
            Assert.Contains(World(host).drafts, x => x.id == gift.id);
            Publish(host, gift);
            Assert.Contains("Item is not registered: NoSuchItem", host.Plugin.Status);
            Assert.DoesNotContain(World(host).graphs, x => x.id == gift.id);

            var misbound = Chain("Misbound", "Interact", N("SetVariable", "x", "1"));
            // Binding to an NPC id that does not exist is refused before anything is stored, in
            // either drafts or graphs.
            Publish(host, misbound, "Npc", "no-such-npc");
            Assert.Equal("Save the NPC before linking its conversation.", host.Plugin.Status);
            Assert.DoesNotContain(World(host).graphs, x => x.id == misbound.id);
            Assert.DoesNotContain(World(host).drafts, x => x.id == misbound.id);

            // A layout needs an existing draft with that id.
            Request(host, new Packet { op = "graphLayout", id = "never-saved", json = Transport.Json(new GraphLayout(), false) });
            Assert.Equal("Save a draft before saving its layout.", host.Plugin.Status);
        }

        [Fact]
        public void LiveTestsAndSchedulesNeedRightsAPublishedGraphAnOnlinePlayerARunSlotAndAValidInterval()
        {
            using var host = Start();
            var g = Chain("Draft only", "Manual", N("SetVariable", "x", "1"));
            Send(host, new Packet { op = "saveGraph", json = Transport.Json(g, false) });
            var bob = Join(host, "Bob", 2002);
            foreach (var op in new[] { "saveGraph", "run", "deleteGraph" })
                Receive(host, bob.P, new Packet { op = op, id = g.id, json = Transport.Json(g, false), value = World(host).revision, peer = bob.P.Peer });
            Pump(host, bob, 3);
            Assert.Equal(3, bob.Inbox.Count(m => m.op == "status" && m.flag && m.text.StartsWith("Permission required: graphs.")));
            Assert.Contains(World(host).drafts, x => x.id == g.id);

            // Only drafts exist so far, so run finds no published graph.
            Request(host, new Packet { op = "run", id = g.id, peer = 0 });
            Assert.Equal("No published graph is bound.", host.Plugin.Status);
            Publish(host, g);
            // Peer 4040 belongs to no online player.
            Request(host, new Packet { op = "run", id = g.id, peer = 4040 });
            Assert.Equal("Select an online test player.", host.Plugin.Status);
            // Of five runs requested, only four are created; the fifth gets the limit status.
            for (int i = 0; i < 5; i++) Request(host, new Packet { op = "run", id = g.id, peer = 0 });
            Assert.Equal("Graph execution limit reached.", host.Plugin.Status);
            Assert.Equal(4, host.Plugin.Server.Engine.Runs.Count);

            // An interval of 10 is refused as an invalid schedule.
            Send(host, new Packet { op = "saveNotice", json = Transport.Json(new Notice { text = "Too often", interval = 10 }, false) });
            Assert.StartsWith("Check the event's date, time and repeat settings", host.Plugin.Status);
            // A notice pointing at a graph id that is not published is refused, so neither notice
            // is stored.
            Send(host, new Packet { op = "saveNotice", json = Transport.Json(new Notice { text = "", graph = "unpublished", interval = 60 }, false) });
            Assert.Equal("Publish the scheduled graph first.", host.Plugin.Status);
            Assert.Empty(World(host).notices);
        }

        // The schedule's interval is at least 30 s of wall time; this stands in for the wait.
        static void Elapse(GameHost.Host host, string notice)
        {
            // Reaches the server's private noticeTimes map by reflection; GetField returns null if
            // no such field exists, and the next line then throws. Setting a notice's entry to 0
            // makes it due on the next tick.
            var field = typeof(Server).GetField("noticeTimes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            ((Dictionary<string, double>)field.GetValue(host.Plugin.Server))[notice] = 0;
        }
    }
}
