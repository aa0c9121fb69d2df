/*
 * Serializable settings for a placed reward chest: its position and size, the kit it hands out,
 * optional key and variable requirements, a graph run on claim, and claim repetition with a
 * cooldown.
 */
namespace VariantWeaver.Core;
[System.Serializable] public class EventChest
{
  public string id=Id.New(); public string name="Event chest"; public Vec position; public float yaw; public string kit="";
  public bool locked; public string keyItem=""; public int keyCount=1; public bool consumeKey; public string requiredVariable=""; public string requiredValue="complete";
  public string variableScope="Player"; public string onClaim=""; public bool enabled=true; public bool shared; public bool once=true; public double cooldown=86400d;
  public float scale=1f; public float health=500f; public bool protect=true;
  public long zdoUser; public uint zdoId;
}
