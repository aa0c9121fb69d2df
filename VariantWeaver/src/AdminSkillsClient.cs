/*
 * Serves an admin's remote skill tools on the local player's client through two packet operations.
 * A "skillAdminCapture" request is answered with a snapshot of every registered skill and the
 * player's saved level and experience. A "skillAdminEffect" request carries a JSON
 * AdminSkillAction, which is checked against the world, character, expiry and the values the admin
 * last saw before Apply writes the new level. Results are cached per request id in a shared
 * receipts map, so a resent request gets the first reply and Reset clears that map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using VariantWeaver.Core;

namespace VariantWeaver;

internal static class AdminSkillsClient
{
    /// <summary>
    /// Keyed by packet id. It holds at most 4096 entries between calls to Reset, and only effect
    /// requests are recorded.
    /// </summary>
    static readonly Dictionary<string, Receipt> receipts = [];
    /// <summary>
    /// Resolved once through reflection. If the method is not found this is null, and Apply then
    /// refuses every edit.
    /// </summary>
    static readonly MethodInfo getSkill = AccessTools.Method(typeof(Skills), "GetSkill", [typeof(Skills.SkillType)]);

    /// <summary>
    /// Stores the result packet by reference, so the map holds the same object that is filled in
    /// and sent, whether the edit succeeded or failed.
    /// </summary>
    sealed class Receipt
    {
        internal string payload; internal Packet result;
    }

    /// <summary>
    /// Returns false only for operations it does not handle. Both handled operations always send
    /// exactly one reply packet, even when validation throws.
    /// </summary>
    internal static bool Receive(Plugin plugin, Packet packet)
    {
        if (packet.op == "skillAdminCapture")
        {
            Packet reply = new() { op = "skillAdminSnapshot", id = packet.id, token = packet.token };
            try
            {
                ValidateEnvelope(packet, false);
                reply.json = Transport.Json(Capture(ReadyPlayer(), packet.id));
                reply.flag = true;
            }
            catch (Exception e) { reply.text = e.GetBaseException().Message; }
            plugin.Net.Request(reply);
            return true;
        }
        if (packet.op != "skillAdminEffect") return false;
        Packet result = new() { op = "skillAdminResult", id = packet.id, token = packet.token };
        try
        {
            ValidateEnvelope(packet, true);
            // The token is included in the digest, so resending the same id with a different token
            // or different JSON fails instead of replaying.
            string payload = VendorInventory.Digest(packet.json + ":" + packet.token);
            if (receipts.TryGetValue(packet.id, out Receipt saved))
            {
                if (saved.payload != payload) throw new InvalidOperationException("The admin skill action changed.");
                plugin.Net.Request(saved.result);
                return true;
            }
            // The cap is checked only for new ids, so resends of already recorded ids still work
            // when the map is full.
            if (receipts.Count >= 4096) throw new InvalidOperationException("Reconnect before accepting more skill changes.");
            var action = Transport.Parse<AdminSkillAction>(packet.json) ?? throw new InvalidOperationException("The skill action is missing.");
            Player player = ReadyPlayer();
            // The NaN and infinity checks are needed because a NaN expiry would fail the less-than
            // comparison and be accepted.
            if (action.id != packet.id || action.world != World() || action.character != player.GetPlayerID() ||
                double.IsNaN(action.expires) || double.IsInfinity(action.expires) || action.expires < plugin.Now)
                throw new InvalidOperationException("This skill action expired or belongs to another character.");
            // Recorded before Apply runs, so a failed apply is not retried under the same id. A
            // resend gets the stored failure text instead.
            receipts.Add(packet.id, new Receipt { payload = payload, result = result });
            result.value = Apply(player.GetSkills(), action);
            // Reads the accumulator back after the write, giving 0 for a normal edit or
            // restoreExperience for an undo.
            var updated = player.GetSkills().GetSkillList().FirstOrDefault(item => (int)item.m_info.m_skill == action.skill);
            result.json = Transport.Json(new AdminSkillMutationReceipt {
                beforeExperience = action.previousExperience,
                afterExperience = updated?.m_accumulator ?? 0});
            result.flag = true;
            result.text = SkillName((Skills.SkillType)action.skill) + " is now level " + result.value.ToString("0.##", CultureInfo.InvariantCulture) + ".";
            ActionMessages.Popup(player, MessageHud.MessageType.Center, "Admin " + action.adminName + ": " + result.text);
        }
        catch (Exception e) { result.text = e.GetBaseException().Message; }
        plugin.Net.Request(result);
        return true;
    }

    /// <summary>
    /// Lists every registered skill, including ones the player has never trained, which report
    /// level, progress and experience of 0. When the saved list has duplicate entries for a skill,
    /// the first one is used.
    /// </summary>
    internal static AdminSkillsSnapshot Capture(Player player, string id)
    {
        Skills skills = player.GetSkills();
        if (!skills) throw new InvalidOperationException("The player's skills are not ready.");
        var result = new AdminSkillsSnapshot {
            id = id, character = player.GetPlayerID(),
            totalCapEnabled = skills.m_useSkillCap, totalCap = skills.m_totalSkillCap };
        var saved = skills.GetSkillList().Where(item => item?.m_info != null)
            .GroupBy(item => item.m_info.m_skill).ToDictionary(group => group.Key, group => group.First());
        foreach (Skills.SkillDef definition in Registered(skills))
        {
            saved.TryGetValue(definition.m_skill, out Skills.Skill save);
            // Any single bad saved level aborts the whole snapshot rather than skipping that
            // entry.
            if (!SkillLevelRules.ValidLevel(save?.m_level ?? 0))
                throw new InvalidOperationException("A registered skill has an invalid saved level.");
            result.entries.Add(new AdminSkillEntry {
                skill = (int)definition.m_skill, name = SkillName(definition.m_skill),
                custom = !Enum.IsDefined(typeof(Skills.SkillType), definition.m_skill),
                definition = DefinitionFingerprint(definition),
                level = save?.m_level ?? 0, progress = save?.GetLevelPercentage() ?? 0, experience = save?.m_accumulator ?? 0 });
        }
        result.entries = result.entries.OrderBy(entry => entry.name, StringComparer.OrdinalIgnoreCase).ToList();
        return result;
    }

    /// <summary>
    /// Applies an optimistic check: the current level and experience must still equal what the
    /// admin saw, and the definition fingerprint must match. Only then is the target resolved,
    /// checked against the total cap and written. Returns the level actually stored.
    /// </summary>
    internal static float Apply(Skills skills, AdminSkillAction action)
    {
        if (!skills || action == null || getSkill == null)
            throw new InvalidOperationException("This game's skill editing API is unavailable.");
        Skills.SkillDef definition = Registered(skills).FirstOrDefault(item => (int)item.m_skill == action.skill);
        if (definition == null || DefinitionFingerprint(definition) != action.definition)
            throw new InvalidOperationException("That skill is no longer registered. Refresh the skills list.");
        Skills.Skill current = skills.GetSkillList().FirstOrDefault(item => item?.m_info?.m_skill == definition.m_skill);
        float before = current?.m_level ?? 0;
        SkillLevelRules.RequireUnchanged(action.previousLevel, before);
        SkillLevelRules.RequireExperienceUnchanged(action.previousExperience, current?.m_accumulator ?? 0);
        if (action.undo && (before != action.previousLevel || !SkillLevelRules.ValidExperience(action.restoreExperience)))
            throw new InvalidOperationException("This skill changed after the admin edit. It cannot be safely undone.");
        float target = (float)SkillLevelRules.Resolve(before, action.operation, action.amount);
        SkillLevelRules.CheckCap(before, target, skills.GetTotalSkill(), skills.m_useSkillCap, skills.m_totalSkillCap);
        // When nothing would change, it returns without calling GetSkill, so the save is not
        // touched. Undo requests always go on to write.
        if (target == before && (current?.m_accumulator ?? 0) == 0 && !action.undo) return target;
        var save = (Skills.Skill)getSkill.Invoke(skills, [definition.m_skill]);
        if (save?.m_info?.m_skill != definition.m_skill || save.m_info == null)
            throw new InvalidOperationException("The skill's registered data could not be found.");
        save.m_level = target;
        // A normal edit always clears progress toward the next level, while an undo restores the
        // experience recorded with the action.
        save.m_accumulator = action.undo ? action.restoreExperience : 0;
        return save.m_level;
    }

    /// <summary>
    /// Merges the base definitions, those attached to saved skills, and integration definitions,
    /// dropping nulls, None and skill number 999. The first definition for each skill wins, so
    /// m_skills takes precedence. More than 512 definitions throws.
    /// </summary>
    internal static IEnumerable<Skills.SkillDef> Registered(Skills skills)
    {
        var list = (skills.m_skills ?? [])
            .Concat(skills.GetSkillList().Where(item => item?.m_info != null).Select(item => item.m_info))
            .Concat(RegisteredSkillIntegrations.Definitions())
            .Where(item => item != null && item.m_skill != Skills.SkillType.None && (int)item.m_skill != 999)
            .GroupBy(item => item.m_skill).Select(group => group.First()).ToArray();
        if (list.Length > 512) throw new InvalidOperationException("There are too many registered skills to inspect safely.");
        return list;
    }

    /// <summary>
    /// Covers number, description and increase step, with step written in "R" round-trip form so
    /// any float difference changes the digest. Apply compares this against action.definition.
    /// </summary>
    internal static string DefinitionFingerprint(Skills.SkillDef definition)
        => VendorInventory.Digest(((int)definition.m_skill).ToString(CultureInfo.InvariantCulture) + ":" +
            definition.m_description + ":" + definition.m_increseStep.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// For example, Swords looks up "$skill_swords". If the lookup comes back unchanged, bracketed
    /// or still starting with "$", it falls back to "Swords", or "Custom skill 1234" for a number
    /// outside the enum. The result is cut to 256 characters.
    /// </summary>
    internal static string SkillName(Skills.SkillType skill)
    {
        string key = "$skill_" + skill.ToString().ToLowerInvariant();
        string value = Localization.instance?.Localize(key) ?? key;
        if (value == key || value.Contains("[skill_") || value.StartsWith("$", StringComparison.Ordinal))
            value = Enum.IsDefined(typeof(Skills.SkillType), skill)
                ? skill.ToString()
                : "Custom skill " + ((int)skill).ToString(CultureInfo.InvariantCulture);
        return value.Length <= 256 ? value : value[..256];
    }

    static Player ReadyPlayer()
    {
        Player player = Player.m_localPlayer;
        // A player id of 0 counts as not ready, as does a dead or missing player.
        if (!player || player.IsDead() || player.GetPlayerID() == 0)
            throw new InvalidOperationException("The player's character is not ready. Try again when they are alive.");
        return player;
    }

    static void ValidateEnvelope(Packet packet, bool payload)
    {
        // Both id and token must be 32 hex digits with no hyphens, the GUID "N" format. JSON is
        // required only for effect requests and may be up to 8192 characters.
        if (!Guid.TryParseExact(packet.id, "N", out _) || !Guid.TryParseExact(packet.token, "N", out _) || payload && (packet.json == null || packet.json.Length > 8192))
            throw new InvalidOperationException("Invalid admin skill request.");
    }

    /// <summary>
    /// With no ZNet instance this returns an empty string, so only an action with an empty world
    /// would match.
    /// </summary>
    static string World() => ZNet.instance ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// After this runs, previously seen ids are accepted as new actions again.
    /// </summary>
    internal static void Reset()
    {
        receipts.Clear();
        RegisteredSkillIntegrations.Reset();
    }
}

/// <summary>
/// Capture fills id, character, cap settings and entries. The undo fields keep their defaults here.
/// </summary>
[Serializable]
public sealed class AdminSkillsSnapshot
{
    public string id = "";
    public long character;
    public bool totalCapEnabled;
    public float totalCap;
    public string undoId = "";
    public string undoDescription = "";
    public double undoExpires;
    public List<AdminSkillEntry> entries = [];
}

/// <summary>
/// custom is true when the skill number is not a defined SkillType. definition holds the
/// fingerprint that an edit must send back.
/// </summary>
[Serializable]
public sealed class AdminSkillEntry
{
    public int skill;
    public string name = "";
    public bool custom;
    public string definition = "";
    public float level;
    public float progress;
    public float experience;
}

/// <summary>
/// previousLevel and previousExperience are the values the admin saw. Apply rejects the action if
/// either no longer matches.
/// </summary>
[Serializable]
internal sealed class AdminSkillAction
{
    public string id = "";
    public long character;
    public string world = "";
    public double expires;
    public int skill;
    public string definition = "";
    public string operation = "";
    public double amount;
    public float previousLevel;
    public float previousExperience;
    public bool undo;
    public float restoreExperience;
    public string undoId = "";
    public string adminName = "";
}

/// <summary>
/// Sent as the JSON body of a successful result, pairing the experience the admin saw with the
/// experience after the write.
/// </summary>
[Serializable]
internal sealed class AdminSkillMutationReceipt
{
    public float beforeExperience;
    public float afterExperience;
}
