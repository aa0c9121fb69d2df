/*
 * Flies a costumed bird body from the local player's input. Tick keeps at most one driver on the
 * local player, starting it when a controllable costume body is owned here and stopping it when
 * the costume, body, player or permission changes. While the driver runs, the player's rigidbody
 * is made kinematic and its capsule shrunk or disabled. FixedUpdate moves the bird transform, and
 * LateUpdate drags the player onto it. The landed state and a walking flag live on the body's ZDO,
 * where the visual side reads them, and Stop or OnDestroy put back the saved physics values.
 */
using System;
using HarmonyLib;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

/// <summary>Stateful flight for an active bird/bat costume.</summary>
internal sealed class BirdCostumeControl:MonoBehaviour
{
 /// <summary>
 /// The one active driver, or null; Controls only reports true for the player this driver was
 /// started on while its bird still exists.
 /// </summary>
 private static BirdCostumeControl? current;
 private Player? player;private RandomFlyingBird? bird;private ZNetView? view;
 private string? token;private ZDOID bodyIdentity;
 private Rigidbody? playerPhysics;
 private CapsuleCollider? playerCollider;
 private bool oldKinematic,oldColliderEnabled,respectCollisions;
 private float oldColliderHeight,oldColliderRadius,collisionRadius;
 private Vector3 oldColliderCenter,movement;
 /// <summary>
 /// Sixteen-slot buffer for the movement sphere cast; CollisionPosition treats a full buffer as
 /// fully blocked.
 /// </summary>
 private readonly RaycastHit[] collisionHits=new RaycastHit[16];
 private static readonly int GroundMask=LayerMask.GetMask("terrain","static_solid","piece","Default");
 private bool running;
 private GUIStyle? hintStyle;private GUIStyle? hintSource;
 internal static bool Controls(Player target)=>current&&current.player==target&&current.bird;

 /// <summary>Start or stop direct control to match the active remote costume.</summary>
 internal static void Tick(Plugin plugin,CostumeState? state)
 {
  // Spectral Travel temporarily disables movement, waypoint handling, and the client
  // player's native sync. Keep bird control suspended then resume from this state.
  if(CostumeClient.TravelInProgress)return;
  if(current)
  {
   // Tear down when the costume stops asking for control, points at another body, loses its bird,
   // changes local player, the player dies, or control is no longer allowed; the start check below
   // can then build a fresh driver in the same tick.
   if(state==null||!state.costume.controlCreature||!current.Matches(state)
    ||!current.bird||current.player!=Player.m_localPlayer||current.player!.IsDead()
    ||!CostumeClient.CanControl(plugin,state))Stop();
  }
  if(current||state==null||!state.costume.controlCreature||!Player.m_localPlayer
   ||!CostumeClient.CanControl(plugin,state))return;
  var body=CostumeBody.FindRoot(state);
  var visual=body?body.GetComponent<RandomFlyingBird>():null;
  var view=body?body.GetComponent<ZNetView>():null;
  // Only the body's owner may drive it, because movement is written straight into its transform
  // and ZDO.
  if(!visual||!view||!view.IsOwner())return;
  var driver=Player.m_localPlayer.gameObject.AddComponent<BirdCostumeControl>();
  // current is assigned only after Begin succeeds; on failure the half-saved values are restored,
  // the driver is destroyed, and the server is asked to drop the costume.
  try{driver.Begin(Player.m_localPlayer,visual,state);current=driver;}
  catch(Exception ex)
  {
   driver.Restore();UnityEngine.Object.Destroy(driver);
   plugin.Status="Bird controls could not start: "+ex.GetBaseException().Message;
   plugin.Net.Request(new Packet{op="costumeRemove",token=state.token});
  }
 }

 private void Begin(Player target,RandomFlyingBird body,CostumeState state)
 {
  player=target;bird=body;view=body.GetComponent<ZNetView>();
  token=state.token;
  // Matches compares against this identity to notice when the costume now points at a different
  // body object.
  bodyIdentity=new ZDOID(state.bodyOwner,state.bodyObject);
  // Admin-only costumes ignore collisions and also get the player capsule disabled below.
  respectCollisions=!state.adminOnly;
  // The sweep radius follows costume scale: scale 2 gives 0.4 m.
  collisionRadius=0.2f*state.costume.scale;
  player.SetControls(Vector3.zero,false,false,false,false,false,false,false,false,
   false,false,false);
  player.SetMoveDir(Vector3.zero);
  playerPhysics=player.GetComponent<Rigidbody>();
  playerCollider=player.GetComponent<CapsuleCollider>();
  // Originals are captured before anything changes so Restore can return the player exactly as
  // found.
  oldKinematic=playerPhysics.isKinematic;
  oldColliderEnabled=playerCollider.enabled;
  oldColliderHeight=playerCollider.height;
  oldColliderRadius=playerCollider.radius;
  oldColliderCenter=playerCollider.center;
  // Velocity is cleared only while the body is still dynamic, just before it becomes kinematic.
  if(!oldKinematic)playerPhysics.linearVelocity=Vector3.zero;
  playerPhysics.isKinematic=true;
  playerCollider.enabled=!state.adminOnly;
  if(!state.adminOnly)
  {
   // Capsule shrinks to bird size, e.g. scale 1 gives 0.4 m tall, 0.2 m radius, centre 0.2 m up so
   // its base stays at the feet.
   playerCollider.height=0.4f*state.costume.scale;
   playerCollider.radius=0.2f*state.costume.scale;
   playerCollider.center=Vector3.up*0.2f*state.costume.scale;
  }
 }

