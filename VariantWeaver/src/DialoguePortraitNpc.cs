/*
 * Serializable copy of an NPC's appearance for dialogue portraits. From copies the fields from an
 * Npc, and Appearance builds a fresh Npc from them with the model clamped to 0..1, each color
 * channel clamped to 0..1 or replaced by a default when not finite, and null or over-128-character
 * item names replaced by empty strings.
 */
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver
{
  [System.Serializable]
  public sealed class DialoguePortraitNpc
  {
    public int model;
    public Vec skin, hairColor;
    public string hair = "", beard = "", chest = "", legs = "", helmet = "", cape = "";

    /// <summary>
    /// A null npc gives a null copy.
    /// </summary>
    internal static DialoguePortraitNpc From(Npc npc) =>
      npc == null ? null : new DialoguePortraitNpc {
        model = npc.model, skin = npc.skin, hairColor = npc.hairColor, hair = npc.hair, beard = npc.beard,
        chest = npc.chest, legs = npc.legs, helmet = npc.helmet, cape = npc.cape
      };

    internal Npc Appearance() =>
      new Npc {
        id = "dialogue-portrait", model = Mathf.Clamp(model, 0, 1),
        skin = Color(skin, new Vec(1f, .85f, .7f)), hairColor = Color(hairColor, new Vec(.25f, .18f, .12f)),
        hair = Item(hair), beard = Item(beard), chest = Item(chest), legs = Item(legs), helmet = Item(helmet), cape = Item(cape)
      };

    /// <summary>
    /// Values longer than 128 characters become empty rather than being cut short.
    /// </summary>
    static string Item(string value) => value != null && value.Length <= 128 ? value : "";

    static Vec Color(Vec value, Vec fallback) =>
      value.Finite
        ? new Vec(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y), Mathf.Clamp01(value.z))
        : fallback;
  }
}
