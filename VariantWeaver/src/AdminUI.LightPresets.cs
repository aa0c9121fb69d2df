/*
 * Loads journal icons from embedded PNG resources, caching both loaded sprites and names that
 * failed, and draws them centred and untinted. It also draws the light type editor: a colour
 * editor that keeps an RGB vector and a hex text field in step, the list and fields of light
 * presets, and the list of placed copies. The editor works on a copy held in lightPreset and sends
 * save and delete packets; nothing in the world view changes until the server applies them.
 * BeginLightPresetPlacement builds a new light decoration from the saved preset and enters
 * decoration placement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

public sealed partial class AdminUI
{
    Sprite JournalIconSprite(string kind)
    {
        // Travel and Warps use the portal icon, Kits the kit icon, and every other kind the quest
        // icon.
        var name = kind == "Travel" || kind == "Warps" ? "portal" : kind == "Kits" ? "kit" : "quest";
        // The Unity truth test treats a destroyed cached sprite as missing, so it is rebuilt.
        if (journalIcons.TryGetValue(name, out var existing) && existing) return existing;
        // Names that failed once are not retried until ClearJournalIcons empties the set.
        if (missingJournalIcons.Contains(name)) return null;
        Texture2D texture = null; Sprite sprite = null;
        try
        {
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("VariantWeaver.Journal." + name + ".png")
                ?? throw new InvalidDataException("Embedded icon is missing.");
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG and, with
            // true, marks it non-readable.
            texture = new(2, 2, TextureFormat.RGBA32, false)
            {
                name = "WeaverEditor journal " + name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true))
                throw new InvalidDataException("Embedded icon could not be read.");
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            if (!sprite) throw new InvalidDataException("Embedded icon could not be created.");
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            uiAssets.Add(texture); uiAssets.Add(sprite);
            journalIcons[name] = sprite;
            return sprite;
        }
        catch (Exception ex)
        {
            // On failure any partly built objects are destroyed, the name is marked missing, a
            // warning is logged and null is returned.
            if (sprite) UnityEngine.Object.Destroy(sprite);
            if (texture) UnityEngine.Object.Destroy(texture);
            missingJournalIcons.Add(name);
            p.LogWarning("Journal icon " + name + ": " + ex.Message);
            return null;
        }
    }

    void DrawJournalIcon(Rect bounds, string kind)
    {
        // Draws only on Repaint, so the icon is first loaded on the first repaint rather than
        // during layout.
        if (Event.current.type != EventType.Repaint) return;
        var sprite = JournalIconSprite(kind);
        if (!sprite || !sprite.texture) return;
        // A square inset by 4 px from the shorter side: bounds 40×30 give a 26 px icon.
        var size = Mathf.Max(0, Mathf.Min(bounds.width, bounds.height) - 4);
        if (size <= 0) return;
        var rect = new Rect(bounds.center.x - size / 2, bounds.center.y - size / 2, size, size);
        var color = GUI.color;
        try
        {
            // White tint with the current alpha keeps GUI.color from colouring the icon; finally
            // restores it.
            GUI.color = new Color(1, 1, 1, color.a);
            GUI.DrawTexture(rect, sprite.texture, ScaleMode.ScaleToFit, true);
        }
        finally { GUI.color = color; }
    }

    /// <summary>
    /// Clears both caches so failed icons can be retried; the sprites themselves are not destroyed
    /// here.
    /// </summary>
    void ClearJournalIcons()
    {
        journalIcons.Clear(); missingJournalIcons.Clear();
    }

    Vec DrawLightColor(string id, Vec value)
    {
        value = Vector("Colour RGB (0–1)", value);
        var currentHex = LightColors.ToHex(value);
        // The hex text is rebuilt when another light is edited or the colour changed elsewhere,
        // such as through the RGB fields; otherwise partly typed text is kept across frames.
        if (lightHexOwner != id || lightHexColor != currentHex)
        {
            lightHexOwner = id;
            lightHexText = lightHexColor = currentHex;
            lightHexError = "";
        }
        lightHexText = Field("Hex colour", lightHexText);
        GUILayout.BeginHorizontal();
        Button("Apply hex colour", () =>
        {
            // An invalid hex string leaves the colour unchanged and shows the error; a valid one
            // rewrites the text in ToHex form.
            if (!LightColors.TryHex(lightHexText, out var parsed))
            {
                lightHexError = "Enter six hexadecimal channel digits, for example #A066D8.";
                return;
            }
            value = parsed;
            lightHexText = lightHexColor = LightColors.ToHex(value);
            lightHexError = "";
        });
        var swatch = GUILayoutUtility.GetRect(32, 28, GUILayout.Width(32));
        var previousColor = GUI.color;
        // The swatch clamps each channel to 0–1.
        GUI.color = new(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y), Mathf.Clamp01(value.z));
        GUI.DrawTexture(swatch, Texture2D.whiteTexture);
        GUI.color = previousColor;
        GUILayout.EndHorizontal();
        if (lightHexError != "") GUILayout.Label(lightHexError, small);
        GUILayout.Label("Hex accepts upper/lowercase and an optional #. Save the light type to update all copies.", small);
        return value;
    }

    void DrawLightPresets()
    {
        GUILayout.Label("Light types", heading);
        GUILayout.Label("Save one light type, then place as many copies as you need. Editing the type updates its inherited copies; overridden placements keep their own settings.", small);
        // Presets are filtered by a case-insensitive substring match on decorationSearch.
        foreach (var preset in p.View.world.lightPresets.Where(x => x.name.IndexOf(decorationSearch, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            var count = p.View.world.decorations.Count(x => x.kind == "Light" && x.lightPresetId == preset.id);
            if (GUILayout.Button(preset.name + " · " + count + " placed" + (preset.enabled ? "" : " · Disabled"), lightPreset?.id == preset.id ? playerTabSelected : playerTabStyle))
            { lightPreset = Copy(preset); decoration = null; }
        }
        Button("New light type", () => { lightPreset = new(); decoration = null; });
        if (lightPreset == null) return;
        lightPreset.name = Field("Type name", lightPreset.name); lightPreset.enabled = MenuToggle(lightPreset.enabled, "Enable inherited lights of this type");
        DrawLightModel(lightPreset.lightModel, value => lightPreset.lightModel = value);
        lightPreset.color = DrawLightColor(lightPreset.id, lightPreset.color);
        lightPreset.intensity = SliderNumber("Intensity", lightPreset.intensity, 0, 5, .1f);
        lightPreset.range = SliderNumber("Range (m)", lightPreset.range, 1, 25, .5f);
        lightPreset.scale = SliderNumber("Size", lightPreset.scale, .25f, WorldImageRules.MaximumScale, .1f);
        lightPreset.shadows = MenuToggle(lightPreset.shadows, "Cast shadows (eight placed lights maximum)");
        // These counts match on preset id alone, not on kind.
        var inheriting = p.View.world.decorations.Count(x => x.lightPresetId == lightPreset.id && !x.overrideLight);
        var overridden = p.View.world.decorations.Count(x => x.lightPresetId == lightPreset.id && x.overrideLight);
        GUILayout.Label("Edit saved type — affects " + inheriting + " inherited lights. " + overridden + " placements have individual overrides.", small);
        Button("Save light type", () => Send(new() { op = "worldLightPresetSave", json = Transport.Json(lightPreset, false) }));
        var exists = p.View.world.lightPresets.Any(x => x.id == lightPreset.id);
        // Placement is enabled only once the edited id exists among the saved presets.
        var previousEnabled = GUI.enabled; GUI.enabled = previousEnabled && exists;
        Button("Place copies of saved type", BeginLightPresetPlacement);
        GUI.enabled = previousEnabled;
        GUILayout.Label(exists ? "Placement uses the saved settings. Click repeatedly to place copies; Esc finishes." : "Save this type before placing its lights.", small);

        var copies = p.View.world.decorations.Where(x => x.kind == "Light" && x.lightPresetId == lightPreset.id)
            .OrderBy(x => Player.m_localPlayer ? x.position.DistanceSquared(Plugin.Data(Player.m_localPlayer.transform.position)) : 0).ToArray();
        GUILayout.Label("Placed copies (" + copies.Length + ")", heading);
        for (var index = 0; index < copies.Length; index++)
        {
            var copy = copies[index];
            GUILayout.Label($"Light {index + 1} · {copy.position.x:0.0}, {copy.position.y:0.0}, {copy.position.z:0.0}", small);
            GUILayout.BeginHorizontal(); Button("Select", () => decoration = Copy(copy)); Button("Move", () => { decoration = Copy(copy); BeginDecorationPlacement(); }); GUILayout.EndHorizontal();
        }
        // The selected-copy panel shows only when the selected decoration is a light of this type
        // and still among its copies.
        if (decoration?.kind == "Light" && decoration.lightPresetId == lightPreset.id && copies.Any(x => x.id == decoration.id))
        {
            GUILayout.Label("Selected copy", heading);
            decoration.position = StepVector("Position", decoration.position, .25f); decoration.yaw = StepNumber("Facing", decoration.yaw, 5);
            decoration.enabled = MenuToggle(decoration.enabled, "Enable this placement (requires override)");
            DrawLightPlacementOverride(decoration);
            if (PropLocked(decoration)) GUILayout.Label("This placement is in a locked group. Unlock it before saving.", small);
            WorkshopButton("Save this placement", SaveDecoration);
            ConfirmButton("Remove selected copy", () => { Send(new() { op = "worldDecorationDelete", id = decoration.id }); decoration = null; });
        }
        GUILayout.Label("Copies have separate positions. Removing one does not remove the type or its other lights.", small);
        ConfirmButton(copies.Length == 0 ? "Delete light type" : "Delete type and all " + copies.Length + " copies",
            () => { Send(new() { op = "worldLightPresetDelete", id = lightPreset.id, flag = copies.Length != 0 }); lightPreset = null; decoration = null; });
    }

    void DrawLightModel(string current, Action<string> choose) => Pick("Appearance", LightPresets.Model(current), choose,
        ("light_holder", "Wooden lantern"), ("standing_lamp", "Standing lantern"), ("fire_brazier", "Iron brazier"), ("rune_crystal", "Runestone light"));

    void BeginLightPresetPlacement()
    {
        // Looks up the saved preset, not the edited copy, so unsaved edits are not placed.
        var preset = p.View.world.lightPresets.Find(x => x.id == lightPreset?.id);
        if (preset == null) { p.Status = "Save the light type before placing copies."; return; }
        decoration = LightPresets.Create(preset, Id.New(), Plugin.Data(Player.m_localPlayer.transform.position), 0);
        BeginDecorationPlacement();
        // Set only when BeginDecorationPlacement left placement as "decoration" with a light
        // selected.
        lightPresetPlacement = placement == "decoration" && decoration?.kind == "Light";
    }
}
