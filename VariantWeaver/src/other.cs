/*
 * Hooks player, camera and character methods so that a local player who is both a native ghost and
 * natively flying moves with rigidbody collisions turned off. It also keeps the flight query
 * answering true while that mode or this mod's own flight is in effect. GhostMovement holds the
 * single tracked player, its rigidbody and the collision setting it had before, and the patches on
 * ghost mode, debug flight and LateUpdate enable, recheck or restore that state. Alongside this,
 * the code tests character ZDOs for encounter markers and moves graph exports from the old config
 * folder into the new one without overwriting files or following links. It also binds an optional
 * enchantment plugin's static API by reflection to list, validate, apply and read back
 * enchantments.
 */
namespace VariantWeaver;
using System;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// Returning false from a Harmony prefix skips the original, so CollideRay2 does not run while the
/// local player is under ghost movement; otherwise it runs as usual.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "CollideRay2")]
static class GhostCameraCollision {
    static bool Prefix() => !GhostMovement.Active(Player.m_localPlayer);
}

/// <summary>
/// Same pattern per character: the underworld check is skipped only for the character GhostMovement
/// is tracking.
/// </summary>
[HarmonyPatch(typeof(Character), "UnderWorldCheck")]
static class GhostUnderworldCheck {
    static bool Prefix(Character __instance) => !GhostMovement.Active(__instance);
}

static class GhostMovement {
    /// <summary>
    /// Only one player is tracked at a time; oldCollisions is the rigidbody's detectCollisions
    /// value captured on Enable and written back by Restore.
    /// </summary>
    private static Player player; private static Rigidbody body; private static bool oldCollisions;
    /// <summary>
    /// Unity's bool conversion makes a destroyed player count as absent, so a stale reference
    /// yields false.
    /// </summary>
    public static bool Active(Character character) => player && ReferenceEquals(character, player);
    public static void Enable(Player target) {
        // Re-enabling the same player does nothing, which keeps oldCollisions from being
        // overwritten with the already disabled value.
        if (ReferenceEquals(player, target) || !AdminPrivacyClient.NativeGhost(target) || !AdminFlight.NativeFlying(target)) return;
        // Any previously tracked player gets its collisions restored before the new one is taken
        // over.
        Restore();
        // Without a rigidbody nothing is tracked, and the state stays cleared by Restore.
        var rigidbody = target.GetComponent<Rigidbody>(); if (!rigidbody) return;
        player = target; body = rigidbody; oldCollisions = body.detectCollisions; body.detectCollisions = false;
    }
    /// <summary>
    /// The fields are cleared before restoring, so Active is false from here on; a destroyed
    /// rigidbody just skips the write.
    /// </summary>
    public static void Restore() { var old = body; player = null; body = null; if (old) old.detectCollisions = oldCollisions; }
    /// <summary>
    /// Runs every LateUpdate for every player but acts only on the tracked one.
    /// </summary>
    public static void Update(Player target) {
        if (!Active(target)) return;
        // Release the special motion control when the local player is no longer
        // a live, flying native ghost.
        if (!ReferenceEquals(target, Player.m_localPlayer) || !AdminPrivacyClient.NativeGhost(target) || !AdminFlight.NativeFlying(target) || target.IsDead()) {
            Restore(); return;
        }
        // Reasserts the disabled state each frame in case other code switched collisions back on.
        if (body) body.detectCollisions = false;
    }
    /// <summary>
    /// Called after debug flight toggles: turning flight off releases a tracked player, while
    /// turning it on for the local native ghost starts tracking through Enable.
    /// </summary>
    public static void FlightChanged(Player target) {
        if (Active(target) && !AdminFlight.NativeFlying(target)) Restore();
        else if (ReferenceEquals(target, Player.m_localPlayer) && AdminFlight.NativeFlying(target) && AdminPrivacyClient.NativeGhost(target)) Enable(target);
    }
}

