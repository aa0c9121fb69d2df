/*
 * Decides which BepInEx config entries are shared server settings and parses text into checked
 * values for them. An entry counts as shared only when its section name is in a fixed,
 * case-sensitive list. Find looks up a shared entry by section and key. ReadValue turns TOML text
 * into a typed value, or throws with a message for the user. Export serializes every shared entry
 * into section, key and value records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using Object = UnityEngine.Object;
using VariantWeaver.Core;

namespace VariantWeaver
{
    internal static class ServerConfigurationRules
    {
        /// <summary>
        /// Size cap in bytes, 256 KiB.
        /// </summary>
        internal const int MaximumBytes = 262144;
        /// <summary>
        /// Sections whose entries count as shared; ordinal comparison, so a section that differs
        /// only in letter case is not shared.
        /// </summary>
        private static readonly HashSet<string> sections = new(StringComparer.Ordinal)
        {
            "Action messages",
            "Community", "Economy", "Integrations", "Personal travel", "Player menu visibility", "Player trading", "Player vendors",
            "Server media", "Server performance", "Server presentation", "Server rules", "Server scenes", "Storage", "World images",
            "Prop hunt", "Custom events", "Costume rewards", "Build recovery"
        };

        internal static bool Shared(ConfigDefinition definition)
        {
            // A null definition is never shared.
            return definition != null && sections.Contains(definition.Section);
        }

        internal static ConfigEntryBase Find(ConfigFile config, string section, string key)
        {
            // Null or over-long names return null before any lookup; sections are capped at 80
            // characters and keys at 120.
            if (section == null || key == null || section.Length > 80 || key.Length > 120) return null;
            ConfigDefinition definition = new(section, key);
            // Entries outside shared sections return null even when they exist in the file.
            return Shared(definition) && TryGet(config, definition, out ConfigEntryBase entry) ? entry : null;
        }
        internal static bool TryGet(ConfigFile config, ConfigDefinition definition, out ConfigEntryBase entry)
        {
            // ConfigFile implements IDictionary keyed by ConfigDefinition, so the cast gives a
            // lookup that cannot throw for a missing key.
            return ((IDictionary<ConfigDefinition, ConfigEntryBase>)config).TryGetValue(definition, out entry);
        }

        internal static object ReadValue(ConfigEntryBase entry, string text)
        {
            // The raw text is capped at 131072 characters before parsing, whatever the setting.
            if (text == null || text.Length > 131072)
                throw new InvalidOperationException("That setting is too long.");
            object value = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
            // Only the "Other message overrides" key in "Action messages" may hold a string of up
            // to 131072 characters; any other string setting is limited to 4096.
            bool actionText = entry.Definition.Section == "Action messages" && entry.Definition.Key == "Other message overrides";
            int maximum = actionText ? 131072 : 4096;
            if (value is string stringValue && stringValue.Length > maximum)
                throw new InvalidOperationException("That setting is too long.");
            // NaN and infinities are refused for both float and double settings.
            if (value is float number && !CostumeRules.Finite(number) || value is double numeric && (double.IsNaN(numeric) || double.IsInfinity(numeric)))
                throw new InvalidOperationException("Use a finite number for this setting.");
            // Settings with no AcceptableValues accept any parsed value.
            if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
                throw new InvalidOperationException("That value is outside this setting's allowed range.");
            return value;
        }
        internal static List<ServerConfigurationValue> Export(ConfigFile config)
        {
            // Dictionary order decides the order of the list; each value is the entry's own
            // serialized text.
            return config.Where(pair => Shared(pair.Key)).Select(pair => new ServerConfigurationValue
            {
                section = pair.Key.Section, key = pair.Key.Key, value = pair.Value.GetSerializedValue()
            }).ToList();
        }
    }
}
