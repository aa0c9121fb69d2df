/*
 * Builds a damage-free prop hunt crossbow from the game's arbalest and turns its attack into a
 * hitscan check instead of a projectile. Register clones and strips the arbalest once, then adds
 * the copy to the object database and network scene when missing. Harmony patches gate attack
 * start, replace the loading time and swap the projectile step for Fire, which aims through
 * PropHuntContact, draws a trail and, outside admin tests, reports the shot with a rising sequence
 * number. nextShot and sequence are static client state shared by all crossbows and cleared by
 * ResetShotClock.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class PropHuntCrossbowItems
{
    internal const string PrefabName = "VW_PropHuntCrossbow";
    private static GameObject storage;
    /// <summary>
    /// Realtime timestamp before which CanFire refuses.
    /// </summary>
    private static double nextShot;
    private static int sequence;
    internal static GameObject Prefab { get; private set; }
    internal static bool IsCrossbow(ItemDrop.ItemData item) => item?.m_dropPrefab && item.m_dropPrefab.name == PrefabName;
    /// <summary>
    /// Admin test use ignores the seeker weapon setting; ordinary use also needs seekers not
    /// limited to the sword. Both wait for the reload clock.
    /// </summary>
    internal static bool CanFire(Player player, ItemDrop.ItemData item) => IsCrossbow(item)
        && (PropHuntSwordItems.CanTest(player, item) || PropHuntSwordItems.CanUse(player, item) && PropHuntClient.View.seekerWeapons != "Sword")
        && Time.realtimeSinceStartupAsDouble >= nextShot;

    /// <summary>
    /// Admin test items read the local "Crossbow reload" setting, others the event view or 3 s
    /// without one; clamping turns 0.5 into 1 and 12 into 10.
    /// </summary>
    internal static float ReloadSeconds(ItemDrop.ItemData item)
    {
        var configured = PropHuntSwordItems.IsAdminTestItem(Player.m_localPlayer, item)
            ? Plugin.Instance.HuntSetting<float>("Crossbow reload")
            : (float)(PropHuntClient.View?.crossbowReloadSeconds ?? 3);
        return Mathf.Clamp(configured, 1, 10);
    }
    /// <summary>
    /// Can run repeatedly: the prefab is built once, and each registration step first checks
    /// whether the name is already present.
    /// </summary>
    internal static void Register(ObjectDB database, ZNetScene scene)
    {
        if (!database) return;
        if (!Prefab)
        {
            var source = database.GetItemPrefab("CrossbowArbalest");
            if (!source) return;
            // An inactive holder kept across scene loads keeps the instantiated copy out of play.
            storage = new("WeaverEditor prop hunt crossbow");
            storage.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(storage);
            Prefab = UnityEngine.Object.Instantiate(source, storage.transform, false);
            Prefab.name = PrefabName;
            var drop = Prefab.GetComponent<ItemDrop>();
            // Item data is cloned and its shared data shallow-copied through the non-public
            // MemberwiseClone, so edits below leave the arbalest's definition alone; the attacks
            // are cloned separately for the same reason.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                .Invoke(drop.m_itemData.m_shared, null) as ItemDrop.ItemData.SharedData;
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "Pro Hunt Crossbow";
            shared.m_description = "A prop hunt crossbow. Shoot a hidden prop directly to find it. No bolts needed, no damage done. It returns when the round ends.";
            shared.m_weight = 0;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_value = 0;
            shared.m_questItem = true;
            shared.m_teleportable = true;
            shared.m_useDurability = false;
            shared.m_movementModifier = 0;
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;
            shared.m_attackForce = 0;
            shared.m_backstabBonus = 1;
            shared.m_toolTier = 0;
            shared.m_skillType = Skills.SkillType.None;
            shared.m_ammoType = "";
            shared.m_attackStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_spawnOnHit = null;
            shared.m_spawnOnHitTerrain = null;
            shared.m_projectileToolTip = false;
            var icon = WeaverModelAssets.Icon("prop_crossbow");
            if (icon) shared.m_icons = new[] { icon };
            shared.m_attack = Configure(shared.m_attack.Clone());
            // The secondary attack is a copy of the configured primary, so both behave alike.
            shared.m_secondaryAttack = Configure(shared.m_attack.Clone());
            drop.m_itemData.m_dropPrefab = Prefab;
            drop.m_itemData.m_stack = 1;
            WeaverModelAssets.ReplaceItem(Prefab, "prop_crossbow");
            // Activates the prefab itself; the inactive holder still keeps it out of the scene,
            // while copies instantiated from it start active.
            Prefab.SetActive(true);
        }
        if (!Array.Exists(database.m_items.ToArray(), item => item && item.name == PrefabName))
        {
            database.m_items.Add(Prefab);
            // Invokes the non-public UpdateRegisters so the database lookups include the new item.
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(database, null);
        }
        if (scene && !scene.GetPrefab(PrefabName))
        {
            // Writes the non-public name-hash table directly, keyed by the stable hash of the
            // prefab name.
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as System.Collections.Generic.Dictionary<int, GameObject>;
            named[PrefabName.GetStableHashCode()] = Prefab;
            scene.m_prefabs.Add(Prefab);
        }
    }
    /// <summary>
    /// Zeroes costs, noise and skill gain and removes the projectile and spawned effects, leaving a
    /// projectile attack that still needs reloading; the 3 s reload is overridden by the
    /// loading-time patch.
    /// </summary>
    private static Attack Configure(Attack attack)
    {
        attack.m_attackType = Attack.AttackType.Projectile;
        attack.m_attackOriginJoint = "";
        attack.m_attackHeight = 1.25f;
        attack.m_attackRange = 0.35f;
        attack.m_attackOffset = 0;
        attack.m_useCharacterFacing = false;
        attack.m_useCharacterFacingYAim = false;
        attack.m_requiresReload = true;
        attack.m_reloadTime = 3;
        attack.m_reloadStaminaDrain = 0;
        attack.m_reloadEitrDrain = 0;
        attack.m_attackStamina = 0;
        attack.m_attackEitr = 0;
        attack.m_attackHealth = 0;
        attack.m_attackHealthPercentage = 0;
        attack.m_attackHealthReturnHit = 0;
        attack.m_attackEitrAdd = 0;
        attack.m_attackAdrenaline = 0;
        attack.m_attackStartNoise = 0;
        attack.m_attackHitNoise = 0;
        attack.m_raiseSkillAmount = 0;
        attack.m_hitThroughWalls = false;
        attack.m_multiHit = false;
        attack.m_attackProjectile = null;
        attack.m_spawnOnHit = null;
        attack.m_spawnOnTrigger = null;
        attack.m_projectiles = 1;
        attack.m_projectileBursts = 1;
        attack.m_selfDamage = 0;
        attack.m_recoilPushback = 0;
        attack.m_consumeItem = false;
        attack.m_toggleFlying = false;
        return attack;
    }
    internal static void Fire(Attack attack, Player player, ItemDrop.ItemData item)
    {
        if (!CanFire(player, item)) return;
        var adminTest = PropHuntSwordItems.CanTest(player, item);
        // Stops reporting once the counter would overflow; admin tests never advance it.
        if (!adminTest && sequence == int.MaxValue) return;
        object[] arguments = { Vector3.zero, Vector3.zero };
        // The two out parameters come back through the arguments array: spawn position, then aim
        // direction.
        AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint").Invoke(attack, arguments);
        var muzzle = (Vector3)arguments[0];
        // Scales the spawn offset about the player's origin; with the player at the origin, spawn
        // (0, 1.5, 0.5) and multiplier 2 give (0, 3, 1).
        muzzle = player.transform.position + (muzzle - player.transform.position) * PlayerSizeClient.Multiplier(player);
        var ray = PropHuntContact.Aim(player, adminTest ? "" : PropHuntClient.View.eventId, muzzle, (Vector3)arguments[1], adminTest ? Plugin.Instance.HuntSetting<float>("Crossbow range") : PropHuntClient.View.crossbowRange);
        // The reload clock starts and the loaded state is cleared before the shot is resolved.
        nextShot = Time.realtimeSinceStartupAsDouble + ReloadSeconds(item);
        player.ResetLoadedWeapon();
        Vector3 impact;
        ZDOID target;
        // Admin tests shoot against no candidates, so they can only find a blocking surface, never
        // a player.
        if (adminTest) PropHuntContact.Shoot(player.GetZDOID(), Array.Empty<PropHuntContact.Target>(), new(muzzle, ray.direction), Plugin.Instance.HuntSetting<float>("Crossbow range"), out target, out impact);
        else PropHuntContact.Shoot(player, PropHuntClient.View.eventId, new(muzzle, ray.direction), PropHuntClient.View.crossbowRange, out target, out impact);
        PropHuntShotTrail.Show(muzzle, impact);
        if (adminTest) return;
        sequence++;
        // On a miss the target fields come from ZDOID.None.
        PropHuntSwordItems.Shot(player, item, muzzle, ray.direction, sequence, new() { point = Plugin.Data(impact), targetOwner = target.UserID, targetObject = target.ID });
    }
    internal static void ResetShotClock() { nextShot = 0; sequence = 0; }
}

/// <summary>
/// For every crossbow attack the original trigger is skipped; only a Player wielder fires through
/// Fire.
/// </summary>
[HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
internal static class PropHuntCrossbowAttack
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Character = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(Attack __instance)
    {
        var item = Weapon(__instance);
        if (!PropHuntCrossbowItems.IsCrossbow(item)) return true;
        if (Character(__instance) is Player player) PropHuntCrossbowItems.Fire(__instance, player, item);
        return false;
    }
}

/// <summary>
/// Skips projectile bursts for the crossbow, so no bolt spawns this way.
/// </summary>
[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class PropHuntCrossbowNoProjectile
{
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(Attack __instance) => !PropHuntCrossbowItems.IsCrossbow(Weapon(__instance));
}

/// <summary>
/// Event weapons start an attack only for a Player passing the sword swing or crossbow fire check;
/// otherwise the attack is refused with false.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class PropHuntWeaponStart
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        var item = __instance.GetCurrentWeapon();
        if (!PropHuntSwordItems.IsEventWeapon(item)) return true;
        if (__instance is Player player && (PropHuntSwordItems.IsSword(item) ? PropHuntSwordItems.CanSwing(player, item) : PropHuntCrossbowItems.CanFire(player, item))) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// Replaces the crossbow's loading time with ReloadSeconds.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
internal static class PropHuntCrossbowReload
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        if (PropHuntCrossbowItems.IsCrossbow(__instance)) __result = PropHuntCrossbowItems.ReloadSeconds(__instance);
    }
}
