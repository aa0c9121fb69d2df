using System;
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;
namespace VariantWeaver{
/// <summary>
/// A costume one player wears: the character it covers (characterOwner/characterObject make its ZDOID), the body that
/// stands for it (bodyObject 0 means none yet), and the token that ties the body's ZDO to this wearing.
/// </summary>
[Serializable] public sealed class CostumeState{
 public long peer;public long characterOwner;public uint characterObject;public long bodyOwner;public uint bodyObject;
 public string token="";public CostumeDefinition costume=new CostumeDefinition();public bool adminOnly;public string source="";
 public CostumeState Copy(){var copy=(CostumeState)MemberwiseClone();copy.costume=costume?.Copy();return copy;}
}
/// <summary>
/// Every costume worn in one world; session changes when the server restarts its costumes, revision grows with each change.
/// </summary>
[Serializable] public sealed class CostumeRoster{public string world="";public string session="";public long revision;public CostumeState[] states=Array.Empty<CostumeState>();}
/// <summary>
/// The client's copy of the last roster it accepted. A roster for another world, or an older revision of the same session,
/// is refused; a new session replaces the copy. The copy lapses when no roster renews it within Lifetime seconds.
/// </summary>
public sealed class CostumeReplica{
 public const double Lifetime=45;
 private string world="",session="";private long revision=-1;private double expires;private CostumeState[] states=Array.Empty<CostumeState>();
 public bool Receive(CostumeRoster roster,string currentWorld,double now){
  if(roster==null||roster.states==null||roster.states.Length>64||roster.states.Any(state=>state==null||state.costume==null)||roster.world!=currentWorld||string.IsNullOrEmpty(roster.session))return false;
  if(world==roster.world&&session==roster.session&&roster.revision<revision)return false;
  world=roster.world;session=roster.session;revision=roster.revision;expires=now+Lifetime;states=roster.states.Select(state=>state.Copy()).ToArray();return true;}
 public IReadOnlyList<CostumeState> Active(double now)=>now<expires?states:Array.Empty<CostumeState>();
 public void Clear(){world=session="";revision=-1;expires=0;states=Array.Empty<CostumeState>();}
}
}
