/*
 * Builds a damage-free event sword from the bronze sword prefab and registers it in the item
 * database and network scene. It also tracks the lease token, event id and round id received from
 * the server. Tick reconciles the local inventory once per real second: it removes event weapons
 * that are stale or not allowed, and issues new ones tagged with the current token. Hit and Shot
 * send tag and shot requests only while CanUse holds. The Harmony patches keep event weapons from
 * being dropped, moved to another inventory, hung on stands or kept after death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class PropHuntSwordItems
{
    internal const string PrefabName = "VW_PropHuntSword";
    /// <summary>
    /// Used as the attack range for both attacks in ConfigureAttack.
    /// </summary>
    internal const float Reach = 2.4f;
    internal const float MaximumTagDistance = 3.25f;
    /// <summary>
    /// Custom-data key whose value is the token the item was issued under. An event weapon without
    /// this key counts as an admin test item.
    /// </summary>
    private const string LeaseKey = "vw_prop_hunt_sword";
    /// <summary>
    /// token, roundId and eventId are always set together by Receive and cleared by Reset. An empty
    /// token makes CanUse fail and makes Tick treat the round as inactive.
    /// </summary>
    private static string token = "";
    private static string roundId = "";
    private static string eventId = "";
    /// <summary>
    /// Inactive holder for the template sword. It lives across scene loads, and the template is
    /// built only once and reused.
    /// </summary>
    private static GameObject storage;
    private static GameObject sword;
    /// <summary>
    /// Real-time stamp before which Tick does nothing. Setting it to zero makes the next Tick
    /// reconcile immediately.
    /// </summary>
    private static double nextInventory;

    internal static bool IsSword(ItemDrop.ItemData item)
    {
        // The item is matched by the name of its drop prefab, so any item whose drop prefab
        // carries this name counts. A null item or a missing prefab yields false.
        return item?.m_dropPrefab && item.m_dropPrefab.name == PrefabName;
    }

    internal static bool IsEventWeapon(ItemDrop.ItemData item)
    {
        return IsSword(item) || PropHuntCrossbowItems.IsCrossbow(item);
    }

    internal static void Register(ObjectDB database, ZNetScene scene = null)
    {
        if (!database)
        {
            return;
        }
        // The crossbow is registered first, even when the sword template cannot be built below.
        PropHuntCrossbowItems.Register(database, scene);

        if (!sword)
        {
            GameObject bronze = database.GetItemPrefab("SwordBronze");
            GameObject club = database.GetItemPrefab("Club");
            // If either base prefab is absent, sword stays null, and a later Register call tries
            // again.
            if (!bronze || !club)
            {
                return;
            }
            storage = new GameObject("WeaverEditor prop hunt sword");
            // The holder is deactivated before instantiating, so the clone stays inactive in the
            // hierarchy even after SetActive(true) below.
            storage.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(storage);
            sword = UnityEngine.Object.Instantiate<GameObject>(bronze, storage.transform, false);
            sword.name = PrefabName;
            ItemDrop drop = sword.GetComponent<ItemDrop>();
            drop.m_itemData = drop.m_itemData.Clone();
            // MemberwiseClone is protected, so it is called by reflection. It gives this item its
            // own SharedData object, and the edits below land on that copy. The copy is shallow,
            // so the attacks are cloned separately further down.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(
                drop.m_itemData.m_shared,
                null);
            ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
            data.m_name = "Pro Hunt Sword";
            data.m_description = "A wooden prop hunt sword. Hit a hidden prop directly to find it. It does no damage and returns to the server when the round ends.";
            data.m_weight = 0f;
            data.m_maxStackSize = 1;
            data.m_maxQuality = 1;
            data.m_value = 0;
            data.m_questItem = true;
            data.m_teleportable = true;
            data.m_useDurability = false;
            data.m_movementModifier = 0f;
            // Fresh DamageTypes with no values set, so a hit deals nothing.
            data.m_damages = new HitData.DamageTypes();
            data.m_damagesPerLevel = new HitData.DamageTypes();
            data.m_attackForce = 0f;
            data.m_backstabBonus = 1f;
            data.m_toolTier = 0;
            data.m_skillType = Skills.SkillType.None;
            data.m_attackStatusEffect = null;
            data.m_equipStatusEffect = null;
            data.m_setStatusEffect = null;
            data.m_spawnOnHit = null;
            data.m_spawnOnHitTerrain = null;
            Sprite icon = WeaverModelAssets.Icon("prop_sword");
            if (icon)
            {
                data.m_icons = [icon];
            }
            data.m_attack = ConfigureAttack(data.m_attack.Clone());
            // The secondary attack is cloned from the already configured primary, so both attacks
            // end up with the same settings.
            data.m_secondaryAttack = ConfigureAttack(data.m_attack.Clone());
            drop.m_itemData.m_dropPrefab = sword;
            drop.m_itemData.m_stack = 1;
            WeaverModelAssets.ReplaceItem(sword, "prop_sword");
            sword.SetActive(true);
        }

        // The sword is added only once per database. UpdateRegisters is then invoked by reflection
        // so that lookups by name can find the new entry.
        if (!database.m_items.Any(item => item && item.name == PrefabName))
        {
            database.m_items.Add(sword);
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")
                .Invoke(database, null);
        }
        if (scene && !scene.GetPrefab(PrefabName))
        {
            // Both the hash-keyed name map and the prefab list are updated, so lookups by name and
            // by hash return the template.
            FieldInfo prefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            IDictionary<int, GameObject> named = (IDictionary<int, GameObject>)prefabs.GetValue(scene);
            named[PrefabName.GetStableHashCode()] = sword;
            scene.m_prefabs.Add(sword);
        }
    }

    /// <summary>
    /// Mutates and returns the same Attack. It sets a horizontal swing with range Reach, a
    /// 70-degree arc and no stamina, eitr or health cost. It also clears noise, skill gain,
    /// projectiles and spawns.
    /// </summary>
    private static Attack ConfigureAttack(Attack attack)
    {
        attack.m_attackType = Attack.AttackType.Horizontal;
        attack.m_attackOriginJoint = "";
        attack.m_attackRange = Reach;
        attack.m_attackHeight = 0.8f;
        attack.m_attackOffset = 0f;
        attack.m_attackAngle = 70f;
        attack.m_maxYAngle = 60f;
        attack.m_attackRayWidth = 0.15f;
        attack.m_attackRayWidthCharExtra = 0f;
        attack.m_attackHeightChar1 = 0f;
        attack.m_attackHeightChar2 = 0f;
        attack.m_attackStamina = 0f;
        attack.m_attackEitr = 0f;
        attack.m_attackHealth = 0f;
        attack.m_attackHealthPercentage = 0f;
        attack.m_attackHealthReturnHit = 0f;
        attack.m_attackEitrAdd = 0f;
        attack.m_attackAdrenaline = 0f;
        attack.m_attackStartNoise = 0f;
        attack.m_attackHitNoise = 0f;
        attack.m_raiseSkillAmount = 0f;
        attack.m_hitThroughWalls = false;
        attack.m_multiHit = false;
        attack.m_spawnOnHit = null;
        attack.m_attackProjectile = null;
        return attack;
    }

    internal static void Receive(Packet packet)
    {
        // All three values must parse as 32-digit GUIDs in "N" format. If any fails, token,
        // eventId and roundId all become empty.
        bool parsed = Guid.TryParseExact(packet.token, "N", out _) &&
            Guid.TryParseExact(packet.id, "N", out _) &&
            Guid.TryParseExact(packet.a, "N", out _);
        string received = parsed ? packet.token : "";
        // The comparison uses the previous token before it is overwritten. The same token keeps
        // issued weapons. A different or empty token removes every event weapon and resets the
        // crossbow shot clock.
        if (received != token)
        {
            RemoveAll();
        }
        if (received != token)
        {
            PropHuntCrossbowItems.ResetShotClock();
        }
        token = received;
        eventId = parsed ? packet.id : "";
        roundId = parsed ? packet.a : "";
        // Forces the next Tick to reconcile the inventory at once.
        nextInventory = 0;
    }

    internal static bool CanSwing(Player player, ItemDrop.ItemData item)
    {
        // A swing is allowed for an equipped admin test item. It is also allowed for a leased
        // sword that passes CanUse, as long as seekerWeapons is not "Crossbow". The && binds
        // tighter than ||.
        return IsSword(item) && (CanTest(player, item) ||
            PropHuntClient.View?.seekerWeapons != "Crossbow" && CanUse(player, item));
    }

    internal static bool IsAdminTestItem(Player player, ItemDrop.ItemData item)
    {
        // This case covers a local admin who has not joined the event and carries an event weapon
        // without a lease key. Tick leaves such items alone.
        return player && player == Player.m_localPlayer &&
            Plugin.Instance?.View?.isAdmin == true &&
            PropHuntClient.View?.joined != true && IsEventWeapon(item) &&
            (item.m_customData == null ||
             !item.m_customData.ContainsKey(LeaseKey)) &&
            player.GetInventory().ContainsItem(item);
    }

    internal static bool CanTest(Player player, ItemDrop.ItemData item)
    {
        return IsAdminTestItem(player, item) && player.GetCurrentWeapon() == item;
    }

    internal static bool CanUse(Player player, ItemDrop.ItemData item)
    {
        PropHuntView view = PropHuntClient.View;
        // Every check must pass. The ids from the last Receive must match the view, and the phase
        // must be "Hunting"; Tick, by contrast, also keeps weapons during "Hiding". The item's
        // lease must equal the current token, and the item must be the equipped weapon.
        return player == Player.m_localPlayer && view != null && view.joined &&
            view.seeker && view.phase == "Hunting" && PropHuntClient.Fresh &&
            view.eventId == eventId && view.roundId == roundId && token != "" &&
            IsEventWeapon(item) && item.m_customData != null &&
            item.m_customData.TryGetValue(LeaseKey, out string grant) &&
            grant == token && player.GetInventory().ContainsItem(item) &&
            player.GetCurrentWeapon() == item;
    }

    internal static void Shot(Player player, ItemDrop.ItemData item, Vector3 origin,
        Vector3 direction, int sequence, PropHuntShotContact contact = null)
    {
        // Only a crossbow that passes CanUse sends a shot. The direction is normalized before it
        // is sent.
        if (!CanUse(player, item) || !PropHuntCrossbowItems.IsCrossbow(item))
        {
            return;
        }
        Plugin.Instance?.Net.Request(new Packet
        {
            op = "propHuntShot",
            id = eventId,
            a = roundId,
            token = token,
            json = Transport.Json(new PropHuntShot
            {
                origin = Plugin.Data(origin),
                direction = Plugin.Data(direction.normalized),
                sequence = sequence,
                contact = contact
            }, false)
        });
    }

    internal static void Hit(
        Player player,
        ItemDrop.ItemData item,
        Player target,
        Vector3 point)
    {
        // CanSwing and CanUse are both required, so admin test swings never send a tag. The target
        // must be another living player.
        if (!CanSwing(player, item) || !CanUse(player, item) || !target ||
            target == player || target.IsDead())
        {
            return;
        }
        ZDOID id = target.GetZDOID();
        // A player without a network id cannot be named to the server, so nothing is sent.
        if (id == ZDOID.None)
        {
            return;
        }
        Plugin.Instance?.Net.Request(new Packet
        {
            op = "propHuntTag",
            id = eventId,
            a = roundId,
            token = token,
            peer = id.UserID,
            number = unchecked((int)id.ID),
            position = Plugin.Data(point)
        });
    }

    internal static void Tick()
    {
        // Runs at most once per real second, and only while a local player exists.
        if (!Player.m_localPlayer || Time.realtimeSinceStartupAsDouble < nextInventory)
        {
            return;
        }
        nextInventory = Time.realtimeSinceStartupAsDouble + 1f;
        PropHuntView view = PropHuntClient.View;
        // Weapons are kept during both "Hiding" and "Hunting", but only for a seeker in the round
        // named by the last Receive.
        bool active = token != "" && view != null && view.joined && view.seeker &&
            (view.phase == "Hiding" || view.phase == "Hunting") &&
            view.eventId == eventId && view.roundId == roundId;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        // The items are copied to an array, because Remove changes the inventory during the loop.
        var items = inventory.GetAllItems().Where(IsEventWeapon).ToArray();
        // At most one leased copy per prefab is kept; a second copy of the same prefab is removed.
        var retained = new HashSet<string>();
        foreach (ItemDrop.ItemData item in items)
        {
            if (IsAdminTestItem(Player.m_localPlayer, item))
            {
                continue;
            }
            string prefab = item.m_dropPrefab.name;
            // A sword is allowed unless the mode is "Crossbow", and a crossbow is allowed unless
            // it is "Sword". For example, "Sword" removes any crossbow. Any other mode value keeps
            // both.
            bool weaponMatches = IsSword(item) ? view?.seekerWeapons != "Crossbow" :
                view?.seekerWeapons != "Sword";
            if (active && weaponMatches && !retained.Contains(prefab) &&
                item.m_customData != null &&
                item.m_customData.TryGetValue(LeaseKey, out string grant) &&
                grant == token)
            {
                retained.Add(prefab);
                continue;
            }
            Remove(item);
        }

        // Removal above happens even when the view is stale; issuing needs an active round and
        // fresh data.
        if (!active || !PropHuntClient.Fresh)
        {
            return;
        }
        // Makes sure both templates are present in the current database and scene before cloning
        // from them.
        Register(ObjectDB.instance, ZNetScene.instance);
        if (view.seekerWeapons != "Crossbow" && !retained.Contains(PrefabName))
        {
            Issue(inventory, sword, "Pro Hunt Sword");
        }
        if (view.seekerWeapons != "Sword" && !retained.Contains("VW_PropHuntCrossbow"))
        {
            Issue(inventory, PropHuntCrossbowItems.Prefab, "Pro Hunt Crossbow");
        }
    }

    /// <summary>
    /// Clones the template's item data and tags it with the current token. If the inventory has no
    /// room, it sets a status message and returns; the weapon is still missing from retained on the
    /// next Tick, so the issue is retried then. The new item is equipped only when the held weapon
    /// is not already an event weapon.
    /// </summary>
    private static void Issue(Inventory inventory, GameObject prefab, string name)
    {
        if (!prefab)
        {
            return;
        }
        ItemDrop.ItemData grant = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        grant.m_customData = new Dictionary<string, string> { [LeaseKey] = token };
        if (!inventory.CanAddItem(grant, 1) || !inventory.AddItem(grant))
        {
            Plugin.Instance.Status = "Make room in your inventory for the " + name + ".";
            return;
        }
        if (!IsEventWeapon(Player.m_localPlayer.GetCurrentWeapon()))
        {
            Player.m_localPlayer.EquipItem(grant, false);
        }
    }

    /// <summary>
    /// The item is unequipped before it is removed from the inventory.
    /// </summary>
    private static void Remove(ItemDrop.ItemData item)
    {
        Player.m_localPlayer.UnequipItem(item, false);
        Player.m_localPlayer.GetInventory().RemoveItem(item);
    }

    /// <summary>
    /// Unlike Tick, this also removes admin test items. It does nothing when there is no local
    /// player.
    /// </summary>
    internal static void RemoveAll()
    {
        if (!Player.m_localPlayer)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory()
            .GetAllItems().Where(IsEventWeapon).ToArray())
        {
            Remove(item);
        }
    }

    internal static void Reset()
    {
        RemoveAll();
        // With the token empty, the next Tick treats the round as inactive and removes any
        // remaining event weapons.
        token = eventId = roundId = "";
        nextInventory = 0;
        PropHuntCrossbowItems.ResetShotClock();
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class PropHuntSwordDatabase
{
    /// <summary>
    /// Registration runs after each database or scene is set up, so the sword reaches whichever
    /// loads later. Register returns at once on a null database and skips the scene step when there
    /// is no scene.
    /// </summary>
    private static void Postfix(ObjectDB __instance)
    {
        PropHuntSwordItems.Register(__instance, ZNetScene.instance);
    }
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class PropHuntSwordCopy
{
    private static void Postfix(ObjectDB __instance)
    {
        PropHuntSwordItems.Register(__instance, ZNetScene.instance);
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class PropHuntSwordScene
{
    private static void Postfix(ZNetScene __instance)
    {
        PropHuntSwordItems.Register(ObjectDB.instance, __instance);
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
internal static class PropHuntSwordDrop
{
    /// <summary>
    /// Skips the original drop for event weapons and reports failure.
    /// </summary>
    private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
    {
        if (!PropHuntSwordItems.IsEventWeapon(item))
        {
            return true;
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
    [typeof(Inventory), typeof(ItemDrop.ItemData)])]
internal static class PropHuntSwordMove
{
    private static bool Prefix(Inventory __instance, Inventory fromInventory,
        ItemDrop.ItemData item)
    {
        // An event weapon may only be moved within the same inventory, such as when rearranging
        // slots.
        return !PropHuntSwordItems.IsEventWeapon(item) || __instance == fromInventory;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
    [typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int)])]
internal static class PropHuntSwordMoveAmount
{
    private static bool Prefix(Inventory __instance, Inventory fromInventory,
        ItemDrop.ItemData item, ref bool __result)
    {
        // The same rule as the two-argument overload, with false reported when the move is
        // blocked.
        if (!PropHuntSwordItems.IsEventWeapon(item) || __instance == fromInventory)
        {
            return true;
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class PropHuntSwordMoveAll
{
    /// <summary>
    /// When the source holds an event weapon, every other item is moved one at a time instead, and
    /// the event weapons stay put. Moving within the same inventory does nothing.
    /// </summary>
    private static bool Prefix(Inventory __instance, Inventory fromInventory)
    {
        if (!fromInventory.GetAllItems().Any(PropHuntSwordItems.IsEventWeapon))
        {
            return true;
        }
        if (__instance == fromInventory)
        {
            return false;
        }
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems()
            .Where(item => !PropHuntSwordItems.IsEventWeapon(item)).ToArray())
        {
            __instance.MoveItemToThis(fromInventory, item);
        }
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
internal static class PropHuntSwordStackAll
{
    /// <summary>
    /// When the source holds an event weapon, the stack-all runs here instead. It moves only
    /// non-event items that the target already holds by name and that the local player does not
    /// have equipped.
    /// </summary>
    private static bool Prefix(Inventory __instance, Inventory fromInventory,
        bool message, ref int __result)
    {
        if (!fromInventory.GetAllItems().Any(PropHuntSwordItems.IsEventWeapon))
        {
            return true;
        }
        // The difference in CountItems(null) before and after the loop is reported as the moved
        // amount and used in the message.
        int before = __instance.CountItems(null);
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems()
            .Where(item => !PropHuntSwordItems.IsEventWeapon(item)).ToArray())
        {
            if (__instance.ContainsItemByName(item.m_shared.m_name) &&
                !Player.m_localPlayer.IsItemEquiped(item))
            {
                __instance.MoveItemToThis(fromInventory, item);
            }
        }
        __result = __instance.CountItems(null) - before;
        if (message)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                __result > 0 ? "$msg_stackall " + __result : "$msg_stackall_none");
        }
        Game.instance.IncrementPlayerStat(PlayerStatType.ItemStackAll);
        return false;
    }
}

[HarmonyPatch(typeof(ItemStand), "CanAttach")]
internal static class PropHuntSwordStand
{
    /// <summary>
    /// Item stands refuse event weapons.
    /// </summary>
    private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
    {
        if (!PropHuntSwordItems.IsEventWeapon(item))
        {
            return true;
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ArmorStand), "CanAttach")]
internal static class PropHuntSwordArmorStand
{
    /// <summary>
    /// Armor stands refuse event weapons.
    /// </summary>
    private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
    {
        if (!PropHuntSwordItems.IsEventWeapon(item))
        {
            return true;
        }
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class PropHuntSwordDeath
{
    /// <summary>
    /// Runs before the original OnDeath, so the local player's event weapons are already gone from
    /// the inventory when it proceeds.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            PropHuntSwordItems.RemoveAll();
        }
    }
}