 internal static void ApplyControls(Vector3 movement,bool jump,bool run)
 {
  if(!current)return;
  var plugin=Plugin.Instance;
  // With no focus, a blocking UI or travel, movement is zeroed so the bird stops instead of
  // keeping the last input.
  if(!Application.isFocused||!plugin||plugin.UI.BlocksInput
   ||CostumeClient.TravelInProgress){current!.movement=Vector3.zero;return;}
  current.SetInput(movement,jump,run);
 }

 private void SetInput(Vector3 input,bool jump,bool run)
 {
  // Clamping keeps diagonals from being faster: (1,0,1) becomes length 1.
  movement=Vector3.ClampMagnitude(input,1f);
  running=run;
  // Physics may consume Space before Update. Apply pressed state once and
  // keep FixedUpdate's sampled input purely continuous.
  if(jump&&view!.GetZDO().GetBool(ZDOVars.s_landed,false))TakeOff();
 }

 private void TakeOff()
 {
  // Stamina can refuse the take-off, leaving the bird landed.
  if(!CreatureCostumeStamina.TakeOff(player!))return;
  landing=false;
  view!.GetZDO().Set(ZDOVars.s_landed,false);
  // The 0.5 m lift clears Step's airborne probe (0.25 m up, 0.5 m down), so the bird is not
  // relanded on the next step.
  bird!.transform.position+=Vector3.up*0.5f;
 }

 private void ToggleFlight()
 {
  // B lifts off when landed; in flight it toggles an automatic descent.
  if(view!.GetZDO().GetBool(ZDOVars.s_landed,false))TakeOff();else landing=!landing;
 }

 /// <summary>
 /// While true, Step adds a downward component each step until ground is hit.
 /// </summary>
 private bool landing;
 private void Update()
 {
  if(current!=this||!bird||!player)return;
  var plugin=Plugin.Instance;
  if(!Application.isFocused||!plugin||plugin.UI.BlocksInput
   ||CostumeClient.TravelInProgress){movement=Vector3.zero;return;}
  if(Input.GetKeyDown(KeyCode.B))ToggleFlight();
 }

 private void FixedUpdate()
 {
  if(current!=this||!bird||!view!.IsOwner()||CostumeClient.TravelInProgress
   ||player!.IsTeleporting())return;
  // A missing plugin also counts as blocked, since null compares unequal to false.
  bool blocked=!Application.isFocused||Plugin.Instance?.UI.BlocksInput!=false;
  Step(Time.fixedDeltaTime,blocked?Vector3.zero:movement,
   !blocked&&ZInput.GetButton("Jump"),!blocked&&ZInput.GetButton("Crouch"));
 }

 private void Step(float dt,Vector3 input,bool rise,bool descend)
 {
  // Ground heading is the look direction flattened; looking straight up or down falls back to
  // world forward.
  var aim=player!.GetLookDir();var forward=new Vector3(aim.x,0,aim.z).normalized;
  if(forward.sqrMagnitude<0.001f)forward=Vector3.forward;
  var right=Vector3.Cross(Vector3.up,forward);
  bool grounded=view!.GetZDO().GetBool(ZDOVars.s_landed,false);
  // Landed movement stays flat, while flight follows the full aim so pitching the camera climbs or
  // dives.
  var direction=(grounded?forward:aim)*input.z+right*input.x;
  // Rise adds +1 and descend or auto-landing adds −1 to y, so holding both cancels.
  if(!grounded)direction.y+=(rise?1f:0f)-(descend||landing?1f:0f);
  direction=Vector3.ClampMagnitude(direction,1f);
  // When stamina refuses the move, running ends; in the air the bird drops straight down and
  // auto-landing is set.
  if(!CreatureCostumeStamina.Move(player!,direction,dt,running,!grounded))
  {
   running=false;
   if(!grounded)
   {
    // Exhausted wings fold straight down from the current altitude.
    direction=Vector3.down;
    landing=true;
   }
  }
  // Native grounded RandomFlyingBird values move too quickly for this compact body.
  float speed=grounded?(running?3f:1.5f):bird!.m_speed*(running?1.4f:.7f);
  if(grounded)speed*=PlayerSizeClient.Multiplier(player!);
  var point=bird!.transform.position+direction*speed*dt;
  if(respectCollisions)point=CollisionPosition(bird!.transform.position,point);
  // Landed, the probe starts 1 m up and reaches 3 m below to follow slopes; in flight it touches
  // down only when descending to within 0.15 m of ground.
  if(Physics.Raycast(point+Vector3.up*(grounded?1f:.25f),Vector3.down,out var hit,
   grounded?4f:.5f,GroundMask,QueryTriggerInteraction.Ignore)
   &&(grounded||(direction.y<0&&point.y<=hit.point.y+.15f)))
  {
   // Rests 3 cm above the hit and clears auto-landing.
   point.y=hit.point.y+.03f;
   view!.GetZDO().Set(ZDOVars.s_landed,true);grounded=true;landing=false;
  }
  else if(grounded)
  {
   view!.GetZDO().Set(ZDOVars.s_landed,false);grounded=false;
  }
  var horizontal=grounded?new Vector3(direction.x,0,direction.z):direction;
  // Facing is kept during a hands-off auto-landing; turning is capped at 180° per second.
  if(horizontal.sqrMagnitude>.001f
   &&(!landing||input.sqrMagnitude>.01f))
   bird!.transform.rotation=Quaternion.RotateTowards(bird!.transform.rotation,
    Quaternion.LookRotation(horizontal),180f*dt);
  bird!.transform.position=point;
  // BirdCostumeVisual reads this flag to animate the walking stride.
  view!.GetZDO().Set("VW_CostumeBirdWalking",grounded&&input.sqrMagnitude>.01f);
 }

