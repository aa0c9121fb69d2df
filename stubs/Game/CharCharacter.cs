// Stand-in for the game's Character, Humanoid, Player and PlayerController (the real game can't be had here).
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 100f;
    public float m_speed = 10f, m_walkSpeed = 5f, m_runSpeed = 20f, m_crouchSpeed = 2f, m_acceleration = 1f;
    public float m_jumpForce = 10f, m_jumpForceForward;
    public bool m_flying;
    public Transform m_eye;
    protected float m_currentHealth = -1f, m_maxHealth = -1f;
    protected Vector3 m_currentVel, m_moveDir, m_lookDir;
    protected float m_maxAirAltitude;
    protected bool m_lodVisible = true, m_visible = true, m_run, m_crouch, m_walk, m_pvp;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected bool m_fresh;
    private object m_awakeFor;

    public static List<Character> GetAllCharacters() => s_characters;
    protected virtual void Awake() { m_fresh = !ReferenceEquals(m_awakeFor, this); m_awakeFor = this; if (!s_characters.Contains(this)) s_characters.Add(this); m_nview = GetComponent<ZNetView>(); m_baseAI = GetComponent<BaseAI>(); if (m_fresh) m_seman = new SEMan(this); if (m_maxHealth < 0) m_maxHealth = m_health; if (m_currentHealth < 0) m_currentHealth = m_maxHealth; }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => m_currentHealth <= 0f;
    public float GetHealth() => m_currentHealth;
    public virtual void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
    public float GetMaxHealth() => m_maxHealth < 0 ? m_health : m_maxHealth;
    public void SetMaxHealth(float health) { m_maxHealth = health; if (m_currentHealth > health) m_currentHealth = health; }
    public float GetHealthPercentage() => GetMaxHealth() <= 0 ? 0 : m_currentHealth / GetMaxHealth();
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(m_currentHealth + hp); }
    public Faction GetFaction() => m_faction;
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZSyncAnimation GetZAnim() => GetComponent<ZSyncAnimation>();
    public bool IsTamed() { Tameable t = GetComponent<Tameable>(); return t != null && t.m_tamed; }
    public virtual bool IsFlying() => m_flying;
    /// <summary>
    /// Swimming, riding, attacking and being attached always read false here. The game works these
    /// out from the character's state.
    /// </summary>
    public virtual bool IsSwimming() => false;
    public virtual bool IsRiding() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool InIntro() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool IsDrawingBow() => false;
    public virtual bool IsSneaking() => m_crouch;
    public void SetWalk(bool walk) => m_walk = walk;
    public bool IsPVPEnabled() => m_pvp;
    public virtual bool InGodMode() => false;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);
    public void Land() => m_flying = false;
    public void TakeOff() => m_flying = true;
    public bool IsRunning() => m_run;
    /// <summary>
    /// Always null here, so no character counts as standing on a ship.
    /// </summary>
    public Ship GetStandingOnShip() => null;
    /// <summary>
    /// The height, and the radius below, are fixed here. The game reads both from the character's
    /// capsule collider.
    /// </summary>
    public float GetHeight() => 1.8f;
    public float GetRadius() => 0.5f;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetCrouch(bool crouch) => m_crouch = crouch;
    public virtual void SetVisible(bool visible) => m_visible = visible;
    public bool IsVisible() => m_visible;
    public virtual void StopMovement() { m_moveDir = Vector3.zero; m_currentVel = Vector3.zero; }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false) { }
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    /// <summary>
    /// Any instance applies damage here. In the game, only the owner of the character's network
    /// object applies it.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit) { if (IsDead() || hit == null) return; ApplyDamage(hit, true, true); }
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead() || hit == null) return;
        // The full total comes off health here, without the resistances, armor or blocking that
        // the game applies.
        SetHealth(m_currentHealth - hit.GetTotalDamage());
        if (IsDead()) OnDeath();
    }
    public virtual void OnDeath() { }
    public virtual void CustomFixedUpdate(float fixedDeltaTime) { UpdateMotion(); UpdateWalking(fixedDeltaTime); UpdateGroundContact(fixedDeltaTime); }
    protected virtual void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    private void UpdateMotion() { }
    private void UpdatePushback(float dt) { }
    /// <summary>
    /// Moves the transform directly at the chosen speed. The game drives the character's Rigidbody
    /// with acceleration instead.
    /// </summary>
    public void UpdateWalking(float dt) { m_currentVel = m_moveDir * (m_run ? m_runSpeed : m_crouch ? m_crouchSpeed : m_walkSpeed); m_currentVel.y = Mathf.Min(m_currentVel.y, 3f); if (m_moveDir != Vector3.zero) transform.position += m_currentVel * dt; }
    public void UpdateGroundContact(float dt) { float fall = Mathf.Max(0f, m_maxAirAltitude - transform.position.y); m_maxAirAltitude = transform.position.y; }
    public void OnCollisionStay(Collision collision) { }
    public bool CheckRun(Vector3 moveDir, float dt) => m_run && HaveStamina();
    public void OnJump() { }
    /// <summary>
    /// Jumps at any time here. The game requires ground contact and stamina first.
    /// </summary>
    public virtual void Jump(bool force = false) { m_currentVel.y = m_jumpForce; m_currentVel += m_moveDir * m_jumpForceForward; OnJump(); }
    private void OnAutoJump(Vector3 dir, float upVel, float forwardVel) { m_currentVel.y = upVel; }
    private void UnderWorldCheck(float dt) { }
    private void UpdateSmoke(float dt) { }
    private void UpdateLava(float dt) { }
    private void UpdateAshlandsWater(float dt) { }
    private void UpdateHeatDamage(float dt) { }
    private void InvalidateCachedLiquidDepth() { }
    /// <summary>
    /// Does nothing here. The game stores the level and sets the character's maximum health from
    /// it.
    /// </summary>
    public void SetLevel(int level) { }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenRightItem, m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected override void Awake() { base.Awake(); if (m_fresh) m_inventory = new Inventory("Inventory", null, 8, 4); m_visEquipment = GetComponent<VisEquipment>(); }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? (m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null);
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => false;
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        // As in the game, a bow (crossbows too) is held in the left hand and frees both hands first.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) { if (m_rightItem != null) m_rightItem.m_equipped = false; if (m_leftItem != null) m_leftItem.m_equipped = false; m_rightItem = null; m_leftItem = item; }
        else if (item.IsWeapon()) { if (m_rightItem != null) m_rightItem.m_equipped = false; m_rightItem = item; }
        else switch (item.m_shared.m_itemType)
        {
            // A shield or armor piece just takes its slot here. The game first unequips the item
            // already in that slot, which clears that item's equipped flag.
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SyncHandItems();
        return true;
    }
    // As the game's VisEquipment does for the owner, the hand items go on the character's ZDO by prefab name hash.
    private void SyncHandItems()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_rightItem, m_rightItem?.m_dropPrefab ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0);
        m_nview.GetZDO().Set(ZDOVars.s_leftItem, m_leftItem?.m_dropPrefab ? m_leftItem.m_dropPrefab.name.GetStableHashCode() : 0);
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SyncHandItems();
    }
    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
    }
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || inventory == null || amount < 1) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        return inventory.RemoveItem(item, amount);
    }
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null || !attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }
    public float GetAttackSpeedFactorMovement() => 1f;
    public float GetEquipmentMovementModifier() => 0f;
    public float GetEquipmentJumpStaminaModifier() => 0f;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData;
    public float m_maxStamina = 100f, m_runStaminaDrain = 10f, m_jumpStaminaUsage = 10f;
    public GameObject m_tombstone;
    protected string m_playerName = "";
    protected long m_playerID;
    protected float m_stamina = 100f;
    protected Skills m_skills;
    protected bool m_godMode, m_ghostMode, m_debugFly;
    protected bool m_teleporting, m_distantTeleport;
    protected float m_teleportTimer;
    protected Vector3 m_teleportFromPos, m_teleportTargetPos;
    protected Quaternion m_teleportFromRot = Quaternion.identity, m_teleportTargetRot = Quaternion.identity;
    protected IDoodadController m_doodadController;
    protected GameObject m_visual;
    protected HashSet<string> m_knownRecipes;
    public float m_maxInteractDistance = 5f;
    protected GameObject m_hovering;
    protected float m_lookPitch;

    public static List<Player> GetAllPlayers() => s_players;
    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        if (m_fresh) { m_customData = new Dictionary<string, string>(); m_knownRecipes = new HashSet<string>(); }
        if (!s_players.Contains(this)) s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (!m_skills) m_skills = gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name ?? "";
        // As the game does, the id and name also go on the character's ZDO, where the server reads them.
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName); }
    }
    public void SetLocalPlayer() => m_localPlayer = this;
    public override string GetHoverName() => m_playerName;
    public override string GetHoverText() => m_playerName;
    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetSkillFactor(skill) : 0f;
    public float GetEquipmentRunStaminaModifier() => 0f;
    public float GetEquipmentAttackStaminaModifier() => 0f;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StopDoodadControl() => m_doodadController = null;
    public GameObject GetVisual() => m_visual;
    public void ResetLoadedWeapon() { }
    public void ResetCloth() { }
    public float GetMaxStamina() => m_maxStamina;
    public override bool HaveStamina(float amount = 0f) => m_godMode || m_stamina >= amount;
    public override void UseStamina(float v) { if (!m_godMode) m_stamina = Mathf.Max(0f, m_stamina - v); }
    public void RPC_UseStamina(long sender, float v) => UseStamina(v);
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    public override bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;
    public bool InDebugFlyMode() => m_debugFly;
    public override bool IsDebugFlying() => m_debugFly;
    public override bool IsTeleporting() => m_teleporting;
    // As in the game: carried weight over the base carry limit of 300.
    public override bool IsEncumbered()
    {
        float weight = 0f;
        // The limit here leaves out status effects that raise carry weight, which the game adds to
        // its maximum carry weight.
        if (m_inventory != null) foreach (var item in m_inventory.GetAllItems()) weight += item.m_shared.m_weight * item.m_stack;
        return weight > 300f;
    }
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleportFromPos = transform.position; m_teleportFromRot = transform.rotation;
        m_teleportTargetPos = pos; m_teleportTargetRot = rot; m_distantTeleport = distantTeleport;
        // Moves at once and never sets the teleporting flag, so IsTeleporting stays false. The
        // game's teleport is timed and waits for the target area to load.
        transform.position = pos; transform.rotation = rot;
        return true;
    }
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFront); }
    public bool TakeInput() => !IsDead();
    // movedir is the input's own direction (x right, z forward), turned here by where the player faces.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        SetMoveDir(Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * movedir); SetRun(run); SetCrouch(crouch);
        if (jump) Jump();
        // Block, dodge and auto-run inputs are ignored here, while the game's SetControls acts on
        // them as well.
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }
    // The mouse turns the body (yaw) and tilts the look (pitch, positive looks down).
    public void SetMouseLook(Vector2 mouseLook)
    {
        float yaw = transform.eulerAngles.y + mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        SetLookDir(Quaternion.Euler(m_lookPitch, yaw, 0f) * Vector3.forward);
    }
    // The local player hovers the nearest thing the camera aims at within reach, Use interacts with it, and the hotbar
    // keys use the items in the inventory's first row.
    private void Update()
    {
        if (this != m_localPlayer) return;
        m_hovering = null;
        var camera = Utils.GetMainCamera();
        if (camera)
            foreach (var hit in Physics.RaycastAll(new Ray(camera.transform.position, camera.transform.forward), 50f))
            {
                if (hit.collider.GetComponentInParent<Player>() == this) continue;
                if (Vector3.Distance(GetEyePoint(), hit.point) <= m_maxInteractDistance) m_hovering = hit.collider.gameObject;
                break;
            }
        if (!TakeInput()) return;
        if (m_hovering && ZInput.GetButtonDown("Use")) Interact(m_hovering, false, false);
        for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
    }
    public void UseHotbarItem(int index) { var item = m_inventory.GetItemAt(index - 1, 0); if (item != null) UseItem(null, item, false); }
    public bool Interact(GameObject go, bool hold, bool alt) { var target = go.GetComponentInParent<Interactable>(); return target != null && target.Interact(this, hold, alt); }
    public void OnSpawned(bool spawnValkyrie) { }
    public void OnTargeted(bool sensed, bool alerted) { }
    public void RPC_OnTargeted(long sender, bool sensed, bool alerted) { }
    /// <summary>
    /// Does nothing here. In the game, a player's death leaves a tombstone holding the inventory
    /// and costs skill levels.
    /// </summary>
    public override void OnDeath() { }
    protected virtual void LateUpdate() { }
    // Placement is refused inside another's ward or a no-build location; a placed piece records its creator.
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        // The game also checks the placement status and takes the piece's resource cost, and
        // neither happens here.
        if (!piece || !PrivateArea.CheckAccess(pos) || Location.IsInsideNoBuildLocation(pos)) return;
        Instantiate(piece.gameObject, pos, rot).GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, GetPlayerID());
    }
    /// <summary>
    /// Always fails here. In the game, it removes the piece the player aims at.
    /// </summary>
    private bool RemovePiece() => false;
    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece) { }
    private void UpdatePlacementGhost(bool flashGuardStone) { }
    private void UpdatePlacement(bool takeInput, float dt) { }
}

public class PlayerController : MonoBehaviour
{
    protected Player m_character;
    protected virtual void Awake() => m_character = GetComponent<Player>();
    public bool TakeInput(bool look = false) => m_character != null && !m_character.IsDead();

    // The local player's mouse looks (TakeInput(true)); its keys move (WASD) and attack (left / right mouse) while the player takes input.
    private void FixedUpdate()
    {
        if (m_character != Player.m_localPlayer) return;
        if (TakeInput(true)) m_character.SetMouseLook(ZInput.GetMouseDelta());
        bool input = m_character.TakeInput();
        var move = !input ? Vector3.zero : new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f), 0f, (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f));
        // Jump, crouch, run, block and dodge are always passed as false, and attacks start only on
        // the press. The game reads all of these from input.
        m_character.SetControls(move, input && ZInput.GetButtonDown("Attack"), false, input && ZInput.GetButtonDown("SecondaryAttack"), false, false, false, false, false, false, false);
    }
}
