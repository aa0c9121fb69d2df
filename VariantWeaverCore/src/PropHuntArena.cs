/*
 * Builds and checks an editable prop hunt arena, which is a zone plus event settings that point at
 * it, and defines the arena rules applied to one round. Create makes a 40 by 24 by 40 box zone,
 * links both zone ids in the settings to it, then calls Move to place the scoreboard. Move rotates
 * the board's offset from the zone by the change in yaw, so the board keeps its relative spot.
 * Check returns an empty string when the draft can be published, and a message otherwise.
 * Contains, Outside and Local in PropHuntArenaRules share one yaw convention to map world points
 * into the arena's own frame.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core;

/// <summary>Unsaved prop hunt map with its event settings and zone.</summary>
[Serializable]
public sealed class PropHuntArenaDraft
{
    public PropHuntEvent settings = new();
    public Zone zone = new();
}

/// <summary>One whistle from a round with the positions it sounds at.</summary>
[Serializable]
public sealed class PropHuntWhistle
{
    public string eventId = "";
    public string roundId = "";
    public List<Vec> positions = new();
}

public static class PropHuntArena
{
    /// <summary>A sensible editable arena at the given position.</summary>
    public static PropHuntArenaDraft Create(Vec position, System.Collections.Generic.IEnumerable<string> props)
    {
        var zone = new Zone { name = "Prop hunt arena", shape = "Box", position = position, size = new Vec(40, 24, 40), ignoreAdmins = false };
        var settings = new PropHuntEvent { name = "Prop hunt", zone = zone.id, arenaZone = zone.id, props = new(props), boardPosition = position };
        var draft = new PropHuntArenaDraft { settings = settings, zone = zone };
        // In Create the board and zone share one position, so Move sees a zero offset and puts the
        // board 16 metres along local -z, at position + (0, 0, -16).
        Move(draft, position, 0);
        return draft;
    }

    /// <summary>Moves the whole arena and keeps the scoreboard at the same relative place.</summary>
    public static void Move(PropHuntArenaDraft draft, Vec position, float yaw)
    {
        // This is the board's offset from the current, not yet moved, zone centre.
        var relative = new Vec(draft.settings.boardPosition.x - draft.zone.position.x, draft.settings.boardPosition.y - draft.zone.position.y, draft.settings.boardPosition.z - draft.zone.position.z);
        // A board sitting on the zone centre gets the default offset, so it never stays stuck at
        // the middle.
        if (relative.DistanceSquared(new Vec()) < .0001) relative = new Vec(0, 0, -16);
        // Only the yaw change is applied. For example, going from yaw 0 to 90 turns the offset (0,
        // 0, -16) into (-16, 0, 0).
        var radians = (yaw - draft.zone.yaw) * Math.PI / 180;
        var rotated = new Vec((float)(relative.x * Math.Cos(radians) + relative.z * Math.Sin(radians)), relative.y, (float)(-relative.x * Math.Sin(radians) + relative.z * Math.Cos(radians)));
        draft.settings.boardPosition = new Vec(position.x + rotated.x, position.y + rotated.y, position.z + rotated.z);
        draft.settings.boardYaw += yaw - draft.zone.yaw;
        draft.zone.position = position; draft.zone.yaw = yaw;
    }

    /// <summary>Explains whether this complete map can be published.</summary>
    public static string Check(PropHuntArenaDraft draft)
    {
        // A null draft or zone gives the message instead of throwing. The zone id must be a
        // 32-digit GUID, and both settings links must match it.
        var zone = draft?.zone;
        if (zone == null || draft.settings == null || !Guid.TryParseExact(zone.id, "N", out _) || draft.settings.zone != zone.id ||
            draft.settings.arenaZone != zone.id || string.IsNullOrWhiteSpace(zone.name) || zone.name.Length > 80 ||
            (zone.shape != "Box" && zone.shape != "Sphere") || !zone.position.Finite || !zone.size.Finite || !CostumeRules.Finite(zone.yaw) ||
            zone.size.x < 1 || zone.size.y < 1 || zone.size.z < 1 || zone.size.x > 500 || zone.size.y > 500 || zone.size.z > 500 ||
            Math.Abs(zone.position.x) > 20000 || Math.Abs(zone.position.z) > 20000 || zone.position.y < -1000 || zone.position.y > 10000)
            return "Choose a valid prop hunt zone up to 500 metres across.";
        return "";
    }
}

/// <summary>The prop hunt arena rules that apply to one round.</summary>
[Serializable]
public sealed class PropHuntArenaRules
{
    public string eventId = "";
    public string roundId = "";
    /// <summary>
    /// For a sphere, only size.x is used, and it is the radius. A box uses all three sizes as full
    /// widths.
    /// </summary>
    public string shape = "Sphere";
    public Vec position;
    public Vec size;
    public float yaw;
    public float propMovementMultiplier = 1f;
    public bool hideMinimap;
    public bool hideMap;
    public bool noStamina;
    public bool keepEnemiesOut;
    public bool protectArena;
    public PropHuntBoundaryStyle boundary = new();
    /// <summary>
    /// The limits here are looser than PropHuntArena.Check, allowing up to 1000 per axis against
    /// 500 there, and any positive size.
    /// </summary>
    public bool Valid => Guid.TryParseExact(eventId, "N", out _) && Guid.TryParseExact(roundId, "N", out _) &&
        (shape == "Sphere" || shape == "Box") && position.Finite && size.Finite && CostumeRules.Finite(yaw) &&
        size.x > 0 && size.y > 0 && size.z > 0 && size.x <= 1000 && size.y <= 1000 && size.z <= 1000 &&
        CostumeRules.Finite(propMovementMultiplier) && propMovementMultiplier is >= .1f and <= 3 &&
        PropHuntBoundaryStyle.Check(boundary) == "" &&
        Math.Abs(position.x) <= 20000 && Math.Abs(position.z) <= 20000 && position.y >= -1000 && position.y <= 10000;

    /// <summary>True for a joined, non-spectating player inside the arena during an active round when stamina is free.</summary>
    public bool AllowsFreeStamina(PropHuntView view, Vec point) =>
        noStamina && view != null && view.joined && !view.spectator && view.eventId == eventId && view.roundId == roundId &&
        (view.phase == "Hiding" || view.phase == "Hunting") && Contains(point);

    /// <summary>The prop speed multiplier for an active hider inside the arena, otherwise 1.</summary>
    public float PropMovement(PropHuntView view, Vec point) =>
        view == null || !view.joined || view.seeker || view.found || view.spectator ||
        view.eventId != eventId || view.roundId != roundId ||
        (view.phase != "Hiding" && view.phase != "Hunting") || !Contains(point) ? 1 : propMovementMultiplier;

    public bool Contains(Vec point, float margin = 0)
    {
        // A NaN or infinite point never counts as inside.
        if (!point.Finite) return false;
        if (shape == "Sphere")
        {
            // The sphere test is a full 3D distance against radius plus margin.
            double radius = size.x + margin;
            return position.DistanceSquared(point) <= radius * radius;
        }
        // Only x and z are rotated. Height is tested straight against position.y, so the box turns
        // about the vertical axis only.
        Local(point, out var x, out var z);
        // The bounds are inclusive. In a 40 by 24 by 40 box at the origin, the point (20, 12, 0)
        // is inside at margin 0.
        return Math.Abs(x) <= size.x / 2 + margin && Math.Abs(z) <= size.z / 2 + margin && Math.Abs(point.y - position.y) <= size.y / 2 + margin;
    }

    /// <summary>Nearest point on the boundary pushed out by margin, at the point's height.</summary>
    public Vec Outside(Vec point, float margin)
    {
        Local(point, out var x, out var z);
        if (shape == "Sphere")
        {
            double rise = point.y - position.y;
            double limit = size.x + margin;
            // This is the radius of the enlarged sphere's horizontal slice at the point's height.
            // It is 0 when the point is above or below it. With radius 10, margin 2 and rise 5, it
            // is √119 ≈ 10.9.
            var half = Math.Sqrt(Math.Max(0, limit * limit - rise * rise));
            var distance = Math.Sqrt(x * x + z * z);
            // A point on the centre axis has no direction, so it is sent to local +x.
            if (distance < .001) { x = half; z = 0; } else { x *= half / distance; z *= half / distance; }
        }
        else if (size.x / 2 - Math.Abs(x) <= size.z / 2 - Math.Abs(z))
            x = Math.Sign(x == 0 ? 1 : x) * (size.x / 2 + margin);
        else
            z = Math.Sign(z == 0 ? 1 : z) * (size.z / 2 + margin);
        // This applies the inverse of Local's rotation, turning the local result back into world x
        // and z while keeping the point's own height.
        var radians = yaw * Math.PI / 180;
        return new((float)(position.x + x * Math.Cos(radians) + z * Math.Sin(radians)), point.y, (float)(position.z - x * Math.Sin(radians) + z * Math.Cos(radians)));
    }

    /// <summary>
    /// Rotates the point's horizontal offset from the arena centre by yaw degrees into the arena's
    /// local x and z.
    /// </summary>
    private void Local(Vec point, out double x, out double z)
    {
        var radians = yaw * Math.PI / 180;
        var dx = point.x - position.x; var dz = point.z - position.z;
        x = dx * Math.Cos(radians) - dz * Math.Sin(radians);
        z = dx * Math.Sin(radians) + dz * Math.Cos(radians);
    }
}

/// <summary>The exact arena state accepted by all players in a world.</summary>
[Serializable]
public sealed class PropHuntArenaSnapshot
{
    public string world = "";
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public PropHuntArenaRules[] arenas = Array.Empty<PropHuntArenaRules>();
}
