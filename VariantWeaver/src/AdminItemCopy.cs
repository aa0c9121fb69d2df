/*
 * Administrative helpers for building, flight and item copying. A thread-static depth counter
 * marks when the local player is running a build operation (placing, removing, repairing or
 * updating placement). While that counter is raised and the matching plugin switch is on, Harmony
 * postfixes clear the no-build-location result and grant ward access. A prefix raises the counter
 * and a finalizer lowers it, so the scope unwinds even when the patched method throws. The flight
 * helper restores the debug-fly flag, preferring the game's replicated toggle. The item copy keeps
 * an item's quality and adds Epic Loot enchantments only when they validate and a probe item
 * reproduces them.
 */
#pragma warning disable CS1591
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Newtonsoft.Json.Linq;
using VariantWeaver.Core;

namespace VariantWeaver
{
public sealed partial class Server : IGraphHost, IGraphCooldownBypass
{
    private enum SizeOrigin
    {
        Admin,
        GraphPermanent,
        GraphZone
    }
}

/// <summary>
/// The counter is a depth rather than a flag, so nested patched calls each enter and exit without
/// ending the outer scope early.
/// </summary>
internal static class AdminBuildAccess
{
    /// <summary>
    /// Each thread keeps its own count. Work on any other thread sees zero and gets no bypass.
    /// </summary>
    [ThreadStatic] private static int depth;

    /// <summary>
    /// The plugin switch is read at query time, so turning it off mid-operation ends the bypass
    /// even while depth is still raised.
    /// </summary>
    internal static bool Active =>
        depth > 0 && Plugin.Instance?.LocalAdminBuildBypass == true;

    internal static bool MysticalActive =>
        depth > 0 && Plugin.Instance?.LocalAdminMysticalBuildBypass == true;

    /// <summary>
    /// Returns the token that Exit needs. For a remote player, or when both switches are off, it
    /// returns false and depth stays unchanged.
    /// </summary>
    internal static bool Enter(Player player)
    {
        if (!player || player != Player.m_localPlayer || Plugin.Instance == null ||
            (!Plugin.Instance.LocalAdminBuildBypass &&
             !Plugin.Instance.LocalAdminMysticalBuildBypass)) return false;
        ++depth;
        return true;
    }

    internal static void Exit(bool entered)
    {
        // Only counted entries decrement. The clamp keeps depth from going below zero.
        if (entered) depth = Math.Max(0, depth - 1);
    }
}

// Apply the admin build switch once per local build operation. Finalizers
// always match entries LIFO, so they must not be staged independently from
// their Prefix.
[HarmonyPatch]
internal static class AdminBuildScope
{
    /// <summary>
    /// Patching is skipped entirely when no target method exists in the running game.
    /// </summary>
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethods().Any();

    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Every overload with one of these names is patched.
        HashSet<string> names = new HashSet<string>
        {
            "PlacePiece", "RemovePiece", "Repair",
            "UpdatePlacementGhost", "UpdatePlacement"
        };
        // The DeclaringType test excludes methods inherited from base classes.
        return typeof(Player)
            .GetMethods(System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Public)
            .Where(method => method.DeclaringType == typeof(Player) && names.Contains(method.Name))
            .Cast<MethodBase>();
    }

    /// <summary>
    /// Very high priority raises depth before most other prefixes run. __state records whether this
    /// particular call counted.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Player __instance, out bool __state) =>
        __state = AdminBuildAccess.Enter(__instance);

    /// <summary>
    /// Finalizers run even when the method throws, and returning __exception passes any exception
    /// on unchanged.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(Exception __exception, bool __state)
    {
        AdminBuildAccess.Exit(__state);
        return __exception;
    }
}

// The no-build area is modeled as a Location. Run last and only inside a
// verified local admin build operation.
[HarmonyPatch]
internal static class AdminBuildNoBuildZone
{
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethods().Any();

