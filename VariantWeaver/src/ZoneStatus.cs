/*
 * Serializable holder for a zone id, occupant count and last string.
 */
namespace VariantWeaver;

[System.Serializable]public class ZoneStatus {
 public int occupants;
 public string id = "", last = "";
}
