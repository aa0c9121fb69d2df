/*
 * Runs the client side of server-driven vendor transfers. A vendorTransfer packet is checked
 * against the live world and character, planned through VendorInventory, and recorded in two
 * places: a journal file on disk and a receipt marker in the player's custom data. Only then is it
 * committed. The character is then saved and checked by reloading it, and a vendorResult carrying
 * a SHA-256 token of the saved bytes goes back to the server. Tick retries unconfirmed receipts
 * and asks for resumes. vendorComplete shrinks the marker to a digest. All of this shares static
 * state (waiting, scope, timers, handling), which Reset clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class VendorClient
{
    /// <summary>
    /// One transfer's record, identified by id within a scope of world UID and player ID. Its phase
    /// moves through prepared, applied, rejected, saved and complete, and it is stored as JSON in
    /// both the journal and the custom-data marker.
    /// </summary>
    [Serializable]
    private sealed class Receipt
    {
        public string id = "";
        public string scope = "";
        /// <summary>
        /// Digest from Payload(), compared on every lookup so that a reused id with different
        /// contents is refused.
        /// </summary>
        public string payload = "";
        /// <summary>
        /// Inventory fingerprint taken when the receipt is first built. A prepared journal found
        /// later is reused only if the live inventory still matches it.
        /// </summary>
        public string before = "";
        public string phase = "prepared";
        // Completed receipts store this tiny fingerprint, not the whole result.
        public string resultDigest = "";
        /// <summary>
        /// Null in compact completed markers; Resolve then recovers it from the journal.
        /// </summary>
        public VendorResult result = new();
    }

    /// <summary>
    /// Followed by a digest of "scope:id" to form the custom-data key; see Key.
    /// </summary>
    private const string ReceiptPrefix = "weaver_vendor_receipt_";
    // Loaded, held trades by character. The contents are still in the receipt
    // until their confirming save succeeds and the server accepts them.
    private static readonly Dictionary<string, Receipt> waiting = new();
    /// <summary>
    /// Reflected byte field of the profile, read after saving to compare memory with the file as
    /// reloaded.
    /// </summary>
    private static readonly FieldInfo PlayerBytes = AccessTools.Field(typeof(PlayerProfile), "m_playerData");
    /// <summary>
    /// Scope seen on the previous Tick. When it changes, receipts belonging to other scopes are
    /// dropped from waiting.
    /// </summary>
    private static string currentScope = "";
    private static double nextResume;
    private static double nextSave;
    /// <summary>
    /// Set for the duration of Handle. Tick skips confirmation and Handle ignores new transfers
    /// while it is set.
    /// </summary>
    private static bool handling;

    /// <summary>
    /// Emptying currentScope makes the next ready Tick see a scope change and send a resume request
    /// at once.
    /// </summary>
    public static void Reset()
    {
        waiting.Clear();
        currentScope = "";
        nextResume = nextSave = 0;
        handling = false;
    }

    /// <summary>
    /// Does nothing until Ready. Waiting receipts of the current scope are reconfirmed at most once
    /// every 10 Now units, and vendorResume is requested at most once every 30, even when nothing
    /// is waiting.
    /// </summary>
    public static void Tick(Plugin plugin)
    {
        if (!Ready()) return;
        var scope = Scope();
        if (scope != currentScope)
        {
            // Keys are copied with ToArray because removing entries while enumerating the
            // dictionary would throw. Example: switching from scope A to scope B drops every
            // receipt whose scope is A.
            foreach (var id in waiting.Where(x => x.Value.scope != scope).Select(x => x.Key).ToArray())
                waiting.Remove(id);
            currentScope = scope;
            // Zeroing the timer makes the new character's resume request go out on this same Tick.
            nextResume = 0;
        }

        if (!handling && waiting.Count != 0 && plugin.Now >= nextSave)
        {
            nextSave = plugin.Now + 10;
            // The values are copied because ConfirmAndReply writes back into waiting. A failure
            // leaves the receipt in waiting for the next round.
            foreach (var receipt in waiting.Values.ToArray().Where(x => x.scope == scope))
            {
                try { ConfirmAndReply(plugin, receipt); }
                catch (Exception ex)
                {
                    // Never show holdings until their save is confirmed.
                    plugin.Status = "Vendor transfer waiting for a confirmed character save: " + ex.GetBaseException().Message;
                }
            }
        }

        if (plugin.Now < nextResume) return;
        nextResume = plugin.Now + 30;
        plugin.Net.Request(new Packet { op = "vendorResume" });
    }

    /// <summary>
    /// Returns false only for packets that are not vendor packets. Vendor packets count as consumed
    /// even when they are ignored because the game is not ready or another transfer is being
    /// handled.
    /// </summary>
    public static bool Handle(Plugin plugin, Packet? packet)
    {
        if (packet == null || packet.op != "vendorTransfer" && packet.op != "vendorComplete") return false;
        if (!Ready()) return true;
        if (packet.op == "vendorComplete")
        {
            Complete(plugin, packet.id);
            return true;
        }

        if (handling) return true;
        handling = true;
        VendorTransfer? transfer = null;
        try
        {
            transfer = Transport.Parse<VendorTransfer>(packet.json);
            // An id that is empty, whitespace, or longer than 100 characters is rejected by the
            // outer catch and reported as pending only if it is non-empty.
            if (transfer == null || string.IsNullOrWhiteSpace(transfer.id) || transfer.id.Length > 100)
                throw new InvalidDataException("Invalid vendor transfer.");
            var player = Player.m_localPlayer;
            // A transfer meant for another world or character is reported as pending without
            // touching any inventory.
            if (transfer.world != ZNet.instance.GetWorldUID().ToString() || transfer.character != player.GetPlayerID())
            {
                Pending(plugin, transfer.id, "Resume this transfer in its original world with the original character.");
                return true;
            }
            var scope = Scope();
            var key = Key(scope, transfer.id);
            var payload = Payload(transfer);

            // The durable inventory receipt is authoritative, whether or not
            // the original save had completed. Only after this local receipt
            // has been confirmed do we send the server an application result.
            if (player.m_customData.TryGetValue(key, out var markerText))
            {
                // A marker exists, so the inventory change was already committed. Resolve checks
                // that the payload is the same, and the receipt is only reconfirmed and resent,
                // never committed a second time.
                var existing = Resolve(Transport.Parse<Receipt>(markerText), scope, transfer.id, payload);
                waiting[transfer.id] = existing;
                ConfirmAndReply(plugin, existing);
                return true;
            }

            // With no marker, a journal may still remain from an attempt that stopped before or
            // during the commit.
            var journal = ReadJournal(scope, transfer.id);
            if (journal != null)
            {
                Check(journal, scope, transfer.id, payload);
                // A deterministic rejection receipt is strong evidence that no
                // inventory change was ever made for this ID.
                if (journal.phase == "rejected" && !journal.result.success)
                {
                    plugin.Net.Request(new Packet { op = "vendorResult", id = transfer.id, json = Transport.Json(journal.result) });
                    return true;
                }
                // Only a prepared journal whose before-fingerprint still equals the live inventory
                // shows that no change took hold. Any other phase without a marker means the
                // inventory may have changed, so the transfer is held.
                if (journal.phase != "prepared" || journal.before != VendorInventory.Fingerprint(player.GetInventory()))
                {
                    Pending(plugin, transfer.id, "The saved character does not match this vendor transfer. The transfer is held for recovery.");
                    return true;
                }
                // A crash before the marker was saved may safely retry.
            }

            // Reusing the journal keeps its original before-fingerprint, so a later retry can be
            // checked against the same value.
            var receipt = journal ?? new Receipt { id = transfer.id, scope = scope, payload = payload, before = VendorInventory.Fingerprint(player.GetInventory()), result = new VendorResult { id = transfer.id } };
            // An empty string means saving is supported. Any other value is the rejection message.
            var saveError = SaveSupportError(transfer.requireServerSave);
            if (saveError != "") { Reject(plugin, receipt, saveError); return true; }

            VendorInventory.Plan plan;
            try
            {
                ValidateTransfer(transfer);
                plan = VendorInventory.Prepare(player.GetInventory(), transfer);
                // The success result is serialized once ahead of time. Payments whose JSON would
                // exceed 512,000 characters are rejected before anything is written.
                if (Transport.Json(new VendorResult { id = transfer.id, success = true, removed = plan.Removed }).Length > 512_000)
                    throw new InvalidOperationException("The payment contains too much saved item data. Use fewer inventory stacks.");
                // The result is filled in before the journal write, so the prepared journal
                // already holds the removed items.
                receipt.result.success = true;
                receipt.result.removed = plan.Removed;
            }
            catch (Exception ex)
            {
                Reject(plugin, receipt, ex.GetBaseException().Message);
                return true;
            }
            // Order matters: the journal is written as prepared, then the marker as applied, then
            // the commit. If the commit throws, the marker is removed and the outer catch reports
            // pending, leaving a prepared journal that a retry can match.
            WriteJournal(receipt);
            receipt.phase = "applied";
            player.m_customData[key] = Transport.Json(receipt);
            try { plan.Commit(); }
            catch { player.m_customData.Remove(key); throw; }
            // Registered so that Tick keeps retrying if the save confirmation below fails.
            waiting[receipt.id] = receipt;
            ConfirmAndReply(plugin, receipt);
        }
        catch (Exception ex)
        {
            var message = ex.GetBaseException().Message;
            plugin.Status = "Vendor transfer paused: " + message;
            plugin.LogWarning(plugin.Status);
            // The property pattern binds id only when the transfer parsed and has a non-empty id.
            if (transfer is { id: { Length: > 0 } id })
                Pending(plugin, id, message);
        }
        finally { handling = false; }
        return true;
    }

    /// <summary>
    /// Writes no marker. The rejected journal lets a resent transfer with the same id get the
    /// identical failure result without touching the inventory.
    /// </summary>
    private static void Reject(Plugin plugin, Receipt receipt, string error)
    {
        receipt.phase = "rejected";
        receipt.result = new VendorResult { id = receipt.id, error = error };
        WriteJournal(receipt);
        plugin.Status = error;
        plugin.Net.Request(new Packet { op = "vendorResult", id = receipt.id, json = Transport.Json(receipt.result) });
    }

    /// <summary>
    /// Refuses to reply unless the durable marker resolves to a result whose digest equals this
    /// receipt's. After a verified save, the journal moves to saved and the result is sent with the
    /// save token. Any exception leaves the receipt for Tick to retry.
    /// </summary>
    private static void ConfirmAndReply(Plugin plugin, Receipt receipt)
    {
        if (receipt.scope != Scope()) throw new InvalidOperationException("The character changed during the transfer.");
        if (!Player.m_localPlayer.m_customData.TryGetValue(Key(receipt.scope, receipt.id), out var marker))
            throw new InvalidOperationException("The inventory receipt is missing.");
        var fullReceipt = Resolve(Transport.Parse<Receipt>(marker), receipt.scope, receipt.id, receipt.payload);
        // Never send a same-ID result different from the durable receipt.
        if (ResultDigest(fullReceipt) != ResultDigest(receipt))
            throw new InvalidDataException("The vendor receipt changed. The transfer is held for recovery.");
        var token = SaveAndVerify();
        receipt.phase = "saved";
        WriteJournal(receipt);
        waiting[receipt.id] = receipt;
        plugin.Net.Request(new Packet { op = "vendorResult", id = receipt.id, token = token, json = Transport.Json(receipt.result) });
        if (!receipt.result.success) plugin.Status = receipt.result.error;
    }

    /// <summary>
    /// Returns the SHA-256 of the saved player bytes as 64 lowercase hex characters, and throws if
    /// saving is blocked, fails, or reads back differently.
    /// </summary>
    private static string SaveAndVerify()
    {
        if (!Ready() || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DoingServerHandshake))
            throw new InvalidOperationException("Character saving is unavailable.");
        var profile = Game.instance.GetPlayerProfile();
        if (profile == null || string.IsNullOrEmpty(profile.GetFilename()) || PlayerBytes == null)
            throw new InvalidOperationException("The character profile is unavailable.");

        var serverKind = ServerCharacterType();
        // Server Characters needs a temporary logout point. It is only
        // required when the character server is enabled.
        var characterServer = serverKind != null && (bool)(AccessTools.Field(serverKind, "serverCharacter")?.GetValue(null) ?? false);
        if (characterServer)
        {
            // A missing state field defaults to true, which blocks the save rather than assuming
            // the state is clear.
            if ((bool)(AccessTools.Field(serverKind!, "doEmergencyBackup")?.GetValue(null) ?? true))
                throw new InvalidOperationException("Server Characters is recovering the connection. Wait before trading.");
            if ((bool)(AccessTools.Field(serverKind!, "iDied")?.GetValue(null) ?? true))
                throw new InvalidOperationException("Server Characters is handling a character death. The transfer is held.");
            if ((bool)(AccessTools.Field(serverKind!, "currentlySaving")?.GetValue(null) ?? true))
                throw new InvalidOperationException("Server Characters is finishing another save. The transfer will retry.");
        }

        // A logout point is created only when none exists, and the finally block clears only one
        // that was created here.
        var logoutPointCreated = characterServer && !profile.HaveLogoutPoint();
        try
        {
            if (logoutPointCreated) profile.SaveLogoutPoint();
            profile.SavePlayerData(Player.m_localPlayer);
            if (!profile.Save()) throw new IOException("The character save failed. Your transfer will retry safely.");
        }
        finally { if (logoutPointCreated) profile.ClearLoguoutPoint(); }

        var before = PlayerBytes.GetValue(profile) as byte[];
        var loaded = new PlayerProfile(profile.GetFilename(), profile.m_fileSource);
        // The profile is reloaded from the same file and source, and its byte field must equal the
        // in-memory bytes exactly.
        if (!loaded.Load() || PlayerBytes.GetValue(loaded) is not byte[] after || before == null || !after.SequenceEqual(before))
            throw new IOException("The character save could not be confirmed. Your transfer will retry safely.");
        using var sha = SHA256.Create();
        // The hash is taken from the bytes already held in memory, which were just shown to equal
        // the reloaded file.
        return BitConverter.ToString(sha.ComputeHash(before)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Does nothing when the id is empty or no marker exists. Errors are logged only, so the
    /// receipt stays in waiting and its marker is left as it was.
    /// </summary>
    private static void Complete(Plugin plugin, string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        try
        {
            var scope = Scope();
            if (!Player.m_localPlayer.m_customData.TryGetValue(Key(scope, id), out var marker)) return;
            var receipt = Transport.Parse<Receipt>(marker) ?? throw new InvalidDataException("The vendor receipt is unreadable.");
            var resolved = Resolve(receipt, scope, id, receipt.payload);
            resolved.phase = "complete";
            WriteJournal(resolved);
            // The compact marker keeps only identity, payload and the result digest. Resolve later
            // rebuilds the full receipt from the journal whose result matches that digest.
            Player.m_localPlayer.m_customData[Key(scope, id)] = Transport.Json(new Receipt
            {
                id = resolved.id,
                scope = resolved.scope,
                payload = resolved.payload,
                phase = "complete",
                resultDigest = ResultDigest(resolved),
                result = null!
            });
            // Removing it from waiting stops Tick from reconfirming a finished transfer.
            waiting.Remove(id);
        }
        catch (Exception ex) { plugin.LogWarning("Could not finish the vendor receipt journal: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// Sends a result with pending set and the reason as its error. Nothing is stored locally.
    /// </summary>
    private static void Pending(Plugin plugin, string id, string reason)
    {
        plugin.Status = reason;
        plugin.Net.Request(new Packet { op = "vendorResult", id = id, json = Transport.Json(new VendorResult { id = id, pending = true, error = reason }) });
    }

    /// <summary>
    /// A player ID of 0 counts as not ready.
    /// </summary>
    private static bool Ready() => (bool)Player.m_localPlayer && (bool)ZNet.instance && (bool)Game.instance && Player.m_localPlayer.GetPlayerID() != 0;
    /// <summary>
    /// Formatted as "worldUID:playerID", the same layout ReceiptKey builds from the transfer's own
    /// fields.
    /// </summary>
    private static string Scope() => ZNet.instance.GetWorldUID() + ":" + Player.m_localPlayer.GetPlayerID();
    private static string Key(string scope, string id) => ReceiptPrefix + VendorInventory.Digest(scope + ":" + id);

    /// <summary>
    /// Returns null when the Server Characters plugin is not loaded, has no instance, or its
    /// assembly has no ServerCharacters.ClientSide type.
    /// </summary>
    private static Type? ServerCharacterType()
    {
        if (!Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.servercharacters", out var info)) return null;
        var plugin = info.Instance;
        return plugin?.GetType().Assembly.GetType("ServerCharacters.ClientSide");
    }

    /// <summary>
    /// Returns "" when a transfer may proceed. If the plugin is loaded but its type cannot be
    /// found, the transfer is refused. If it is disabled, the transfer is allowed unless the server
    /// requires a server save. If it is enabled, the transfer needs requireServerSave, the three
    /// bool fields and the expected SaveCharacterToServer signature, and no recovery or death in
    /// progress.
    /// </summary>
    private static string SaveSupportError(bool requireServerSave)
    {
        var kind = ServerCharacterType();
        if (kind == null && Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.servercharacters"))
            return "This Server Characters version cannot confirm vendor saves. Nothing was moved.";
        var enabled = kind != null && (bool)(AccessTools.Field(kind, "serverCharacter")?.GetValue(null) ?? false);
        if (!enabled)
        {
            if (!requireServerSave) return "";
            return "Trading requires the server's compatible Server Characters save connection. Nothing was moved.";
        }
        // Verify this exact live contract before moving anything.
        var nested = kind!.GetNestedType("PatchPlayerProfileSave_Client", BindingFlags.Public | BindingFlags.NonPublic);
        var compatible = AccessTools.Field(kind, "currentlySaving")?.FieldType == typeof(bool)
            && AccessTools.Field(kind, "doEmergencyBackup")?.FieldType == typeof(bool)
            && AccessTools.Field(kind, "iDied")?.FieldType == typeof(bool)
            && nested != null
            && AccessTools.Method(nested, "SaveCharacterToServer", new[] { typeof(byte[]), typeof(PlayerProfile) })?.ReturnType == typeof(byte[]);
        if (!requireServerSave || !compatible) return "Trading needs compatible Server Characters save support on the server and client. Nothing was moved.";
        if ((bool)AccessTools.Field(kind, "doEmergencyBackup").GetValue(null)) return "Server Characters is recovering the connection. Nothing was moved; try again after reconnecting.";
        if ((bool)AccessTools.Field(kind, "iDied").GetValue(null)) return "Server Characters is handling a character death. Nothing was moved.";
        return "";
    }

    private static void ValidateTransfer(VendorTransfer transfer)
    {
        // At most 320 removals and 320 additions, and both lists must be non-null.
        if (transfer.state != "pending" || transfer.removals == null || transfer.additions == null || transfer.removals.Count > 320 || transfer.additions.Count > 320)
            throw new InvalidDataException("Invalid vendor transfer contents.");
        var removals = transfer.removals.Count;
        var additions = transfer.additions.Count;
        var paymentSet = transfer.paymentAmount > 0 && transfer.paymentAmount <= 100_000 && !string.IsNullOrWhiteSpace(transfer.paymentPrefab);
        var paymentEmpty = transfer.paymentAmount == 0 && string.IsNullOrEmpty(transfer.paymentPrefab);
        // Each operation fixes its counts. Example: purchase needs 0 removals, exactly 1 addition,
        // a payment prefab with an amount from 1 to 100,000, and 1 to 256 payment slots.
        var ok = transfer.operation switch
        {
            "stock" => removals == 1 && additions == 0 && paymentEmpty,
            "place" => removals == 1 && additions == 0 && paymentEmpty
                && transfer.removals[0]?.prefab == "VW_VendorDeed" && transfer.removals[0].amount == 1,
            "purchase" => removals == 0 && additions == 1 && paymentSet
                && transfer.paymentSlots > 0 && transfer.paymentSlots <= 256,
            "withdraw" => removals == 0 && additions == 1 && paymentEmpty,
            "collect" => removals == 0 && additions > 0 && paymentEmpty,
            "tradeDeposit" => removals == 1 && additions == 0 && paymentEmpty,
            "tradeDelivery" => removals == 0 && additions > 0 && additions <= 12 && paymentEmpty,
            "currencyDeposit" => removals == 1 && additions == 0 && paymentEmpty,
            "currencyWithdraw" => removals == 0 && additions == 1 && paymentEmpty,
            _ => false
        };
        if (!ok) throw new InvalidDataException("The vendor transfer does not match its action.");
    }

    internal static string Payload(VendorTransfer transfer)
        => VendorInventory.Digest(Transport.Json(new { transfer.id, transfer.world, transfer.owner, transfer.character, transfer.requireServerSave, transfer.shop, transfer.operation, transfer.removals, transfer.additions, transfer.paymentPrefab, transfer.paymentAmount, transfer.paymentSlots }));

    /// <summary>
    /// Beyond identity and payload, it also requires a result whose id matches.
    /// </summary>
    private static void Check(Receipt? receipt, string scope, string id, string payload)
    {
        if (receipt == null || receipt.scope != scope || receipt.id != id || receipt.payload != payload || receipt.result == null || receipt.result.id != id)
            throw new InvalidDataException("A vendor transfer ID was reused with different contents. It is held for recovery.");
    }

    /// <summary>
    /// A full marker is returned as it is after Check. A compact completed marker is swapped for
    /// the journal, but only if the journal's result digest equals the stored one.
    /// </summary>
    private static Receipt Resolve(Receipt? marker, string scope, string id, string payload)
    {
        if (marker == null || marker.scope != scope || marker.id != id || marker.payload != payload)
            throw new InvalidDataException("A vendor transfer ID was reused with different contents. It is held for recovery.");
        if (marker.result != null) { Check(marker, scope, id, payload); return marker; }
        if (marker.phase != "complete" || string.IsNullOrEmpty(marker.resultDigest))
            throw new InvalidDataException("The vendor receipt is incomplete.");
        var journal = ReadJournal(scope, id);
        Check(journal, scope, id, payload);
        if (ResultDigest(journal!) != marker.resultDigest)
            throw new InvalidDataException("The vendor recovery journal does not match the character receipt.");
        return journal!;
    }

    private static string ResultDigest(Receipt receipt) => ResultDigest(receipt.result);
    internal static string ResultDigest(VendorResult result) => VendorInventory.Digest(Transport.Json(result));
    /// <summary>
    /// Builds the same marker key from the transfer's world and character fields instead of the
    /// live scope.
    /// </summary>
    internal static string ReceiptKey(VendorTransfer transfer) => Key(transfer.world + ":" + transfer.character, transfer.id);

    /// <summary>
    /// Journal files live under the BepInEx config path in WeaverEditor/vendor-receipts, with names
    /// taken from digests of the scope and the id.
    /// </summary>
    private static string JournalPath(string scope, string id) => LocalRecordPaths.Current(JournalDirectory(), VendorInventory.Digest(scope), VendorInventory.Digest(id));
    private static string JournalDirectory() => Path.Combine(Paths.ConfigPath, "WeaverEditor", "vendor-receipts");

    private static Receipt? ReadJournal(string scope, string id)
    {
        var path = LocalRecordPaths.Existing(JournalDirectory(), VendorInventory.Digest(scope), VendorInventory.Digest(id));
        if (path == null) return null;
        // An unreadable file throws instead of returning null. Otherwise Handle would treat the id
        // as a brand-new transfer.
        return Transport.Parse<Receipt>(LocalRecordPaths.ReadAllText(path)) ?? throw new InvalidDataException("The vendor recovery journal is unreadable.");
    }

    /// <summary>
    /// The JSON is written to a .new file and flushed through to disk. It then replaces the
    /// journal, keeping the previous copy as .old, or is moved into place when no journal exists
    /// yet.
    /// </summary>
    private static void WriteJournal(Receipt receipt)
    {
        var path = JournalPath(receipt.scope, receipt.id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".new";
        var bytes = Encoding.UTF8.GetBytes(Transport.Json(receipt));
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temporary, path, path + ".old");
        else File.Move(temporary, path);
    }

}