    private static IEnumerable<MethodBase> TargetMethods()
    {
        return typeof(Location)
            .GetMethods(System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)
            .Where(method => method.Name == "IsInsideNoBuildLocation" &&
                             method.ReturnType == typeof(bool))
            .Cast<MethodBase>();
    }

    [HarmonyPostfix] [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result)
    {
        // This only turns a blocked result into allowed. Running last means earlier postfixes
        // cannot restore the block.
        if (__result && AdminBuildAccess.MysticalActive) __result = false;
    }
}

// A ward is governed by PrivateArea. Run last, and only for the verified
// local Player's build operation.
[HarmonyPatch]
internal static class AdminBuildWardAccess
{
    [HarmonyPrepare]
    private static bool Prepare() => TargetMethods().Any();

    private static IEnumerable<MethodBase> TargetMethods()
    {
        return typeof(PrivateArea)
            .GetMethods(System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)
            .Where(method => method.Name == "CheckAccess" &&
                             method.ReturnType == typeof(bool))
            .Cast<MethodBase>();
    }

    [HarmonyPostfix] [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result)
    {
        // Only a denial is overturned, and only while the plain build bypass is active for the
        // local player.
        if (!__result && AdminBuildAccess.Active) __result = true;
    }
}

internal static class AdminFlight
{
    /// <summary>
    /// AccessTools.Field yields null if the field is absent. The null-conditional uses below then
    /// make NativeFlying false and SetValue a no-op.
    /// </summary>
    private static readonly System.Reflection.FieldInfo debugFly =
        AccessTools.Field(typeof(Player), "m_debugFly");

    /// <summary>
    /// Reads false for a missing player, a missing field or a non-bool value.
    /// </summary>
    internal static bool NativeFlying(Player player) =>
        player && debugFly?.GetValue(player) is bool state && state;

    internal static bool HasNativeState(Player player)
    {
        // Reports whether the player has a valid network view, which is the state the replicated
        // path writes to.
        var node = player ? player.GetComponent<ZNetView>() : null;
        return node && node.IsValid();
    }

    internal static void Restore(Player player, bool flying)
    {
        // Returns early when the player is already in the requested state, so the toggle below
        // cannot flip it the wrong way.
        if (!player || NativeFlying(player) == flying) return;

        // Prefer Valheim's replicated path. A direct SetValue on a
        // non-owner client only changes that client's local copy.
        var node = player.GetComponent<ZNetView>();
        // The toggle is tried only when a valid view and the message HUD both exist. The state is
        // then checked again, and the code falls through if the toggle did not reach the target.
        if (node && node.IsValid() && MessageHud.instance)
        {
            player.ToggleDebugFly();
            if (NativeFlying(player) == flying) return;
        }

        // Fallback: set the field directly, then write the same value to the ZDO so it is
        // replicated.
        debugFly?.SetValue(player, flying);
        if (node && node.IsValid())
            node.GetZDO().Set(ZDOVars.s_debugFly, flying);
    }
}

