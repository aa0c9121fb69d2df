/*
 * Computes a gain that moves in a straight line to a target clamped to 0..1 over a time span,
 * alongside a record of a track's owner, priority and timing.
 */
using System; using System.Collections.Generic;
namespace VariantWeaver.Core;
public sealed class AudioEnvelope{float from,target;double started,duration;
 /// <summary>
 /// With from 0, target 1 and duration 2, calling at started+0.5 gives 0.25; a zero duration
 /// returns target at once.
 /// </summary>
 public float Gain(double now)=>duration<=0?target:(float)(from+(target-from)*Math.Max(0,Math.Min(1,(now-started)/duration)));
 public bool Complete(double now)=>duration<=0||now>=started+duration;
 public void Reset(float gain=0f){from=target=Math.Max(0,Math.Min(1,gain));started=duration=0;}
 /// <summary>
 /// Starting from Gain(now) lets an unfinished fade continue from its current level without a jump.
 /// </summary>
 public void FadeTo(float gain,double seconds,double now){from=Gain(now);target=Math.Max(0,Math.Min(1,gain));started=now;duration=Math.Max(0,seconds);}
}
public sealed class AudioFocusEntry{public string owner,parent="";public AudioTrack track;public int priority;public double expires,pendingUntil;public bool started;internal long order;}