 /// <summary>
 /// Sweeps a sphere, raised by its radius, along the move and stops 1 cm short of the nearest hit
 /// not on the player or bird: a 1 m move hitting at 0.4 m advances 0.39 m.
 /// </summary>
 private Vector3 CollisionPosition(Vector3 from,Vector3 to)
 {
  var delta=to-from;float distance=delta.magnitude;
  if(distance<.0001f)return to;
  int count=Physics.SphereCastNonAlloc(from+Vector3.up*collisionRadius,collisionRadius,
   delta/distance,collisionHits,distance,GroundMask,QueryTriggerInteraction.Ignore);
  var allowed=distance;
  for(int i=0;i<count;i++)
  {
   var hit=collisionHits[i];
   if(hit.collider&&!hit.collider.transform.IsChildOf(player!.transform)
    &&!hit.collider.transform.IsChildOf(bird!.transform))
    allowed=Mathf.Min(allowed,Mathf.Max(0,hit.distance-.01f));
  }
  // A full buffer may have dropped a closer hit, so the move is cancelled.
  if(count==collisionHits.Length)allowed=0;
  return from+delta/distance*allowed;
 }

 private void LateUpdate()
 {
  if(current!=this)return;
  if(!bird||!player||!Matches(CostumeClient.LocalCostume()))Stop();
  else
  {
   if(CostumeClient.TravelInProgress||player.IsTeleporting())return;
   // Ownership was lost, so the costume is removed on the server as well as locally.
   if(!view!.IsOwner()){Plugin.Instance?.Net.Request(new Packet{
    op="costumeRemove",token=token});Stop();return;}
   // The player is pulled onto the bird so the player's own position follows the body.
   player!.transform.position=bird!.transform.position;
  }
 }
 private bool Matches(CostumeState? state)
 {
  return state!=null&&state.token==token
   &&state.bodyOwner==bodyIdentity.UserID&&state.bodyObject==bodyIdentity.ID;
 }
 internal static void Stop()
 {
  if(!current)return;
  // Clearing current first makes OnDestroy skip the static reset; its second Restore finds the
  // references already nulled.
  var driver=current;current=null;driver.Restore();UnityEngine.Object.Destroy(driver);
 }
 private void Restore()
 {
  if(player)player.SetMoveDir(Vector3.zero);
  if(playerPhysics)playerPhysics.isKinematic=oldKinematic;
  if(playerCollider)
  {
   playerCollider.enabled=oldColliderEnabled;
   playerCollider.height=oldColliderHeight;
   playerCollider.radius=oldColliderRadius;
   playerCollider.center=oldColliderCenter;
  }
  // Nulling the references makes any later Restore a no-op.
  playerPhysics=null;playerCollider=null;view=null;bird=null;player=null;
 }
 private void OnDestroy(){if(current==this)current=null;Restore();}

 private void OnGUI()
 {
  if(current!=this||!bird||(Plugin.Instance?.UI.BlocksInput??true))return;
  Plugin.Instance!.UI.DrawOverlay(DrawControlsHint);
 }

 private void DrawControlsHint()
 {
  // Some UI reloads recreate GUI.skin while the creature remains costumed.
  // Rebuild this tiny cached style when the skin instance changes.
  if(hintSource!=GUI.skin.label)
  {
   hintSource=GUI.skin.label;
   hintStyle=new GUIStyle(GUI.skin.label){fontSize=14,wordWrap=true};
   hintStyle.normal.textColor=new Color(1f,.84f,.45f);
  }
  // The box is capped at 600 px wide and keeps a 20 px margin on narrow screens.
  var rect=new Rect(20,24,Mathf.Min(600,Screen.width-40),64);
  GUI.Box(rect,"");
  GUI.Label(new Rect(rect.x+12,rect.y+7,rect.width-24,rect.height-14),
   "Bird controls: WASD walk/fly · Shift faster · B take off/land\n"+
   "Space rise · Crouch descend · No native attack",hintStyle!);
 }
}
