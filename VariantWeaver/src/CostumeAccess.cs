using System;
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;
namespace VariantWeaver;

/// <summary>
/// How long a player may wear a claimed costume reward. Hours are real hours and offline time counts; an expiry of 0
/// means unlimited. A reward's own durationHours wins over the server's default hours unless it is negative.
/// </summary>
internal static class CostumeAccess
{
    internal const double MaximumHours = 8760;

    /// <summary>Negative (the server default), 0 (unlimited) or up to 8760 hours; never NaN or infinite.</summary>
    internal static bool ValidDuration(double hours) => !double.IsNaN(hours) && !double.IsInfinity(hours) && hours <= MaximumHours;

    internal static double Hours(CostumeReward reward, double defaultHours) =>
        reward != null && reward.durationHours >= 0 ? reward.durationHours : Math.Max(0, defaultHours);

    static double Expiry(double hours, double now) => hours <= 0 ? 0 : now + hours * 3600;

    internal static bool Active(CostumeUnlock unlock, double now) => unlock != null && (unlock.expires <= 0 || now < unlock.expires);

    internal static CostumeUnlock Grant(string player, CostumeReward reward, double defaultHours, double now) => new CostumeUnlock
    {
        player = player, reward = reward.id, unlocked = now, expires = Expiry(Hours(reward, defaultHours), now), expiryInitialized = true
    };

    /// <summary>
    /// An unlock saved before access could expire gets its reward's duration once, counted from now so nobody loses a
    /// costume the moment the server updates. Returns whether the unlock changed.
    /// </summary>
    internal static bool Migrate(CostumeUnlock unlock, CostumeReward reward, double defaultHours, double now)
    {
        if (unlock == null || unlock.expiryInitialized) return false;
        unlock.expires = Expiry(Hours(reward, defaultHours), now);
        unlock.expiryInitialized = true;
        return true;
    }
}

/// <summary>
/// Checks for saved costume rewards and their one-use claims.
/// </summary>
internal static class CostumeRewardRules
{
    /// <summary>Empty when the reward can be saved; otherwise the reason it can't.</summary>
    internal static string Check(CostumeReward reward)
    {
        if (reward == null || !CostumeRules.Token(reward.id) || string.IsNullOrWhiteSpace(reward.name) || reward.name.Length > 80 || reward.name.Any(char.IsControl)
            || reward.controls != "Appearance" && reward.controls != "Creature" || reward.costume == null)
            return "Invalid costume reward.";
        if (!CostumeAccess.ValidDuration(reward.durationHours)) return "Choose a valid costume access duration.";
        return CostumeRules.Check(reward.costume);
    }

    /// <summary>
    /// A claim works once, for the player it was issued to, with its exact token, while its reward still exists.
    /// </summary>
    internal static bool CanClaim(CostumeClaim claim, string player, string token, IEnumerable<CostumeReward> rewards) =>
        claim != null && !claim.used && CostumeRules.Token(token) && claim.token == token && !string.IsNullOrEmpty(player) && claim.player == player
        && rewards != null && rewards.Any(reward => reward != null && reward.id == claim.reward);

    /// <summary>
    /// The look a player reward stores or a player wears: a copy, so later edits of the admin's draft or of the saved
    /// reward never change it.
    /// </summary>
    internal static CostumeDefinition PlayerDefinition(CostumeDefinition definition) => definition?.Copy();
}
