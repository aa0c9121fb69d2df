/*
 * Drives a client-side NPC from values stored on its networked ZDO. Every 0.2 s, Update reads a
 * serialized config string and, when it changes, parses it, rescales the object, re-tracks the
 * appearance items and applies the resting pose; it then retries equipment visuals at most once
 * per second. Each frame, LateUpdate moves the transform toward the ZDO position, extrapolating
 * toward the patrol target while walking, and feeds the resulting speed and pose flags into the
 * child Animator. Awake turns off transform sync and physics so only this code moves the object.
 * Hover and interact choose between vendor and talk behaviour and send requests through the
 * plugin's network layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VariantWeaver;

public sealed class WeaverNpc : MonoBehaviour, Hoverable, Interactable
{
    ZNetView view;
    VariantWeaver.Core.Npc? config;
    string last = "";
    /// <summary>
    /// Starts at long.MinValue so the first Update always sees an owner change and queues an
    /// equipment refresh.
    /// </summary>
    long appearanceOwner = long.MinValue;
    /// <summary>
    /// Earliest unscaled time at which Update may run again; this throttles it to one pass every
    /// 0.2 s.
    /// </summary>
    float next;
    /// <summary>
    /// Earliest unscaled time for the next appearance retry pass; setting it to 0 makes the next
    /// Update pass retry at once.
    /// </summary>
    float nextAppearanceRetry;
    /// <summary>
    /// The ObjectDB instance seen on the last pass; when a different instance appears, the missing
    /// items are re-tracked.
    /// </summary>
    ObjectDB? appearanceDatabase;
    bool appearancePending;
    bool appearanceWarning;
    VisEquipment equipment = null!;
    Animator routineAnimator = null!;
    /// <summary>
    /// Unscaled time until which a dialogue "sit" gesture keeps emote_sit on; DialogueGesture sets
    /// it 3 s ahead and LateUpdate keeps reasserting it until then.
    /// </summary>
    float dialogueSitUntil;
    /// <summary>
    /// Filled once, when routineAnimator is first found; LateUpdate checks it so it only sets
    /// parameters that the controller actually has.
    /// </summary>
    HashSet<string>? animationParameters;
    /// <summary>
    /// The last ZDO position, patrol target and walk speed seen (sampledPosition, sampledTarget,
    /// lastWalk); sampleAt records when any of them last changed and is where extrapolation starts.
    /// </summary>
    Vector3 sampledPosition;
    Vector3 sampledTarget;
    Vector3 smoothingVelocity;
    Vector3 visualOrigin;
    Quaternion visualRotation;
    float sampleAt;
    float lastWalk;
    bool motionInitialized;
    bool wasWalking;
    /// <summary>
    /// Maps each appearance slot to the private VisEquipment field that holds its current item
    /// hash, found by reflection. A null entry means the field was not found, and the retry then
    /// skips resetting it.
    /// </summary>
    static readonly Dictionary<string, FieldInfo?> appearanceCaches = new()
    {
        ["hair"] = AppearanceCache("m_currentHairItemHash"),
        ["beard"] = AppearanceCache("m_currentBeardItemHash"),
        ["chest"] = AppearanceCache("m_currentChestItemHash"),
        ["legs"] = AppearanceCache("m_currentLegItemHash"),
        ["helmet"] = AppearanceCache("m_currentHelmetItemHash"),
        ["cape"] = AppearanceCache("m_currentShoulderItemHash"),
        ["left"] = AppearanceCache("m_currentLeftItemHash"),
        ["right"] = AppearanceCache("m_currentRightItemHash"),
    };
    /// <summary>
    /// Config items whose prefab was not in ObjectDB, each paired with its slot's hash field, so
    /// the field can be reset once the prefab appears.
    /// </summary>
    readonly List<(string Prefab, FieldInfo? Cache)> missingAppearanceItems = [];

    /// <summary>
    /// Acts only when id matches this NPC's ActorId. "sit" turns emote_sit on and holds it for 3 s
    /// through dialogueSitUntil; wave, point, cheer, bow and laugh fire the matching emote_
    /// trigger. Any other gesture, and any parameter the controller lacks, is ignored.
    /// </summary>
    internal void DialogueGesture(string id, string gesture)
    {
        if (ActorId != id)
            return;
        var animator = GetComponentInChildren<Animator>();
        if (!animator)
            return;
        if (gesture == "sit")
        {
            if (Array.Exists(animator.parameters, value => value.name == "emote_sit" && value.type == AnimatorControllerParameterType.Bool))
            {
                animator.SetBool("emote_sit", true);
                dialogueSitUntil = Time.unscaledTime + 3;
            }
            return;
        }
        if (new[] { "wave", "point", "cheer", "bow", "laugh" }.Contains(gesture))
        {
            var trigger = "emote_" + gesture;
            if (Array.Exists(animator.parameters, value => value.name == trigger && value.type == AnimatorControllerParameterType.Trigger))
                animator.SetTrigger(trigger);
        }
    }
    /// <summary>
    /// The id stored on the ZDO under vw_id takes precedence; the parsed config id is the fallback,
    /// and the result is "" when neither exists.
    /// </summary>
    string ActorId => view && view.GetZDO() != null ? view.GetZDO().GetString("vw_id", config?.id ?? "") : config?.id ?? "";
    NpcConversation? Conversation => Plugin.Instance?.View.conversations.Find(n => n.id == ActorId);
    string VendorId => view && view.GetZDO() != null ? view.GetZDO().GetString("vw_vendor", "") : "";
    /// <summary>
    /// Requires a non-empty ActorId and the NpcTalk policy. After that, it uses the matching
    /// conversation's talk flag if there is a conversation; otherwise it uses the ZDO's vw_talk
    /// bool, which defaults to whether the config has a graph. Any quest that names this NPC also
    /// enables talk.
    /// </summary>
    bool CanTalk => ActorId != "" && Plugin.Instance!.View.policy.NpcTalk
        && ((Conversation?.talk ?? (view && view.GetZDO() != null && view.GetZDO().GetBool("vw_talk", !string.IsNullOrEmpty(config?.graph)))) || Plugin.Instance.View.quests.Exists(q => q.npc == ActorId));

    void LateUpdate()
    {
        // Nothing moves or animates until Update has parsed a config.
        if (config == null || !view || view.GetZDO() == null)
            return;
        var zdo = view.GetZDO();
        // Motion runs before the animator lookup, so the transform keeps following the ZDO even
        // while no Animator exists yet.
        var speed = UpdateMotion(zdo, Time.unscaledDeltaTime);
        var walking = zdo.GetFloat("vw_walk", 0) > 0.01f;
        // The Animator is cached on first discovery, with root motion off and its local offset and
        // rotation recorded so they can be pinned back at the end of every frame.
        if (!routineAnimator)
        {
            routineAnimator = GetComponentInChildren<Animator>();
            if (!routineAnimator)
                return;
            routineAnimator.applyRootMotion = false;
            visualOrigin = routineAnimator.transform.localPosition;
            visualRotation = routineAnimator.transform.localRotation;
            animationParameters = new(routineAnimator.parameters.Select(value => value.name));
        }
        // When walking starts, the resting pose is cleared (leaving "wave" fires emote_stop). When
        // walking stops, the pose is replayed as if it were new.
        if (walking && !wasWalking)
            ApplyPose(routineAnimator, "", config.pose);
        else if (!walking && wasWalking)
            ApplyPose(routineAnimator, config.pose, "");
        wasWalking = walking;
        // A damp time of 0.12 s smooths forward_speed changes over successive frames.
        if (animationParameters!.Contains("forward_speed"))
            routineAnimator.SetFloat("forward_speed", speed, .12f, Time.unscaledDeltaTime);
        if (animationParameters.Contains("sideway_speed"))
            routineAnimator.SetFloat("sideway_speed", 0);
        if (animationParameters.Contains("turn_speed"))
            routineAnimator.SetFloat("turn_speed", 0);
        if (animationParameters.Contains("onGround"))
            routineAnimator.SetBool("onGround", true);
        if (animationParameters.Contains("inWater"))
            routineAnimator.SetBool("inWater", false);
        if (animationParameters.Contains("flying"))
            routineAnimator.SetBool("flying", false);
        // emote_sit stays on while a dialogue sit is active, or while the NPC is idle with pose
        // "sit".
        if (animationParameters.Contains("emote_sit"))
            routineAnimator.SetBool("emote_sit", (Time.unscaledTime < dialogueSitUntil) || (!walking && config.pose == "sit"));
        if (animationParameters.Contains("crafting"))
            routineAnimator.SetInteger("crafting", !walking && config.pose == "work" ? 1 : 0);
        // Restores the model's recorded local offset and rotation, so animation cannot shift the
        // visual away from the transform that UpdateMotion places.
        routineAnimator.transform.SetLocalPositionAndRotation(visualOrigin, visualRotation);
    }

    /// <summary>
    /// Returns planar speed for the animator. On the first call, or when more than 5 m off, it
    /// snaps to the ZDO pose and returns 0. While walking, the goal is p moved toward the target by
    /// walk × age, with age capped at 0.35 s. For example, at walk 2 and 0.2 s after the last
    /// change the goal is 0.4 m ahead; however old the sample is, it is never more than 0.7 m
    /// ahead.
    /// </summary>
    float UpdateMotion(ZDO zdo, float dt)
    {
        var p = zdo.GetPosition();
        var target = zdo.GetVec3("vw_patrolTarget", p);
        var walk = zdo.GetFloat("vw_walk", 0);
        if (!motionInitialized || Vector3.Distance(transform.position, p) > 5)
        {
            motionInitialized = true;
            sampledPosition = p;
            sampledTarget = target;
            lastWalk = walk;
            sampleAt = Time.unscaledTime;
            smoothingVelocity = Vector3.zero;
            transform.SetPositionAndRotation(p, zdo.GetRotation());
            return 0;
        }
        // Any change in position, target or speed counts as a fresh sample and restarts
        // extrapolation from zero.
        if (p != sampledPosition || target != sampledTarget || walk != lastWalk)
        {
            sampledPosition = p;
            sampledTarget = target;
            lastWalk = walk;
            sampleAt = Time.unscaledTime;
        }
        var age = walk > 0 ? Mathf.Clamp(Time.unscaledTime - sampleAt, 0, .35f) : 0;
        var goal = walk > 0 ? Vector3.MoveTowards(p, target, walk * age) : p;
        var before = transform.position;
        transform.position = Vector3.SmoothDamp(before, goal, ref smoothingVelocity, .08f, Mathf.Infinity, dt);
        // This is an exponential blend with a 0.12 s time constant: at dt 0.016 it covers about
        // 12.5% of the remaining angle.
        transform.rotation = Quaternion.Slerp(transform.rotation, zdo.GetRotation(), 1 - Mathf.Exp(-dt / .12f));
        var velocity = transform.position - before;
        velocity.y = 0;
        // Speed is measured from this frame's horizontal displacement and capped at 1.25 × walk
        // (2.5 at walk 2). It is 0 when idle or when dt is 0, which avoids dividing by zero.
        return walk > 0 && dt > 0
            ? Mathf.Min(velocity.magnitude / dt, walk * 1.25f)
            : 0;
    }

    /// <summary>
    /// Disables transform sync and makes any Rigidbody kinematic without gravity, so UpdateMotion
    /// alone positions the object. If there is no capsule, it adds one 1.8 m tall with a 0.35 m
    /// radius, centred at 0.9 m, then forces it solid and sets the character_net layer.
    /// </summary>
    void Awake()
    {
        view = GetComponent<ZNetView>();
        equipment = GetComponent<VisEquipment>();
        var sync = GetComponent<ZSyncTransform>();
        if (sync)
        {
            sync.m_syncPosition = false;
            sync.m_syncRotation = false;
            sync.m_syncScale = false;
            sync.m_syncBodyVelocity = false;
            sync.m_characterParentSync = false;
            sync.enabled = false;
        }
        var body = GetComponent<Rigidbody>();
        if (body)
        {
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.None;
        }
        var animator = GetComponentInChildren<Animator>();
        if (animator)
            animator.applyRootMotion = false;
        var collider = GetComponent<CapsuleCollider>();
        if (!collider)
        {
            collider = gameObject.AddComponent<CapsuleCollider>();
            collider.center = new(0, .9f, 0);
            collider.height = 1.8f;
            collider.radius = .35f;
        }
        collider.enabled = true;
        collider.isTrigger = false;
        gameObject.layer = LayerMask.NameToLayer("character_net");
    }

    /// <summary>
    /// Returns null when VisEquipment has no private instance field of that name.
    /// </summary>
    static FieldInfo? AppearanceCache(string name) => typeof(VisEquipment).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Rebuilds the missing list from the eight config slots and skips empty names. An item is kept
    /// if it was already missing for the same field, or if ObjectDB is absent or lacks its prefab.
    /// Previous entries are copied before the clear because Track reads them, so an item stays
    /// listed until the retry finds it. A null config leaves the list empty.
    /// </summary>
    void TrackMissingAppearanceItems()
    {
        var previous = new List<(string Prefab, FieldInfo? Cache)>(missingAppearanceItems);
        void Track(string slot, string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return;
            var cache = appearanceCaches[slot];
            if (previous.Exists(item => item.Prefab == prefab && item.Cache == cache)
                || !ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(Hash(prefab)))
                missingAppearanceItems.Add((prefab, cache));
        }
        missingAppearanceItems.Clear();
        if (config == null)
            return;
        Track("hair", config.hair);
        Track("beard", config.beard);
        Track("chest", config.chest);
        Track("legs", config.legs);
        Track("helmet", config.helmet);
        Track("cape", config.cape);
        Track("left", config.left);
        Track("right", config.right);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries. For each prefab now present, it writes -1
    /// into the slot's cached hash field, drops the entry and flags appearancePending so Update
    /// calls CustomUpdate.
    /// </summary>
    void RetryMissingAppearanceItems()
    {
        if (!equipment || !ObjectDB.instance)
            return;
        for (var index = missingAppearanceItems.Count - 1; index >= 0; index--)
        {
            var item = missingAppearanceItems[index];
            if (!ObjectDB.instance.GetItemPrefab(Hash(item.Prefab)))
                continue;
            item.Cache?.SetValue(equipment, -1);
            missingAppearanceItems.RemoveAt(index);
            appearancePending = true;
        }
    }

    void Update()
    {
        if (Time.unscaledTime < next || !view || view.GetZDO() == null)
            return;
        // The throttle is set before any work, so a failing pass still waits 0.2 s before the next
        // try.
        next = Time.unscaledTime + .2f;
        var zdo = view.GetZDO();
        var text = zdo.GetString("vw_config", "");
        try
        {
            // Parses only when the string changes. If the parse returns null, last is left
            // unchanged, so the same text is tried again on the next pass.
            if (text != "" && text != last)
            {
                var previousPose = config?.pose ?? "";
                var value = Transport.Parse<VariantWeaver.Core.Npc>(text);
                if (value != null)
                {
                    config = value; last = text; transform.localScale = Vector3.one * config.scale;
                    TrackMissingAppearanceItems();
                    appearancePending = true;
                    appearanceWarning = false;
                    nextAppearanceRetry = 0;
                    // The pose is applied only when idle; while walking, LateUpdate applies it
                    // when walking stops.
                    if (zdo.GetFloat("vw_walk", 0) <= .01f)
                        ApplyPose(GetComponentInChildren<Animator>(), config.pose, previousPose);
                }
            }
            if (config == null)
                return;
            if (appearanceOwner != zdo.GetOwner())
            {
                appearanceOwner = zdo.GetOwner();
                appearancePending = true;
            }
            if (appearanceDatabase != ObjectDB.instance)
            {
                appearanceDatabase = ObjectDB.instance;
                TrackMissingAppearanceItems();
                appearancePending = true;
                nextAppearanceRetry = 0;
            }
            // Owner and database changes above are still recorded even when this once-per-second
            // gate stops the pass here.
            if (Time.unscaledTime < nextAppearanceRetry)
                return;
            nextAppearanceRetry = Time.unscaledTime + 1;
            RetryMissingAppearanceItems();
            // CustomUpdate runs once per pending flag, and only with both equipment and a database
            // present.
            if (appearancePending && equipment && ObjectDB.instance)
            {
                equipment.CustomUpdate(Time.deltaTime, Time.time);
                appearancePending = false;
                appearanceWarning = false;
            }
        }
        catch (Exception e)
        {
            // Logs a warning only once, until a new config or a successful equipment update clears
            // the flag.
            if (!appearanceWarning)
            {
                appearanceWarning = true;
                Plugin.Instance?.LogWarning("NPC appearance: " + e.Message);
            }
        }
    }

    /// <summary>
    /// "wave" is driven by triggers. Entering it resets emote_stop and fires emote_wave, and
    /// setting wave again while already waving does nothing; leaving it resets emote_wave and fires
    /// emote_stop. Any other non-empty pose is played as a state name on layer 0 if that state
    /// exists, and "" only stops the wave.
    /// </summary>
    static void ApplyPose(Animator? animator, string pose, string previous)
    {
        if (!animator)
            return;
        var parameters = animator!.parameters;
        bool HasTrigger(string name) => Array.Exists(parameters, p => p.name == name && p.type == AnimatorControllerParameterType.Trigger);
        if (pose == "wave")
        {
            if (previous != pose)
            {
                if (HasTrigger("emote_stop"))
                    animator.ResetTrigger("emote_stop");
                if (HasTrigger("emote_wave"))
                    animator.SetTrigger("emote_wave");
            }
            return;
        }
        if (previous == "wave")
        {
            if (HasTrigger("emote_wave"))
                animator.ResetTrigger("emote_wave");
            if (HasTrigger("emote_stop"))
                animator.SetTrigger("emote_stop");
        }
        if (pose != "")
        {
            var hash = Animator.StringToHash(pose);
            if (animator.HasState(0, hash))
                animator.Play(hash);
        }
    }

    /// <summary>
    /// Empty names map to 0 instead of being hashed.
    /// </summary>
    static int Hash(string s) => string.IsNullOrEmpty(s) ? 0 : s.GetStableHashCode();
    /// <summary>
    /// The name falls back from the conversation name, to the config name, to a fixed label.
    /// </summary>
    public string GetHoverName() => Conversation?.name ?? config?.name ?? "WeaverEditor NPC";

    public float GetHoverOffset() => 2;

    /// <summary>
    /// A vendor always shows the Trade prompt. Otherwise the Talk prompt appears only when CanTalk
    /// is true. In both cases the title is added on its own line when set.
    /// </summary>
    public string GetHoverText()
    {
        if (VendorId != "")
            return GetHoverName() + (string.IsNullOrEmpty(config?.title) ? "" : "\n" + config!.title) + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Trade");
        return GetHoverName() + (string.IsNullOrEmpty(config?.title) ? "" : "\n" + config!.title) + (CanTalk ? Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Talk") : "");
    }

    /// <summary>
    /// Vendor use comes first: a tap by the local player sends vendorOpen. Talk needs a tap,
    /// CanTalk and the local player. Every other case returns false, and hold presses on a vendor
    /// fall through to that false.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!hold && user == Player.m_localPlayer && VendorId != "")
        {
            Plugin.Instance!.Net.Request(new() { op = "vendorOpen", id = VendorId });
            return true;
        }
        if (hold || !CanTalk || user != Player.m_localPlayer)
            return false;
        Plugin.Instance!.Net.Request(new() { op = "interact", id = ActorId });
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
