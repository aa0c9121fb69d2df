using HarmonyLib;using UnityEngine;
namespace VariantWeaver{[HarmonyPatch(typeof(ObjectDB),"Awake")]static class RegisterKeyItems{static void Postfix(ObjectDB __instance){KeyItems.Register(__instance,ZNetScene.instance);}}
}
