/*
 * Applies effects that arrive as packets to the local player on the client. The effects cover item
 * and coin checks and transfers, quest payments, trades, kits, chest rewards, teleport, inventory
 * inspection and admin mode toggles. Payments, trades, kits and chest rewards run through Atomic,
 * which tries the operation on a loaded copy before touching the real inventory and rolls back the
 * bytes and pocket balance if the real pass throws. Coin counts add stacked Coins items to a
 * CurrencyPocketBridge balance, and the staged fields let that balance follow changes during an
 * Atomic call. Mode toggles go through ChangeModes, which feeds before/after states into per-mode
 * leases that RestoreDuty later replays.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VariantWeaver;

public static class ClientActions {
    /// <summary>
    /// One lease per toggleable mode. ChangeModes records transitions into them, and RestoreDuty
    /// replays and then clears all six.
    /// </summary>
    static readonly AdminModeLease godMode = new(), ghostMode = new(), flyMode = new(), cameraMode = new(), debugMode = new(), devMode = new();

    /// <summary>
    /// Player whose modes are captured. Duty tests it through Unity's bool conversion, so a
    /// destroyed player reads as not on duty.
    /// </summary>
    static Player dutyPlayer;
    static bool dutyCaptured;
    /// <summary>
    /// Set only inside Atomic, and only when the inventory is the local player's and the pocket
    /// bridge is available. It names the inventory being operated on, and stagedCoins holds its
    /// pending pocket balance, which PocketCoins and Take use instead of the live balance.
    /// </summary>
    static Inventory stagedInventory;
    static int stagedCoins;
    public static bool Duty => (bool)dutyPlayer;
    public static bool DebugMode => Player.m_debugMode;
    public static bool DevCommands => Terminal.m_cheat;
    /// <summary>
    /// True only while duty is captured for this same player, they are natively flying, and the fly
    /// lease accepts the current flight as its own.
    /// </summary>
    internal static bool OwnsFlight(Player player) => dutyCaptured && dutyPlayer == player && AdminFlight.NativeFlying(player) && flyMode.OwnsCurrent(true);
    public static void RestoreDuty() {
        // The duty fields are cleared before any cleanup runs, so a nested call or a throwing
        // restore cannot replay the same capture twice.
        var player = dutyPlayer; var captured = dutyCaptured;
        dutyPlayer = null; dutyCaptured = false;
        try {
            // Restore body state while the player and lease still exist.
            try { GhostMovement.Restore(); }
            catch (System.Exception ex) { Plugin.Instance?.LogWarning("Ghost cleanup: " + ex.GetBaseException().Message); }
            // With no capture there is no baseline to replay, but the finally block still clears
            // every lease.
            if (!captured) return;
            // A destroyed player skips the per-player modes, while the global modes below can
            // still be restored.
            if (player) {
                RestoreMode(godMode, () => AdminPrivacyClient.NativeGod(player), value => player.SetGodMode(value));
                RestoreMode(ghostMode, () => AdminPrivacyClient.NativeGhost(player), value => player.SetGhostMode(value));
                RestoreMode(flyMode, () => AdminFlight.NativeFlying(player), value => AdminFlight.Restore(player, value));
            }
            // Debug/dev are local Unity globals. Another Bepis plugin (or a future admin)
            // may move to a new player object while the old one is being destroyed, so the
            // captured player is not sufficient proof that the globals are ours.
            if (!Player.m_localPlayer || player == Player.m_localPlayer) {
                RestoreMode(debugMode, () => Player.m_debugMode, value => Player.m_debugMode = value);
                RestoreMode(devMode, () => Terminal.m_cheat, value => Terminal.m_cheat = value);
                // Camera restore needs a live game camera. ToggleFreeFly flips state, so the write
                // toggles only when the current state differs from the target.
                if (GameCamera.instance) RestoreMode(cameraMode, GameCamera.InFreeFly, value => {
                    if (GameCamera.InFreeFly() != value) GameCamera.instance.ToggleFreeFly();
                });
            }
        } finally {
            godMode.Clear(); ghostMode.Clear(); flyMode.Clear(); cameraMode.Clear();
            debugMode.Clear(); devMode.Clear();
        }
    }
    /// <summary>
    /// Reads the current value, lets the lease decide whether and to what it should revert, and
    /// writes only then. Failures are logged so the other modes are still restored.
    /// </summary>
    static void RestoreMode(AdminModeLease mode, System.Func<bool> read, System.Action<bool> write) {
        try { if (mode.TryRestore(read(), out bool previous)) write(previous); }
        catch (System.Exception ex) { Plugin.Instance?.LogWarning("Admin cleanup: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Re-entering duty for the player already captured keeps the existing baseline. A different
    /// player first restores the previous capture.
    /// </summary>
    static void EnterDuty(Player player) { if (dutyCaptured && dutyPlayer == player) return; RestoreDuty(); dutyPlayer = player; dutyCaptured = true; }

    /// <summary>
    /// Snapshots all six modes before running action and records each before/after pair in finally.
    /// Even an action that throws partway leaves the leases aware of whatever it did change.
    /// </summary>
    static void ChangeModes(Player player, System.Action action) {
        EnterDuty(player);
        bool god = AdminPrivacyClient.NativeGod(player), ghost = AdminPrivacyClient.NativeGhost(player), fly = AdminFlight.NativeFlying(player);
        // Camera reads as false when no game camera exists, on both sides of the comparison.
        bool camera = GameCamera.instance && GameCamera.InFreeFly(), debug = Player.m_debugMode, dev = Terminal.m_cheat;
        try { action(); }
        finally {
            // Only intentional transitions become part of the recovery baseline.
            godMode.Record(god, AdminPrivacyClient.NativeGod(player));
            ghostMode.Record(ghost, AdminPrivacyClient.NativeGhost(player));
            flyMode.Record(fly, AdminFlight.NativeFlying(player));
            cameraMode.Record(camera, GameCamera.instance && GameCamera.InFreeFly());
            debugMode.Record(debug, Player.m_debugMode);
            devMode.Record(dev, Terminal.m_cheat);
        }
    }
    /// <summary>
    /// Only the weather case is handled, and only when EnvMan exists; any other packet is ignored.
    /// </summary>
    public static void World(Packet m) { if (m.a == "weather" && EnvMan.instance) EnvMan.instance.SetForceEnvironment(m.text); }
    /// <summary>
    /// SceneClient gets the first chance to handle the packet. Every other case runs in one try: an
    /// exception sets ok false and puts the message into status and result. An effectResult reply
    /// is sent only when an id is present, and never for cases that return early.
    /// </summary>
    public static void Execute(Plugin p, Packet m) {
        if (SceneClient.Execute(p, m)) return;
        bool ok = true; string result = ""; var local = Player.m_localPlayer;
        try {
            if (!local) throw new System.InvalidOperationException("Local player is not ready.");
            var inv = local.GetInventory();
            var node = string.IsNullOrEmpty(m.json) ? null :
                Transport.Parse<Node>(m.json); string a = m.a;
            switch (a) {
                case "NpcDialogueGesture": {
                    // The value must be finite and within 1..uint.MaxValue before it is cast into
                    // a ZDOID. For example 42.0 becomes 42, while NaN, 0 or 5e9 skip the gesture
                    // quietly and ok stays true.
                    double numericId = m.value;
                    if (!double.IsNaN(numericId) && !double.IsInfinity(numericId) &&
                        numericId >= 1 && numericId <= uint.MaxValue &&
                        ZNetScene.instance?.FindInstance(new ZDOID(
                            m.peer, (uint)numericId)) is { } clone &&
                        clone.GetComponent<WeaverNpc>() is { } npc) {
                        npc.DialogueGesture(m.b, m.text); break;
                    }
                } break;
                case "GiveWeaverKey": KeyItems.Give(inv, Transport.Parse<KeyIssue>(m.json)); break;
                case "QueryWeaverKey": {
                    var q = Transport.Parse<KeyQuery>(m.json);
                    // Replies with its own keyInventoryResult and returns, so no effectResult
                    // follows.
                    p.Net.Request(new() { op = "keyInventoryResult", id = m.id, token = m.token, text = KeyItems.Find(inv, q.type, q.binding, q.tokens) }); return;
                }
                case "UseWeaverKey": { var k = Transport.Parse<KeyIssue>(m.json); ok = KeyItems.Take(inv, k.type, k.binding, k.token); } break;
                case "Message":
                    local.Message(MessageHud.MessageType.Center, m.text);
                    break;
                // Hands off to WeaverTeleport and returns, so this method sends no effectResult
                // for teleports.
                case "WeaverReturn": case "Teleport": WeaverTeleport.Begin(p, m, local); return;
                case "Heal": local.Heal(local.GetMaxHealth(), true); local.AddStamina(local.GetMaxStamina()); break;
                case "HasItem": ok = Count(inv, m.b) >= (int)m.number; break;
                case "QuestItems": {
                    var payment = Transport.Parse<QuestItemDelivery>(m.json);
                    if (payment == null) throw new System.InvalidOperationException("Missing quest payment.");
                    payment.Validate();
                    // check only verifies counts, and take removes items. Both run first on the
                    // preview copy, so any shortfall throws before the real inventory changes.
                    Atomic(inv, working => {
                        if (payment.check.Any(item => Count(working, item.prefab) < item.amount))
                            throw new System.InvalidOperationException("The required quest items are missing.");
                        foreach (var item in payment.take)
                            if (!Take(working, item.prefab, item.amount))
                                throw new System.InvalidOperationException("Quest payment could not be completed.");
                    });
                } break;
                case "HasFunds": ok = Count(inv, "Coins") >= (int)m.number; break;
                case "GiveFunds": Give(inv, "Coins", (int)m.number); break;
                // Count includes the pocket balance, so coins can be paid partly or wholly from
                // the pocket rather than from coin stacks.
                case "TakeFunds": ok = Count(inv, "Coins") >= m.number; if (ok) Atomic(inv, working => { if (!Take(working, "Coins", m.number)) throw new System.InvalidOperationException("Not enough coins."); }); break;
                case "IsInventoryEmpty": ok = inv.GetAllItems().Count == 0; break;
                case "HasRecipe":
                    var item = ObjectDB.instance.GetItemPrefab(m.b)?.GetComponent<ItemDrop>();
                    ok = item && local.IsRecipeKnown(item.m_itemData.m_shared.m_name); break;
                case "GiveItem": Give(inv, m.b, (int)m.number); break;
                case "TakeItem":
                    // Non-positive amounts fail up front, since Take rejects counts below 1
                    // anyway.
                    if (m.number <= 0) { ok = false; break; }
                    ok = Count(inv, m.b) >= m.number; if (ok) Atomic(inv, working => { if (!Take(working, m.b, (int)m.number)) throw new System.InvalidOperationException("Required items unavailable."); }); break;
                case "Trade": {
                    // The price must parse as an int from 1 to 100000 or the case throws. Simply
                    // lacking the payment item only reports ok false. For example, with price
                    // "250" and 300 of node.key held, 250 are taken and node.reference is given.
                    if (node == null || !int.TryParse(node.text, out int cost) ||
                        cost < 1 || cost > 100000)
                        throw new System.InvalidOperationException("Trade price must be a positive integer.");
                    if (Count(inv, node.key) < cost) { ok = false; break; }
                    Atomic(inv, working => {
                        if (!Take(working, node.key, cost))
                            throw new System.InvalidOperationException("Payment unavailable.");
                        Give(working, node.reference, (int)node.number);
                    });
                    break;
                }
                case "Kit":
                    var kit = Transport.Parse<Kit>(m.json);
                    if (kit == null) throw new System.InvalidOperationException("Kit is missing.");
                    // Two prefab names use dedicated item builders, and everything else is a plain
                    // stack give. Because the whole loop runs under Atomic, a full inventory
                    // partway through rolls back the entire kit.
                    Atomic(inv, working => { foreach (var item in kit.items)
                            if (item.prefab == "VW_CostumeClaim")
                                CostumeClaimItems.Give(working, item);
                            else if (item.prefab == "VW_VendorDeed") VendorItems.Give(working, item); else ClientActions.Give(working, item.prefab, item.amount); });
                    break;
                case "ChestReward":
                    var reward = Transport.Parse<ChestReward>(m.json) ?? throw new System.InvalidOperationException("Chest reward is missing.");
                    // A non-empty weaverType requires taking a personal key. Otherwise an optional
                    // plain key is checked by count and consumed only when consume is set. The key
                    // handling and item grants share one Atomic call, so a failing grant also puts
                    // the key back.
                    Atomic(inv, working => { if (reward.weaverType != "") { if (!KeyItems.Take(working, reward.weaverType, reward.weaverBinding, reward.weaverToken)) throw new System.InvalidOperationException("The personal key is no longer in your inventory."); } else { if (reward.key != "" && Count(working, reward.key) < reward.keyCount) throw new System.InvalidOperationException("You need " + reward.keyCount + " × " + reward.key + " to open this chest."); if (reward.key != "" && reward.consume && !Take(working, reward.key, reward.keyCount)) throw new System.InvalidOperationException("The required key is unavailable."); } foreach (var item in reward.items)
                            if (item.prefab == "VW_CostumeClaim")
                                CostumeClaimItems.Give(working, item);
                            else if (item.prefab == "VW_VendorDeed") VendorItems.Give(working, item); else ClientActions.Give(working, item.prefab, item.amount); });
                    break;
                case "Inventory":
                    string view;
                    string viewJson = "";
                    // Capture failures are folded into the reply text with viewJson left empty, so
                    // the requester still receives an inventoryResult.
                    try {
                        var snapshot = InventoryAdminClient.Capture(p, local, m.id);
                        view = snapshot.text;
                        viewJson = Transport.Json(snapshot);
                    } catch (System.Exception error) {
                        view = "Inventory inspection failed: " + error.GetBaseException().Message;
                    }
                    p.Net.Request(new() { op = "inventoryResult", id = m.id, token = m.token, text = view, json = viewJson }); break;
                case "Duty": if (m.flag) EnterDuty(local); else RestoreDuty(); break;
                case "God": ChangeModes(local, () => local.SetGodMode(m.flag)); break;
                case "Ghost": ChangeModes(local, () => { local.SetGhostMode(m.flag); if (m.flag) GhostMovement.Enable(local); else GhostMovement.Restore(); }); break;
                // ToggleDebugFly flips the state, so it is called only when the native flying
                // state differs from the requested one.
                case "Fly": ChangeModes(local, () => { if (AdminFlight.NativeFlying(local) != m.flag) local.ToggleDebugFly(); }); break;
                case "Camera": ChangeModes(local, () => { if (GameCamera.instance && GameCamera.InFreeFly() != m.flag) GameCamera.instance.ToggleFreeFly(); }); break;
                case "Debug": ChangeModes(local, () => Player.m_debugMode = m.flag); break;
                // The console command toggles, so it runs only on a mismatch. If the state still
                // differs afterwards the action throws, and ChangeModes still records any change
                // that happened.
                case "Devcommands": ChangeModes(local, () => {
                    if (Console.instance && Terminal.m_cheat != m.flag) Console.instance.TryRunCommand("devcommands", true, false);
                    if (Terminal.m_cheat != m.flag) throw new System.InvalidOperationException("Devcommands did not change. Check your console and server admin permissions.");
                }); break;
                default: throw new System.InvalidOperationException("Unsupported effect: " + m.a);
            }
        } catch (System.Exception e) {
            ok = false;
            p.Status = result = e.Message;
            // A failed key query gets an empty keyInventoryResult and returns. A failed inspection
            // gets an inventoryResult carrying the error text instead of an effectResult.
            if (m.a == "QueryWeaverKey") {
                p.Net.Request(new() { op = "keyInventoryResult", id = m.id, token = m.token });
                return;
            }
            else if (m.a == "Inventory")
                p.Net.Request(new() { op = "inventoryResult", id = m.id, token = m.token, text = "Inventory inspection failed: " + result });
        }
        // Inventory is excluded here because it has already replied through inventoryResult.
        if (!string.IsNullOrEmpty(m.id) && m.a != "Inventory") p.Net.Request(new() { op = "effectResult", id = m.id, token = m.token, flag = ok, number = -1, text = result });
    }
    /// <summary>
    /// Zero without a local player. For "Coins" the total includes the pocket balance.
    /// </summary>
    internal static int Available(string prefab) => Player.m_localPlayer ? PreviewCount(Player.m_localPlayer.GetInventory(), prefab) : 0;
    internal static void GiveInspectedItem(Inventory inventory, string prefab, int amount) {
        // Quantities outside 1..1000 throw before any inventory change.
        if (amount is < 1 or > 1000) throw new System.InvalidOperationException("Choose a quantity between 1 and 1000.");
        Atomic(inventory, working => Give(working, prefab, amount));
    }
    /// <summary>
    /// Items match by their drop prefab's name, so items without a drop prefab never match.
    /// </summary>
    static bool Matches(ItemDrop.ItemData i, string prefab) => i.m_dropPrefab && i.m_dropPrefab.name == prefab;
    /// <summary>
    /// Saves the inventory bytes and runs operation on a preview inventory loaded from them, then
    /// again on the real one. If the real pass throws, the bytes are reloaded and the pocket
    /// balance reset before rethrowing. For example, with balance 50 and 10 coin items, taking 30
    /// Coins brings stagedCoins from 50 to 30 in each pass, followed by SetBalance(30). The finally
    /// block restores outer and outerCoins so nested calls leave the enclosing staging intact.
    /// </summary>
    static void Atomic(Inventory inv, System.Action<Inventory> operation) {
        var backup = new ZPackage(); inv.Save(backup); byte[] saved = backup.GetArray();
        // Pocket coins are staged only for the local player's own inventory while the bridge is
        // available. Other inventories see no pocket coins.
        bool coins = Player.m_localPlayer && inv == Player.m_localPlayer.GetInventory() &&
            CurrencyPocketBridge.Available;
        int savedCoins = coins ? CurrencyPocketBridge.Balance() : 0;
        var outer = stagedInventory; int outerCoins = stagedCoins;
        try {
            var preview = new Inventory("WeaverEditor transaction preview", null, inv.GetWidth(), inv.GetHeight());
            preview.Load(new ZPackage(saved)); stagedInventory = coins ? preview : null;
            stagedCoins = savedCoins; operation(preview);
            // stagedCoins is reset so the real pass starts from the same balance the preview did.
            stagedInventory = coins ? inv : null; stagedCoins = savedCoins;
            try {
                operation(inv);
                // The balance is written once at the end of the real pass, and only if it changed.
                if (coins && stagedCoins != savedCoins)
                    CurrencyPocketBridge.SetBalance(stagedCoins);
            }
            catch { inv.Load(new ZPackage(saved)); if (coins) CurrencyPocketBridge.SetBalance(savedCoins); throw; }
        } finally { stagedInventory = outer; stagedCoins = outerCoins; }
    }
    /// <summary>
    /// Returns the staged balance for the inventory under Atomic, otherwise the live bridge balance
    /// for the local player's inventory, otherwise 0.
    /// </summary>
    static int PocketCoins(Inventory inv) {
        if (inv == stagedInventory) return stagedCoins;
        return Player.m_localPlayer && inv == Player.m_localPlayer.GetInventory() ?
            CurrencyPocketBridge.Balance() : 0;
    }
    /// <summary>
    /// Sums stack sizes as long and adds pocket coins for "Coins", then clamps to int.MaxValue so a
    /// large total cannot wrap negative.
    /// </summary>
    static int Count(Inventory inv, string prefab) => (int)System.Math.Min(int.MaxValue,
        inv.GetAllItems().Where(i => Matches(i, prefab)).Sum(i => (long)i.m_stack) +
        (prefab == "Coins" ? PocketCoins(inv) : 0));
    internal static int PreviewCount(Inventory inventory, string prefab) => Count(inventory, prefab);
    /// <summary>
    /// Leaves everything unchanged and returns false for counts below 1 or an insufficient total.
    /// Matching stacks are drained first, and any remaining Coins are charged to the pocket. That
    /// charge goes to the staged balance inside Atomic and to the bridge directly otherwise. For
    /// Coins it returns true after a pocket charge, because Count already included the pocket.
    /// </summary>
    static bool Take(Inventory inv, string prefab, int count) {
        if (count < 1 || Count(inv, prefab) < count) return false;
        // The matches are copied to an array so that removing stacks does not alter the sequence
        // being iterated.
        foreach (var item in inv.GetAllItems().Where(i => Matches(i, prefab)).ToArray()) {
            int amount = System.Math.Min(count, item.m_stack);
            inv.RemoveItem(item, amount); count -= amount;
            if (count == 0) break;
        }
        if (count > 0 && prefab == "Coins") {
            if (inv == stagedInventory) stagedCoins -= count;
            else CurrencyPocketBridge.SetBalance(PocketCoins(inv) - count);
        }
        return count == 0 || prefab == "Coins";
    }
    /// <summary>
    /// Throws for unknown prefabs, or when the whole amount cannot fit. Otherwise it adds chunks no
    /// larger than the max stack size: 120 with a stack size of 50 adds 50, 50, then 20.
    /// </summary>
    static void Give(Inventory inv, string prefab, int count) {
        var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        if (!item) throw new System.InvalidOperationException("Item unavailable: " + prefab);
        if (!inv.CanAddItem(item.m_itemData, count)) throw new System.InvalidOperationException("Inventory is full.");
        while (count > 0) {
            int amount = System.Math.Min(count, item.m_itemData.m_shared.m_maxStackSize);
            if (inv.AddItem(prefab, amount, 1, 0, 0, "", new(-1, -1), true, false, false) == null)
                throw new System.InvalidOperationException("Could not add item.");
            count -= amount;
        }
    }
}