[HarmonyPatch(typeof(Player), "SetGhostMode")]
[HarmonyPriority(Priority.Last)]
static class GhostMovementExit {
    /// <summary>
    /// Leaving ghost mode releases the tracked player; entering ghost mode never starts tracking
    /// here, since that only happens through FlightChanged.
    /// </summary>
    static void Postfix(Player __instance) { if (GhostMovement.Active(__instance) && !AdminPrivacyClient.NativeGhost(__instance)) GhostMovement.Restore(); }
}
[HarmonyPatch(typeof(Player), "ToggleDebugFly")]
[HarmonyPriority(Priority.Last)]
static class GhostFlightExit {
    static void Postfix(Player __instance) => GhostMovement.FlightChanged(__instance);
}
[HarmonyPatch(typeof(Player), "LateUpdate")]
[HarmonyPriority(Priority.Last)]
static class GhostMovementUpdate {
    static void Postfix(Player __instance) => GhostMovement.Update(__instance);
}

/// <summary>
/// Last priority and ordering after the named Harmony ID place this postfix late among other
/// patches on these methods.
/// </summary>
[HarmonyAfter("server_devcommands")]
[HarmonyPatch]
[HarmonyPriority(Priority.Last)]
static class GhostFlightMode {
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        // Both names test the same native mode, so one postfix covers them.
        yield return AccessTools.Method(typeof(Player), "InDebugFlyMode");
        yield return AccessTools.Method(typeof(Player), "IsDebugFlying");
    }
    /// <summary>
    /// A Harmony pass-through postfix: the returned bool replaces the original result. It can only
    /// turn false into true, and it does so only for the local player when native flight is on and
    /// either this mod owns the flight or ghost movement is active with native ghost mode. Every
    /// other case returns the original result unchanged.
    /// </summary>
    static bool Postfix(bool result, Player __instance) {
        var local = ReferenceEquals(__instance, Player.m_localPlayer) && (ClientActions.OwnsFlight(__instance) || (GhostMovement.Active(__instance) && AdminPrivacyClient.NativeGhost(__instance)));
        return (local && AdminFlight.NativeFlying(__instance)) || result;
    }
}

static class EventEnemyExceptions {
    /// <summary>
    /// True when the character's network ZDO carries a non-empty vw_encounter or vw_spawner string
    /// or the listed boolean flag; a null character, a missing ZNetView or a missing ZDO gives
    /// false.
    /// </summary>
    internal static bool AuthoredEncounter(Character character) {
        var z=character?character.GetComponent<ZNetView>()?.GetZDO():null;
        return z!=null&&(z.GetString("vw_encounter","")!=""||z.GetString("vw_spawner","")!=""||z.GetBool("Quatevik.OdinHatesLitter.Judgment",false));
    }
}

static class ExportStorage {
    /// <summary>
    /// For a config path C this yields C/WeaverEditor/exports, and Prepare moves entries from
    /// C/VariantWeaver/exports into it.
    /// </summary>
    public static string DirectoryPath(string configPath) =>
        Path.Combine(configPath, "WeaverEditor", "exports");

    // Preserve every older graph exactly once without overwriting user copies.
    public static void Prepare(string configPath, Action<string> warn) {
        var legacy = Path.GetFullPath(Path.Combine(configPath, "VariantWeaver", "exports"));
        var current = Path.GetFullPath(DirectoryPath(configPath));
        try {
            var parent = Path.GetDirectoryName(legacy);
            // Checked before anything is created or moved, so a linked legacy parent aborts the
            // whole migration through the catch below.
            if (Directory.Exists(parent) && IsLink(parent)) throw new IOException("The old export parent folder is a link.");
            EnsureDirectory(Path.GetDirectoryName(current));
            EnsureDirectory(current);
            if (Directory.Exists(legacy)) MoveDirectoryContents(legacy, current, warn);
        } catch (Exception e) when (FileError(e)) {
            if (warn != null) warn("Could not finish moving graph exports. Your old files were kept; WeaverEditor will retry next start. " + e.Message);
        }
    }

