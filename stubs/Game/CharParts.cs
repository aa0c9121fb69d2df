// Stand-in for the game's Attack, HitData, Skills, status effects and character parts (the real game can't be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "", m_attackOriginJoint = "";
    public float m_attackStamina, m_attackEitr, m_attackHealth, m_attackHealthPercentage, m_attackHealthReturnHit, m_attackEitrAdd, m_attackAdrenaline;
    public float m_attackStartNoise, m_attackHitNoise, m_raiseSkillAmount, m_selfDamage, m_recoilPushback;
    public float m_attackRange = 1.5f, m_attackHeight = 1f, m_attackOffset, m_attackAngle = 90f, m_maxYAngle, m_attackRayWidth, m_attackRayWidthCharExtra, m_attackHeightChar1, m_attackHeightChar2;
    public float m_reloadTime, m_reloadStaminaDrain, m_reloadEitrDrain;
    public bool m_useCharacterFacing, m_useCharacterFacingYAim, m_requiresReload, m_hitThroughWalls, m_multiHit, m_consumeItem, m_toggleFlying;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public GameObject m_attackProjectile, m_spawnOnHit, m_spawnOnTrigger;
    protected Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;
    public Attack Clone() => (Attack)MemberwiseClone();
    /// <summary>
    /// Spends the stamina and resolves the attack at once, with no eitr or health cost check and no
    /// animation; in the game the hit waits for an animation event.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        if (!character.HaveStamina(GetAttackStamina())) return false;
        character.UseStamina(GetAttackStamina());
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered(); else DoMeleeAttack();
        return true;
    }
    public float GetAttackStamina() => m_attackStamina;
    private void ProjectileAttackTriggered() => FireProjectileBurst();
    /// <summary>
    /// Spawns nothing in this stub, unlike the game, where a burst creates the projectile objects.
    /// </summary>
    private void FireProjectileBurst() { }
    /// <summary>
    /// Hits nothing in this stub, unlike the game, which traces the attack area and applies damage
    /// to what it finds.
    /// </summary>
    private void DoMeleeAttack() { }
    private void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir) { originJoint = m_character ? m_character.transform : null; attackDir = m_character ? m_character.transform.forward : Vector3.forward; }
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir) { spawnPoint = m_character ? m_character.transform.position + Vector3.up * m_attackHeight : Vector3.zero; aimDir = m_character ? m_character.transform.forward : Vector3.forward; }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public bool m_dodgeable, m_blockable, m_ignorePVP;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.GetAllCharacters()) if (c && c.GetZDOID() == m_attacker) return c;
        return null;
    }
    public HitData Clone() => (HitData)MemberwiseClone();
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999 }
    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }
    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        public Skill(SkillDef info) => m_info = info;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : m_accumulator / (m_level + 1f);
    }
    public List<SkillDef> m_skills = new List<SkillDef>();
    public bool m_useSkillCap;
    public float m_totalSkillCap = 1000f;
    public Player m_player;
    protected Dictionary<SkillType, Skill> m_skillData;
    private object m_awakeFor;
    protected virtual void Awake() { if (!ReferenceEquals(m_awakeFor, this)) m_skillData = new Dictionary<SkillType, Skill>(); m_awakeFor = this; if (m_skills.Count == 0) foreach (SkillType t in Enum.GetValues(typeof(SkillType))) if (t != SkillType.None && t != SkillType.All) m_skills.Add(new SkillDef { m_skill = t }); }
    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(skillType) ?? new SkillDef { m_skill = skillType };
        return m_skillData[skillType] = new Skill(def);
    }
    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(d => d != null && d.m_skill == type);
    public float GetTotalSkill() { float total = 0f; foreach (Skill s in m_skillData.Values) total += s.m_level; return total; }
    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);
    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;
    /// <summary>
    /// Adds the factor straight to the level, capped at 100; the game instead fills an accumulator
    /// and raises the level gradually.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f) { if (skillType == SkillType.None) return; Skill s = GetSkill(skillType); s.m_level = Mathf.Min(100f, s.m_level + factor); }
    /// <summary>
    /// The showMessage flag is ignored here, whereas the game also shows a message about the
    /// change.
    /// </summary>
    public void CheatRaiseSkill(string name, float value, bool showMessage = true) { if (Enum.TryParse(name, true, out SkillType t)) { Skill s = GetSkill(t); s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f); } }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
}

public class SE_Stats : StatusEffect
{
    public float m_maxMaxFallSpeed;
}

public class SEMan
{
    protected readonly Character m_character;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) => m_character = character;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    /// <summary>
    /// These three modifiers leave the value unchanged in this stub, while the game lets active
    /// status effects adjust the drain or cost.
    /// </summary>
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true) { }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
}

public class Tameable : MonoBehaviour
{
    public bool m_tamed;
    public float m_unsummonDistance;
    public Sadle m_saddle;
    public bool IsTamed() => m_tamed;
}

public class FootStep : MonoBehaviour
{
    public enum MotionType { Jog = 1, Run = 2, Sneak = 4, Climbing = 8, Swimming = 16, Land = 32, Walk = 64 }
    [Serializable]
    public class StepEffect { public string m_name = ""; public MotionType m_motionType = MotionType.Jog; public GameObject[] m_effectPrefabs = new GameObject[0]; }
    public List<StepEffect> m_effects = new List<StepEffect>();
    public float m_footstepCullDistance = 20f;
    /// <summary>
    /// Plays no step effects in this stub, unlike the game.
    /// </summary>
    public void UpdateFootstep(float dt) { }
    public void DoEffect(StepEffect effect, Vector3 point) { }
}

public class CharacterAnimEvent : MonoBehaviour
{
    [Serializable]
    public class Foot { public float m_footOffset, m_footStepHeight, m_stabalizeDistance; }
    public float m_footOffset = 0.1f, m_footStepHeight = 1f, m_stabalizeDistance = 0.2f;
    public Foot[] m_feet = new Foot[0];
    protected Character m_character;
    protected virtual void Awake() => m_character = GetComponentInParent<Character>();
    private void UpdateFootIK() { foreach (Foot f in m_feet) { float d = m_footOffset + f.m_footOffset + m_footStepHeight * m_stabalizeDistance; } }
}

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel { public Mesh m_mesh; public Material m_baseMaterial; }
    public SkinnedMeshRenderer m_bodyModel;
    public Player m_playerComponent;
    public bool m_isPlayer;
    public PlayerModel[] m_models = new PlayerModel[0];
    public Transform m_helmet, m_leftHand, m_rightHand;
    public void CustomUpdate(float deltaTime, float time) { }
    /// <summary>
    /// Returns null without attaching anything, whereas the game instantiates the item on the joint
    /// and returns it.
    /// </summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false) => null;
    /// <summary>
    /// Returns null rather than the list of attached armor pieces.
    /// </summary>
    public List<GameObject> AttachArmor(int itemHash, int variant = -1) => null;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops) if (d.m_prefab && UnityEngine.Random.value <= d.m_chance) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1)));
        return list;
    }
    private void OnDeath() => GenerateDropList();
}
