using System;
using VariantWeaver.Core;
namespace VariantWeaver{
/// <summary>
/// One request or reply between client and server; Transport sends it as JSON. op names the action, the other fields are its arguments.
/// The travel fields stay null when the sender is an older server, so the receiver falls back to its own rules.
/// </summary>
[Serializable] public sealed class Packet{
 public string op="",id="",json="",text="",a="",b="",token="";
 public int number;public long peer;public double value;public bool flag;public Vec position;
 public bool authoredText,textPresented;
 public ChestRewardPreview chestReward;public DialoguePortraitNpc dialoguePortraitNpc;
 public int travelRules,travelRulesRevision;public string allowedTravelItems,blockedTravelItems;public bool travelWithCompanions;public float companionTravelRange;public int companionTravelLimit;
}
}
