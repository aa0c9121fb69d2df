/*
 * Places and measures the boundary of a prop hunt arena, and checks shots against the player's
 * position and reload timing. An arena whose shape is Sphere uses size.x as its radius; any other
 * shape is treated as a box turned by yaw degrees about the vertical axis. Point returns one of
 * count boundary points, with count taken from PointCount, and Distance gives how far a point sits
 * from that boundary. PropHuntShotClock keeps per-instance state, so each shooter needs its own
 * clock.
 */
using System;

namespace VariantWeaver.Core
{
    public static class PropHuntBoundaryGeometry
    {
        /// <summary>
        /// (detail + 3) &amp; ~3 rounds up to a multiple of four, since + binds tighter than &amp;,
        /// and the result is then clamped to 32..128, which are the counts Point accepts; detail 97
        /// gives 100.
        /// </summary>
        public static int PointCount(PropHuntBoundaryStyle style) { return Math.Min(128, Math.Max(32, style.detail + 3 & ~3)); }
        /// <summary>
        /// Radius of the sphere's horizontal slice at this height; at or beyond a pole it is 0.
        /// </summary>
        public static double RadiusAt(PropHuntArenaRules arena, double height)
        {
            double dy = height - arena.position.y;
            return Math.Sqrt(Math.Max(0, arena.size.x * arena.size.x - dy * dy));
        }
        public static double Distance(PropHuntArenaRules arena, Vec point)
        {
            if (!point.Finite) return double.PositiveInfinity;
            // For a sphere this is the horizontal gap to the ring at the point's own height, not a
            // 3D distance.
            if (arena.shape == "Sphere")
            {
                if (Math.Abs(point.y - arena.position.y) >= arena.size.x) return double.PositiveInfinity;
                double dx = point.x - arena.position.x, dz = point.z - arena.position.z;
                return Math.Abs(Math.Sqrt(dx * dx + dz * dz) - RadiusAt(arena, point.y));
            }
            double x, z;
            // In the box's own frame, dy2 is how far the point is above or below the box (0 within
            // its height), and dx2 and dz2 are signed gaps to the side walls, negative inside.
            Local(arena, point, out x, out z);
            double dy2 = Math.Max(0f, Math.Abs(point.y - arena.position.y) - arena.size.y / 2), dx2 = Math.Abs(x) - arena.size.x / 2, dz2 = Math.Abs(z) - arena.size.z / 2;
            // Inside the footprint both gaps are 0 or less and the nearer wall wins: a 10 by 6 box
            // with local point (3, 0) gives dx2 -2 and dz2 -3, so the distance is 2.
            if (dx2 <= 0 && dz2 <= 0) return Math.Sqrt(Math.Min(dx2 * dx2, dz2 * dz2) + dy2 * dy2);
            return Math.Sqrt(Math.Pow(Math.Max(0, dx2), 2) + Math.Pow(Math.Max(0, dz2), 2) + dy2 * dy2);
        }
        public static Vec Point(PropHuntArenaRules arena, int index, int count, float playerHeight, Func<float, float, float?> ground)
        {
            if (arena == null || !arena.Valid || count < 32 || count > 128 || count % 4 != 0 || index < 0 || index >= count || !CostumeRules.Finite(playerHeight)) throw new InvalidOperationException("Choose a valid arena boundary and sample point.");
            if (arena.shape == "Sphere") return SpherePoint(arena, index * Math.PI * 2 / count, playerHeight, ground);
            // Each side gets count / 4 points with t in [0, 1), so every corner is emitted once.
            // The sides run along -z toward +x, along +x toward +z, back along +z, then along -x.
            // With count 32, index 10 is on the +x side at t 0.25.
            int side = count / 4, edge = index / side; double t = (index % side) / (double)side;
            double x = -arena.size.x / 2, z = -arena.size.z / 2;
            if (edge == 0) x += arena.size.x * t; else if (edge == 1) { x = arena.size.x / 2; z += arena.size.z * t; }
            else if (edge == 2) { x = arena.size.x / 2 - arena.size.x * t; z = arena.size.z / 2; }
            else z = arena.size.z / 2 - arena.size.z * t;
            Vec p = World(arena, x, playerHeight, z);
            // Ground height is used only when it lies within the box's vertical span, otherwise
            // the player's height is used; the boundary offset is then added and the result
            // clamped to that span.
            float minY = arena.position.y - arena.size.y / 2, maxY = arena.position.y + arena.size.y / 2; float? ground0 = Height(ground, p.x, p.z);
            float raw = ground0 != null && ground0.Value >= minY && ground0.Value <= maxY ? ground0.Value : playerHeight;
            p.y = Math.Max(minY, Math.Min(maxY, raw + arena.boundary.height));
            return p;
        }
        private static Vec SpherePoint(PropHuntArenaRules arena, double angle, float playerHeight, Func<float, float, float?> ground)
        {
            double dirX = Math.Sin(angle), dirZ = Math.Cos(angle);
            float height = Math.Max(arena.position.y - arena.size.x + 0.01f, Math.Min(arena.position.y + arena.size.x - 0.01f, playerHeight + arena.boundary.height));
            double radius = RadiusAt(arena, height), lo = 0, hi = arena.size.x; float bestY = height; bool found = false, safe = ground != null;
            // Scans inward from the rim in eighths of the radius for the first distance whose
            // ground point, raised by the boundary offset, lies inside the sphere. A missing
            // callback, an unreadable sample, or no inside candidate falls back to the slice
            // radius at the clamped height.
            for (int i = 0; safe && i <= 8; i++)
            {
                double candidate = arena.size.x * (8 - i) / 8; float? localGround = Height(ground, (float)(arena.position.x + dirX * candidate), (float)(arena.position.z + dirZ * candidate));
                if (localGround == null) { safe = false; break; } double dy = localGround.Value + arena.boundary.height - arena.position.y;
                if (candidate * candidate + dy * dy <= arena.size.x * arena.size.x) { lo = candidate; bestY = localGround.Value + arena.boundary.height; found = true; break; } hi = candidate;
            }
            if (found && safe)
            {
                // Fourteen halvings between the inside and outside bounds refine the edge to about
                // radius / 131072.
                for (int i = 0; i < 14; i++)
                {
                    double mid = (lo + hi) / 2; float? localGround = Height(ground, (float)(arena.position.x + dirX * mid), (float)(arena.position.z + dirZ * mid));
                    if (localGround == null) { safe = false; break; } double dy = localGround.Value + arena.boundary.height - arena.position.y;
                    if (mid * mid + dy * dy <= arena.size.x * arena.size.x) { lo = mid; bestY = localGround.Value + arena.boundary.height; } else hi = mid;
                }
                if (safe) radius = lo; else bestY = height;
            }
            else bestY = height;
            return new Vec((float)(arena.position.x + dirX * radius), bestY, (float)(arena.position.z + dirZ * radius));
        }
        private static float? Height(Func<float, float, float?> ground, float x, float z) { float? value = ground?.Invoke(x, z); return value.HasValue && CostumeRules.Finite(value.Value) ? value : null; }
        private static void Local(PropHuntArenaRules arena, Vec point, out double x, out double z)
        {
            double yaw = arena.yaw * Math.PI / 180.0, dx = point.x - arena.position.x, dz = point.z - arena.position.z;
            x = dx * Math.Cos(yaw) - dz * Math.Sin(yaw); z = dx * Math.Sin(yaw) + dz * Math.Cos(yaw);
        }
        private static Vec World(PropHuntArenaRules arena, double x, double y, double z)
        {
            double yaw = arena.yaw * Math.PI / 180.0;
            return new Vec((float)(arena.position.x + x * Math.Cos(yaw) + z * Math.Sin(yaw)), (float)y, (float)(arena.position.z - x * Math.Sin(yaw) + z * Math.Cos(yaw)));
        }
    }
    [Serializable]
    public sealed class PropHuntBoundaryStyle
    {
        public bool enabled = true; public string color = "#E8BF6B"; public float height = .3f, width = .14f, opacity = .75f, distance = 80f; public int detail = 96;
        public PropHuntBoundaryStyle Copy() { return (PropHuntBoundaryStyle)MemberwiseClone(); }
        public static bool ValidColor(string value) { if (value == null || value.Length != 7 || value[0] != '#') return false; for (int i = 1; i < value.Length; i++) if (!Uri.IsHexDigit(value[i])) return false; return true; }
        /// <summary>
        /// Returns an empty string when the style is valid, otherwise the message for the first
        /// failing group of fields.
        /// </summary>
        public static string Check(PropHuntBoundaryStyle value)
        {
            if (value == null || !ValidColor(value.color)) return "Boundary color uses six hex digits, such as #E8BF6B.";
            if (!CostumeRules.Finite(value.height) || value.height < 0 || value.height > 3 || !CostumeRules.Finite(value.width) || value.width < .03f || value.width > 1 || !CostumeRules.Finite(value.opacity) || value.opacity < 0 || value.opacity > 1) return "Boundary height is 0 to 3 metres, width is 0.03 to 1 metre, and opacity is 0 to 1.";
            if (!CostumeRules.Finite(value.distance) || value.distance < 10 || value.distance > 200 || value.detail < 32 || value.detail > 128) return "Boundary view distance is 10 to 200 metres. Detail is 32 to 128 points.";
            return "";
        }
    }
    [Serializable]
    public sealed class PropHuntShotContact
    {
        public Vec point;
        public long targetOwner;
        public uint targetObject;
        public bool Matches(long owner, uint objectId) { return targetObject != 0 && targetOwner == owner && targetObject == objectId; }
    }
    [Serializable]
    public sealed class PropHuntShot
    {
        public const float MuzzleHeight = 1.25f;
        public const float MuzzleForward = .35f;
        public Vec origin, direction;
        public int sequence;
        public PropHuntShotContact contact;
        /// <summary>
        /// The origin must lie within 3 metres times the player's scale, and the direction's
        /// squared length must be within 0.98..1.02.
        /// </summary>
        public bool Valid(Vec playerPosition, float playerScale = 1) { return PlayerSizeRules.Valid(playerScale) && origin.Finite && direction.Finite && playerPosition.Finite && sequence > 0 && origin.DistanceSquared(playerPosition) <= 9f * playerScale * playerScale && direction.DistanceSquared(default(Vec)) >= .98 && direction.DistanceSquared(default(Vec)) <= 1.02; }
        public bool TryContactRange(float maximumRange, out float range)
        {
            range = 0;
            // Target owner and target object must be both zero or both set.
            if (contact == null || !contact.point.Finite || !origin.Finite || !direction.Finite || !PropHuntRound.Finite(maximumRange) || maximumRange < 5 || maximumRange > 80 || contact.targetObject == 0 != (contact.targetOwner == 0)) return false;
            double directionSquared = direction.DistanceSquared(default(Vec)), directionLength = Math.Sqrt(directionSquared);
            if (directionSquared < .98 || directionSquared > 1.02) return false;
            double deltaX = (double)contact.point.x - origin.x, deltaY = (double)contact.point.y - origin.y, deltaZ = (double)contact.point.z - origin.z;
            double raw = (deltaX * direction.x + deltaY * direction.y + deltaZ * direction.z) / directionLength;
            double miss = Math.Max(0, deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ - raw * raw);
            // raw is the distance along the ray and miss is the squared offset from it; the slack
            // is 0.01 behind the origin, 0.1 past the range and 0.1 off the ray. With origin 0,
            // direction +z and contact (0.05, 0, 10), raw is 10, miss is 0.0025 and range is 10.
            if (raw < -.01 || raw > maximumRange + .1 || miss > .1 * .1) return false;
            range = (float)Math.Max(0, Math.Min(maximumRange, raw));
            return true;
        }
    }
    public sealed class PropHuntShotClock
    {
        int sequence;
        double nextShot;
        /// <summary>
        /// Sequences must strictly increase. With a 2 s reload, a shot at now 5 sets nextShot to 7,
        /// and a higher sequence at 6.9 is refused without being recorded.
        /// </summary>
        public bool TryFire(PropHuntShot shot, Vec playerPosition, double now, double reloadSeconds, float playerScale = 1) { if (shot == null || !shot.Valid(playerPosition, playerScale) || shot.sequence <= sequence || !PropHuntRound.Finite(now) || !PropHuntRound.Finite(reloadSeconds) || reloadSeconds < 1 || reloadSeconds > 10 || now < nextShot) return false; sequence = shot.sequence; nextShot = now + reloadSeconds; return true; }
    }
}
