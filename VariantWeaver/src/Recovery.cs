/*
 * Shapes JSON for a recovery draft. The resolver leaves out Graph's published and revision
 * properties whenever this resolver is used, and the draft pairs a graph with a time, a world and
 * a baseline.
 */
using Newtonsoft.Json.Serialization;
namespace VariantWeaver{
sealed class RecoveryContractResolver:DefaultContractResolver{protected override System.Collections.Generic.IList<Newtonsoft.Json.Serialization.JsonProperty>CreateProperties(System.Type type,Newtonsoft.Json.MemberSerialization members){var properties=base.CreateProperties(type,members);if(type==typeof(VariantWeaver.Core.Graph))foreach(var item in properties)if(item.PropertyName=="published"||item.PropertyName=="revision")item.Ignored=true;return properties;}}
[System.Serializable]sealed class RecoveryDraft{public double time;public string world="",baseline="";public VariantWeaver.Core.Graph graph;}
}
