/*
 * Draws short line trails for crossbow shots, both the local player's own and ones received from
 * other players. Receive filters incoming shot packets by event, round, token format, size, world
 * and distance, remembering each token for five seconds to drop duplicates. ShowBolt creates one
 * LineRenderer object per shot with one lazily created material, and Reset destroys all of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

[Serializable]
internal sealed class PropHuntShotVisual
{
    public Vec origin;
    public Vec destination;
    public string world = "";
}

internal static class PropHuntShotTrail
{
    private static readonly List<PropHuntBoltVisual> bolts = new();
    /// <summary>
    /// seen holds recent tokens; received keeps them in arrival order with expiry times so the
    /// oldest can be pruned from the front.
    /// </summary>
    private static readonly HashSet<string> seen = new(StringComparer.Ordinal);
    private static readonly Queue<(string token, double expires)> received = new();
    private static Material material;

    internal static void Show(Vector3 from, Vector3 to) => ShowBolt(from, to, false);
    internal static void Reset()
    {
        foreach (var bolt in bolts) if (bolt) UnityEngine.Object.Destroy(bolt.gameObject);
        bolts.Clear(); seen.Clear(); received.Clear();
        if (material) UnityEngine.Object.Destroy(material);
        material = null;
    }
    internal static bool Receive(Packet packet)
    {
        // Returns false only for other ops; a shot packet counts as handled even when rejected.
        if (packet.op != "propHuntShotVisual") return false;
        var view = PropHuntClient.View;
        if (view is not { joined: true } || packet.id != view.eventId || packet.a != view.roundId
            || !Guid.TryParseExact(packet.token, "N", out _)
            || packet.json == null || packet.json.Length > 1024) return true;
        var now = Time.realtimeSinceStartupAsDouble;
        while (received.Count > 0 && received.Peek().expires < now) seen.Remove(received.Dequeue().token);
        // At 256 remembered tokens new packets are ignored until some expire.
        if (seen.Contains(packet.token) || seen.Count >= 256) return true;
        try
        {
            var visual = Transport.Parse<PropHuntShotVisual>(packet.json);
            if (visual == null || !ZNet.instance || visual.world != ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture)) return true;
            var from = Plugin.Unity(visual.origin);
            var to = Plugin.Unity(visual.destination);
            // Trails longer than 82 m are refused (compared squared).
            if (!ValidPoint(from) || !ValidPoint(to) || (to - from).sqrMagnitude > 82 * 82) return true;
            seen.Add(packet.token); received.Enqueue((packet.token, now + 5));
            ShowBolt(from, to, true);
        }
        catch (Exception error) { Plugin.Instance?.LogWarning("Prop hunt shot visual: " + error.GetBaseException().Message); }
        return true;
    }
    internal static bool ValidPoint(Vector3 point) => Plugin.Data(point).Finite
        && Mathf.Abs(point.x) <= 21000 && Mathf.Abs(point.z) <= 21000 && point.y >= -1000 && point.y <= 10000;
    private static void ShowBolt(Vector3 from, Vector3 to, bool observer)
    {
        // Nothing is drawn without a graphics device.
        if (!ValidPoint(from) || !ValidPoint(to) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // Destroyed entries are pruned first so only live trails count toward the cap of 64.
        bolts.RemoveAll(bolt => !bolt);
        if (bolts.Count >= 64) return;
        if (!material)
        {
            var shader = Shader.Find("Unlit/Color");
            // Falls back to Sprites/Default when Unlit/Color is missing or unsupported; with
            // neither, no trail is drawn.
            if (!shader || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported) return;
            material = new(shader) { color = new(1, 0.78f, 0.38f), hideFlags = HideFlags.HideAndDontSave };
        }
        var visual = new GameObject("Prop hunt shot") { hideFlags = HideFlags.DontSave };
        var line = visual.AddComponent<LineRenderer>();
        line.sharedMaterial = material; line.useWorldSpace = true;
        line.startWidth = 0.06f; line.endWidth = 0.04f;
        line.startColor = new(1, 0.63f, 0.2f); line.endColor = new(1, 0.98f, 0.82f);
        line.numCapVertices = 2; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        line.positionCount = 2;
        var lifetime = visual.AddComponent<PropHuntBoltVisual>();
        lifetime.Begin(line, from, to, observer);
        bolts.Add(lifetime);
    }
}
