/*
 * Resizes equipment to match a scaled wearer. After the game attaches an item or an armor set,
 * each returned object is multiplied by the scale that TryScale reports for the Character above
 * the VisEquipment.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

internal static class PlayerSizeEquipment
{
    internal static void FollowWearer(VisEquipment equipment, GameObject item)
    {
        if (!equipment || !item ||
            !PlayerSizeClient.TryScale(equipment.GetComponentInParent<Character>(), out float scale)) return;
        // This multiplies rather than assigns, so the prefab's own scale is kept; for example, an
        // item at 0.5 on a wearer at 2 becomes 1.
        item.transform.localScale *= scale;
    }
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
internal static class PlayerSizeAttachedItem
{
    private static void Postfix(VisEquipment __instance, GameObject? __result, bool __runOriginal)
    {
        if (__runOriginal) PlayerSizeEquipment.FollowWearer(__instance, __result!);
    }
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
internal static class PlayerSizeAttachedArmor
{
    private static void Postfix(VisEquipment __instance, List<GameObject>? __result, bool __runOriginal)
    {
        if (!__runOriginal || __result is null) return;
        // Objects named attach_skin, with or without the (Clone) suffix, stay unscaled.
        foreach (GameObject item in __result)
            if (item && item.name != "attach_skin" && item.name != "attach_skin(Clone)")
                PlayerSizeEquipment.FollowWearer(__instance, item);
    }
}
