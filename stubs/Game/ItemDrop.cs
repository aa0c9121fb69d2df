// Stand-in for the game's ItemDrop, ItemData and ObjectDB (the real game can't be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
        public enum HelmetHairType { Default, Hidden, HiddenHat, HiddenHood, HiddenNeck, HiddenScarf }
        [Serializable]
        public class HelmetHairSettings { public HelmetHairType m_setting; public ItemDrop m_hairPrefab; }
        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_toolTier;
            public float m_weight = 1f, m_movementModifier, m_attackForce, m_backstabBonus = 1f, m_aiAttackInterval = 2f, m_maxDurability = 100f;
            public bool m_questItem, m_teleportable = true, m_useDurability;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public StatusEffect m_attackStatusEffect, m_equipStatusEffect, m_setStatusEffect;
            public GameObject m_spawnOnHit, m_spawnOnHitTerrain;
            public bool m_projectileToolTip = true;
            public Material m_armorMaterial;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public HelmetHairType m_helmetHideHair, m_helmetHideBeard;
            public List<HelmetHairSettings> m_helmetHairSettings = new List<HelmetHairSettings>(), m_helmetBeardSettings = new List<HelmetHairSettings>();
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_pickedUp, m_cheated;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public ItemData Clone() { ItemData copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); return copy; }
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack?.m_attackAnimation);
        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack?.m_attackAnimation);
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch or ItemType.Tool;
        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Trinket or ItemType.Ammo;
        public float GetWeaponLoadingTime() => m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 0f;
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        /// <summary>
        /// Gives only the description, quality and weight; the game builds a full localized tooltip
        /// with damage, durability and other stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool usedByPlayer = false)
            => item == null ? "" : item.m_shared.m_description + "\n$item_quality: " + qualityLevel + "\n$item_weight: " + item.m_shared.m_weight;
    }

    public ItemData m_itemData = new ItemData();
    /// <summary>
    /// Only clones the data and fills a missing drop prefab; the game's ItemDrop also sets up its
    /// networked state here.
    /// </summary>
    protected virtual void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (!m_itemData.m_dropPrefab && ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", "").Trim());
    }
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    protected virtual void Awake() { m_instance = this; UpdateRegisters(); }
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); UpdateRegisters(); }
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode()) ?? m_items.Find(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) && item ? item : null;
}
