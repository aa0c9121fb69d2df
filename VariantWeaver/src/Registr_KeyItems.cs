/*
 * Gathers skill definitions from other loaded BepInEx plugins whose assembly contains a
 * SkillManager.Skill class. It reads that class's private static skills dictionary and each
 * entry's skillDef field by reflection. Field lookups are cached per assembly, and a failure warns
 * only once per assembly until Reset clears both sets.
 */
using System.Collections;using System.Collections.Generic;using System.Linq;using static Skills;
using System.Reflection;using BepInEx;using BepInEx.Bootstrap;
namespace VariantWeaver{static class RegisteredSkillIntegrations{
sealed class SkillManagerReader{public FieldInfo registry,definition;}
/// <summary>
/// A null reader is cached too, so assemblies without the class are not searched again.
/// </summary>
static readonly Dictionary<Assembly,SkillManagerReader>readers=new Dictionary<Assembly,SkillManagerReader>();
static readonly HashSet<Assembly>warned=new HashSet<Assembly>();
/// <summary>
/// Only plugins with a live Instance are scanned, and their assemblies are deduplicated because one
/// assembly can host several plugins. A dictionary with more than 512 entries is skipped. An entry
/// counts only when its key is a SkillType that matches the definition's m_skill. Errors are caught
/// per assembly, so one bad plugin does not stop the rest.
/// </summary>
internal static List<SkillDef> Definitions(){var definitions=new List<SkillDef>();foreach(var assembly in Chainloader.PluginInfos.Values.Where(info=>info.Instance).Select(info=>info.Instance.GetType().Assembly).Distinct())try{SkillManagerReader reader;if(!readers.TryGetValue(assembly,out reader)){reader=FindReader(assembly);readers[assembly]=reader;}if(reader==null||!(reader.registry.GetValue(null)is IDictionary skills)||skills.Count>512)continue;foreach(DictionaryEntry entry in skills)if(entry.Key is SkillType type&&entry.Value!=null&&reader.definition.GetValue(entry.Value)is SkillDef definition&&definition.m_skill==type)definitions.Add(definition);}catch(System.Exception error){if(warned.Add(assembly))Plugin.Instance?.LogWarning("Optional skill list unavailable in "+assembly.GetName().Name+": "+error.GetBaseException().Message);}return definitions;}
/// <summary>
/// Returns null unless the static field holds an IDictionary and the instance field's type is
/// exactly SkillDef.
/// </summary>
static SkillManagerReader FindReader(Assembly assembly){var type=assembly.GetType("SkillManager.Skill",false);if(type==null)return null;var registry=type.GetField("skills",BindingFlags.Static|BindingFlags.NonPublic);var definition=type.GetField("skillDef",BindingFlags.Instance|BindingFlags.NonPublic);return registry==null||!typeof(IDictionary).IsAssignableFrom(registry.FieldType)||definition?.FieldType!=typeof(SkillDef)?null:new SkillManagerReader{registry=registry,definition=definition};}
internal static void Reset(){readers.Clear();warned.Clear();}}
}
