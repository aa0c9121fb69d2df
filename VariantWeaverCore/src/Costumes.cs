/*
 * These are the saved shapes of costumes, costume rewards, one-use claims and unlocks, together
 * with CostumeRules. CostumeRules validates tokens and costume definitions and scores animation
 * clip names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace VariantWeaver.Core{
[Serializable] public sealed class CostumeDefinition{public string prefab="";public string name="";public float scale=1;public float yaw;public Vec offset;public bool animate=true;public bool controlCreature;public bool hideBar;public CostumeDefinition Copy()=>(CostumeDefinition)MemberwiseClone();}
/// <summary>
/// CostumeReward.Copy replaces the memberwise copy's costume with its own copy, so editing either
/// reward's costume leaves the other unchanged.
/// </summary>
[Serializable] public sealed class CostumeReward{public string id=Id.New();public string name="Costume";public CostumeDefinition costume=new CostumeDefinition();public string controls="Appearance";public double durationHours=-1;public double accessExpires;public CostumeReward Copy(){var copy=(CostumeReward)MemberwiseClone();copy.costume=costume?.Copy();return copy;}}
[Serializable] public sealed class CostumeClaim{public string token="";public string player="";public string reward="";public double issued;public bool used;}
[Serializable] public sealed class CostumeUnlock{public string player="";public string reward="";public double unlocked;public double expires;public bool expiryInitialized;}
public static class CostumeRules{
 public static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
 /// <summary>A costume or claim token is 32 hex digits, as Id.New makes them.</summary>
 public static bool Token(string value)=>value!=null&&value.Length==32&&Guid.TryParseExact(value,"N",out _);
 /// <summary>Empty when the costume can be worn; otherwise the reason it can't.</summary>
 public static string Check(CostumeDefinition value){
  // Check returns the first failing rule's message. The prefab must be non-blank, at most 128
  // characters, and free of control characters and angle brackets.
  if(value==null||string.IsNullOrWhiteSpace(value.prefab)||value.prefab.Length>128||value.prefab.Any(character=>char.IsControl(character)||character=='<'||character=='>'))return "Choose a model.";
  if(!Finite(value.scale)||value.scale<.1f||value.scale>5)return "Size is 0.1 to 5 times the model's own.";
  // Each offset axis is checked on its own, so (5, 5, 5) passes even though its length is about
  // 8.7 metres.
  if(!Finite(value.yaw)||value.yaw<-360||value.yaw>360||!value.offset.Finite||Math.Abs(value.offset.x)>5||Math.Abs(value.offset.y)>5||Math.Abs(value.offset.z)>5)return "Facing is -360 to 360 degrees and the offset at most 5 metres.";
  return "";}
 /// <summary>How well an animation clip's name fits standing still or moving; zero or less is never chosen.</summary>
 public static int ClipScore(string name,bool moving){string n=(name??"").ToLowerInvariant();if(new[]{"attack","death","die","hit","stagger","sleep","emote"}.Any(n.Contains))return 0;
  // The name is lowercased and excluded words win first. "Run_Attack" scores 0 because it contains
  // "attack". When moving, "WalkFast" scores 2. When standing, "Idle" scores 3 and "Walk" scores
  // 0.
  return moving?(n.Contains("run")?3:n.Contains("walk")?2:n.Contains("move")||n.Contains("fly")?1:0):(n.Contains("idle")?3:n.Contains("stand")?2:0);}
}
}
