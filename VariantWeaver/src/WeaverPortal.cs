/*
 * Shows a portal from ZDO values: every 0.5 s it reads the config, destination and ready flag, and
 * when any of them change it reapplies placement, scale and lights. Hover text shows the
 * destination, or why the portal is unusable, and interaction sends a warpPortalUse request at
 * most once per second.
 */
using UnityEngine;

namespace VariantWeaver;

public sealed class WeaverPortal : MonoBehaviour, Hoverable, Interactable
{
    ZNetView view;
    VariantWeaver.Core.WarpPortal? config;
    string last = "";
    string destination = "";
    bool ready;
    float next;
    /// <summary>
    /// Starts at -10 so the first press is never treated as a repeat.
    /// </summary>
    float lastUse = -10;
    void Awake() => view = GetComponent<ZNetView>();
    void Update()
    {
        if (Time.unscaledTime < next || !view || view.GetZDO() == null)
            return;
        next = Time.unscaledTime + .5f;
        var text = view.GetZDO().GetString("vw_portalConfig", "");
        var nextDestination = view.GetZDO().GetString("vw_portalDestination", "");
        var nextReady = view.GetZDO().GetBool("vw_portalReady", false);
        // Re-parses only when the config text, destination or ready flag differs from the last
        // applied values.
        if (text == "" || (text == last && nextDestination == destination && nextReady == ready))
            return;
        try
        {
            config = Transport.Parse<VariantWeaver.Core.WarpPortal>(text);
            if (config == null)
                return;
            destination = nextDestination;
            ready = nextReady;
            // Only yaw is applied from the config, so the portal always stays upright.
            transform.SetPositionAndRotation(Plugin.Unity(config.position), Quaternion.Euler(0, config.yaw, 0));
            transform.localScale = Vector3.one * config.scale;
            // Lights, including inactive children, are on only while the portal is ready.
            foreach (var light in GetComponentsInChildren<Light>(true))
                light.enabled = ready;
            // Set only after a successful apply, so a null parse or an exception makes the next
            // pass try again.
            last = text;
        }
        catch (System.Exception e)
        {
            Plugin.Instance?.LogWarning("Portal appearance: " + e.Message);
        }
    }
    public string GetHoverName() => config?.name ?? "Weaver portal";
    public float GetHoverOffset() => 1.7f;
    public string GetHoverText()
    {
        var name = GetHoverName();
        // An explicitly disabled config says so; any other not-ready state reports the destination
        // as unavailable.
        if (!ready)
            return name + "\n" + (config?.enabled == false ? "Portal disabled" : "Destination unavailable");
        return name + "\n" + destination + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Travel");
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || config == null || user != Player.m_localPlayer || !Plugin.Instance)
            return false;
        // A press within 1 s of the last request is consumed without sending another request.
        if (Time.unscaledTime - lastUse < 1)
            return true;
        lastUse = Time.unscaledTime;
        Plugin.Instance.Net.Request(new() { op = "warpPortalUse", id = config.id });
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