    /// <summary>
    /// Recursively merges source into destination, then removes source only if it is empty, so
    /// entries that failed or were skipped stay in place for the next start.
    /// </summary>
    private static void MoveDirectoryContents(string source, string destination, Action<string> warn) {
        if (IsLink(source)) {
            if (warn != null) warn("Graph exports contain a linked folder. It was left in place: " + source);
            return;
        }
        EnsureDirectory(destination);
        foreach (var item in Directory.GetFileSystemEntries(source)) {
            try {
                // Linked entries are neither followed nor moved.
                if (IsLink(item)) { if (warn != null) warn("A linked export was left in place: " + item); continue; }
                var target = Path.Combine(destination, Path.GetFileName(item));
                // A subfolder merges into an existing real folder of the same name. Only a file or
                // a linked folder at that name forces a renamed target, e.g. "graphs" becomes
                // "graphs (from VariantWeaver)" and then "graphs (from VariantWeaver 2)".
                if (Directory.Exists(item)) {
                    for (var n = 0; File.Exists(target) || (Directory.Exists(target) && IsLink(target)); )
                        target = Path.Combine(destination, ConflictName(Path.GetFileName(item), ++n, false));
                    MoveDirectoryContents(item, target, warn);
                } else MoveFile(item, target);
            } catch (Exception e) when (FileError(e)) {
                if (warn != null) warn("Could not move export '" + Path.GetFileName(item) + "'. The original was kept; WeaverEditor will retry next start. " + e.Message);
            }
        }
        if (Directory.GetFileSystemEntries(source).Length == 0) Directory.Delete(source);
    }
    /// <summary>
    /// If an identical real file already sits at the name, the source is deleted instead of moved;
    /// otherwise the first free conflict name is used, so no existing file is overwritten.
    /// </summary>
    private static void MoveFile(string source, string destination) {
        var directory = Path.GetDirectoryName(destination);
        var name = Path.GetFileName(destination);
        for (int n = 0; File.Exists(destination) || Directory.Exists(destination);) {
            if (File.Exists(destination) && !IsLink(destination) && SameContents(source, destination)) {
                File.Delete(source); return;
            }
            destination = Path.Combine(directory, ConflictName(name, ++n, true));
        }
        File.Move(source, destination);
    }
    /// <summary>
    /// Example: "graph.json" with number 1 gives "graph (from VariantWeaver).json", and with 2 it
    /// gives "graph (from VariantWeaver 2).json". Folders keep their whole name as the stem and get
    /// no extension.
    /// </summary>
    private static string ConflictName(string name, int number, bool file) {
        var extension = file ? Path.GetExtension(name) : "";
        var stem = file ? Path.GetFileNameWithoutExtension(name) : name;
        return stem + " (from VariantWeaver" + (number == 1 ? "" : " " + number) + ")" + extension;
    }
    /// <summary>
    /// Compares byte for byte after a length check. For each chunk read from the first file, the
    /// inner loop keeps reading the second until the same count is filled, because one Read may
    /// return fewer bytes. The final check confirms the second file has no bytes left.
    /// </summary>
    private static bool SameContents(string first, string second) {
        const int chunk = 8192;
        using (var left = File.OpenRead(first))
        using (var right = File.OpenRead(second)) {
            if (left.Length != right.Length) return false;
            var a = new byte[chunk]; var b = new byte[chunk]; int read;
            while ((read = left.Read(a, 0, a.Length)) > 0) {
                int got = 0;
                while (got < read) {
                    var n = right.Read(b, got, read - got);
                    if (n == 0) return false;
                    got += n;
                }
                for (int i = 0; i < read; i++) if (a[i] != b[i]) return false;
            }
            return right.ReadByte() == -1;
        }
    }
    // Do not follow an accidental link in this mod's data folder.
    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    /// <summary>
    /// Refuses an existing linked folder so that writes never land behind a link; CreateDirectory
    /// does nothing for a folder that already exists.
    /// </summary>
    private static void EnsureDirectory(string path) {
        if (Directory.Exists(path) && IsLink(path)) throw new IOException("The destination export folder is a link.");
        Directory.CreateDirectory(path);
    }
    private static bool FileError(Exception error) =>
        error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException;
}

