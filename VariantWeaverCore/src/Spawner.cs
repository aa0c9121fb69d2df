/*
 * Defines spawner settings and turns their patrol fields into a SpawnerPatrolSettings snapshot,
 * then picks patrol positions from it. Capture copies the patrol fields and, in Zone mode, the
 * chosen zone, then runs Validate. Sample maps three values from 0 to 1 to a point in the radius
 * disc or the zone. Sample does not call Validate itself.
 */
namespace VariantWeaver.Core;

using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class Spawner
{
    public string id = Id.New();
    public string name = "New spawner";
    public string prefab = "Greydwarf";
    public string displayName = "";
    public double nextAllowed;
    public float maxHealth;
    public float radius = 3;
    public float scale = 1;
    public float damage = 1;
    public float activationRadius = 30;
    public bool enabled = true;
    public bool automatic;
    public int count = 1, level = 1, maxAlive = 1;
    public double cooldown = 300;
    public string lootKit = "";
    public string lootMode = "Default";
    public string patrolMode = "None";
    public string patrolZone = "";
    public float patrolRadius = 20, patrolWait = 2;
    public List<Vec> patrolPoints = new();
    public Vec position;
    public float yaw;
}

[Serializable]
public sealed class SpawnerPatrolSettings
{
    // Captured when spawning to preserve patrol behaviour if the spawner is edited later.
    public string mode = "None";
    public Vec origin;
    public float radius = 20, pause = 2;
    public List<Vec> points = new();
    public Zone zone;
}

public static class SpawnerPatrolRules
{
    public static readonly string[] Modes = { "None", "Radius", "Zone", "Points" };
    public const int MaximumPoints = 64;
    public const float MaximumPointDistance = 2000F;

    /// <summary>
    /// In Zone mode the zone is found by id in zones. A missing zone or null zones leaves it null,
    /// and Validate then throws. A new points list and a new Zone holding a subset of fields are
    /// built rather than shared.
    /// </summary>
    public static SpawnerPatrolSettings Capture(Spawner spawner, IEnumerable<Zone> zones, bool requireActive = false)
    {
        if (spawner == null || spawner.patrolZone == null || spawner.patrolZone.Length > 64)
            throw new InvalidOperationException("Choose a valid patrol zone.");
        var zone = spawner.patrolMode == "Zone" ? zones?.FirstOrDefault(candidate => candidate.id == spawner.patrolZone) : null;
        var settings = new SpawnerPatrolSettings
        {
            mode = spawner.patrolMode,
            origin = spawner.position,
            radius = spawner.patrolRadius,
            pause = spawner.patrolWait,
            points = spawner.patrolPoints == null ? null : new List<Vec>(spawner.patrolPoints),
            zone = zone == null ? null : new Zone
            {
                id = zone.id,
                name = zone.name,
                enabled = zone.enabled,
                shape = zone.shape,
                position = zone.position,
                size = zone.size,
                yaw = zone.yaw
            }
        };
        Validate(settings);
        // Validate has already ensured that a Zone-mode snapshot has a zone, so only its enabled
        // flag is left to check.
        if (requireActive && settings.mode == "Zone" && !settings.zone.enabled)
            throw new InvalidOperationException("Enable the selected patrol zone before triggering this spawner.");
        return settings;
    }

    public static void Validate(SpawnerPatrolSettings settings)
    {
        // These limits apply in every mode, so even None or Radius settings need a radius of 1–500
        // and a non-null points list. Point distance is compared squared against 2,000² =
        // 4,000,000.
        if (settings == null || !Modes.Contains(settings.mode) || !settings.origin.Finite ||
            !Finite(settings.radius) || settings.radius < 1 || settings.radius > 500 || !Finite(settings.pause) || settings.pause < 0 || settings.pause > 600 ||
            settings.points == null || settings.points.Count > MaximumPoints || settings.points.Any(point => !point.Finite || point.DistanceSquared(settings.origin) > 2000D * 2000D))
            throw new InvalidOperationException("Patrol radius must be 1 to 500 metres, pause 0 to 600 seconds, with at most 64 points within 2,000 metres of the spawner.");
        if (settings.mode == "Points" && settings.points.Count == 0)
            throw new InvalidOperationException("Add at least one patrol point.");
        if (settings.mode != "Zone") return;
        var zone = settings.zone;
        // Any shape other than Sphere or Box is refused. Each size axis must be above zero and at
        // most 2,000.
        if (zone == null || !zone.position.Finite || !zone.size.Finite || !Finite(zone.yaw) ||
            zone.shape != "Sphere" && zone.shape != "Box" || zone.size.x <= 0 || zone.size.y <= 0 || zone.size.z <= 0 ||
            zone.size.x > MaximumPointDistance || zone.size.y > MaximumPointDistance || zone.size.z > MaximumPointDistance || zone.position.DistanceSquared(settings.origin) > 2000D * 2000D)
            throw new InvalidOperationException("Choose a patrol zone within 2,000 metres. Keep each zone dimension at or below 2,000 metres.");
    }

    public static Vec Sample(SpawnerPatrolSettings settings, double first, double second, double third, bool flying)
    {
        if (!Unit(first) || !Unit(second) || !Unit(third))
            throw new InvalidOperationException("Patrol sampling requires values from zero to one.");
        // The square root of second spreads points evenly over the disc's area. With radius 20,
        // first 0.25 and second 0.25, the angle is π/2 and the distance is 10. The point lands
        // about 10 m along +Z from the origin, at the origin's height.
        if (settings.mode == "Radius")
        {
            double angle = first * Math.PI * 2;
            double distance = Math.Sqrt(second) * settings.radius;
            return new Vec(settings.origin.x + (float)(Math.Cos(angle) * distance), settings.origin.y, settings.origin.z + (float)(Math.Sin(angle) * distance));
        }
        var zone = settings.zone;
        if (settings.mode != "Zone" || zone == null) throw new InvalidOperationException("Choose a radius or zone before sampling a patrol.");
        // size.x acts as the sphere radius. Without flying, height is 0 and the point lies on a
        // flat disc at the zone centre's height. With flying, height runs from −1 to 1 and
        // horizontal shrinks so the direction stays on the unit sphere.
        if (zone.shape == "Sphere")
        {
            double height = flying ? third * 2 - 1 : 0;
            double horizontal = Math.Sqrt(Math.Max(0, 1 - height * height));
            double distance = Math.Sqrt(second) * zone.size.x, angle = first * Math.PI * 2;
            return new Vec(zone.position.x + (float)(Math.Cos(angle) * distance * horizontal),
                zone.position.y + (float)(distance * height),
                zone.position.z + (float)(Math.Sin(angle) * distance * horizontal));
        }
        // Box sampling: offsets span −size/2 to +size/2 on x and z and are rotated by yaw in
        // degrees. At yaw 90, an x offset h and a z offset v land at x + v and z − h. Height
        // varies only when flying.
        double radians = zone.yaw * Math.PI / 180, horizontalOffset = (first - .5) * zone.size.x, verticalOffset = (second - .5) * zone.size.z;
        return new Vec(zone.position.x + (float)(horizontalOffset * Math.Cos(radians) + verticalOffset * Math.Sin(radians)),
            zone.position.y + (flying ? (float)((third - .5) * zone.size.y) : 0), zone.position.z + (float)(-horizontalOffset * Math.Sin(radians) + verticalOffset * Math.Cos(radians)));
    }
    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    static bool Unit(double value) => !double.IsNaN(value) && value >= 0 && value <= 1;
}
