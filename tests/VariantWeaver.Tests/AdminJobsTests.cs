/*
 * Drives the plug-in's admin and recovery requests end to end. Each test starts a fresh host and
 * usually joins a second player whose inbox records what the server sends him. It sends requests
 * as him through the server's Receive, or as the local admin through Net.Request or the UI, then
 * checks world data, game objects and replies. Ask sleeps 160 ms first so the per-peer rate window
 * has passed, and only its remote form pumps frames afterwards. Work that spans frames, timed by
 * the server's wall clock, is awaited with Until. Dump turns Bob's inbox and the host's warnings
 * and errors into failure text.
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
    /// Recovery and admin tools. Where a job acts on another player, the admin is usually Bob (a remote
    /// server admin whose client end collects the replies) and the target is the host's own character, so the target's
    /// side runs through the plug-in's real client code (effects, inventory and skill captures, grave notices).
    /// </summary>
    [Collection("host")]
    public class AdminJobsTests
    {
        /// <summary>A second player: his client end of the connection collects what the server sends him.</summary>
        sealed class Remote
        {
            /// <summary>
            /// Handle from AddRemotePlayer; its Client is the player's end of the connection, which
            /// Last and Pump update so queued server packets reach Inbox.
            /// </summary>
            public GameHost.Host.RemotePlayer P;
            /// <summary>
            /// Filled by the RemoteInbox listener that Join attaches, in arrival order, so the
            /// newest packet of an op is the last match; tests clear it to isolate one reply.
            /// </summary>
            public readonly List<Packet> Inbox = new List<Packet>();
            public long Peer => P.Peer;
            /// <summary>
            /// Updates the client first so packets still queued are delivered, then returns the
            /// latest packet with that op, or null when none has come, which is why callers read it
            /// with ?.
            /// </summary>
            public Packet Last(string op) { P.Client.Update(); return Inbox.LastOrDefault(x => x.op == op); }
        }

        static GameHost.Host Start()
        {
            // Every test starts its own host and runs two frames before using it; the tests share
            // the xUnit host collection, so they run one after another.
            var host = GameHost.Host.Start(null, _ => { });
            host.Frames(2);
            return host;
        }

        /// <summary>Bob joins (hello) as Transport would deliver it; admin makes him a server admin.</summary>
        static Remote Join(GameHost.Host host, bool admin = false, string name = "Bob", long id = 2002)
        {
            // The player is added under the given id; tests refer to the default 2002 by the
            // identity Steam_2002.
            var r = new Remote { P = host.AddRemotePlayer(name, id) };
            // Admin rights are granted by identity string, built from the same id (2002 gives
            // Steam_2002), and added before the hello is sent.
            if (admin) ZNet.instance.m_adminList.Add("Steam_" + id);
            // The listener is attached before the hello, so replies to the hello itself, such as
            // the welcome notice checked in WelcomeRulesAndAnnouncements, land in Inbox.
            RemoteInbox.Listen(r.P, r.Inbox.Add);
            // Handed straight to the server as if Transport had received it; RolesAndPermissions
            // resends the same hello to get a fresh snapshot.
            host.Plugin.Server.Receive(r.Peer, new Packet { op = "hello", number = 9 });
            Pump(host, r);
            return r;
        }

        /// <summary>Frames until the server's queued replies reach the remote client.</summary>
        static void Pump(GameHost.Host host, Remote r = null, int frames = 4)
        {
            // Host frames run first so the server handles the request and queues replies; the
            // client update then passes them to the inbox. Four frames by default, ten in the
            // refusal test.
            host.Frames(frames);
            r?.P.Client.Update();
        }

        /// <summary>The local admin's request, as the menu sends it, once the per-peer rate windows (75–150 ms) have passed.</summary>
        static void Ask(GameHost.Host host, Packet p) { Thread.Sleep(160); host.Plugin.Net.Request(p); }

        /// <summary>A remote player's request, as Transport hands it to the server.</summary>
        static void Ask(GameHost.Host host, Remote r, Packet p) { Thread.Sleep(160); host.Plugin.Server.Receive(r.Peer, p); Pump(host, r); }

        /// <summary>
        /// Every inbox packet except the frequent snapshot and serverConfiguration ones, as op, a,
        /// text and json, followed by host log lines holding Warn or Error.
        /// </summary>
        static string Dump(GameHost.Host host, Remote r) => string.Join("\n", r.Inbox.Where(x => x.op != "snapshot" && x.op != "serverConfiguration").Select(x => x.op + " " + x.a + " " + x.text + " " + x.json).Concat(host.Log.Where(l => l.Contains("Warn") || l.Contains("Error"))));

        /// <summary>Frames (with real time passing, since the server's clock is wall time) until the condition holds.</summary>
        static bool Until(GameHost.Host host, Func<bool> done, Remote r = null, double seconds = 8)
        {
            // The deadline is wall time because frames alone do not move the server's clock; 8 s
            // unless the caller gives another.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Each round runs two frames, updates the client if one is given, checks the
            // condition, then sleeps 15 ms; a timeout returns false so the caller's Assert.True
            // prints its message.
            while (DateTime.UtcNow < end) { host.Frames(2); r?.P.Client.Update(); if (done()) return true; Thread.Sleep(15); }
            return false;
        }

        /// <summary>
        /// Spawns a prefab registered in ZNetScene at the point, unrotated.
        /// </summary>
        static GameObject Place(string prefab, Vector3 at) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        static GameObject Instance(ZDO zdo) => ZNetScene.instance.FindInstance(zdo).gameObject;
        /// <summary>
        /// Counts the ZDOs of the prefab that the iterative query returns from cursor 0; the build
        /// tests read it as live signs, e.g. 4 placed and 3 removed gives 1.
        /// </summary>
        static int Live(string prefab) { var list = new List<ZDO>(); int i = 0; ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref i); return list.Count; }

        /// <summary>
        /// The server's world data, read directly so assertions see the server's state with no
        /// round trip.
        /// </summary>
        static WorldData World(GameHost.Host host) => host.Plugin.Server.World;

        static void Add(Player player, string prefab, int amount)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            player.GetInventory().AddItem(item);
        }

        /// <summary>
        /// Sums the stacks of every item whose drop prefab has this name, e.g. stacks of 3 and 2
        /// Wood give 5; items with no drop prefab fail the Unity null check and are skipped.
        /// </summary>
        static int Count(Player player, string prefab) =>
            player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // ---- 56/57. Admin scans builds in an area, removes the previewed pieces (restore point first) and restores them.
        [Fact]
        public void BuildRecoveryScanRemoveRestore()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            // Three signs at x = 100, 102 and 104, all inside the 50 m radius around (100, 30,
            // 100); creator 1001 is the host's character, the same owner the graves use.
            for (int i = 0; i < 3; i++) Zdo(Place("sign", new Vector3(100 + i * 2, 30, 100))).Set(ZDOVars.s_creator, 1001L);
            // A fourth sign about 1131 m away is outside the radius, so the scan finds 3 and one
            // sign survives the removal.
            Zdo(Place("sign", new Vector3(900, 30, 900))).Set(ZDOVars.s_creator, 1001L);
            // Parses Bob's newest view, or an empty object before any has come, so polling reads
            // complete as false instead of throwing.
            BuildRecoveryView View() => Transport.Parse<BuildRecoveryView>(bob.Last("buildRecoveryView")?.json ?? "{}");

            // value is the radius in metres, as the 5000 m limit in
            // BuildRemovalNeedsTheCompletePreview shows.
            Ask(host, bob, new Packet { op = "buildRecoveryScan", flag = true, value = 50, position = new Vec(100, 30, 100) });
            Assert.True(Until(host, () => View().complete, bob), Dump(host, bob));
            var scan = View();
            Assert.Equal(3, scan.pieces);
            // The per-cell counts must add up to the same 3 pieces.
            Assert.Equal(3, scan.cells.Sum(c => c.count));

            // The scan's token ties the removal to the previewed set; a token no preview produced
            // is refused.
            Ask(host, bob, new Packet { op = "buildRecoveryRemove", token = scan.token });
            // Removal runs over several frames, so the test waits for one sign left and the view
            // no longer busy.
            Assert.True(Until(host, () => Live("sign") == 1 && !View().busy, bob), Dump(host, bob));
            // Asks for the state to get the restore point saved before the removal.
            Ask(host, bob, new Packet { op = "buildRecoveryState" });
            Assert.True(Until(host, () => View().recoveries.Count == 1, bob), Dump(host, bob));
            var saved = View().recoveries[0];
            // The restore point holds the three removed pieces.
            Assert.Equal(3, saved.pieces);

            // Restoring by the point's id brings the sign count from 1 back to 4.
            Ask(host, bob, new Packet { op = "buildRecoveryRestore", id = saved.id });
            Assert.True(Until(host, () => Live("sign") == 4 && !View().busy, bob), Dump(host, bob));
            Assert.Empty(host.Errors);
        }

        /// <summary>A grave of the host's character, holding items, at the given place.</summary>
        static ZDO Grave(Vector3 at)
        {
            // A tombstone holding one stack of 9 Wood; its ZDO gets owner fields so the scan
            // reports the host's character, 1001, as owner.
            var grave = Place("Player_tombstone", at);
            var item = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = 9;
            grave.GetComponent<Container>().GetInventory().AddItem(item);
            var zdo = Zdo(grave);
            zdo.Set(ZDOVars.s_owner, 1001L); zdo.Set(ZDOVars.s_ownerName, "Host"); zdo.Set(ZDOVars.s_timeOfDeath, 638000000000000000L);
            zdo.Set(ZDOVars.s_spawnPoint, at); zdo.Set(ZDOVars.s_items, new byte[] { 1, 9 });
            return zdo;
        }

        // ---- 58/59. Admin scans, moves and un-moves graves, edits recovery points; the owner is told and acknowledges.
        [Fact]
        public void GraveRecoveryMoveUndoAndNotice()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            var grave = Grave(new Vector3(300, 30, 300));
            // A recovery point at (10, 32, 10); its id is the destination of the later move.
            var point = new GraveRecoveryPoint { id = Id.New(), name = "Camp", position = new Vec(10, 32, 10) };
            Ask(host, bob, new Packet { op = "gravePointSave", token = Id.New(), json = Transport.Json(point, false) });
            Assert.Contains(World(host).graveRecoveryPoints, x => x.name == "Camp");

            string scanToken = Id.New();
            // The scan token is kept: the move names it as id, and a move under an unknown scan
            // token is refused as expired.
            Ask(host, bob, new Packet { op = "graveScan", token = scanToken });
            // Results come in batches; waiting stops at the batch marked complete.
            Assert.True(Until(host, () => bob.Inbox.Any(x => x.op == "graveScanBatch" && Transport.Parse<GraveScanBatch>(x.json).complete), bob), Dump(host, bob));
            // Single across all batches: the one grave placed is the only one found.
            var row = bob.Inbox.Where(x => x.op == "graveScanBatch").SelectMany(x => Transport.Parse<GraveScanBatch>(x.json).graves).Single();
            Assert.Equal(1001L, row.ownerCharacter);

            string move = Id.New();
            // Move to a point: a is point, b the point's id, json the scan row; the move's own
            // token is what undo later names.
            Ask(host, bob, new Packet { op = "graveMove", id = scanToken, token = move, a = "point", b = point.id, json = Transport.Json(row, false) });
            Assert.True(Until(host, () => bob.Inbox.Any(x => x.op == "graveRecoveryStatus" && x.text == "Recovered the selected grave."), bob), Dump(host, bob));
            // The grave now sits exactly at the point's position.
            Assert.Equal(new Vector3(10, 32, 10), grave.GetPosition());
            // 59: the owner (the host's character) gets the notice; its client pins the grave and acknowledges.
            Assert.True(Until(host, () => World(host).graveNotices.Count == 0 && World(host).graveMoves.Count == 1), Dump(host, bob));

            // Undo names the move by its token and carries a fresh token of its own.
            Ask(host, bob, new Packet { op = "graveUndo", id = move, token = Id.New() });
            Assert.True(Until(host, () => bob.Inbox.Any(x => x.op == "graveRecoveryStatus" && x.text.StartsWith("Returned the selected grave")), bob), Dump(host, bob));
            // Back at the spot where the grave was placed.
            Assert.Equal(new Vector3(300, 30, 300), grave.GetPosition());
            // The move stays on record, marked undone, rather than being removed.
            Assert.Equal("undone", World(host).graveMoves.Single().status);

            // Deleting the point by its id leaves no recovery points.
            Ask(host, bob, new Packet { op = "gravePointDelete", id = point.id, token = Id.New() });
            Assert.Empty(World(host).graveRecoveryPoints);
            Assert.Empty(host.Errors);
        }

        // ---- Admin views a player's inventory: player a=Inventory → target's client → inventoryResult → inventory reply.
        [Fact]
        public void AdminViewsAPlayersInventory()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            Add(host.LocalPlayer, "Wood", 7);
            // peer = 0 targets the host's own character, whose client answers through the
            // plug-in's real code.
            Ask(host, bob, new Packet { op = "player", a = "Inventory", peer = 0 });
            // A second pump, because the request goes to the target's client and its
            // inventoryResult has to come back before Bob's inventory reply is sent.
            Pump(host, bob);
            var reply = bob.Last("inventory");
            Assert.NotNull(reply);
            Assert.Equal("player", reply.a);
            // The reply text lists the 7 Wood added before.
            Assert.Contains("Wood", reply.text);
            Assert.Contains("7", reply.text);
            Assert.Empty(host.Errors);
        }

        // ---- Admin gives or removes items in a player's inventory.
        [Fact]
        public void AdminGivesAndRemovesItems()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            // GiveItem puts 5 Wood straight into the host's character's inventory.
            Ask(host, bob, new Packet { op = "player", a = "GiveItem", b = "Wood", number = 5, peer = 0 });
            Pump(host, bob);
            Assert.Equal(5, Count(host.LocalPlayer, "Wood"));

            Ask(host, bob, new Packet { op = "player", a = "Inventory", peer = 0 });
            // The snapshot id ties the following give to this view of the inventory.
            var view = Transport.Parse<InventorySnapshot>(bob.Last("inventory").json);
            // An empty item specification, 30 Coins and a fresh token.
            Ask(host, bob, new Packet { op = "inventoryAdminGive", peer = 0, id = view.id, b = "Coins", number = 30, token = Id.New(), json = Transport.Json(new AdminItemSpecification(), false) });
            Pump(host, bob);
            Assert.Equal(30, Count(host.LocalPlayer, "Coins"));
            // flag marks a refusal, so it must be false here; the status text becomes the failure
            // message.
            Assert.False(bob.Last("inventoryAdminStatus").flag, bob.Last("inventoryAdminStatus").text);

            // A fresh snapshot after the give, whose entries carry the ids a removal names.
            view = Transport.Parse<InventorySnapshot>(bob.Last("inventory").json);
            var wood = view.entries.First(e => e.prefab == "Wood");
            // Removes 3 from the Wood entry, named by its entry id: 5 − 3 leaves 2.
            Ask(host, bob, new Packet { op = "inventoryAdminRemove", peer = 0, id = view.id, b = wood.id, number = 3, token = Id.New() });
            Pump(host, bob);
            Assert.Equal(2, Count(host.LocalPlayer, "Wood"));
            Assert.Empty(host.Errors);
        }

        // ---- Warn, kick, ban, heal, staff notes; a player reports.
        [Fact]
        public void AdminModeratesAndPlayerReports()
        {
            using var host = Start();
            var bob = Join(host);
            // Bob is not an admin here, yet his report is taken and lands in the audit log with
            // his text.
            Ask(host, bob, new Packet { op = "report", text = "Griefing near spawn" });
            Assert.Contains(World(host).audit, a => a.action == "Player report" && a.detail == "Griefing near spawn");
            Assert.Equal("Report recorded for the admins.", bob.Last("status").text);

            // From here the requests are the host's own, as local admin; the warning reaches Bob
            // only after a pump.
            Ask(host, new Packet { op = "player", a = "Warn", peer = bob.Peer, text = "Stop that" });
            Pump(host, bob);
            Assert.Contains(bob.Inbox, x => x.op == "notice" && x.text == "Admin warning: Stop that");

            // Staff notes are keyed by identity, and Steam_2002 is Bob.
            Ask(host, new Packet { op = "adminProfileNote", id = "Steam_2002", text = "Warned once" });
            Assert.Equal("Warned once", World(host).players.Single(x => x.identity == "Steam_2002").note);

            host.LocalPlayer.SetHealth(10f);
            // Checked with no frames run after the request, so the heal of the host's own
            // character must take effect within Request.
            Ask(host, new Packet { op = "player", a = "Heal", peer = 0 });
            Assert.Equal(host.LocalPlayer.GetMaxHealth(), host.LocalPlayer.GetHealth());

            // A ban both lists his identity and drops his connection.
            Ask(host, new Packet { op = "player", a = "Ban", peer = bob.Peer, text = "Griefing" });
            Assert.Contains("Steam_2002", ZNet.instance.m_bannedList);
            Assert.DoesNotContain(ZNet.instance.GetPeers(), x => x.m_uid == bob.Peer);
            Assert.Empty(host.Errors);
        }

        // ---- Admin spectates a player (menu: Players → Bob → Spectate player; Esc returns).
        [Fact]
        public void AdminSpectatesAPlayer()
        {
            using var host = Start();
            var bob = Join(host);
            // Both the object and its ZDO are moved to (40, 32, 40) so they agree on where Bob
            // stands.
            bob.P.Player.transform.position = new Vector3(40, 32, 40);
            Zdo(bob.P.Player.gameObject).SetPosition(new Vector3(40, 32, 40));
            // Menu steps as text commands: F8 opens the menu, then Players and Bob's row.
            host.Run("key F8"); host.Run("click Players"); host.Run("click Bob / Steam_2002");
            host.Run("click Spectate player");
            // Waits for the Spectating Bob line; the screen lines become the failure text.
            Assert.True(Until(host, () => host.Screen().Any(l => l.StartsWith("Spectating Bob"))), string.Join("\n", host.Screen()));
            // The camera must come within 10 m of Bob.
            Assert.True(Vector3.Distance(GameCamera.instance.transform.position, new Vector3(40, 32, 40)) < 10f, GameCamera.instance.transform.position.ToString());
            // Escape ends spectating, and the line goes away.
            host.Run("key Escape");
            Assert.True(Until(host, () => !host.Screen().Any(l => l.StartsWith("Spectating Bob"))), string.Join("\n", host.Screen()));
            Assert.Empty(host.Errors);
        }

        // ---- Admin in ghost mode is hidden from the map and other players' HUD.
        [Fact]
        public void GhostAdminIsHiddenFromMapAndHud()
        {
            using var host = Start();
            var bob = Join(host);
            // Public position is turned on and checked first, so the later false can only come
            // from ghost mode.
            ZNet.instance.SetPublicReferencePosition(true);
            ZNet.instance.UpdatePlayerList();
            Assert.True(ZNet.instance.GetPlayerList().Single(x => x.m_name == "Host").m_publicPosition);
            // Local request turning ghost on for the host's own character, peer 0.
            Ask(host, new Packet { op = "player", a = "Ghost", peer = 0, flag = true });
            var me = host.LocalPlayer.GetZDOID();
            // Waits until Bob's privacy roster lists the host's character object id as a ghost.
            Assert.True(Until(host, () => bob.Inbox.Any(x => x.op == "adminPrivacyRoster" &&
                Transport.Parse<AdminPrivacyRoster>(x.json).states.Any(s => s.characterObject == me.ID && s.ghost)), bob), Dump(host, bob));
            // The list is rebuilt so it reflects the ghost state.
            ZNet.instance.UpdatePlayerList();
            Assert.False(ZNet.instance.GetPlayerList().Single(x => x.m_name == "Host").m_publicPosition);
            Assert.Empty(host.Errors);
        }

        // ---- Admin inspects, changes and undoes a player's skills.
        [Fact]
        public void AdminInspectsChangesAndUndoesSkills()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            var skills = host.LocalPlayer.GetSkills();
            // Swords raised to 20, the level the undo must bring back.
            skills.CheatRaiseSkill("Swords", 20f);
            Ask(host, bob, new Packet { op = "skillAdminInspect", peer = 0 });
            var view = Transport.Parse<AdminSkillsSnapshot>(bob.Last("skillAdminView").json);
            // Entries are keyed by the skill type as an int.
            var swords = view.entries.Single(e => e.skill == (int)Skills.SkillType.Swords);
            Assert.Equal(20f, swords.level);

            // Sets Swords to 55 against snapshot view.id with a fresh token; the skill goes in
            // number.
            Ask(host, bob, new Packet { op = "skillAdminChange", peer = 0, id = view.id, token = Id.New(), number = swords.skill, a = "set", value = 55 });
            Pump(host, bob);
            Assert.Equal(55f, skills.GetSkillLevel(Skills.SkillType.Swords));
            view = Transport.Parse<AdminSkillsSnapshot>(bob.Last("skillAdminView").json);
            // A successful change yields an undo id in the new view.
            Assert.NotEqual("", view.undoId);

            // Undo names that id in b and takes Swords from 55 back to 20.
            Ask(host, bob, new Packet { op = "skillAdminUndo", peer = 0, id = view.id, b = view.undoId, token = Id.New() });
            Pump(host, bob);
            Assert.Equal(20f, skills.GetSkillLevel(Skills.SkillType.Swords));
            Assert.Empty(host.Errors);
        }

        // ---- Admin duty and own powers; the admin build bypass works only on duty.
        [Fact]
        public void AdminDutyPowersAndBuildBypass()
        {
            using var host = Start();
            var me = host.LocalPlayer;
            // A ward at (60, 32, 60); the sign placed 2 m from it is inside its area.
            new GameObject("ward").AddComponent<PrivateArea>().transform.position = new Vector3(60, 32, 60);
            // PlacePiece is private, so it is called through reflection with piece, position,
            // rotation and a bool.
            var place = typeof(Player).GetMethod("PlacePiece", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var sign = ZNetScene.instance.GetPrefab("sign").GetComponent<Piece>();
            place.Invoke(me, new object[] { sign, new Vector3(60, 32, 62), Quaternion.identity, false });
            // Off duty the ward blocks the build, so no sign exists.
            Assert.Equal(0, Live("sign"));

            host.Run("key F8"); host.Run("click Players");
            // Each power is one menu click; 160 ms between clicks keeps each outside the rate
            // window.
            foreach (var power in new[] { "God", "Ghost", "Fly", "Debug mode", "Devcommands" }) { Thread.Sleep(160); host.Run("click " + power); }
            host.Frames(3);
            // The plug-in's status is the failure text.
            Assert.True(me.InGodMode() && me.InGhostMode() && me.InDebugFlyMode() && Player.m_debugMode && Terminal.m_cheat, host.Plugin.Status);
            Assert.True(ClientActions.Duty);
            // The same placement now succeeds because duty is on.
            place.Invoke(me, new object[] { sign, new Vector3(60, 32, 62), Quaternion.identity, false });
            Assert.Equal(1, Live("sign"));

            // Turning duty off by request turns every one of the five powers off too.
            Ask(host, new Packet { op = "player", a = "Duty", peer = 0, flag = false });
            Assert.False(ClientActions.Duty);
            Assert.False(me.InGodMode() || me.InGhostMode() || me.InDebugFlyMode() || Player.m_debugMode || Terminal.m_cheat);
            Assert.Empty(host.Errors);
        }

        // ---- Roles and permissions.
        [Fact]
        public void RolesAndPermissions()
        {
            using var host = Start();
            var bob = Join(host);
            // UI.Send acts as the local admin's menu; the role grants npcs.edit only.
            host.Plugin.UI.Send(new Packet { op = "saveRole", json = Transport.Json(new Role { name = "Builder", capabilities = new List<string> { "npcs.edit" } }, false) });
            Assert.Contains(World(host).roles, r => r.name == "Builder");
            // Waits out the rate window between the two UI sends.
            Thread.Sleep(160);
            host.Plugin.UI.Send(new Packet { op = "assignRole", a = "Steam_2002", b = "Builder" });
            Assert.Contains(World(host).assignments, x => x.identity == "Steam_2002" && x.role == "Builder");
            // Bob sends hello twice, a second apart; capabilities are read from the newest
            // snapshot.
            Ask(host, bob, new Packet { op = "hello", number = 9 });
            Thread.Sleep(1000);
            Ask(host, bob, new Packet { op = "hello", number = 9 });
            var snapshot = Transport.Parse<Snapshot>(bob.Last("snapshot").json);
            // He gets the role's permission and no other, e.g. not roles.edit.
            Assert.Contains("npcs.edit", snapshot.capabilities);
            Assert.DoesNotContain("roles.edit", snapshot.capabilities);
            Assert.Empty(host.Errors);
        }

        // ---- Welcome text, rules, announcements.
        [Fact]
        public void WelcomeRulesAndAnnouncements()
        {
            using var host = Start();
            // a carries the welcome text and text the rules.
            host.Plugin.UI.Send(new Packet { op = "saveCommunity", a = "Welcome, Vikings!", text = "Be kind." });
            Assert.Equal("Welcome, Vikings!", World(host).welcome);
            Assert.Equal("Be kind.", World(host).rules);
            // Bob joins after the save, so the reply to his hello carries the welcome as a notice.
            var bob = Join(host);
            Assert.Contains(bob.Inbox, x => x.op == "notice" && x.text == "Welcome, Vikings!");
            // A local announcement needs the pump below before Bob sees it.
            Ask(host, new Packet { op = "announce", text = "Feast at dusk" });
            Pump(host, bob);
            Assert.Contains(bob.Inbox, x => x.op == "notice" && x.text == "Feast at dusk");
            Assert.Empty(host.Errors);
        }

        // ---- History: undo of a recent edit, storage summary, backup and prune.
        [Fact]
        public void UndoStorageAndPrune()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            // Saving a zone records one world edit with a readable label.
            host.Plugin.UI.Send(new Packet { op = "saveZone", json = Transport.Json(new Zone { id = "camp", name = "Camp" }, false) });
            var edit = World(host).edits.Single();
            Assert.Equal("Created Zone: Camp", edit.label);
            Thread.Sleep(160);
            // Undo by the edit's id removes the zone again.
            host.Plugin.UI.Send(new Packet { op = "undoWorld", id = edit.id });
            Assert.Empty(World(host).zones);

            // Eight revisions, 1 to 8, of one graph put straight into history.
            for (int r = 1; r <= 8; r++) World(host).history.Add(new Graph { id = "g", name = "Quest", revision = r });
            Ask(host, bob, new Packet { op = "storageInfo" });
            var summary = Transport.Parse<StorageSummary>(bob.Last("storageSummary").json);
            Assert.Equal(8, summary.revisions);
            Assert.True(summary.canPrune && summary.total > 0);
            // Prune carries the world's current revision in value.
            Ask(host, bob, new Packet { op = "pruneHistory", value = World(host).revision });
            // The newest five, 4 to 8, are kept; revisions 1 to 3 are dropped.
            Assert.Equal(new[] { 4, 5, 6, 7, 8 }, World(host).history.Select(g => g.revision));
            // Exactly one backup file exists and it holds all 8 revisions, so the backup is
            // written before the prune.
            Assert.Equal(8, System.IO.Directory.GetFiles(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "VariantWeaver", "backups"))
                .Select(f => Transport.Parse<WorldData>(System.IO.File.ReadAllText(f)).history.Count).Single());
            Assert.Empty(host.Errors);
        }

        // ---- Admin previews the player journal as another player.
        [Fact]
        public void AdminPreviewsThePlayerJournal()
        {
            using var host = Start();
            Join(host);
            // Shows the player menu as it looks to Bob's identity.
            host.Plugin.UI.BeginPlayerMenuPreview("Steam_2002");
            Assert.True(Until(host, () => host.Plugin.UI.PlayerMenuPreviewActive), host.Plugin.Status);
            // Runs frames through the command interface so the screen shows Bob's view.
            host.Run("frames 2");
            Assert.Contains(host.Screen(), l => l.Contains("Bob"));
            // Sent straight through Net.Request during the preview; it is refused with a status
            // and the welcome stays as it was.
            host.Plugin.Net.Request(new Packet { op = "saveCommunity", a = "Hacked", value = World(host).revision });
            Assert.Equal("Player preview is read only. Exit preview to make changes.", host.Plugin.Status);
            Assert.NotEqual("Hacked", World(host).welcome);
            host.Plugin.UI.EndPlayerMenuPreview();
            // Ending the preview takes frames; waits for the flag to clear and the return status.
            Assert.True(Until(host, () => !host.Plugin.UI.PlayerMenuPreviewActive && host.Plugin.Status == "Returned to admin tools."), host.Plugin.Status);
            Assert.Empty(host.Errors);
        }

        // ---- Admin hides or shows journal pages for players.
        [Fact]
        public void AdminHidesAJournalPage()
        {
            using var host = Start();
            var bob = Join(host);
            // Local request hiding the kits page from players.
            Ask(host, new Packet { op = "playerMenuVisibility", a = "page.kits", flag = false, token = Id.New() });
            Pump(host, bob);
            // Bob's settings now map the page to false.
            Assert.False(Transport.Parse<SharedSettings>(bob.Last("settings").json).playerMenuVisibility["page.kits"]);
            // The change is also written to the plug-in's config file.
            Assert.Contains("page.kits = false", System.IO.File.ReadAllText(host.Plugin.Config.ConfigFilePath));
            Assert.Empty(host.Errors);
        }

        // ---- Admin edits shared server settings remotely.
        [Fact]
        public void RemoteAdminEditsServerSettings()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            // expected is the value the admin last saw; a mismatch with the server's refuses the
            // change, as ServerSettingsBatchIsAllOrNothing shows.
            var change = new List<ServerConfigurationValue> { new ServerConfigurationValue { section = "Server rules", key = "Public kits", value = "false", expected = "true" } };
            Ask(host, bob, new Packet { op = "serverConfigurationSet", token = Id.New(), json = Transport.Json(change, false) });
            Assert.Equal("Server settings saved.", bob.Last("serverConfigurationStatus").text);
            // The policy changes on the server, and the new settings are pushed to Bob.
            Assert.False(host.Plugin.Policy.PublicKits);
            Assert.Contains(bob.Inbox, x => x.op == "settings" && !Transport.Parse<SharedSettings>(x.json).policy.PublicKits);
            Assert.Empty(host.Errors);
        }

        // ---- The server owner's messages.json overrides are reloaded while running.
        [Fact]
        public void MessagesJsonOverridesReloadWhileRunning()
        {
            using var host = Start();
            // messages.json sits in a VariantWeaver folder beside the config file.
            var file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(host.Plugin.Config.ConfigFilePath), "VariantWeaver", "messages.json");
            var catalog = Transport.Parse<ActionMessageCatalog>(System.IO.File.ReadAllText(file));
            // Overrides are matched by the original message text; {value1} is the placeholder the
            // replacement keeps.
            catalog.messages.Single(m => m.original == "Report recorded for the admins.").replacement = "Thanks, the admins will look.";
            catalog.messages.Single(m => m.original == "Staff note saved for {value1}.").replacement = "Noted for {value1}.";
            System.IO.File.WriteAllText(file, Transport.Json(catalog, true));
            // 200 frames give the running plug-in time to notice the changed file.
            host.Frames(200);
            Ask(host, new Packet { op = "report", text = "Lag" });
            Assert.Equal("Thanks, the admins will look.", host.Plugin.Status);
            // A value may hold the template's closing full stop, as a name like "J.R. Bob" does.
            Join(host, name: "J.R. Bob");
            // The template {value1}. with the name J.R. Bob makes the status Noted for J.R. Bob.
            Ask(host, new Packet { op = "adminProfileNote", id = "Steam_2002", text = "Helpful" });
            host.Frames(4);
            Assert.Equal("Noted for J.R. Bob.", host.Plugin.Status);
            Assert.Empty(host.Errors);
        }

        // ---- Mods catalog rescan; personal menu, editor and scene preferences.
        [Fact]
        public void ModsRescanAndPreferences()
        {
            using var host = Start();
            // A new item object registered in ObjectDB after start, so only a rescan can find it.
            var mod = new GameObject("ModAxe");
            mod.AddComponent<ZNetView>();
            mod.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "Mod axe";
            ObjectDB.instance.m_items.Add(mod);
            host.Run("key F8"); host.Run("click Mods");
            host.Run("click Rescan registered content");
            // Its catalog id is the object's name, ModAxe.
            Assert.Contains(host.Plugin.Catalog.Entries, e => e.id == "ModAxe");
            Assert.StartsWith("Catalog refreshed: ", host.Plugin.Status);

            host.Run("click Settings"); host.Frames(2);
            // Each setting's current value is read first, and each click must flip it.
            bool minimap = host.Plugin.ShowGraphMinimap.Value, kits = host.Plugin.ShowKitContents.Value, shots = host.Plugin.AllowCameraCues.Value;
            host.Run("click Graph minimap"); host.Run("click Kit contents and icons"); host.Run("click Scripted camera shots");
            Assert.Equal(new[] { !minimap, !kits, !shots }, new[] { host.Plugin.ShowGraphMinimap.Value, host.Plugin.ShowKitContents.Value, host.Plugin.AllowCameraCues.Value });
            Assert.Empty(host.Errors);
        }

        // ---- Error paths the jobs rest on.

        /// <summary>A player who is not a server admin is refused every admin tool, and nothing changes.</summary>
        [Fact]
        public void AdminToolsRefuseAPlayerWhoIsNotAnAdmin()
        {
            using var host = Start();
            var bob = Join(host);
            Zdo(Place("sign", new Vector3(100, 30, 100))).Set(ZDOVars.s_creator, 1001L);
            var change = new List<ServerConfigurationValue> { new ServerConfigurationValue { section = "Server rules", key = "Public kits", value = "false", expected = "true" } };
            // Each admin request paired with the status op that must carry its refusal.
            var requests = new (Packet ask, string reply)[]
            {
                (new Packet { op = "buildRecoveryScan", flag = true, value = 50, position = new Vec(100, 30, 100) }, "buildRecoveryStatus"),
                (new Packet { op = "graveScan", token = Id.New() }, "graveRecoveryStatus"),
                (new Packet { op = "inventoryAdminGive", peer = 0, b = "Coins", number = 5, token = Id.New(), json = "{}" }, "inventoryAdminStatus"),
                (new Packet { op = "skillAdminInspect", peer = 0 }, "skillAdminStatus"),
                (new Packet { op = "serverConfigurationSet", token = Id.New(), json = Transport.Json(change, false) }, "serverConfigurationStatus"),
                (new Packet { op = "playerMenuVisibility", a = "page.kits", flag = false, token = Id.New() }, "playerMenuVisibilityStatus"),
                (new Packet { op = "player", a = "GiveItem", b = "Coins", number = 5, peer = 2002 }, "status"),
                (new Packet { op = "pruneHistory" }, "status"),
            };
            foreach (var (ask, reply) in requests)
            {
                // Cleared each round so Last sees only this request's reply.
                bob.Inbox.Clear();
                Ask(host, bob, ask);
                // flag true marks the refusal; the op and Dump make the failure text.
                Assert.True(bob.Last(reply)?.flag == true, ask.op + ": " + Dump(host, bob));
            }
            // Ten more frames for any late effect to arrive before checking that nothing acted.
            Pump(host, bob, 10);
            Assert.DoesNotContain(bob.Inbox, x => x.op == "effect" || x.op == "graveScanBatch");
            // No Coins were given, and public kits is still on.
            Assert.Equal(0, Count(host.LocalPlayer, "Coins"));
            Assert.True(host.Plugin.Policy.PublicKits);
        }

        /// <summary>Kick and ban spare server admins; roles must name known permissions and assignments known roles; stale edits are refused.</summary>
        [Fact]
        public void ModerationSparesAdminsAndRoleEditsAreChecked()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            // Bob is an admin, so kicking him is refused and he stays connected.
            Ask(host, new Packet { op = "player", a = "Kick", peer = bob.Peer, text = "Bye" });
            Assert.Contains("Cannot moderate a host or server admin.", host.Plugin.Status);
            Assert.Contains(ZNet.instance.GetPeers(), x => x.m_uid == bob.Peer);

            Thread.Sleep(160);
            // everything is not a known permission, so the role is not saved.
            host.Plugin.UI.Send(new Packet { op = "saveRole", json = Transport.Json(new Role { name = "Boss", capabilities = new List<string> { "everything" } }, false) });
            Thread.Sleep(160);
            // Assigning the unsaved role is refused as well.
            host.Plugin.UI.Send(new Packet { op = "assignRole", a = "Steam_2002", b = "Boss" });
            Assert.DoesNotContain(World(host).roles, r => r.name == "Boss");
            Assert.Empty(World(host).assignments);

            // A welcome sent with a revision one behind the world's is stale and refused.
            Ask(host, new Packet { op = "saveCommunity", a = "Old view", value = World(host).revision - 1 });
            Assert.NotEqual("Old view", World(host).welcome);
        }

        /// <summary>A settings batch is applied whole or not at all: a stale or out-of-range value refuses every change in it.</summary>
        [Fact]
        public void ServerSettingsBatchIsAllOrNothing()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            ServerConfigurationValue Value(string key, string value, string expected) => new ServerConfigurationValue { section = "Server rules", key = key, value = value, expected = expected };
            // NPC conversations expects false while the server has true, so the whole batch,
            // Public kits included, is refused as stale.
            Ask(host, bob, new Packet { op = "serverConfigurationSet", token = Id.New(), json = Transport.Json(new List<ServerConfigurationValue> { Value("Public kits", "false", "true"), Value("NPC conversations", "false", "false") }, false) });
            Assert.Equal("That setting changed on the server. Review its current value and try again.", bob.Last("serverConfigurationStatus").text);
            // A longer wait before the second request.
            Thread.Sleep(250);
            // Public kits matches this time, but 9999 is outside the travel range's allowed range,
            // so again nothing applies.
            Ask(host, bob, new Packet { op = "serverConfigurationSet", token = Id.New(), json = Transport.Json(new List<ServerConfigurationValue> { Value("Public kits", "false", "true"), Value("Companion travel range", "9999", "10") }, false) });
            Assert.Equal("That value is outside this setting's allowed range.", bob.Last("serverConfigurationStatus").text);
            // Both batches left every value as it was: kits and NPC talk on, range 10.
            Assert.True(host.Plugin.Policy.PublicKits && host.Plugin.Policy.NpcTalk);
            Assert.Equal(10f, host.Plugin.Policy.CompanionTravelRange);
        }

        /// <summary>Removal needs the complete preview's token; a wrong token or an area over 5000 m is refused and nothing is removed.</summary>
        [Fact]
        public void BuildRemovalNeedsTheCompletePreview()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            Zdo(Place("sign", new Vector3(100, 30, 100))).Set(ZDOVars.s_creator, 1001L);
            // 6000 m is over the 5000 m limit and is refused at once.
            Ask(host, bob, new Packet { op = "buildRecoveryScan", flag = true, value = 6000, position = new Vec(100, 30, 100) });
            Assert.Equal("Choose a build scan radius from 0 to 5000 metres.", bob.Last("buildRecoveryStatus").text);
            Ask(host, bob, new Packet { op = "buildRecoveryScan", flag = true, value = 50, position = new Vec(100, 30, 100) });
            Assert.True(Until(host, () => Transport.Parse<BuildRecoveryView>(bob.Last("buildRecoveryView").json).complete, bob));
            // A fresh token that no preview produced.
            Ask(host, bob, new Packet { op = "buildRecoveryRemove", token = Id.New() });
            Assert.Equal("Refresh the complete build preview before removing anything.", bob.Last("buildRecoveryStatus").text);
            // Runs about a second of frames with a condition that never holds, giving any removal
            // time to happen.
            Until(host, () => false, bob, 1);
            // The one sign is still there.
            Assert.Equal(1, Live("sign"));
        }

        /// <summary>A repeated request token replays its result instead of acting twice; reuse for another action and over-large removals are refused.</summary>
        [Fact]
        public void InventoryAndSkillChangesAreNeverAppliedTwice()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            Ask(host, bob, new Packet { op = "player", a = "Inventory", peer = 0 });
            var view = Transport.Parse<InventorySnapshot>(bob.Last("inventory").json);
            var give = new Packet { op = "inventoryAdminGive", peer = 0, id = view.id, b = "Coins", number = 30, token = Id.New(), json = Transport.Json(new AdminItemSpecification(), false) };
            // The same packet twice with the same token: the second replays the first's result, so
            // 30 Coins, not 60.
            Ask(host, bob, give);
            Ask(host, bob, give);
            Pump(host, bob);
            Assert.Equal(30, Count(host.LocalPlayer, "Coins"));
            // The same token with a different amount is refused as reused.
            give.number = 40;
            Ask(host, bob, give);
            Assert.Equal("That inventory request was already used for another action.", bob.Last("inventoryAdminStatus").text);

            view = Transport.Parse<InventorySnapshot>(bob.Last("inventory").json);
            // Removing 31 from a stack of 30 is refused, and the count stays 30.
            Ask(host, bob, new Packet { op = "inventoryAdminRemove", peer = 0, id = view.id, b = view.entries.Single(e => e.prefab == "Coins").id, number = 31, token = Id.New() });
            Assert.True(bob.Last("inventoryAdminStatus").flag);
            Assert.Equal(30, Count(host.LocalPlayer, "Coins"));

            Ask(host, bob, new Packet { op = "skillAdminInspect", peer = 0 });
            var skills = Transport.Parse<AdminSkillsSnapshot>(bob.Last("skillAdminView").json);
            // Setting a level of 150 is refused; Swords stays at 0.
            Ask(host, bob, new Packet { op = "skillAdminChange", peer = 0, id = skills.id, token = Id.New(), number = 1, a = "set", value = 150 });
            Assert.True(bob.Last("skillAdminStatus").flag);
            Assert.Equal(0f, host.LocalPlayer.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
        }

        /// <summary>An empty grave, a grave already at the destination and a stale scan are refused; the grave stays put.</summary>
        [Fact]
        public void GraveMovesAreRefusedForEmptyUnmovedOrStaleGraves()
        {
            using var host = Start();
            var bob = Join(host, admin: true);
            var grave = Grave(new Vector3(300, 30, 300));
            var empty = Grave(new Vector3(320, 30, 300));
            // The second grave's live inventory is emptied, making it the empty case.
            Instance(empty).GetComponent<Container>().GetInventory().GetAllItems().Clear();
            string scan = Id.New();
            Ask(host, bob, new Packet { op = "graveScan", token = scan });
            Assert.True(Until(host, () => bob.Inbox.Any(x => x.op == "graveScanBatch" && Transport.Parse<GraveScanBatch>(x.json).complete), bob));
            var rows = bob.Inbox.Where(x => x.op == "graveScanBatch").SelectMany(x => Transport.Parse<GraveScanBatch>(x.json).graves).ToList();
            // Each try clears the inbox, sends a move to coordinates with a fresh token and that
            // grave's scan row, and returns the status text.
            string Move(ZDO which, string scanToken, Vec to)
            {
                Thread.Sleep(160); bob.Inbox.Clear();
                Ask(host, bob, new Packet { op = "graveMove", id = scanToken, token = Id.New(), a = "coordinates", position = to, json = Transport.Json(rows.Single(r => r.zdoId == which.m_uid.ID), false) });
                return bob.Last("graveRecoveryStatus").text;
            }
            // Three refusals follow: an empty grave, a destination equal to the grave's own spot
            // (300, 30, 300), and an unknown scan token, treated as expired.
            Assert.Equal("The grave is empty or its inventory is not ready.", Move(empty, scan, new Vec(10, 32, 10)));
            Assert.Equal("The selected grave is already at that destination.", Move(grave, scan, new Vec(300, 30, 300)));
            Assert.Equal("The grave scan expired. Refresh and select the grave again.", Move(grave, Id.New(), new Vec(10, 32, 10)));
            // The grave never moved, and no move was recorded.
            Assert.Equal(new Vector3(300, 30, 300), grave.GetPosition());
            Assert.Empty(World(host).graveMoves);
        }
    }
}
