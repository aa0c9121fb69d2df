/*
 * A network-synced chest that polls its object data for a serialized configuration and applies the
 * parsed position, rotation, scale, health and name. On use it sends a peekChest request carrying
 * the chest's id.
 */
using System;
using UnityEngine;

namespace VariantWeaver;

public sealed class WeaverChest : MonoBehaviour, Hoverable, Interactable
{
    ZNetView view;
    VariantWeaver.Core.EventChest config;
    string last = "";
    float next;
    void Awake() => view = GetComponent<ZNetView>();
    void Update()
    {
        // Checks at most twice a second on unscaled time, and reparses only when the stored text
        // differs from the last one applied.
        if (Time.unscaledTime < next || !view || view.GetZDO() == null) return;
        next = Time.unscaledTime + .5f;
        var text = view.GetZDO().GetString("vw_chestConfig", "");
        if (text == "" || text == last) return;
        try
        {
            config = Transport.Parse<VariantWeaver.Core.EventChest>(text);
            last = text;
            transform.position = Plugin.Unity(config.position);
            transform.rotation = Quaternion.Euler(0, config.yaw, 0);
            transform.localScale = Vector3.one * config.scale;
            GetComponent<Destructible>().m_health = config.health;
        }
        catch (Exception error) { Plugin.Instance?.LogWarning("Chest appearance: " + error.Message); }
    }
    public string GetHoverName() => config?.name ?? "Event chest";
    public float GetHoverOffset() => 1.0f;
    public string GetHoverText() => GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Opens only on the local player's single press, and not before a configuration has been
        // applied.
        if (hold || config == null || user != Player.m_localPlayer) return false;
        Plugin.Instance.Net.Request(new Packet { op = "peekChest", id = config.id });
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
