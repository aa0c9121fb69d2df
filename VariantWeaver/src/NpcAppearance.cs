using UnityEngine;
using VariantWeaver.Core;
namespace VariantWeaver;

/// <summary>
/// An NPC's looks as the game's VisEquipment reads them from the object's ZDO: body model, skin and hair colours, and
/// the hashed item names of hair, beard, armour, cape and hand items (0 for an empty slot).
/// </summary>
internal static class NpcAppearance
{
    static int Hash(string prefab) => string.IsNullOrEmpty(prefab) ? 0 : prefab.GetStableHashCode();

    static (int Key, string Prefab)[] Items(Npc npc) => new[] {
        (ZDOVars.s_hairItem, npc.hair), (ZDOVars.s_beardItem, npc.beard), (ZDOVars.s_chestItem, npc.chest), (ZDOVars.s_legItem, npc.legs),
        (ZDOVars.s_helmetItem, npc.helmet), (ZDOVars.s_shoulderItem, npc.cape), (ZDOVars.s_leftItem, npc.left), (ZDOVars.s_rightItem, npc.right) };

    /// <summary>True when the ZDO already carries exactly this NPC's looks, so nothing needs writing.</summary>
    internal static bool Matches(ZDO zdo, Npc npc)
    {
        if (zdo == null || npc == null) return true;
        if (zdo.GetInt(ZDOVars.s_modelIndex, -1) != npc.model || zdo.GetVec3(ZDOVars.s_skinColor, Vector3.zero) != Plugin.Unity(npc.skin)
            || zdo.GetVec3(ZDOVars.s_hairColor, Vector3.zero) != Plugin.Unity(npc.hairColor)) return false;
        foreach (var (key, prefab) in Items(npc)) if (zdo.GetInt(key, 0) != Hash(prefab)) return false;
        return true;
    }

    /// <summary>Writes the NPC's looks to the ZDO; the caller owns the ZDO first.</summary>
    internal static void Publish(ZDO zdo, Npc npc)
    {
        if (zdo == null || npc == null) return;
        zdo.Set(ZDOVars.s_modelIndex, npc.model);
        zdo.Set(ZDOVars.s_skinColor, Plugin.Unity(npc.skin));
        zdo.Set(ZDOVars.s_hairColor, Plugin.Unity(npc.hairColor));
        foreach (var (key, prefab) in Items(npc)) zdo.Set(key, Hash(prefab));
    }
}
