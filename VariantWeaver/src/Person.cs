using System;
using VariantWeaver.Core;
namespace VariantWeaver{
/// <summary>
/// An online player as the server lists them: peer 0 is the local host, identity the platform id, position the character's place.
/// </summary>
[Serializable] public sealed class Person{public long peer;public string identity="";public string name="";public Vec position;}
}
