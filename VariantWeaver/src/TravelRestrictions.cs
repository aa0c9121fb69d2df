/*
 * Decides whether the local player may use travel actions, returning an empty string to allow or a
 * denial message. BlockReason reads a bitmask of rules; for the item rule it scans a snapshot of
 * carried items against server blocked and allowed prefab lists, then asks the game whether each
 * carried inventory is teleportable. While that check runs, thread-static fields hold the
 * inventories, overrides and exempt carriers, and the Harmony prefix on Inventory.IsTeleportable
 * reads them through TryInventoryAllowance to override the game's answer. BlockOutgoingRequest
 * applies the result to travel packets before they are sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver;
internal static class TravelRestrictions
{
    private const int EncumberedRule = 1;
    private const int RestrictedItemsRule = 2;
    /// <summary>
    /// Any bit outside this mask makes BlockReason deny, so an unknown rule is never silently
    /// ignored.
    /// </summary>
    private const int KnownRules = EncumberedRule | RestrictedItemsRule;
    private const int StrongholdToolTier = 1000;
    private const GlobalKeys TeleportAllItemsKey = (GlobalKeys)35;
    private const string BlockedInventoryMessage = "Your travel requirements could not be checked. Try again when your inventory is ready.";
    private const string InventoryBlockedMessage = "You cannot use WeaverEditor travel while carrying non-teleportable items. Store them first.";
    /// <summary>
    /// These three are set only inside InventoriesAllowTravel and are null elsewhere, so the
    /// IsTeleportable prefix defers to the game outside that call.
    /// </summary>
    [ThreadStatic]
    private static HashSet<Inventory>? checkedInventories;
    [ThreadStatic]
    private static PrefabOverrides? checkedOverrides;
    [ThreadStatic]
    private static HashSet<ItemDrop.ItemData>? checkedCarriers;
    /// <summary>
    /// Holds the last parsed lists; Overrides reuses it while the policy text is unchanged.
    /// </summary>
    private static PrefabOverrides cachedOverrides = new("", "");
    private sealed class PrefabOverrides
    {
        internal readonly string blockedText;
        internal readonly string allowedText;
        internal readonly HashSet<string> blocked;
        internal readonly HashSet<string> allowed;
        internal PrefabOverrides(string blockedText, string allowedText)
        {
            this.blockedText = blockedText;
            this.allowedText = allowedText;
            blocked = RestrictedTravelItems.ParsePrefabs(blockedText);
            allowed = RestrictedTravelItems.ParsePrefabs(allowedText);
        }
    }
    internal static string BlockReason(Player player, int rules)
    {
        return BlockReason(player, rules, null);
    }
    internal static string BlockReason(Player player, int rules, ServerPolicy? policy)
    {
        // Order matters: unknown bits deny even when known bits are also set, and only a mask of
        // exactly 0 allows without looking at the player.
        if ((rules & ~KnownRules) != 0)
            return BlockedInventoryMessage;
        if (rules == 0)
            return "";
        if (!player)
            return BlockedInventoryMessage;
        try
        {
            if ((rules & RestrictedItemsRule) != 0)
            {
                PrefabOverrides overrides = Overrides(policy);
                if (player.GetInventory() == null)
                    return BlockedInventoryMessage;
                // The second argument tells the snapshot whether an allowed list is in effect.
                InventoryInspection.TravelSnapshot carried = InventoryInspection.ReadTravelInventory(player, overrides.allowed.Count > 0);
                HashSet<ItemDrop.ItemData> derivedCarriers = DerivedCarriers(carried, overrides);
                foreach (ItemDrop.ItemData? stack in carried.items)
                {
                    // A null stack or stack without shared data denies travel instead of being
                    // skipped.
                    if (stack?.m_shared == null)
                        return BlockedInventoryMessage;
                    string prefabName = stack.m_dropPrefab ? stack.m_dropPrefab.name : "";
                    if (RestrictedTravelItems.IsRestricted(
                            prefabName,
                            stack.m_shared.m_teleportable,
                            stack.m_shared.m_toolTier,
                            overrides.blocked,
                            overrides.allowed) &&
                        !derivedCarriers.Contains(stack))
                    {
                        string itemName = Localization.instance != null
                            ? Localization.instance.Localize(stack.m_shared.m_name)
                            : prefabName;
                        // Angle brackets and line breaks become spaces and the name is capped at
                        // 128 characters before it goes into the message.
                        itemName = (itemName ?? "").Replace('<', ' ').Replace('>', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
                        if (itemName.Length > 128)
                            itemName = itemName.Substring(0, 128);
                        return "You cannot use WeaverEditor travel while carrying non-teleportable items. Store them first." + (itemName == "" ? "" : " Item: " + itemName);
                    }
                }
                // Runs after the per-stack scan, so contents inside carried inventories are judged
                // by IsTeleportable with the overrides applied.
                if (!InventoriesAllowTravel(carried, overrides, derivedCarriers))
                    return InventoryBlockedMessage;
            }
            // Checked only after the item rule passes, so a player both carrying restricted items
            // and encumbered sees the item message.
            if ((rules & EncumberedRule) != 0 && player.IsEncumbered())
                return "You cannot use WeaverEditor travel while encumbered. Reduce your carried weight first.";
            return "";
        }
        catch (Exception)
        {
            return BlockedInventoryMessage;
        }
    }
    private static PrefabOverrides Overrides(ServerPolicy? policy)
    {
        // A null policy means both lists are empty.
        string blocked = policy?.BlockedTravelItems ?? "";
        string allowed = policy?.AllowedTravelItems ?? "";
        PrefabOverrides cached = cachedOverrides;
        if (cached.blockedText == blocked && cached.allowedText == allowed)
            return cached;
        cached = new PrefabOverrides(blocked, allowed);
        cachedOverrides = cached;
        return cached;
    }
    /// <summary>
    /// A backpack carrier is exempt only if its own stack and its drop prefab's item are both below
    /// StrongholdToolTier, the prefab's item is teleportable, and the stack is not restricted when
    /// judged as teleportable, leaving only the lists and tier to decide.
    /// </summary>
    private static HashSet<ItemDrop.ItemData> DerivedCarriers(InventoryInspection.TravelSnapshot carried, PrefabOverrides overrides)
    {
        HashSet<ItemDrop.ItemData> carriers = new();
        foreach (KeyValuePair<ItemDrop.ItemData, Inventory> carrier in carried.backpackCarriers)
        {
            ItemDrop.ItemData? stack = carrier.Key;
            if (stack?.m_shared == null || !stack.m_dropPrefab || stack.m_shared.m_toolTier >= StrongholdToolTier)
                continue;
            ItemDrop? pickup = stack.m_dropPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData? item = pickup?.m_itemData?.m_shared;
            if (item != null && item.m_teleportable && item.m_toolTier < StrongholdToolTier &&
                !RestrictedTravelItems.IsRestricted(
                    stack.m_dropPrefab.name,
                    true,
                    stack.m_shared.m_toolTier,
                    overrides.blocked,
                    overrides.allowed))
            {
                carriers.Add(stack);
            }
        }
        return carriers;
    }
    private static bool InventoriesAllowTravel(InventoryInspection.TravelSnapshot carried, PrefabOverrides overrides, HashSet<ItemDrop.ItemData> derivedCarriers)
    {
        // The previous values are saved and restored in finally, so a nested call leaves the outer
        // check's context intact.
        HashSet<Inventory>? previousInventories = checkedInventories;
        PrefabOverrides? previousOverrides = checkedOverrides;
        HashSet<ItemDrop.ItemData>? previousCarriers = checkedCarriers;
        try
        {
            // Without an allowed list the context is cleared, and the prefix lets the game decide
            // for every inventory.
            if (overrides.allowed.Count > 0)
            {
                checkedInventories = new HashSet<Inventory>(carried.inventories);
                checkedOverrides = overrides;
                checkedCarriers = derivedCarriers;
            }
            else
            {
                checkedInventories = null;
                checkedOverrides = null;
                checkedCarriers = null;
            }
            foreach (Inventory inventory in carried.inventories)
            {
                // False is passed for allowAllItems, so the game's own answer is strict unless
                // TryInventoryAllowance overrides it.
                if (!inventory.IsTeleportable(false))
                    return false;
            }
            return true;
        }
        finally
        {
            checkedInventories = previousInventories;
            checkedOverrides = previousOverrides;
            checkedCarriers = previousCarriers;
        }
    }

    /// <summary>
    /// A null inventory denies the whole set; cargo gets no carrier exemptions.
    /// </summary>
    internal static bool CargoInventoriesAllowTravel(IEnumerable<Inventory> inventories, ServerPolicy policy)
    {
        var snapshot = new InventoryInspection.TravelSnapshot();
        foreach (Inventory inventory in inventories)
        {
            if (inventory == null)
                return false;
            snapshot.inventories.Add(inventory);
        }
        return InventoriesAllowTravel(snapshot, Overrides(policy), new HashSet<ItemDrop.ItemData>());
    }
    /// <summary>
    /// Returns false to let the game decide; returns true with allowed set to replace the game's
    /// answer.
    /// </summary>
    internal static bool TryInventoryAllowance(Inventory inventory, bool allowAllItems, out bool allowed)
    {
        allowed = false;
        if (checkedInventories == null || !checkedInventories.Contains(inventory) || checkedOverrides == null)
            return false;
        PrefabOverrides overrides = checkedOverrides;
        bool explicitlyAllowed = false, strongholdAccess = false, unapprovedRestricted = false;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            // checkedCarriers is set whenever checkedOverrides is, which the guard above requires.
            bool allowedItem = checkedCarriers!.Contains(item) ||
                RestrictedTravelItems.IsExplicitlyAllowed(prefab, overrides.blocked, overrides.allowed);
            if (item.m_shared.m_toolTier >= StrongholdToolTier)
            {
                if (allowedItem)
                    explicitlyAllowed = true;
                else
                    strongholdAccess = true;
            }
            if (!item.m_shared.m_teleportable)
            {
                if (allowedItem)
                    explicitlyAllowed = true;
                else
                    unapprovedRestricted = true;
            }
        }
        // If no item needed an allowance, the game's own answer stands.
        if (!explicitlyAllowed)
            return false;
        // One explicitly allowed item with another unapproved non-teleportable item gives allowed
        // only when allowAllItems or TeleportAllItemsKey is set; an unapproved StrongholdToolTier
        // item always denies.
        allowed = !strongholdAccess &&
            (allowAllItems || ZoneSystem.instance.GetGlobalKey(TeleportAllItemsKey) || !unapprovedRestricted);
        return true;
    }
    internal static ServerPolicy EffectPolicy(Packet effect, ServerPolicy current)
    {
        // Only a strictly newer revision with both lists present replaces the policy; revision 4
        // over a current 4 keeps the current one.
        if (effect.travelRulesRevision <= current.TravelRulesRevision ||
            effect.blockedTravelItems == null || effect.allowedTravelItems == null)
        {
            return current;
        }
        return new ServerPolicy
        {
            BlockedTravelItems = effect.blockedTravelItems,
            AllowedTravelItems = effect.allowedTravelItems,
            TravelRulesRevision = effect.travelRulesRevision
        };
    }
    internal static string LocalReason(Plugin plugin)
    {
        if (!plugin || !Player.m_localPlayer)
            return BlockedInventoryMessage;
        // The server reads its own policy; a client uses the policy from its view, and without one
        // travel is denied.
        ServerPolicy? policy = plugin.IsServer ? plugin.Policy : plugin.View?.policy;
        if (policy == null)
            return BlockedInventoryMessage;
        return BlockReason(Player.m_localPlayer, TravelRules.FromPolicy(policy), policy);
    }
    internal static bool BlockOutgoingRequest(Plugin plugin, Packet packet)
    {
        // Only these ops, and social only with homeVisit, checkpointReturn or checkpointRespawn,
        // are checked; other packets pass unchanged.
        if (packet == null ||
            (packet.op != "warp" && packet.op != "weaverReturn" && packet.op != "teleportPlayer" &&
             packet.op != "warpPortalUse" &&
             (packet.op != "social" || (packet.a != "homeVisit" && packet.a != "checkpointReturn" &&
                                        packet.a != "checkpointRespawn"))))
        {
            return false;
        }
        string blocked = LocalReason(plugin);
        if (blocked == "")
            return false;
        Notify(plugin, Player.m_localPlayer, blocked);
        return true;
    }
    internal static void Notify(Plugin plugin, Player player, string message)
    {
        message = ActionMessages.Denial(message, "travel");
        if (plugin)
            plugin.SetStatus(message, true);
        // HUD errors are swallowed so the status update above still counts as the notice.
        try
        {
            if (player)
                player.Message(MessageHud.MessageType.Center, message, 0, null, false);
        }
        catch (Exception)
        {
        }
    }
}
/// <summary>
/// The prefix lets travel checks made inside InventoriesAllowTravel use the server lists instead of
/// only the game's teleportable flags.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
internal static class WeaverInventoryTravelAllowance
{
    /// <summary>
    /// Last priority with the __runOriginal check means an earlier prefix that already skipped the
    /// original keeps its result.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(Inventory __instance, bool allowAllItems, bool __runOriginal, ref bool __result)
    {
        if (!__runOriginal || !TravelRestrictions.TryInventoryAllowance(__instance, allowAllItems, out bool allowed))
            return true;
        __result = allowed;
        // Returning false skips the game's method and uses __result as its answer.
        return false;
    }
}
