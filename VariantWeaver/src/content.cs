/*
 * Holds one content entry's identifiers, prefab object and icon texture.
 */
using UnityEngine;
namespace VariantWeaver;
public sealed class Content {
    public string id, name, kind, origin;
    public GameObject prefab; public Texture icon;
}
