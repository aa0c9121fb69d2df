/*
 * Keeps hostile characters owned by this client out of protected areas sent in "zoneEnemyRules"
 * packets. Receive parses the packet and Apply checks it against the current world. The area index
 * is rebuilt only when the session or JSON changes, and each accepted snapshot keeps the rules
 * live for 15 seconds. AllowMovement refuses steps that would enter an area, while KeepOutside
 * moves a character already inside to an exit point, grounded unless it flies.
 */
namespace VariantWeaver;
using Newtonsoft.Json;
using System;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

internal static class ZoneEnemyProtection {
 static ZoneEnemyIndex index;
 static double expires;
 static ZNet session;
 static bool haveAreas;
 internal static bool Receive(Packet packet) {
  if (packet.op != "zoneEnemyRules") return false;
  // Missing or oversized payloads still count as handled and are ignored.
  if (packet.json == null || packet.json.Length > 262144) return true;
  try {
   Apply(Transport.Parse<ZoneEnemySnapshot>(packet.json), packet.json);
  } catch (JsonException) { }
  return true;
 }
 internal static void Apply(ZoneEnemySnapshot snapshot, string json) {
  // The snapshot is rejected if it targets another world, holds more than 200 areas, or has a null
  // or invalid area or a repeated id.
  if (!ZNet.instance || snapshot == null || snapshot.areas == null || snapshot.areas.Length > 200
   || snapshot.world != ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture)
   || snapshot.areas.Any(area => area == null || !area.Valid)
   || snapshot.areas.Select(area => area.id).Distinct().Count() != snapshot.areas.Length) return;
  // A repeat of the same JSON in the same session only extends the expiry.
  if (session != ZNet.instance || previous != json) {
   index = new ZoneEnemyIndex(snapshot.areas);
   previous = json;
  }
  session = ZNet.instance;
  haveAreas = snapshot.areas.Length != 0;
  expires = Time.realtimeSinceStartupAsDouble + 15;
 }
 internal static bool AllowMovement(Character character, Vector3 direction) {
  if (!Eligible(character)) return true;
  // For example, a radius of 10 becomes 8.5 and a radius of 0.1 becomes 0.7.
  float radius = Mathf.Clamp(character.GetRadius(), .2f, 8) + .5f;
  Vec from = Plugin.Data(character.transform.position);
  // The probe point lies radius + 0.75 ahead. Only entering moves are refused, so a character
  // already inside can still move.
  Vec to = Plugin.Data(character.transform.position + direction.normalized * (radius + .75f));
  foreach (ZoneEnemyArea area in index.At(to))
   if (!area.Contains(from, radius) && area.Contains(to, radius)) return false;
  return true;
 }
 internal static void KeepOutside(Character character) {
  if (!Eligible(character)) return;
  float radius = Mathf.Clamp(character.GetRadius(), .2f, 8) + .5f;
  Vec origin = Plugin.Data(character.transform.position), exit;
  if (!index.TryOutside(origin, radius, out exit)) return;
  Vector3 repaired = Plugin.Unity(exit);
  if (!character.IsFlying()) {
   int mask = LayerMask.GetMask("terrain", "piece", "static_solid");
   // A downward ray from 3 m above snaps the exit point onto the ground. The grounded point is
   // then checked again in case it fell inside an area.
   if (Physics.Raycast(repaired + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 6f, mask,
    QueryTriggerInteraction.Ignore)) repaired.y = hit.point.y + .05f;
   Vec grounded;
   if (index.TryOutside(Plugin.Data(repaired), radius, out grounded)) repaired = Plugin.Unity(grounded);
  }
  character.StopMovement();
  Rigidbody body = character.GetComponent<Rigidbody>();
  if (body) {
   if (!body.isKinematic) body.linearVelocity = Vector3.zero;
   body.position = repaired;
  }
  character.transform.position = repaired;
  // The ZDO position is updated too, so the networked copy matches the moved character.
  character.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(repaired);
 }
 static bool Eligible(Character character) => Fresh && haveAreas && character && character.IsOwner()
  && PropHuntArenaProtection.Hostile(character);
 static bool Fresh => index != null && session && session == ZNet.instance
  && Time.realtimeSinceStartupAsDouble < expires;
 internal static void Reset() {
  index = null; session = null; expires = 0; previous = ""; haveAreas = false;
 }
 /// <summary>
 /// Holds the last applied JSON for comparison with the next snapshot.
 /// </summary>
 static string previous = "";
}
