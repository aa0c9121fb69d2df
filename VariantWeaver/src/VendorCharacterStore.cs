/*
 * Tracks, per network peer, proofs that the ServerCharacters plugin saved a character file holding
 * a vendor receipt, so that a pending vendor transfer can be confirmed against that save. The
 * Harmony postfix runs after that plugin's profile handler returns and passes the connection and
 * profile to Saved. Saved reloads the file, checks it matches the in-memory bytes, reads receipts
 * from the file's extension data and records one Proof per matching pending transfer. Confirmed
 * later finds a Proof by connection, owner, character, transfer, save hash and result digest, then
 * reloads and rehashes the file. Both paths push the loaded inventory into the plugin's cache, and
 * Reset clears the shared proof table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Bootstrap;
using HarmonyLib;
using VariantWeaver.Core;

namespace VariantWeaver;

/// <summary>
/// Patches the ServerCharacters profile-receive handler only when SaveMethod resolves and returns
/// PlayerProfile, because the postfix reads that return value as __result; __0 is the handler's
/// first argument, the sending ZRpc.
/// </summary>
[HarmonyPatch]
internal static class VendorServerCharacterSave
{
    private static bool Prepare() => VendorCharacterStore.SaveMethod?.ReturnType == typeof(PlayerProfile);
    private static MethodBase TargetMethod() => VendorCharacterStore.SaveMethod;
    private static void Postfix(ZRpc __0, PlayerProfile __result) => VendorCharacterStore.Saved(__0, __result);
}

internal static class VendorCharacterStore
{
    public const string PluginId = "org.bepinex.plugins.servercharacters";
    private const string WeaverId = "com.zenberel.weaver";
    /// <summary>
    /// Proofs keyed by peer uid; each list holds at most one proof per transfer id, because Saved
    /// removes the older one before adding.
    /// </summary>
    private static readonly Dictionary<long, List<Proof>> saves = new();
    /// <summary>
    /// Reflected handle to the profile's raw character bytes; RequireSupported and Saved refuse to
    /// work when it is missing.
    /// </summary>
    private static readonly FieldInfo PlayerData = AccessTools.Field(typeof(PlayerProfile), "m_playerData");
    /// <summary>
    /// One accepted save: the connection and host it came from, the character and transfer it
    /// covers, the SHA-256 of the saved bytes, the receipt's result digest, where to reload the
    /// file from, and a deadline on the plugin clock.
    /// </summary>
    private sealed class Proof
    {
        public ZRpc rpc;
        public string owner;
        public long character;
        public string transfer;
        public string hash;
        public string resultDigest;
        public string filename;
        public FileHelpers.FileSource source;
        public double expires;
    }
    /// <summary>
    /// A vendor receipt stored as an extension string in the character data; phase "complete"
    /// carries only resultDigest, while "applied" carries the full result, whose digest is computed
    /// on read.
    /// </summary>
    [Serializable]
    private sealed class Receipt
    {
        public string id = "";
        public string scope = "";
        public string payload = "";
        public string phase = "";
        public string resultDigest = "";
        public VendorResult result;
    }
    /// <summary>
    /// Looks up a type in the ServerCharacters plugin's assembly, returning null when the plugin is
    /// not loaded or the type is absent; the properties that follow repeat this lookup on every
    /// access.
    /// </summary>
    private static System.Type OptionalType(string name) =>
        Chainloader.PluginInfos.TryGetValue(PluginId, out var info) ? info.Instance?.GetType().Assembly.GetType(name, false) : null;
    private static System.Type ServerType => OptionalType("ServerCharacters.ServerSide");
    private static MethodInfo ReadInventory =>
        ServerType == null ? null : AccessTools.Method(ServerType, "ReadInventoryFromProfile");
    private static MethodInfo BeforeSkills =>
        ServerType == null ? null : AccessTools.Method(ServerType, "ConsumePlayerSaveUntilSkills");
    private static FieldInfo Inventories =>
        ServerType == null ? null : AccessTools.Field(ServerType, "Inventories");
    private static FieldInfo ProfileNames =>
        ServerType == null ? null : AccessTools.Field(ServerType, "peerProfileNameMap");
    private static MethodInfo ProfileName =>
        OptionalType("ServerCharacters.Utils+ProfileName") is var type && type != null ? AccessTools.Method(type, "fromPeer") : null;
    /// <summary>
    /// Returns the handler only if ConsumePlayerSaveUntilSkills already carries a transpiler;
    /// otherwise it returns null, so the patch's Prepare declines and RequireSupported throws.
    /// </summary>
    internal static MethodInfo SaveMethod
    {
        get
        {
            if (BeforeSkills == null || !(Harmony.GetPatchInfo(BeforeSkills)?.Transpilers.Count > 0))
                return null;
            var type = OptionalType("ServerCharacters.ServerSide+PatchZNetOnNewConnection");
            return type == null ? null : AccessTools.Method(type, "onReceivedProfile", new[] { typeof(ZRpc), typeof(byte[]) });
        }
    }

    /// <summary>
    /// A zero peer id never requires a ServerCharacters save.
    /// </summary>
    public static bool Required(long peer) => peer != 0L && Chainloader.PluginInfos.ContainsKey(PluginId);
    /// <summary>
    /// Throws before any transfer is touched when a reflective hook is missing or no postfix owned
    /// by WeaverId is attached to the save handler.
    /// </summary>
    public static void RequireSupported()
    {
        VendorSaveOrdering.EnsureSupported();
        var save = SaveMethod;
        var patch = save == null ? null : Harmony.GetPatchInfo(save);
        var postfix = save?.ReturnType == typeof(PlayerProfile) && patch?.Postfixes.Any(patch => patch.owner == WeaverId) == true;
        var skills = BeforeSkills;
        var transpiler = skills != null && Harmony.GetPatchInfo(skills)?.Transpilers.Count > 0;
        if (!postfix || !transpiler || PlayerData == null || ReadInventory == null || Inventories == null ||
            ProfileNames == null || ProfileName == null)
            throw new InvalidOperationException("This ServerCharacters version cannot confirm vendor saves. No items were changed.");
    }

    /// <summary>
    /// Returns true only when a stored proof matches every field of this transfer and result, and
    /// the file still loads with the same player id and SHA-256 that Saved recorded; any exception
    /// counts as unconfirmed.
    /// </summary>
    public static bool Confirmed(long peerId, VendorTransfer transfer, VendorResult result, string hash, double now)
    {
        var peer = ZNet.instance?.GetPeer(peerId);
        // The hash must have the 64-character form that Digest produces, because 32 hash bytes
        // become 64 hex characters.
        if (peer == null || !peer.IsReady() || transfer == null || transfer.state != "pending" ||
            result == null || result.id != transfer.id || result.pending || string.IsNullOrEmpty(hash) ||
            hash.Length != 64 || !saves.TryGetValue(peerId, out var list))
            return false;
        // Drops expired or stale proofs first, so an outdated proof cannot match.
        PrunePeerProofs(peerId, peer, Plugin.Instance.Server.PendingVendorTransfers(peerId), now);
        var owner = peer.m_socket.GetHostName();
        var digest = VendorClient.ResultDigest(result);
        // The owner is compared with both the live socket host and the transfer's owner, so a
        // proof made on another connection or for another owner is never matched.
        var proof = list.FirstOrDefault(proof =>
            ReferenceEquals(proof.rpc, peer.m_rpc) && proof.owner == owner && proof.owner == transfer.owner &&
            proof.character == transfer.character && proof.transfer == transfer.id && proof.hash == hash &&
            proof.resultDigest == digest);
        if (proof == null)
            return false;
        try
        {
            var profile = new PlayerProfile(proof.filename, proof.source);
            if (!profile.Load() || profile.GetPlayerID() != proof.character || PlayerData.GetValue(profile) is not byte[] bytes || Digest(bytes) != proof.hash)
                return false;
            // Refreshes the ServerCharacters inventory cache from the file just verified; if that
            // throws, the catch returns false.
            RefreshInventoryCache(peer, profile);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds proofs only when the returned profile equals, byte for byte, the copy reloaded from
    /// its file, so each proof describes what the file holds and not just what was received.
    /// </summary>
    internal static void Saved(ZRpc rpc, PlayerProfile profile)
    {
        var plugin = Plugin.Instance;
        if (plugin == null || !plugin.IsServer || profile == null || PlayerData == null) return;
        try
        {
            // Maps the connection back to its peer; an unknown or not-ready peer is ignored.
            var peer = ZNet.instance.GetPeers().Find(candidate => ReferenceEquals(candidate.m_rpc, rpc));
            if (peer == null || !peer.IsReady()) return;
            // Only pending transfers flagged requireServerSave for this exact character can be
            // proven by this save.
            var pending = plugin.Server.PendingVendorTransfers(peer.m_uid).Where(transfer =>
                transfer.state == "pending" && transfer.requireServerSave &&
                transfer.character == profile.GetPlayerID()).ToList();
            PrunePeerProofs(peer.m_uid, peer, pending, plugin.Now);
            if (pending.Count == 0) return;
            var data = PlayerData.GetValue(profile) as byte[];
            var durable = new PlayerProfile(profile.GetFilename(), profile.m_fileSource);
            if (data == null || !durable.Load() || durable.GetPlayerID() != profile.GetPlayerID() ||
                PlayerData.GetValue(durable) is not byte[] saved ||
                !saved.SequenceEqual(data)) return;
            var receipts = ReadReceipts(saved, pending);
            var accepted = new List<Proof>();
            foreach (var transfer in pending)
            {
                // Skips a transfer whose receipt is missing or whose id, scope or payload differs,
                // so a receipt cannot serve another transfer; for example, world "w" and character
                // 42 must give the scope "w:42".
                if (!receipts.TryGetValue(VendorClient.ReceiptKey(transfer), out var receipt)) continue;
                if (receipt.id != transfer.id ||
                    receipt.scope != transfer.world + ":" + transfer.character ||
                    receipt.payload != VendorClient.Payload(transfer)) continue;
                string resultDigest;
                // Any other phase, or a result that is absent, still pending or for another id,
                // produces no proof.
                if (receipt.phase == "complete" && receipt.result == null) resultDigest = receipt.resultDigest;
                else if (receipt.phase == "applied" && receipt.result != null && receipt.result.id == transfer.id && !receipt.result.pending) resultDigest = VendorClient.ResultDigest(receipt.result);
                else continue;
                if (string.IsNullOrEmpty(resultDigest) || resultDigest.Length != 64) continue;
                // The hash is taken of the reloaded bytes, and the proof expires 120 units of
                // plugin.Now after this save.
                accepted.Add(new Proof
                {
                    rpc = rpc, owner = peer.m_socket.GetHostName(), character = transfer.character,
                    transfer = transfer.id, hash = Digest(saved), resultDigest = resultDigest,
                    filename = durable.GetFilename(), source = durable.m_fileSource,
                    expires = plugin.Now + 120
                });
            }
            if (accepted.Count == 0) return;
            VendorSaveOrdering.RecordProfile(rpc);
            RefreshInventoryCache(peer, durable);
            // Sweeps every peer's list, dropping expired proofs and proofs whose peer is gone or
            // now on another connection, and removes emptied entries; ToArray lets entries be
            // removed during the loop.
            foreach (var entry in saves.ToArray())
            {
                entry.Value.RemoveAll(proof => proof.expires < plugin.Now || !ReferenceEquals(ZNet.instance.GetPeer(entry.Key)?.m_rpc, proof.rpc));
                if (entry.Value.Count == 0) saves.Remove(entry.Key);
            }
            if (!saves.TryGetValue(peer.m_uid, out var list)) saves.Add(peer.m_uid, list = new());
            foreach (var proof in accepted)
            {
                // A newer save replaces any earlier proof for the same transfer.
                list.RemoveAll(old => old.transfer == proof.transfer);
                list.Add(proof);
            }
        }
        catch (Exception error)
        {
            // Failures, such as an unsupported data version thrown by ReadReceipts, are logged
            // instead of propagating out of the postfix.
            plugin.LogWarning("Vendor character save: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Keeps only proofs that are unexpired, from the peer's current connection and host, and for a
    /// transfer still pending with requireServerSave for that host; removes the peer entry when
    /// none remain.
    /// </summary>
    private static void PrunePeerProofs(long peerId, ZNetPeer peer, IEnumerable<VendorTransfer> pending, double now)
    {
        if (!saves.TryGetValue(peerId, out var list)) return;
        var owner = peer.m_socket.GetHostName();
        var active = new HashSet<string>(pending.Where(transfer =>
            transfer.state == "pending" && transfer.requireServerSave && transfer.owner == owner).Select(transfer => transfer.id));
        list.RemoveAll(proof => proof.expires < now || !ReferenceEquals(proof.rpc, peer.m_rpc) ||
            proof.owner != owner || !active.Contains(proof.transfer));
        if (list.Count == 0) saves.Remove(peerId);
    }

    /// <summary>
    /// Checks that the data version lies between 27 and 34, rewinds, and lets the ServerCharacters
    /// reader consume the data up to the skills. It then skips the skill entries and scans the
    /// extension key/value strings for the receipt keys of the pending transfers.
    /// </summary>
    private static Dictionary<string, Receipt> ReadReceipts(byte[] saved, List<VendorTransfer> pending)
    {
        var active = new HashSet<string>(pending.Select(VendorClient.ReceiptKey));
        var result = new Dictionary<string, Receipt>();
        var package = new ZPackage(saved);
        var version = package.ReadInt();
        if (version is < 27 or > 34) throw new InvalidOperationException("Unsupported character data version for vendor receipts.");
        package.SetPos(0);
        BeforeSkills.Invoke(null, new object[] { package });
        var skillVersion = package.ReadInt();
        if (skillVersion is < 1 or > 2) throw new InvalidOperationException("Unsupported saved skills version.");
        var skills = Count(package, 10_000);
        // Each skill entry is an int and a float, plus a second float from skill version 2 onward.
        for (var i = 0; i < skills; i++) { package.ReadInt(); package.ReadSingle(); if (skillVersion >= 2) package.ReadSingle(); }
        var extensions = Count(package, 200_000);
        for (var i = 0; i < extensions; i++)
        {
            var key = package.ReadString();
            var content = package.ReadString();
            // Unrelated extensions are skipped; a wanted key that appears twice, or content over
            // 524,288 characters, rejects the whole save.
            if (!active.Contains(key)) continue;
            if (content.Length > 524_288 || result.ContainsKey(key)) throw new InvalidOperationException("Invalid saved vendor receipt.");
            // A parse result that is not a Receipt is left out instead of rejected.
            if (Transport.Parse<Receipt>(content) is Receipt receipt) result.Add(key, receipt);
        }
        return result;
    }

    /// <summary>
    /// Reads a collection length and throws when it is negative or above maximum, so corrupt data
    /// cannot drive a huge loop.
    /// </summary>
    private static int Count(ZPackage package, int maximum)
    {
        var count = package.ReadInt();
        if (count < 0 || count > maximum) throw new InvalidOperationException("Invalid character data collection.");
        return count;
    }

    /// <summary>
    /// Stores the profile's inventory bytes in the ServerCharacters static cache under the peer's
    /// profile identity. The identity is reused from the name map, or computed and then stored
    /// there; the method throws if any piece is unavailable.
    /// </summary>
    private static void RefreshInventoryCache(ZNetPeer peer, PlayerProfile profile)
    {
        if (Inventories.GetValue(null) is not IDictionary inventories ||
            ProfileNames.GetValue(null) is not IDictionary names ||
            ReadInventory.Invoke(null, new object[] { profile }) is not byte[] bytes)
            throw new InvalidOperationException("ServerCharacters inventory cache could not be confirmed.");
        var identity = names.Contains(peer) ? names[peer] : ProfileName.Invoke(null, new object[] { peer });
        if (identity == null) throw new InvalidOperationException("ServerCharacters player identity is unavailable.");
        names[peer] = identity;
        inventories[identity] = bytes;
    }

    /// <summary>
    /// Lowercase hex SHA-256: BitConverter gives "AB-01-…", and removing the dashes and lowering
    /// the case gives 64 characters such as "ab01…".
    /// </summary>
    private static string Digest(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Clears all proofs together with the save-ordering state.
    /// </summary>
    public static void Reset()
    {
        saves.Clear();
        VendorSaveOrdering.Reset();
    }
}
