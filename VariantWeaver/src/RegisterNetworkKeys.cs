using HarmonyLib;
namespace VariantWeaver{[HarmonyPatch(typeof(ZNetScene),"Awake")]static class RegisterNetworkKeys{[HarmonyPriority(Priority.Last)]static void Postfix(ZNetScene __instance){KeyItems.Register(ObjectDB.instance,__instance);}}
}
