// Stand-in for the game's building pieces and breakable world objects (the real game can't be had here).
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    protected long m_creator;
    public long GetCreator() => m_creator;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    /// <summary>
    /// Always true here, unlike the game's WearNTear, which reports whether the piece still has
    /// enough structural support.
    /// </summary>
    public bool HaveSupport() => true;
    /// <summary>
    /// Here damage is applied locally with sender 0 and no effects or drops; the game sends it as
    /// an RPC to the object's owner.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    private void RPC_Damage(long sender, HitData hit) { if (hit != null && ApplyDamage(hit.GetTotalDamage())) Destroy(); }
    public bool ApplyDamage(float damage) { m_health -= damage; return m_health <= 0f; }
    public void Remove(bool repairMode = false) => RPC_Remove(0L);
    private void RPC_Remove(long sender) => Destroy();
    private void Destroy() => UnityEngine.Object.Destroy(gameObject);
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public bool m_autoCreateFragments;
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    private void RPC_Damage(long sender, HitData hit) { if (hit == null) return; m_health -= hit.GetTotalDamage(); if (m_health <= 0f) Destroy(); }
    private void Destroy(Vector3 hitPoint = default, Vector3 hitDir = default) => DestroyNow();
    public void DestroyNow() => UnityEngine.Object.Destroy(gameObject);
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 30f;
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    private void RPC_Damage(long sender, HitData hit) { if (hit != null && (m_health -= hit.GetTotalDamage()) <= 0f) UnityEngine.Object.Destroy(gameObject); }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 30f;
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    private void RPC_Damage(long sender, HitData hit) { if (hit != null && (m_health -= hit.GetTotalDamage()) <= 0f) Destroy(); }
    private void Destroy() => UnityEngine.Object.Destroy(gameObject);
}

public class MineRock : MonoBehaviour
{
    public float m_health = 30f;
    public void Damage(HitData hit) => RPC_Hit(0L, hit, 0);
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex) { if (hit != null && (m_health -= hit.GetTotalDamage()) <= 0f) UnityEngine.Object.Destroy(gameObject); }
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 30f;
    public void Damage(HitData hit) => RPC_Damage(0L, hit);
    private void RPC_Damage(long sender, HitData hit) { if (hit != null && (m_health -= hit.GetTotalDamage()) <= 0f) UnityEngine.Object.Destroy(gameObject); }
    private bool DamageArea(int hitAreaIndex, HitData hit) { RPC_Damage(0L, hit); return true; }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    protected bool m_picked;
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_itemPrefab ? m_itemPrefab.name : "";
    /// <summary>
    /// Here picking only sets the flag; the game's Pickable also sends a pick RPC and drops the
    /// item.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) { if (m_picked || repeat) return false; RPC_Pick(0L, 0); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    private void RPC_Pick(long sender, int bonus) => m_picked = true;
}

public class Plant : MonoBehaviour { }

public class FloatingTerrain : MonoBehaviour
{
    protected Rigidbody m_body;
    public static Rigidbody GetBody(GameObject obj) { FloatingTerrain t = obj ? obj.GetComponent<FloatingTerrain>() : null; return t ? t.m_body : null; }
    protected virtual void Awake() => m_body = GetComponent<Rigidbody>();
    public void UpdateTerrain() { }
    public void FixedUpdate() { }
}

public class Ship : MonoBehaviour { }
