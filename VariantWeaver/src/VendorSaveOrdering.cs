/*
 * Keeps a peer's inventory upload from being applied when it is older than the newest character
 * profile already confirmed for that peer. It does this by hooking two methods of the
 * character-storage plugin, found through reflection. The Postfix on the receiver method wraps the
 * handler that method returns, so each incoming package's leading sequence number is published in
 * a thread-static delivery for the length of the call. RecordProfile stores the highest confirmed
 * sequence per connection, and the Prefix on the inventory handler asks AllowInventory whether the
 * load may run. Supported and EnsureSupported check that both patches are in place before anything
 * relies on this ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

internal static class VendorSaveOrdering
{
    private const string WeaverId = "com.zenberel.weaver";
    private const string CharacterPluginId = "org.bepinex.plugins.servercharacters";
    private sealed class Delivery
    {
        public ZRpc rpc;
        public long sequence;
    }
    [ThreadStatic] private static Delivery current;
    private static readonly Dictionary<ZRpc, long> confirmedProfiles = new();

    /// <summary>
    /// Returns null when the plugin is not loaded or has no live instance, or when its assembly
    /// lacks the type or a static method with exactly these argument types.
    /// </summary>
    private static MethodInfo OptionalMethod(string typeName, string name, Type[] arguments)
    {
        if (!Chainloader.PluginInfos.TryGetValue(CharacterPluginId, out var info) || !info.Instance)
        {
            return null;
        }
        var target = info.Instance.GetType().Assembly.GetType(typeName, false);
        return target?.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
            null, arguments, null);
    }

    private static bool CharacterStoreReady
    {
        get
        {
            var method = OptionalMethod("ServerCharacters.ServerSide", "ConsumePlayerSaveUntilSkills", [typeof(ZPackage)]);
            // GetPatchInfo gives null for an unpatched method, so the lifted comparison is false
            // and the hooks stay off unless some transpiler already targets this method.
            return method != null && Harmony.GetPatchInfo(method)?.Transpilers.Count > 0;
        }
    }

    internal static MethodInfo ReceiverMethod => CharacterStoreReady
        ? OptionalMethod("ServerCharacters.Shared", "receiveCompressedFromPeer", [typeof(Action<ZRpc, byte[]>)])
        : null;
    internal static MethodInfo InventoryMethod => CharacterStoreReady
        ? OptionalMethod("ServerCharacters.ServerSide+PatchZNetOnNewConnection", "onReceivedInventory",
            [typeof(ZRpc), typeof(byte[])])
        : null;
    internal static bool Supported
    {
        get
        {
            var receiver = ReceiverMethod;
            var inventory = InventoryMethod;
            // Either lookup may be null, and the null-conditional comparison then fails the type
            // check, so one missing method is enough to report unsupported.
            if (receiver?.ReturnType != typeof(Action<ZRpc, ZPackage>) || inventory?.ReturnType != typeof(void))
            {
                return false;
            }
            var receiving = Harmony.GetPatchInfo(receiver);
            var loading = Harmony.GetPatchInfo(inventory);
            // Only patches registered under this mod's own Harmony id count, not any postfix or
            // prefix.
            return receiving?.Postfixes.Any(patch => patch.owner == WeaverId) == true
                && loading?.Prefixes.Any(patch => patch.owner == WeaverId) == true;
        }
    }

    internal static void EnsureSupported()
    {
        if (!Supported)
        {
            throw new InvalidOperationException(
                "This ServerCharacters version cannot confirm vendor save ordering. No items were changed.");
        }
    }

    internal static Action<ZRpc, ZPackage> Wrap(Action<ZRpc, ZPackage> receive)
    {
        return (rpc, package) =>
        {
            // Peeks at the sequence without consuming it, restoring the position even if ReadLong
            // throws, so the wrapped handler reads the package from its original start.
            var position = package.GetPos();
            long sequence;
            try { sequence = package.ReadLong(); }
            finally { package.SetPos(position); }
            // Saving the outer delivery and restoring it in finally keeps nested receives correct,
            // and because current is thread-static, other threads never see this delivery.
            var outer = current;
            current = new Delivery { rpc = rpc, sequence = sequence };
            try { receive(rpc, package); }
            finally { current = outer; }
        };
    }

    internal static void RecordProfile(ZRpc rpc)
    {
        // Only valid inside a wrapped receive for the same connection with a positive sequence;
        // anything else throws.
        if (current == null || !ReferenceEquals(current.rpc, rpc) || current.sequence <= 0)
        {
            throw new InvalidOperationException("The ServerCharacters save sequence could not be confirmed.");
        }
        Prune();
        // Keeps the maximum: with 5 stored, a record of 7 replaces it, while a late record of 3
        // leaves 5.
        if (!confirmedProfiles.TryGetValue(rpc, out var sequence) || current.sequence > sequence)
        {
            confirmedProfiles[rpc] = current.sequence;
        }
    }

    internal static bool AllowInventory(ZRpc rpc)
    {
        // Connections with no confirmed profile are not restricted.
        if (!confirmedProfiles.TryGetValue(rpc, out var sequence))
        {
            return true;
        }
        var delivery = current;
        // With 5 confirmed, an inventory in a delivery with sequence 4 is refused and one with 5
        // or more passes; an inventory load outside any wrapped receive is refused.
        return delivery != null && ReferenceEquals(delivery.rpc, rpc) && delivery.sequence >= sequence;
    }

    internal static void Prune()
    {
        if (!ZNet.instance)
        {
            return;
        }
        // Drops entries for connections that are no longer current peers.
        var connected = new HashSet<ZRpc>(ZNet.instance.GetPeers().Select(peer => peer.m_rpc));
        foreach (var rpc in confirmedProfiles.Keys.Where(rpc => !connected.Contains(rpc)).ToArray())
        {
            confirmedProfiles.Remove(rpc);
        }
    }

    internal static void Reset()
    {
        confirmedProfiles.Clear();
        current = null;
    }
}

[HarmonyPatch]
internal static class VendorServerCharacterReceiver
{
    /// <summary>
    /// Harmony skips this patch class when Prepare returns false, that is, when the method is
    /// missing or returns an unexpected type.
    /// </summary>
    static bool Prepare() => VendorSaveOrdering.ReceiverMethod?.ReturnType == typeof(Action<ZRpc, ZPackage>);
    static MethodBase TargetMethod() => VendorSaveOrdering.ReceiverMethod;
    static void Postfix(ref Action<ZRpc, ZPackage> __result)
    {
        __result = VendorSaveOrdering.Wrap(__result);
    }
}

[HarmonyPatch]
internal static class VendorServerInventoryOrdering
{
    static bool Prepare() => VendorSaveOrdering.InventoryMethod?.ReturnType == typeof(void);
    static MethodBase TargetMethod() => VendorSaveOrdering.InventoryMethod;
    /// <summary>
    /// Returning false makes Harmony skip the plugin's inventory handler; __0 binds the first
    /// argument by position.
    /// </summary>
    static bool Prefix(ZRpc __0)
    {
        return VendorSaveOrdering.AllowInventory(__0);
    }
}
