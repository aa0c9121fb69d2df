// Stand-in for the game's creature AI (BaseAI, MonsterAI, AnimalAI) and ambient creatures (the real game can't be had here).
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    public float m_viewRange = 50f, m_viewAngle = 90f, m_hearRange = 9999f, m_flyAltitudeMin = 3f;
    public bool m_passiveAggresive;
    protected Character m_character;
    protected GameObject m_followTarget;
    protected bool m_alerted, m_sleeping, m_aggravated;
    protected Vector3 m_moveTarget;
    public static List<BaseAI> GetAllInstances() => s_instances;
    protected virtual void Awake() { s_instances.Add(this); m_character = GetComponent<Character>(); }
    protected virtual void OnDestroy() => s_instances.Remove(this);
    public virtual void CustomFixedUpdate() => UpdateAI(Time.fixedDeltaTime);
    public virtual bool UpdateAI(float dt) { if (!HaveTarget()) IdleMovement(dt); return true; }
    public GameObject GetFollowTarget() => m_followTarget;
    public void SetFollowTarget(GameObject go) => m_followTarget = go;
    public bool IsAlerted() => m_alerted;
    public bool IsSleeping() => m_sleeping;
    public virtual bool HaveTarget() => false;
    public virtual Character GetTargetCreature() => null;
    public bool IsAggravated() => m_aggravated;
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        // Only factions decide here, and tameness is ignored. The game's IsEnemy also weighs
        // whether either side is tamed, so a tamed creature there treats monsters as enemies.
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == fb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.Players || fb == Character.Faction.Players) return true;
        return false;
    }
    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);
    /// <summary>
    /// Only distance counts here. The game also limits hearing by how much noise the target makes.
    /// </summary>
    public static bool CanHearTarget(Transform me, float hearRange, Character target) => target && Vector3.Distance(me.position, target.transform.position) <= hearRange;
    public bool CanSeeTarget(Character target) => CanSeeTarget(transform, transform.position, m_viewRange, m_viewAngle, m_alerted, m_passiveAggresive, target);
    /// <summary>
    /// Only distance counts here. The game also checks the view angle and that nothing blocks the
    /// line of sight.
    /// </summary>
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool passiveAggresive, Character target) => target && Vector3.Distance(eyePoint, target.transform.position) <= viewRange;
    protected void IdleMovement(float dt) { }
    protected void DoIdleSound() { }
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        m_moveTarget = point;
        Vector3 d = point - transform.position;
        if (d.magnitude <= dist) { StopMoving(); return true; }
        if (m_character) m_character.SetMoveDir(d.normalized); else transform.position += d.normalized * Mathf.Min(d.magnitude, dt * 5f);
        return false;
    }
    private bool IsValidRandomMovePoint(Vector3 point) => true;
    private void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }
}

public class MonsterAI : BaseAI
{
    protected Character m_targetCreature;
    protected bool m_randomFly;
    public bool m_avoidLand;
    public override bool HaveTarget() => m_targetCreature;
    public override Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character attacker) { if (attacker && !attacker.IsDead()) { m_targetCreature = attacker; m_alerted = true; } }
}

public class AnimalAI : BaseAI { }

public class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_flyingModel, m_landedModel;
    public bool m_singleModel;
    public float m_speed = 10f;
    public void CustomFixedUpdate(float deltaTime) { }
}

public class RandomSpeak : MonoBehaviour
{
    private void Speak() { }
}

public class Trader : MonoBehaviour { }

public interface IDoodadController { Component GetControlledComponent(); }

public class Sadle : MonoBehaviour, IDoodadController
{
    protected long m_user;
    public Component GetControlledComponent() => GetComponentInParent<Character>();
    public bool HaveValidUser() => m_user != 0L;
}
