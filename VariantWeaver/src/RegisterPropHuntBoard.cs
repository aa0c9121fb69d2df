/*
 * After ZNetScene.Awake, builds a networked prefab named VW_PropHuntBoard. It clones the sign
 * prefab under an inactive, load-persistent holder, removes every script except ZNetView and all
 * audio sources, and adds WeaverPropHuntBoard. The prefab is then registered in both the scene's
 * prefab list and its hash lookup.
 */
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using VariantWeaver.Core;

namespace VariantWeaver;
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class RegisterPropHuntBoard {
  internal const string PrefabName = "VW_PropHuntBoard";
  static GameObject? storage;
  [HarmonyPriority(Priority.Last)]
  static void Postfix(ZNetScene __instance) {
    if (__instance.GetPrefab(PrefabName)) return;
    var sign = __instance.GetPrefab("sign");
    if (!sign) return;
    if (storage) Object.Destroy(storage);
    storage = new GameObject("WeaverEditor scoreboard prefab");
    // The inactive parent keeps the template clone from running as a live object.
    storage.SetActive(false);
    Object.DontDestroyOnLoad(storage);
    var prefab = Object.Instantiate(sign, storage.transform, false);
    prefab.name = PrefabName;
    foreach (var script in prefab.GetComponentsInChildren<MonoBehaviour>(true))
      if (script is not ZNetView) Object.DestroyImmediate(script);
    foreach (var audio in prefab.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);
    prefab.GetComponent<ZNetView>().m_persistent = true;
    _ = prefab.AddComponent<WeaverPropHuntBoard>();
    prefab.SetActive(true);
    var prefabs = (System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance);
    prefabs[PrefabName.GetStableHashCode()] = prefab;
    __instance.m_prefabs.Add(prefab);
  }
}
