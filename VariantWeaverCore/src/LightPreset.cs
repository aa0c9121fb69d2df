/*
 * Defines reusable light types and keeps light decorations in step with them. Apply copies a
 * preset's visual settings onto a decoration and records the preset id there. Create builds a new
 * decoration the same way, and FromDecoration goes the other way. Validate enforces the name,
 * model and numeric ranges, ShadowCount counts enabled shadow-casting lights, and Migrate links
 * older light decorations that have no preset id to a preset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class LightPreset
    {
        public string id = Id.New();
        public string name = "New light type";
        public string lightModel = "light_holder";
        public bool enabled = true;
        public Vec color = new Vec(1f,.65f,.3f);
        public float intensity = 1.5f;
        public float range = 8f;
        public bool shadows;
        public float scale = 1f;
    }
    public static class LightPresets
    {
        public static readonly string[] Models = { "light_holder", "standing_lamp", "fire_brazier", "rune_crystal" };
        public const int MaximumTypes = 200;
        public const int MaximumProps = 200;
        public const int MaximumShadowLights = 8;
        public static string Model(string value)
        {
            // Unknown or null model names fall back to the first entry, so a stored model is
            // always one from the list.
            return Models.Contains(value) ? value : Models[0];
        }
        public static void ValidateModel(string value)
        {
            // Unlike Model, this lets an empty or null model through, so Validate accepts it while
            // Apply would store the first listed model.
            if (!string.IsNullOrEmpty(value) && !Models.Contains(value)) throw new InvalidOperationException("Choose an existing light appearance.");
        }
        public static LightPreset FromDecoration(WorldDecoration value)
        {
            // The preset reuses the decoration's own id, which is how Migrate later finds a preset
            // it already made from that decoration.
            return new LightPreset { id = value.id, name = value.name, enabled = value.enabled, color = value.color, intensity = value.intensity, range = value.range, shadows = value.shadows, scale = value.scale, lightModel = Model(value.lightModel) };
        }
        public static void Apply(LightPreset preset, WorldDecoration value)
        {
            value.lightPresetId = preset.id; value.kind = "Light"; value.name = preset.name; value.enabled = preset.enabled; value.color = preset.color; value.intensity = preset.intensity; value.range = preset.range; value.shadows = preset.shadows; value.scale = preset.scale; value.lightModel = Model(preset.lightModel);
        }
        public static WorldDecoration Create(LightPreset preset, string id, Vec position, float yaw)
        {
            var value = new WorldDecoration { id = id, position = position, yaw = yaw }; Apply(preset, value); return value;
        }
        public static void Validate(LightPreset value, float maximumScale)
        {
            // The id must parse as a Guid in "N" form, meaning 32 hex digits with no hyphens. The
            // name must be 1–80 characters with no control characters or angle brackets.
            if (value == null || !Guid.TryParseExact(value.id, "N", out _) || string.IsNullOrWhiteSpace(value.name) || value.name.Length > 80 || value.name.Any(char.IsControl) || value.name.Contains("<") || value.name.Contains(">")) throw new InvalidOperationException("Choose a valid light type name (up to 80 characters).");
            ValidateModel(value.lightModel);
            // The scale floor is fixed at 0.25 while the ceiling comes from the caller, so a
            // maximumScale below 0.25 rejects every preset.
            if (!value.color.Finite || value.color.x < 0 || value.color.x > 1 || value.color.y < 0 || value.color.y > 1 || value.color.z < 0 || value.color.z > 1 || !Finite(value.intensity) || value.intensity < 0 || value.intensity > 5 || !Finite(value.range) || value.range < 1 || value.range > 25 || !Finite(value.scale) || value.scale < .25f || value.scale > maximumScale) throw new InvalidOperationException("Light colour must be 0–1, intensity 0–5, range 1–25 metres, and size within the server limit.");
        }
        public static int ShadowCount(IEnumerable<WorldDecoration> values) { return values.Count(x => x.kind == "Light" && x.enabled && x.shadows); }
        // Existing lights become dependents of a reusable type rather than independent property copies.
        public static bool Migrate(WorldData world)
        {
            // Creating a missing list does not by itself count as a change.
            if (world.lightPresets == null) world.lightPresets = new List<LightPreset>();
            if (world.decorations == null) world.decorations = new List<WorldDecoration>();
            bool changed = false;
            foreach (var value in world.decorations.Where(x => x.kind == "Light"))
            {
                if (!string.IsNullOrEmpty(value.lightPresetId)) continue;
                // Presets are matched by the decoration's id, so rerunning reuses a preset built
                // from the same decoration instead of adding a duplicate.
                var preset = world.lightPresets.Find(x => x.id == value.id);
                if (preset == null) { preset = FromDecoration(value); world.lightPresets.Add(preset); }
                value.lightPresetId = preset.id; changed = true;
            }
            return changed;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
