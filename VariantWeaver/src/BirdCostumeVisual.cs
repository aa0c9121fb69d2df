/*
 * Replaces RandomFlyingBird's fixed update on costume bodies. The prefix skips the native
 * wandering and calls Show, which swaps landed and flying models from the ZDO landed flag and, on
 * the owner, syncs the flying and flapping animator bools. LateUpdate bobs and rolls the landed
 * model while the walking flag is set. A second prefix skips Destructible's damage handler
 * whenever CostumeBody.ForwardDamage reports it took the hit.
 */
using HarmonyLib;
using UnityEngine;

namespace VariantWeaver;

/// <summary>Keeps a costumed bird/bat in local idle flight between ZDO updates.</summary>
internal sealed class BirdCostumeVisual:MonoBehaviour
{
 /// <summary>
 /// Must match the key BirdCostumeControl.Step writes.
 /// </summary>
 internal const string Walking="VW_CostumeBirdWalking";
 private RandomFlyingBird? bird;private ZNetView? view;
 private Vector3 landedPosition;private Quaternion landedRotation;
 private float stride;
 private Animator? animator;
 private ZSyncAnimation? animation;
 private bool hasFlying,hasFlapping;
 private void Awake()
 {
  bird=GetComponent<RandomFlyingBird>();view=GetComponent<ZNetView>();
  animator=GetComponentInChildren<Animator>(true);
  animation=GetComponent<ZSyncAnimation>();
  if(animator)
  {
   // Keeps the animator running when the body is off screen.
   animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
   foreach(var parameter in animator.parameters)
   {
    // Records which bool parameters exist so Show only sets ones the controller has.
    hasFlying|=parameter.name=="flying"&&parameter.type==AnimatorControllerParameterType.Bool;
    hasFlapping|=parameter.name=="flapping"&&parameter.type==AnimatorControllerParameterType.Bool;
   }
  }
  // Every child collider, inactive ones included, is switched off; the driving client's shrunken
  // player capsule handles collisions instead.
  foreach(var collider in GetComponentsInChildren<Collider>(true))collider.enabled=false;
  if(bird!.m_landedModel)
  {
   // The base pose is saved so LateUpdate offsets from it each frame rather than accumulating.
   landedPosition=bird.m_landedModel.transform.localPosition;
   landedRotation=bird.m_landedModel.transform.localRotation;
  }
 }
 internal void Show()
 {
  bool landed=view!.GetZDO().GetBool(ZDOVars.s_landed,false);
  if(!bird!.m_singleModel){bird.m_landedModel.SetActive(landed);
   bird.m_flyingModel.SetActive(!landed);}
  // Only the owner writes animation bools, which ZSyncAnimation shares with other clients.
  if(view!.IsOwner()&&animation)
  {
   if(hasFlying)animation.SetBool("flying",!landed);
   if(hasFlapping)animation.SetBool("flapping",!landed);
  }
 }
 private void LateUpdate()
 {
  if(!bird||!view!.IsValid()||!bird.m_landedModel)return;
  var zdo=view.GetZDO();
  bool moving=zdo.GetBool(ZDOVars.s_landed,false)&&zdo.GetBool(Walking,false);
  // Stride advances 12 rad/s: bob up to 3.5 cm from |sin|, roll ±5° from sin.
  stride+=Time.deltaTime*12f;
  bird.m_landedModel.transform.localPosition=landedPosition
   +(moving?Vector3.up*Mathf.Abs(Mathf.Sin(stride))*.035f:Vector3.zero);
  bird.m_landedModel.transform.localRotation=landedRotation
   *Quaternion.Euler(0,0,moving?Mathf.Sin(stride)*5f:0);
 }
}

[HarmonyPatch(typeof(RandomFlyingBird),"CustomFixedUpdate")]
internal static class CostumeBirdUpdate
{
 private static bool Prefix(RandomFlyingBird __instance)
 {
  // Birds that are not costume bodies keep their native update.
  if(!CostumeBody.IsBody(__instance))return true;
  (__instance.GetComponent<BirdCostumeVisual>()??__instance.gameObject
   .AddComponent<BirdCostumeVisual>()).Show();return false;
 }
}

/// <summary>Bridge a body-hit ZDO without fabricating local animal combat state.</summary>
[HarmonyPatch(typeof(Destructible),"RPC_Damage")]
internal static class CostumeBirdDamage
{
 private static bool Prefix(Destructible __instance,HitData hit)
 {
  // When the hit is forwarded, skip the native handler so the same swing
  // is not applied twice.
  return !CostumeBody.ForwardDamage(__instance,hit);
 }
}