internal static class AdminItemCopy
{
    // Quality is always copied. Epic Loot enchantments are copied only when
    // they validate; other custom state is refused rather than silently
    // omitted.
    internal static AdminItemCopySettings Capture(ItemDrop.ItemData item)
    {
        // Until a check passes, settings stay null, which means nothing can be copied.
        var result = new AdminItemCopySettings();
        // Quality must lie within 1–1000 and within the prefab maximum, which counts as at least
        // 1. For example, with m_maxQuality of 0 the limit is 1, so quality 2 is refused.
        if (item?.m_shared == null || !item.m_dropPrefab ||
            item.m_quality < 1 || item.m_quality > 1000 ||
            item.m_quality > Math.Max(1, item.m_shared.m_maxQuality))
        {
            result.note = "This item's quality cannot be restored with the current item prefab.";
            return result;
        }

        // A quality-only result is stored before the try, so any exception below still leaves
        // quality copyable.
        result.settings = new AdminItemSpecification { quality = item.m_quality };
        result.qualityOnly = true;
        try
        {
            string magic = EpicLootAdminBridge.ReadMagicJson(item);
            if (!string.IsNullOrWhiteSpace(magic))
            {
                // The length cap is applied before parsing.
                if (magic.Length > 65536)
                    throw new InvalidOperationException("The enchantment data is too large to copy.");
                var imported = JObject.Parse(magic);
                if (imported["IsUnidentified"]?.Value<bool>() == true)
                    throw new InvalidOperationException("Identify the item before copying its enchantments.");

                // Effects must be an array of at most 12 objects. A missing Effects array also
                // throws here.
                if (!(imported["Effects"] is JArray effects) || effects.Count > 12 ||
                    effects.Any(effect => !(effect is JObject)))
                    throw new InvalidOperationException("This item has more enchantments than the restoration editor supports.");
                if (!string.IsNullOrWhiteSpace((string)imported["LegendaryID"]) ||
                    !string.IsNullOrWhiteSpace((string)imported["SetID"]) ||
                    imported["Sockets"] is JArray sockets && sockets.Count > 0)
                    throw new InvalidOperationException("Named legendary, set and socket data need separate restoration; their quality can be copied here.");

                // A missing Rarity becomes -1, a missing EffectType becomes "" and a missing value
                // becomes NaN. The two validation calls then judge these values.
                var settings = new AdminItemSpecification
                {
                    quality = item.m_quality,
                    rarity = (int?)imported["Rarity"] ?? -1,
                    effects = effects.OfType<JObject>().Select(effect =>
                        new AdminMagicEffect
                        {
                            id = (string)effect["EffectType"] ?? "",
                            value = (float?)effect["EffectValue"] ?? float.NaN
                        }).ToList()
                };
                AdminItemRestoration.ValidateShape(settings);
                EpicLootAdminBridge.Validate(item, settings);

                // Prove the client can represent this tier and enchantment
                // set before offering to mutate the selected item.
                var probe = AdminItemRestoration.Create(item.m_dropPrefab.name,
                    new AdminItemSpecification { quality = item.m_quality });
                // The snapshot lets the next step isolate exactly which keys applying the
                // enchantments adds or changes.
                var before = new Dictionary<string, string>(probe.m_customData);
                EpicLootAdminBridge.Apply(probe, settings);
                // The query is lazy and is evaluated inside HasOtherData, after Apply has already
                // run.
                var additionalKeys = probe.m_customData
                    .Where(pair => !before.TryGetValue(pair.Key, out var old) || old != pair.Value)
                    .Select(pair => pair.Key);
                // Any key on the real item that the probe did not produce counts as other data,
                // which drops the copy back to quality only.
                if (HasOtherData(item, additionalKeys))
                    throw new InvalidOperationException("Other mod data is attached to this item. Only its quality can be copied.");
                // The enchantment settings replace the quality-only baseline only after every
                // check has passed.
                result.settings = settings;
                result.qualityOnly = false;
                result.note = "Copies quality, tier and enchantment values. Names, sockets, durability and other item data stay on the original.";
                return result;
            }

            // Do not read unknown arbitrary data into a serializable DTO.
            if (HasOtherData(item, Array.Empty<string>()))
                result.note = "This item has mod data that the restoration editor does not copy. Only quality will be copied; the original stays unchanged.";
            else result.note = "Copies item quality. The original item stays in this player's inventory.";
        }
        catch (Exception ex)
        {
            // The innermost exception's message is used, cut to 768 characters plus an ellipsis.
            string reason = ex.GetBaseException().Message;
            if (reason.Length > 768) reason = reason.Substring(0, 768) + "…";
            result.note = "Copying quality only. " + reason + " The original item stays unchanged.";
        }
        return result;
    }

    /// <summary>
    /// Keys are compared ordinally. An item with null custom data reports false.
    /// </summary>
    private static bool HasOtherData(ItemDrop.ItemData item, IEnumerable<string> knownKeys)
    {
        HashSet<string> known = new HashSet<string>(knownKeys, StringComparer.Ordinal);
        return item.m_customData?.Keys.Any(key => !known.Contains(key)) == true;
    }
}
}
#pragma warning restore CS1591
