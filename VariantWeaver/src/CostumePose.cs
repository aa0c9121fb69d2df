/*
 * Plays cloned animation clips on a copied transform by sampling them directly rather than running
 * an Animator controller. Create picks the best idle and moving clips, copies them without events,
 * and for humanoid avatars adds a disabled Animator that carries the avatar. Sample advances a
 * private clock only while animating, then restores the root's captured local pose, so a clip can
 * never move, turn or rescale the root. The first sampling exception switches the pose off for
 * good.
 */
using System;
using System.Linq;
using UnityEngine;
using VariantWeaver.Core;

namespace VariantWeaver;

sealed class CostumePose : IDisposable
{
    Transform root;
    AnimationClip idle,move;
    Vector3 position,scale;
    Quaternion rotation;
    float clock;
    bool failed;
    /// <summary>
    /// Clips are ranked by ClipScore from highest to lowest, with ties broken by ordinal name; only
    /// positive scores qualify. Returns null when no idle clip qualifies. A moving clip is copied
    /// only when it differs from idle.
    /// </summary>
    internal static CostumePose Create(Animator source,Transform target)
    {
        AnimationClip[] clips=source.runtimeAnimatorController.animationClips.Where(c=>c&&c.length>0).ToArray();
        AnimationClip Choose(bool moving)=>clips.Where(c=>CostumeRules.ClipScore(c.name,moving)>0).OrderByDescending(c=>CostumeRules.ClipScore(c.name,moving)).ThenBy(c=>c.name,StringComparer.Ordinal).FirstOrDefault();
        AnimationClip idle=Choose(false),move=Choose(true);
        if(!idle)return null;
        var pose=new CostumePose{root=target};
        try
        {
            pose.idle=CopyClip(idle); if(move&&move!=idle)pose.move=CopyClip(move);
            if(source.avatar&&source.avatar.isHuman)
            { Animator animator=target.gameObject.AddComponent<Animator>(); animator.enabled=false; animator.avatar=source.avatar; animator.applyRootMotion=false; animator.fireEvents=false; }
            pose.CaptureAnchor(); return pose;
        }
        catch { pose.Dispose(); throw; }
    }
    static AnimationClip CopyClip(AnimationClip source){AnimationClip copy=UnityEngine.Object.Instantiate(source);copy.hideFlags=HideFlags.DontSave;copy.events=Array.Empty<AnimationEvent>();return copy;}
    internal void CaptureAnchor(){position=root.localPosition;rotation=root.localRotation;scale=root.localScale;}
    internal void Sample(float delta,float speed,bool animate)
    {
        if(failed||!root||!idle)return;
        try
        {
            // The moving clip is used only when animating, the speed is above 0.15 and a moving
            // clip exists.
            AnimationClip clip=animate&&speed>.15f&&move?move:idle;
            // Each step is clamped to between 0 and 0.1, so a 0.5 s frame advances only 0.1.
            // Repeat wraps the clock into the clip, so a clock of 2.3 on a 1 s clip samples 0.3.
            // When not animating, time 0 is sampled.
            if(animate)clock+=Mathf.Clamp(delta,0,.1f);
            clip.SampleAnimation(root.gameObject,Mathf.Repeat(animate?clock:0,clip.length));
            root.localPosition=position;root.localRotation=rotation;root.localScale=scale;
        }
        catch(Exception exception){failed=true;Plugin.Instance?.LogWarning("Costume animation unavailable; keeping its static model: "+exception.Message);}
    }
    /// <summary>
    /// Destroys only the clip copies; the Animator added in Create stays on the root.
    /// </summary>
    public void Dispose(){if(idle)UnityEngine.Object.Destroy(idle);if(move)UnityEngine.Object.Destroy(move);idle=move=null;}
}
