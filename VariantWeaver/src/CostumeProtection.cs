/*
 * Makes costumed and admin-spectating characters untouchable through Harmony patches. IsProtected
 * decides for each character. The god and ghost mode postfixes OR its answer into the game's
 * result; the damage, hearing, sight and retaliation prefixes skip the original for protected
 * characters; and enemy checks treat a costume body as its owning player. Damage to a costume body
 * is passed on to its player unless the body's state is admin-only.
 */
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

static class CostumeProtection
{
    /// <summary>
    /// A costume body is protected only when its state is admin-only. A player is protected by the
    /// client-side costume or spectate checks, or, on a server, when their ZDOID is tracked as
    /// costumed or spectating. Any other character is never protected.
    /// </summary>
    internal static bool IsProtected(Character character)
    {
        if(!character)return false;
        if(CostumeBody.IsBody(character))return CostumeBody.State(character)?.adminOnly??false;
        if(!(character is Player player))return false;
        if(CostumeClient.IsProtected(player)||AdminSpectateClient.Protects(player))return true;
        Plugin plugin=Plugin.Instance;
        return plugin&&plugin.IsServer&&plugin.Server!=null&&(plugin.Server.IsCostumeCharacter(player.GetZDOID())||plugin.Server.IsSpectatingCharacter(player.GetZDOID()));
    }
}

[HarmonyPatch(typeof(Player),nameof(Player.InGodMode))]
static class CostumeGodMode
{
    /// <summary>
    /// Running last lets this OR apply to the final result after other patches have changed it.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("server_devcommands")]
    static bool Postfix(bool result,Player __instance)=>result||CostumeProtection.IsProtected(__instance);
}

[HarmonyPatch(typeof(Player),nameof(Player.InGhostMode))]
static class CostumeGhostMode
{
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("server_devcommands")]
    static bool Postfix(bool result,Player __instance)=>result||CostumeProtection.IsProtected(__instance);
}

[HarmonyPatch(typeof(Character),nameof(Character.ApplyDamage))]
static class CostumeDirectDamage
{
    /// <summary>
    /// The hit permission is read before NormalizeAttacker rewrites the hit, and a denied hit is
    /// dropped for every target. For costume bodies with a state, the original never runs: the hit
    /// goes to a living, non-admin-only player or is discarded. A body with no state takes damage
    /// normally.
    /// </summary>
    static bool Prefix(Character __instance,HitData hit,bool showDamageText,bool triggerEffects)
    {
        bool allowed=CostumeBody.PlayerHitAllowed(__instance,hit);CostumeBody.NormalizeAttacker(hit);
        if(!allowed)return false;
        if(CostumeBody.IsBody(__instance))
        {
            CostumeState state=CostumeBody.DamageState(__instance);if(state==null)return true;
            Player player=CostumeClient.CostumePlayer(state);
            if(state!=null&&!state.adminOnly&&player&&!player.IsDead())
            {
                CostumeBody.NormalizeAttacker(hit);player.ApplyDamage(hit,showDamageText,triggerEffects);
            }
            return false;
        }
        return !CostumeProtection.IsProtected(__instance);
    }
}

[HarmonyPatch(typeof(BaseAI),nameof(BaseAI.IsEnemy),new[]{typeof(Character),typeof(Character)})]
static class CostumeEnemyTarget
{
    // A protected b is never an enemy. When either side is a costume body, that body is replaced
    // by its owner; two players are enemies only when they are different and both have PVP on, and
    // any other pair uses the game's own rule on the substitutes.
    static bool Prefix(Character a,Character b,ref bool __result)
    {
        if(CostumeProtection.IsProtected(b)){__result=false;return false;}
        Player ownerA=CostumeBody.Owner(a),ownerB=CostumeBody.Owner(b);
        if(!ownerA&&!ownerB)return true;
        Character first=ownerA?ownerA:a,second=ownerB?ownerB:b;
        __result=first is Player pFirst&&second is Player pSecond
            ?pFirst!=pSecond&&pFirst.IsPVPEnabled()&&pSecond.IsPVPEnabled()
            :BaseAI.IsEnemy(first,second);
        return false;
    }
}

[HarmonyPatch(typeof(BaseAI),nameof(BaseAI.CanHearTarget),new[]{typeof(Transform),typeof(float),typeof(Character)})]
static class CostumeHearingTarget { static bool Prefix(Character target,ref bool __result)=>!CostumeProtection.IsProtected(target)||(__result=false); }

[HarmonyPatch(typeof(BaseAI),nameof(BaseAI.CanSeeTarget),new[]{typeof(Transform),typeof(Vector3),typeof(float),typeof(float),typeof(bool),typeof(bool),typeof(Character)})]
static class CostumeSightTarget { static bool Prefix(Character target,ref bool __result)=>!CostumeProtection.IsProtected(target)||(__result=false); }

[HarmonyPatch(typeof(MonsterAI),nameof(MonsterAI.SetTarget))]
static class CostumeRetaliationTarget { static bool Prefix(Character attacker)=>!CostumeProtection.IsProtected(attacker); }
