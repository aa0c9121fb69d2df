/*
 * Freezes the game camera while the plugin's UI blocks input. The prefix saves the transform, the
 * distance and both cameras' fields of view, then skips UpdateCamera. The postfix runs last, after
 * the named camera mods, and writes the saved values back, so changes made by other patches in the
 * same call are undone.
 */
namespace VariantWeaver;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(GameCamera),"UpdateCamera")]
internal static class CameraInputPatch{
    [HarmonyPriority(800)]
    static bool Prefix(GameCamera __instance,float ___m_distance,float ___m_fov,Camera ___m_camera,Camera ___m_skyCamera,out CameraState __state){
        __state=default;
        var plugin=Plugin.Instance;
        // When input is not blocked, __state stays default with blocked false, so the postfix does
        // nothing.
        if(plugin is null||!plugin.UI.BlocksInput)return true;
        __state=new CameraState{blocked=true,position=__instance.transform.position,rotation=__instance.transform.rotation,distance=___m_distance,fov=___m_fov,cameraFov=___m_camera.fieldOfView,skyFov=___m_skyCamera.fieldOfView};
        return false;
    }
    [HarmonyPostfix,HarmonyPriority(Priority.Last),HarmonyAfter("Azumatt.FirstPersonMode","Azumatt.BuildCameraCHE")]
    static void Postfix(GameCamera __instance,ref float ___m_distance,ref float ___m_fov,Camera ___m_camera,Camera ___m_skyCamera,CameraState __state){
        if(__state.blocked){
            ___m_distance=__state.distance;___m_fov=__state.fov;___m_camera.fieldOfView=__state.cameraFov;___m_skyCamera.fieldOfView=__state.skyFov;
            __instance.transform.SetPositionAndRotation(__state.position,__state.rotation);
        }
    }
    struct CameraState{public bool blocked;public Vector3 position;public Quaternion rotation;public float distance,fov,cameraFov,skyFov;}
}
