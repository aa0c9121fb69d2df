/*
 * Lets the local player steer the creature body named by their costume state, with one controller
 * component at a time attached to the local player. Tick starts or stops that controller, and
 * Begin freezes the player's rigidbody and collider, which Restore puts back. The Harmony prefixes
 * reroute Player.SetControls input into the body, skip the wearer's own motion and pushback while
 * controlling, keep costume bodies out of smoke, lava, Ashlands water and heat damage, and pause
 * the local owner's body physics during travel. Update handles flight toggling and attack cycling,
 * LateUpdate pins the player to the body and ends control when the state no longer matches, and
 * FixedUpdate charges flight stamina.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

sealed class CreatureCostumeControl : MonoBehaviour
{
    /// <summary>
    /// The single active controller: Body and Controls read it, Tick assigns it only after Begin
    /// succeeds, and Stop and OnDestroy clear it.
    /// </summary>
    static CreatureCostumeControl current;
    Player player;
    Character body;
    string token;
    /// <summary>
    /// Built from state.bodyOwner and state.bodyObject so Matches can compare later states against
    /// the body this controller started with.
    /// </summary>
    ZDOID bodyIdentity;
    Rigidbody playerPhysics;
    CapsuleCollider playerCollider;
    bool oldKinematic;
    bool oldColliderEnabled;
    /// <summary>
    /// Gates the player.SetMoveDir reset in Restore so a failed or repeated Restore does not touch
    /// a player Begin never reached.
    /// </summary>
    bool playerStateCaptured;
    bool canFly;
    bool walking;
    /// <summary>
    /// Index into weapons, kept in range by RefreshAttacks (reset to 0 when the old item is gone)
    /// and by the modulo in CycleAttack.
    /// </summary>
    int weaponIndex;
    float nextAttack;
    Inventory creatureInventory;
    readonly List<ItemDrop.ItemData> weapons = new();
    /// <summary>
    /// Set by inventory changes; RefreshAttacks rebuilds the weapon list only while this is set.
    /// </summary>
    bool attacksDirty;
    GUIStyle hintStyle;
    /// <summary>
    /// Remembers which GUI.skin.label hintStyle was copied from, so the style is rebuilt if the
    /// skin changes.
    /// </summary>
    GUIStyle hintSource;

    internal static Character Body => current ? current.body : null;
    internal static bool Controls(Player target) => current && ReferenceEquals(current.player, target) && current.body;

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class PlayerControls
    {
        /// <summary>
        /// The bird costume takes precedence; returning false skips the original so the player
        /// character itself receives no input, and pressed and held variants are merged before
        /// driving the body.
        /// </summary>
        static bool Prefix(Player __instance, Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack,
            bool secondaryAttackHold, bool jump, bool crouch, bool run)
        {
            if (BirdCostumeControl.Controls(__instance))
            {
                BirdCostumeControl.ApplyControls(movedir, jump, run);
                return false;
            }
            if (!Controls(__instance))
                return true;
            current.ApplyControls(movedir, attack || attackHold, secondaryAttack || secondaryAttackHold, jump, crouch, run);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    static class CharacterPhysics
    {
        /// <summary>
        /// Skips CustomFixedUpdate only when travel is in progress and the character is a costume
        /// body owned by the local player; every other character runs normally.
        /// </summary>
        static bool Prefix(Character __instance) => !CostumeClient.TravelInProgress
                                                    || !CostumeBody.IsBody(__instance)
                                                    || !ReferenceEquals(
                                                        CostumeBody.Owner(__instance),
                                                        Player.m_localPlayer);
    }

    [HarmonyPatch]
    static class WearerMotion
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), "UpdateMotion");
            yield return AccessTools.Method(typeof(Character), "UpdatePushback");
        }

        /// <summary>
        /// Non-players run normally; a player runs the original only when teleporting, travelling
        /// or not controlling any costume, so the wearer's own motion and pushback pause while
        /// steering.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            if (__instance is not Player player)
                return true;
            return player.IsTeleporting()
                   || CostumeClient.TravelInProgress
                   || (!Controls(player) && !BirdCostumeControl.Controls(player));
        }
    }

    [HarmonyPatch]
    static class BodyEnvironment
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[]
                     {
                         "UpdateSmoke", "UpdateLava", "UpdateAshlandsWater", "UpdateHeatDamage"
                     })
                yield return AccessTools.Method(typeof(Character), name);
        }

        static bool Prefix(Character __instance) => !CostumeBody.IsBody(__instance);
    }

    /// <summary>
    /// First stops an existing controller if any check fails, then starts one if none is active;
    /// because Stop clears current, a controller stopped for a changed state can be replaced within
    /// the same call.
    /// </summary>
    internal static void Tick(Plugin plugin, CostumeState state)
    {
        if (CostumeClient.TravelInProgress)
            return;

        if (current)
        {
            if (state == null || !state.costume.controlCreature || !current.Matches(state)
                || !current.body || !current.player || !ReferenceEquals(current.player, Player.m_localPlayer)
                || current.player.IsDead() || !CostumeClient.CanControl(plugin, state))
                Stop();
        }

        if (current || state == null || !state.costume.controlCreature || !Player.m_localPlayer
            || !CostumeClient.CanControl(plugin, state))
            return;
        Character creature = CostumeBody.Find(state);
        ZNetView view = creature ? creature.GetComponent<ZNetView>() : null;
        // Control only starts when this client owns the creature's ZNetView.
        if (!view || !view.IsOwner())
            return;

        CreatureCostumeControl control = Player.m_localPlayer.gameObject.AddComponent<CreatureCostumeControl>();
        // current is assigned only after Begin returns, so a failure leaves no active controller;
        // Restore undoes whatever Begin had already changed, and a costumeRemove request is sent
        // for the token.
        try
        {
            control.Begin(Player.m_localPlayer, creature, state);
            current = control;
        }
        catch (Exception exception)
        {
            control.Restore();
            Destroy(control);
            plugin.Status = "Creature controls could not start: " + exception.GetBaseException().Message;
            plugin.Net.Request(new Packet { op = "costumeRemove", token = state.token });
        }
    }

    void Begin(Player target, Character creature, CostumeState state)
    {
        player = target;
        body = creature;
        token = state.token;
        bodyIdentity = new(state.bodyOwner, state.bodyObject);
        CostumeBody.Configure(body);
        canFly = body.m_flying;
        MonsterAI ai = body.GetComponent<MonsterAI>();
        // Flight is allowed if the body flies already or its MonsterAI field m_randomFly, read by
        // reflection, is true; a missing field yields null and fails the is true test.
        canFly |= ai && AccessTools.Field(typeof(MonsterAI), "m_randomFly")?.GetValue(ai) is true;
        if (body is Humanoid humanoid)
        {
            creatureInventory = humanoid.GetInventory();
            // Restore unsubscribes this handler.
            creatureInventory.m_onChanged += MarkAttacksDirty;
            attacksDirty = true;
            RefreshAttacks();
        }

        // current is not yet assigned here, so the SetControls prefix lets this call through and
        // the player's pending inputs are zeroed.
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        player.SetMoveDir(Vector3.zero);
        playerStateCaptured = true;
        playerPhysics = player.GetComponent<Rigidbody>();
        playerCollider = player.GetComponent<CapsuleCollider>();
        // The player is made kinematic and its collider disabled so it stays put while LateUpdate
        // pins it to the body; both original values are saved for Restore.
        if (playerPhysics)
        {
            oldKinematic = playerPhysics.isKinematic;
            if (!oldKinematic)
                playerPhysics.linearVelocity = Vector3.zero;
            playerPhysics.isKinematic = true;
        }

        if (playerCollider)
        {
            oldColliderEnabled = playerCollider.enabled;
            playerCollider.enabled = false;
        }
    }

    internal static void Stop()
    {
        if (!current)
            return;
        // current is cleared first, so the OnDestroy triggered by Destroy treats this controller
        // as inactive, and its second Restore finds every field already cleared.
        CreatureCostumeControl control = current;
        current = null;
        control.Restore();
        Destroy(control);
    }

    internal void ApplyControls(Vector3 movement, bool attack, bool secondary, bool jump, bool crouch, bool run)
    {
        if (!body || !player)
            return;
        Plugin plugin = Plugin.Instance;
        // When unfocused, blocked by UI or travelling, the body is halted rather than driven.
        if (!Application.isFocused || !plugin || plugin.UI.BlocksInput || CostumeClient.TravelInProgress)
        {
            body.SetMoveDir(Vector3.zero);
            return;
        }

        Drive(movement, attack, secondary, jump, crouch, run);
    }

    void Drive(Vector3 movement, bool attack, bool secondary, bool jump, bool crouch, bool run)
    {
        Vector3 look = player.GetLookDir();
        body.SetLookDir(look, 0f);
        // Flying bodies follow the full look vector, so pitching the camera climbs or dives;
        // grounded bodies use its horizontal part, and right is perpendicular to it in the
        // horizontal plane.
        Vector3 forward = body.IsFlying()
            ? look
            : new Vector3(look.x, 0f, look.z).normalized;
        Vector3 right = Vector3.Cross(Vector3.up, new Vector3(look.x, 0f, look.z).normalized);
        Vector3 world = forward * movement.z + right * movement.x;
        if (body.IsFlying())
            world.y += (ZInput.GetButton("Jump") ? 1f : 0f) - (ZInput.GetButton("Crouch") ? 1f : 0f);
        else
        {
            if (jump)
                body.Jump(false);
            // Each call with crouch set toggles walking, and SetWalk ignores it while running.
            if (crouch)
                walking = !walking;
        }

        // Example: look (0,0,1) gives right (1,0,0); movement (1,0,1) yields world (1,0,1),
        // clamped to about (0.707,0,0.707).
        body.SetMoveDir(Vector3.ClampMagnitude(world, 1f));
        body.SetRun(run);
        body.SetWalk(walking && !run);
        TryAttack(attack, secondary);
    }

    void TryAttack(bool attack, bool secondary)
    {
        if ((!attack && !secondary) || body is not Humanoid humanoid || Time.time < nextAttack)
            return;
        RefreshAttacks();
        ItemDrop.ItemData item = humanoid.GetCurrentWeapon();
        if (!HasAttack(item))
            return;
        // Secondary is used when requested, or when the item has only a secondary attack;
        // otherwise primary.
        bool useSecondary = item.HaveSecondaryAttack() && (secondary || !item.HavePrimaryAttack());
        if (humanoid.StartAttack(null, useSecondary))
        {
            // The cooldown is at least 0.5 s and a non-finite interval counts as 0.5: interval 2
            // gives now+2, interval 0.2 gives now+0.5. It is set only when StartAttack succeeds.
            float interval = item.m_shared.m_aiAttackInterval;
            if (float.IsNaN(interval) || float.IsInfinity(interval))
                interval = 0.5f;
            nextAttack = Time.time + Mathf.Max(0.5f, interval);
        }
    }

    static bool HasAttack(ItemDrop.ItemData item) => item != null
        && (item.HavePrimaryAttack() || item.HaveSecondaryAttack());

    void MarkAttacksDirty() => attacksDirty = true;

    void RefreshAttacks()
    {
        // Skipping during an attack leaves attacksDirty set, so a later call retries the rebuild.
        if (!attacksDirty || body is not Humanoid humanoid || humanoid.InAttack())
            return;
        attacksDirty = false;
        // The previously selected item is kept selected if it survives the rebuild; otherwise
        // selection falls back to index 0.
        ItemDrop.ItemData currentAttack = weapons.Count > weaponIndex ? weapons[weaponIndex] : null;
        weapons.Clear();
        foreach (ItemDrop.ItemData item in creatureInventory.GetAllItems())
            if (item != null && item.IsWeapon() && HasAttack(item))
                weapons.Add(item);
        // The unarmed weapon is appended last if it has an attack and is not already listed.
        ItemDrop.ItemData unarmed = humanoid.m_unarmedWeapon ? humanoid.m_unarmedWeapon.m_itemData : null;
        if (HasAttack(unarmed) && !weapons.Contains(unarmed))
            weapons.Add(unarmed);
        int selected = currentAttack == null ? -1 : weapons.IndexOf(currentAttack);
        weaponIndex = selected >= 0 ? selected : 0;
        if (weapons.Count > 0)
            SelectAttack(humanoid, weapons[weaponIndex]);
    }

    /// <summary>
    /// Inventory items are equipped directly; an item outside the inventory, such as the unarmed
    /// weapon, is selected by unequipping held weapons so the humanoid falls back to it.
    /// </summary>
    static void SelectAttack(Humanoid humanoid, ItemDrop.ItemData item)
    {
        if (humanoid.GetInventory().ContainsItem(item))
        {
            humanoid.EquipItem(item, false);
            return;
        }
        if (humanoid.RightItem != null && humanoid.RightItem.IsWeapon())
            humanoid.UnequipItem(humanoid.RightItem, false);
        if (humanoid.LeftItem != null && humanoid.LeftItem.IsWeapon())
            humanoid.UnequipItem(humanoid.LeftItem, false);
    }

    void CycleAttack()
    {
        RefreshAttacks();
        if (weapons.Count < 2 || body is not Humanoid humanoid || humanoid.InAttack())
            return;
        // Example: with 3 weapons, index 2 wraps to 0.
        weaponIndex = (weaponIndex + 1) % weapons.Count;
        SelectAttack(humanoid, weapons[weaponIndex]);
    }

    string AttackLabel()
    {
        if (weapons.Count == 0)
            return "No native attack";
        ItemDrop.ItemData item = weapons[weaponIndex];
        string text = item.m_shared.m_name;
        // Falls back to the attack animation name when the item name is blank; with several
        // weapons a suffix such as (2/3) is added.
        if (string.IsNullOrWhiteSpace(text))
            text = item.m_shared.m_attack.m_attackAnimation;
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        return weapons.Count > 1 ? text + " (" + (weaponIndex + 1) + "/" + weapons.Count + ")" : text;
    }

    void Update()
    {
        if (current != this || !body || !player)
            return;
        RefreshAttacks();
        Plugin plugin = Plugin.Instance;
        if (!plugin || plugin.UI.BlocksInput || !Application.isFocused || CostumeClient.TravelInProgress)
        {
            body.SetMoveDir(Vector3.zero);
            return;
        }
        // B lands a flying body, or takes off only if the stamina charge in TakeOff succeeds.
        if (canFly && Input.GetKeyDown(KeyCode.B))
        {
            if (body.IsFlying())
                body.Land();
            else if (CreatureCostumeStamina.TakeOff(player))
                body.TakeOff();
        }

        if (!plugin.UI.Placing && Input.GetKeyDown(KeyCode.R))
            CycleAttack();
    }

    void LateUpdate()
    {
        if (current != this)
            return;
        // Control ends as soon as the local costume no longer matches this controller's token and
        // body.
        if (!body || !player || !Matches(CostumeClient.LocalCostume()))
        {
            Stop();
            return;
        }

        ZNetView view = body.GetComponent<ZNetView>();
        if (CostumeClient.TravelInProgress || player.IsTeleporting())
        {
            body.SetMoveDir(Vector3.zero);
            return;
        }
        // Losing ownership of the body's ZNetView ends control and asks for the costume to be
        // removed.
        if (!view || !view.IsOwner())
        {
            Plugin.Instance?.Net.Request(new Packet { op = "costumeRemove", token = token });
            Stop();
            return;
        }

        // Runs in LateUpdate so the player is placed on the body after the body has moved this
        // frame.
        player.transform.position = body.transform.position;
    }

    void FixedUpdate()
    {
        if (current != this || !body || !player || !body.IsFlying()
            || CostumeClient.TravelInProgress || player.IsTeleporting())
            return;
        // Flight drains the wearer's stamina every physics step; when it runs out the body halts
        // and lands.
        if (!CreatureCostumeStamina.Move(player, body.GetMoveDir(), Time.fixedDeltaTime, body.IsRunning(), true))
        {
            body.SetMoveDir(Vector3.zero);
            body.Land();
        }
    }

    bool Matches(CostumeState state) => state != null && state.token == token
        && state.bodyOwner == bodyIdentity.UserID
        && state.bodyObject == bodyIdentity.ID;

    /// <summary>
    /// Undoes Begin and clears every reference, so calling it again does nothing.
    /// </summary>
    void Restore()
    {
        if (creatureInventory != null)
            creatureInventory.m_onChanged -= MarkAttacksDirty;
        creatureInventory = null;
        weapons.Clear();
        if (body)
            body.SetMoveDir(Vector3.zero);
        if (player && playerStateCaptured)
            player.SetMoveDir(Vector3.zero);
        if (playerPhysics)
            playerPhysics.isKinematic = oldKinematic;
        if (playerCollider)
            playerCollider.enabled = oldColliderEnabled;
        playerPhysics = null;
        playerCollider = null;
        body = null;
        player = null;
        playerStateCaptured = false;
    }

    void OnDestroy()
    {
        if (current == this)
            current = null;
        Restore();
    }

    void OnGUI()
    {
        if (current != this || !body || (Plugin.Instance?.UI.BlocksInput ?? true))
            return;
        Plugin.Instance.UI.DrawOverlay(DrawControlsHint);
    }

    void DrawControlsHint()
    {
        if (!ReferenceEquals(hintSource, GUI.skin.label))
        {
            hintSource = GUI.skin.label;
            hintStyle = new(GUI.skin.label) { fontSize = 14, wordWrap = true };
            hintStyle.normal.textColor = new(1f, .84f, .45f);
        }

        string attack = AttackLabel();
        // The countdown rounds up: 0.3 s remaining shows 1s.
        if (Time.time < nextAttack)
            attack += " · Ready in " + Mathf.CeilToInt(nextAttack - Time.time) + "s";
        // The width is capped at 600 pixels, or the screen width minus a 20-pixel margin on each
        // side.
        Rect area = new(20f, 24f, Mathf.Min(600, Screen.width - 40), 64f);
        GUI.Box(area, "");
        GUI.Label(new(area.x + 12f, area.y + 7f, area.width - 24f, area.height - 14f),
            "Creature controls: WASD move · Shift run · Mouse attack · R next attack\n"
            + attack + (canFly ? " · B take off/land · Space rise · Crouch descend" : " · Crouch toggles walking"),
            hintStyle);
    }
}
