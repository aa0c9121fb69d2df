/*
 * Gives spawner-made creatures their stored scale, name, damage multiplier and patrol behaviour,
 * all read from keys on the creature's network object data. A postfix on Character.Awake adds
 * WeaverCreature to any creature carrying a spawner key. Its Start applies scale and name and
 * attaches a patrol when patrol settings exist. Each patrol registers itself per AI in a shared
 * dictionary, and the prefix on BaseAI.IdleMovement skips the game's idle wandering whenever that
 * patrol handled the tick. Only the owner drives the patrol, and the current waypoint is written
 * back so a new owner resumes from it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

public sealed class WeaverCreature : MonoBehaviour
{
    void Start() => Apply();
    public void Apply()
    {
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null || zdo.GetString("vw_spawner", "") == "") return;
        WeaverCreaturePatrol.Attach(gameObject);
        // Final scale is the stored base scale times the factor, both defaulting to 1. A base of
        // (1, 1, 1) with a factor of 1.5 gives 1.5 on every axis.
        transform.localScale = zdo.GetVec3("vw_baseScale", Vector3.one) * zdo.GetFloat("vw_scale", 1f);
        var name = zdo.GetString("vw_name", "");
        if (name != "") GetComponent<Character>().m_name = name;
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class WeaverCreatureLoad
{
    static void Postfix(Character __instance)
    {
        var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && zdo.GetString("vw_spawner", "") != "" && !__instance.GetComponent<WeaverCreature>())
            __instance.gameObject.AddComponent<WeaverCreature>();
    }
}

internal sealed class WeaverCreaturePatrol : MonoBehaviour
{
    internal const string SettingsKey = "vw_creaturePatrol";
    static readonly Dictionary<BaseAI, WeaverCreaturePatrol> active = new();
    /// <summary>
    /// These are open-instance delegates to private BaseAI methods; the first parameter is the AI
    /// the call runs on.
    /// </summary>
    static readonly Func<BaseAI, float, Vector3, float, bool, bool> move =
        AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
            AccessTools.Method(typeof(BaseAI), "MoveTo"));
    static readonly Func<BaseAI, Vector3, bool> validPoint =
        AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(
            AccessTools.Method(typeof(BaseAI), "IsValidRandomMovePoint"));
    static readonly Action<BaseAI> stop =
        AccessTools.MethodDelegate<Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "StopMoving"));
    BaseAI ai;
    Character character;
    ZNetView view;
    VariantWeaver.Core.SpawnerPatrolSettings settings;
    Vector3 destination;
    bool haveDestination, wasOwner;
    float chooseAfter, startedAt;
    int pointIndex;

    /// <summary>
    /// The Unity check on patrol treats a destroyed component as absent, which leaves the game's
    /// idle movement in charge.
    /// </summary>
    internal static bool HandleIdle(BaseAI ai, float delta) =>
        active.TryGetValue(ai, out var patrol) && patrol && patrol.Idle(delta);

    internal static void Attach(GameObject creature)
    {
        var view = creature.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || view.GetZDO().GetString(SettingsKey, "") == "" ||
            !creature.GetComponent<BaseAI>() || creature.GetComponent<WeaverCreaturePatrol>()) return;
        creature.AddComponent<WeaverCreaturePatrol>();
    }

    void Awake()
    {
        ai = GetComponent<BaseAI>();
        character = GetComponent<Character>();
        view = GetComponent<ZNetView>();
        if (ai) active[ai] = this;
        try
        {
            var text = view?.GetZDO()?.GetString(SettingsKey, "") ?? "";
            // Oversized settings text is skipped. Like a parse or validation failure, this leaves
            // settings null and the patrol inactive.
            if (text.Length > 16384) return;
            settings = Transport.Parse<VariantWeaver.Core.SpawnerPatrolSettings>(text);
            VariantWeaver.Core.SpawnerPatrolRules.Validate(settings);
            pointIndex = Math.Max(0, view.GetZDO().GetInt("vw_creaturePatrolPoint", 0));
        }
        catch (Exception) { settings = null; }
    }

    internal bool Idle(float delta)
    {
        // Clearing wasOwner when ownership is lost makes the next owned tick reload the saved
        // waypoint and drop any stale destination.
        if (!view || !view.IsValid() || !view.IsOwner()) { wasOwner = false; return false; }
        if (settings == null || settings.mode == "None" ||
            !ai || !character || !view || !view.IsValid() ||
            !view.IsOwner() || character.IsDead() ||
            ai.HaveTarget() || ai.IsAlerted()) return false;
        if (!wasOwner)
        {
            wasOwner = true;
            pointIndex = Math.Max(0, view.GetZDO().GetInt("vw_creaturePatrolPoint", 0));
            haveDestination = false;
            chooseAfter = 0;
        }
        // While paused, the creature is stopped and true is still returned, so the game's
        // wandering does not take over between legs.
        if (Time.time < chooseAfter) { stop(ai); return true; }
        if (!haveDestination && !ChooseDestination())
        { chooseAfter = Time.time + 2; stop(ai); return true; }
        // A leg ends when MoveTo returns true or after 60 seconds, followed by a pause of at least
        // 0.5 seconds. In Points mode the index wraps, so three points go 0, 1, 2, 0.
        if (move(ai, delta, destination, Mathf.Max(.6f, character.GetRadius()), false) || Time.time - startedAt > 60)
        {
            haveDestination = false;
            chooseAfter = Time.time + Math.Max(.5f, settings.pause);
            if (settings.mode == "Points")
            {
                pointIndex = (pointIndex + 1) % settings.points.Count;
                view.GetZDO().Set("vw_creaturePatrolPoint", pointIndex);
            }
        }
        return true;
    }

    bool ChooseDestination()
    {
        bool flying = character.IsFlying();
        // Points mode tries only the current waypoint, once; other modes try up to eight random
        // samples.
        for (int attempt = 0; attempt < (settings.mode == "Points" ? 1 : 8); attempt++)
        {
            Vector3 candidate = Plugin.Unity(settings.mode == "Points"
                ? settings.points[pointIndex % settings.points.Count]
                : VariantWeaver.Core.SpawnerPatrolRules.Sample(settings,
                    UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value, flying));
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(candidate, out var ground))
            {
                // Creatures that avoid land need ground at least 0.5 below water level and are
                // aimed at the water surface. Flyers keep their sampled height but never go below
                // ground plus their minimum flying altitude. All others go to ground height.
                if (ai is MonsterAI land && land.m_avoidLand)
                {
                    float ocean = ZoneSystem.instance.m_waterLevel;
                    if (ground >= ocean - .5f) continue;
                    candidate.y = ocean;
                }
                else if (flying) candidate.y = Mathf.Max(candidate.y, ground + ai.m_flyAltitudeMin);
                else candidate.y = ground;
                if (settings.mode == "Zone" && !settings.zone.Contains(Plugin.Data(candidate))) continue;
                if (validPoint(ai, candidate))
                {
                    destination = candidate; startedAt = Time.time; haveDestination = true;
                    return true;
                }
            }
        }
        // An unreachable waypoint is skipped so it cannot stall the loop, and Idle then waits 2
        // seconds before trying again.
        if (settings.mode == "Points")
        {
            pointIndex = (pointIndex + 1) % settings.points.Count;
            view.GetZDO().Set("vw_creaturePatrolPoint", pointIndex);
        }
        return false;
    }

    void OnDestroy()
    {
        // A plain null test is used instead of Unity's overloaded one, so the entry is removed
        // even when the AI component was already destroyed.
        if (ai is not null) active.Remove(ai);
    }
}

[HarmonyPatch(typeof(BaseAI), "IdleMovement")]
internal static class WeaverCreatureIdlePatrol
{
    /// <summary>
    /// Returning false skips BaseAI.IdleMovement for creatures whose patrol handled the tick.
    /// </summary>
    static bool Prefix(BaseAI __instance, float dt) =>
        !WeaverCreaturePatrol.HandleIdle(__instance, dt);
}

// Only the damaged creature's owner applies spawner damage.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class WeaverDamage
{
    /// <summary>
    /// When the attacker carries a spawner key, the hit's damage is scaled by the attacker's stored
    /// multiplier, which defaults to 1.
    /// </summary>
    static void Prefix(Character __instance, HitData hit)
    {
        if (!__instance.GetComponent<ZNetView>().IsOwner()) return;
        var a = hit.GetAttacker();
        var zdo = a ? a.GetComponent<ZNetView>()?.GetZDO() : null;
        if (zdo != null && zdo.GetString("vw_spawner", "") != "")
            hit.m_damage.Modify(zdo.GetFloat("vw_damage", 1));
    }
}