// Epic Loot stays an optional, strongly validated integration. EffectValue remains
// the native serialized float while the UI speaks each mod's effect.name exactly.
static class EpicLootAdminBridge {
    /// <summary>
    /// Plugin ID looked up in the BepInEx chainloader.
    /// </summary>
    private const string PluginId = "examplemodder.mods.epicloot";
    /// <summary>
    /// detected marks that detection has run, whether or not it succeeded; available becomes true
    /// only after every endpoint is bound and the version check passes.
    /// </summary>
    private static bool detected, available;
    private static string reason = "Epic Loot is not installed. Quality controls still work.", version = "";
    private static int rarityCount;
    /// <summary>
    /// Fixed tier names indexed by rarity. They cap rarityCount, serve as keys into ValuesPerRarity
    /// and act as display fallbacks.
    /// </summary>
    private static readonly string[] RarityKeys = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
    private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
    /// <summary>
    /// Parsed effect definitions keyed by effect ID, each paired with the realtime second after
    /// which it is fetched again.
    /// </summary>
    private static readonly Dictionary<string, (double at, JObject value)> definitions = new Dictionary<string, (double, JObject)>();
    private static readonly Dictionary<int, string> rarityNames = new Dictionary<int, string>();
    /// <summary>
    /// Both properties trigger lazy detection on first use.
    /// </summary>
    internal static bool Available { get { Detect(); return available; } }
    internal static string Status { get { Detect(); return available ? "Epic Loot " + version : reason; } }
    /// <summary>
    /// Resets all cached state and runs detection again.
    /// </summary>
    internal static void Rescan() {
        detected = available = false; methods.Clear(); definitions.Clear(); rarityNames.Clear();
        rarityCount = 0; version = ""; reason = "Epic Loot is not installed. Quality controls still work.";
        Detect();
    }
    /// <summary>
    /// Runs at most once until Rescan, because detected is set first. A missing or unloaded plugin
    /// leaves the default reason. Any failure while binding or calling clears the bound methods and
    /// records the reason, leaving available false.
    /// </summary>
    private static void Detect() {
        if (detected) return;
        detected = true;
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out var info) || !info.Instance) return;
        try {
            var api = info.Instance.GetType().Assembly.GetType("EpicLoot.API");
            if (api == null) throw new InvalidOperationException("This Epic Loot build has no supported integration API.");
            Bind(api, "GetApiVersion", typeof(int));
            Bind(api, "GetPluginVersion", typeof(string));
            Bind(api, "CanBeMagicItem", typeof(bool), typeof(ItemDrop.ItemData));
            Bind(api, "GetRarityCount", typeof(int));
            Bind(api, "GetRarityDisplayNameByIndex", typeof(string), typeof(int));
            Bind(api, "GetMagicItemEffectDefinition", typeof(string), typeof(string));
            Bind(api, "GetAvailableEffectTypes", typeof(List<string>), typeof(ItemDrop.ItemData), typeof(string), typeof(int));
            Bind(api, "ApplyMagicItemJson", typeof(bool), typeof(ItemDrop.ItemData), typeof(string));
            Bind(api, "GetMagicItemJson", typeof(string), typeof(ItemDrop.ItemData));
            // Only API version 1 is accepted.
            if (Call<int>("GetApiVersion") != 1) throw new InvalidOperationException("This Epic Loot API version is not supported yet.");
            version = Call<string>("GetPluginVersion") ?? info.Metadata.Version.ToString();
            // Clamped to 0..6, so a plugin reporting 8 tiers exposes 6 and a negative count
            // exposes none.
            rarityCount = Math.Max(0, Math.Min(RarityKeys.Length, Call<int>("GetRarityCount")));
            available = true;
        } catch (Exception e) { methods.Clear(); reason = e.GetBaseException().Message + " Enchantment controls are unavailable."; }
    }
    /// <summary>
    /// Binds a public static method by its exact parameter types and requires the exact return
    /// type; any mismatch aborts detection.
    /// </summary>
    private static void Bind(Type api, string name, Type result, params Type[] parameters) {
        var method = api.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, parameters, null);
        if (method == null || method.ReturnType != result) throw new InvalidOperationException("Epic Loot is missing the supported " + name + " endpoint.");
        methods.Add(name, method);
    }
    /// <summary>
    /// Reflection invoke, so exceptions thrown by the plugin arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static T Call<T>(string name, params object[] arguments) => (T)methods[name].Invoke(null, arguments);
    internal static int RarityCount => Available ? rarityCount : 0;
    /// <summary>
    /// Display keys are fetched once per index and then localized on each call. A blank result, or
    /// one still starting with "$", falls back to the fixed key, e.g. "Epic" for index 2.
    /// </summary>
    internal static string RarityName(int rarity) {
        if (!Available || rarity < 0 || rarity >= RarityCount) return "Plain item";
        if (!rarityNames.TryGetValue(rarity, out var key)) { key = Call<string>("GetRarityDisplayNameByIndex", rarity); rarityNames[rarity] = key; }
        var value = Localization.instance != null ? Localization.instance.Localize(key) : key;
        return string.IsNullOrWhiteSpace(value) || value.StartsWith("$", StringComparison.Ordinal) ? RarityKeys[rarity] : value;
    }
    internal static bool Eligible(ItemDrop.ItemData item) => Available && item != null && Call<bool>("CanBeMagicItem", item);
    /// <summary>
    /// Asks which effect types the item allows given the specification's current effects. It then
    /// deduplicates the IDs, drops those without a usable definition for the tier and sorts by
    /// display name ignoring case.
    /// </summary>
    internal static List<EffectOption> Options(ItemDrop.ItemData item, AdminItemSpecification specification) {
        if (!Eligible(item) || specification == null || specification.rarity < 0 || specification.rarity >= RarityCount) return new List<EffectOption>();
        var json = MagicJson(specification);
        return (Call<List<string>>("GetAvailableEffectTypes", item, json, specification.rarity) ?? new List<string>())
            .Distinct(StringComparer.Ordinal).Select(id => Definition(id, specification.rarity)).Where(option => option != null)
            .OrderBy(option => option.name, StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// Definitions are cached for two seconds of realtime, and refresh forces a new fetch. Blank
    /// text or text over 64 KB is rejected.
    /// </summary>
    internal static EffectOption Definition(string id, int rarity, bool refresh = false) {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || rarity < 0 || rarity >= RarityKeys.Length) return null;
        var now = Time.realtimeSinceStartupAsDouble;
        if (refresh || !definitions.TryGetValue(id, out var cached) || cached.at < now) {
            var text = Call<string>("GetMagicItemEffectDefinition", id);
            if (string.IsNullOrWhiteSpace(text) || text.Length > 64 * 1024) return null;
            cached = (now + 2.0, JObject.Parse(text));
            // Shared configs can continually add IDs. Drop an entire generation
            // rather than turning this short refresh cache into an unbounded map.
            if (definitions.Count > 4096) definitions.Clear();
            definitions[id] = cached;
        }
        var values = cached.value["ValuesPerRarity"] as JObject;
        var range = values?[RarityKeys[rarity]] as JObject;
        // If the definition has per-tier ranges but none for this tier, the effect is not offered
        // at this tier. With no per-tier ranges at all, the defaults below give min 1, max 1 and
        // increment 0.
        if (range == null && values != null && values.Properties().Any(property => property.Value is JObject)) return null;
        float minimum = range?["MinValue"]?.Value<float>() ?? 1f;
        float maximum = range?["MaxValue"]?.Value<float>() ?? 1f;
        float increment = range?["Increment"]?.Value<float>() ?? 0f;
        if (!Finite(minimum) || !Finite(maximum) || !Finite(increment) || minimum > maximum || increment < 0f) return null;
        // The name comes from the localized key when one resolves; otherwise EffectName derives it
        // from the ID.
        var fallbackKey = "$mod_epicloot_me_" + id.ToLowerInvariant() + "_name";
        var localized = Localization.instance != null ? Localization.instance.Localize(fallbackKey) : fallbackKey;
        var name = EffectName(id, localized);
        var descriptionKey = cached.value["Description"]?.Value<string>() ?? "";
        var description = Localization.instance != null ? Localization.instance.Localize(descriptionKey) : descriptionKey;
        return new EffectOption { id = id, name = name, description = description, minimum = minimum, maximum = maximum, increment = increment };
    }
    /// <summary>
    /// Returns localized unless it is empty or merely echoes the key, with or without "$" and
    /// brackets. Otherwise the ID is split into words: "AddFireDamage" becomes "Add Fire Damage",
    /// "XPBoost" becomes "XP Boost" and "cold_resist" becomes "cold resist".
    /// </summary>
    internal static string EffectName(string id, string localized) {
        var fallback = "mod_epicloot_me_" + id.ToLowerInvariant() + "_name";
        var finished = localized?.Trim();
        if (!string.IsNullOrEmpty(finished) && finished != "$" + fallback && finished != fallback && finished != "[" + fallback + "]" && finished != "[$" + fallback + "]") return localized;
        var words = Regex.Replace(id, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        return Regex.Replace(words, "[_-]+", " ").Trim();
    }
    /// <summary>
    /// Throws with a readable message on the first problem. Each effect is re-read with a fresh
    /// definition and checked against its range and step. It is then requested again with only the
    /// other effects in place, so every effect must be allowed alongside all the rest.
    /// </summary>
    internal static void Validate(ItemDrop.ItemData item, AdminItemSpecification specification) {
        if (!Available) throw new InvalidOperationException(Status);
        if (!Eligible(item) || specification.rarity < 0 || specification.rarity >= RarityCount) throw new InvalidOperationException("This item or tier cannot be enchanted with Epic Loot.");
        foreach (var effect in specification.effects) {
            var definition = Definition(effect.id, specification.rarity, true) ?? throw new InvalidOperationException("Enchantment unavailable: " + effect.id);
            if (!Finite(effect.value) || effect.value < definition.minimum || effect.value > definition.maximum)
                throw new InvalidOperationException(definition.name + " requires a value from " + definition.minimum + " to " + definition.maximum + ".");
            if (definition.increment > 0f) {
                // Example: with minimum 1 and increment 0.5, a value of 2 gives 2 steps and
                // passes, while 2.25 gives 2.5 steps, is off by 0.5 and is rejected. The .001
                // tolerance absorbs float rounding.
                var steps = (effect.value - definition.minimum) / definition.increment;
                if (Math.Abs(steps - Math.Round(steps)) > .001) throw new InvalidOperationException("Use the configured value steps for " + definition.name + ".");
            }
            var without = new AdminItemSpecification { quality = specification.quality, rarity = specification.rarity,
                effects = specification.effects.Where(entry => !ReferenceEquals(entry, effect)).ToList() };
            var available = Call<List<string>>("GetAvailableEffectTypes", item, MagicJson(without), specification.rarity);
            if (available == null || !available.Contains(effect.id)) throw new InvalidOperationException(definition.name + " is not eligible for this item and effect combination.");
        }
    }
    /// <summary>
    /// Validates first, then writes the JSON to the item, reads the item's JSON back and compares
    /// it with the request.
    /// </summary>
    internal static void Apply(ItemDrop.ItemData item, AdminItemSpecification specification) {
        Validate(item, specification);
        var json = MagicJson(specification);
        if (!Call<bool>("ApplyMagicItemJson", item, json)) throw new InvalidOperationException("Epic Loot could not restore those enchantments.");
        var result = Call<string>("GetMagicItemJson", item);
        var root = string.IsNullOrWhiteSpace(result) ? null : JObject.Parse(result);
        var effects = root?["Effects"] as JArray;
        // Confirm the native data read back exactly: same count, ID, rarity, and value.
        if (root == null || root["Rarity"]?.Value<int>() != specification.rarity || effects == null || effects.Count != specification.effects.Count) throw new InvalidOperationException("Epic Loot did not save the requested enchantments.");
        foreach (var effect in specification.effects) {
            // SingleOrDefault throws InvalidOperationException if the saved data holds the same ID
            // twice, so duplicates also fail the apply. Values are compared with exact float
            // equality.
            var saved = effects.OfType<JObject>().SingleOrDefault(entry => entry["EffectType"]?.Value<string>() == effect.id);
            if (saved == null || saved["EffectValue"]?.Value<float>() != effect.value) throw new InvalidOperationException("Epic Loot did not preserve the requested enchantment values.");
        }
    }
    /// <summary>
    /// Returns null when the plugin is unavailable.
    /// </summary>
    internal static string ReadMagicJson(ItemDrop.ItemData item) => Available ? Call<string>("GetMagicItemJson", item) : null;
    /// <summary>
    /// Fixed record shape handed to the plugin: the specification supplies only the rarity and the
    /// effect IDs and values, and every other field is constant.
    /// </summary>
    private static string MagicJson(AdminItemSpecification specification) =>
        Transport.Json(new { Version = 3, Rarity = specification.rarity, Effects = specification.effects.Select(effect => new { Version = 1, EffectType = effect.id, EffectValue = effect.value }).ToArray(), Proc = -1, FixedEffectIndexes = Array.Empty<int>(), ValueOverrideIndexes = Array.Empty<int>(), HasOverrideProcChance = false, OverrideProcChance = 0, Extras = Array.Empty<object>() }, false);
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal sealed class EffectOption { internal string id, name, description; internal float minimum, maximum, increment; }
}
