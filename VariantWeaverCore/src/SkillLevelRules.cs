/*
 * Pure checks for viewing and changing player skill levels. They cover permission tests, level
 * resolution clamped to 0–100, a total-cap check, and guards that compare values read at
 * inspection with current ones. Failures throw InvalidOperationException with messages meant for
 * the user.
 */
namespace VariantWeaver.Core;

using System;

public static class SkillLevelRules
{
    public const double MaximumLevel = 100.0;
    public const int MaximumSkills = 512;

    public static bool CanInspect(bool admin, bool canView, bool allowInspect) =>
        admin && canView && allowInspect;
    public static bool CanEdit(bool admin, bool canView, bool canModerate, bool allowInspect) =>
        CanInspect(admin, canView, allowInspect) && canModerate;
    public static bool ValidLevel(double level) =>
        !double.IsNaN(level) && !double.IsInfinity(level) && level >= 0 && level <= MaximumLevel;
    /// <summary>
    /// Both inputs must be valid levels before the operation runs. The result is then clamped, so
    /// 95 add 10 gives 100 and 10 subtract 20 gives 0.
    /// </summary>
    public static double Resolve(double current, string operation, double amount)
    {
        if (!ValidLevel(current) || !ValidLevel(amount))
            throw new InvalidOperationException("Enter a skill level or amount between 0 and 100.");
        double value = operation switch
        {
            "set" => amount,
            "add" => current + amount,
            "subtract" => current - amount,
            _ => throw new InvalidOperationException("Choose Set, Add or Remove skill levels.")
        };
        return Math.Max(0, Math.Min(MaximumLevel, value));
    }
    public static void CheckCap(double current, double result, double total, bool capped, double cap)
    {
        // Decreases and uncapped players need no check.
        if (!capped || result <= current) return;
        if (double.IsNaN(total) || double.IsInfinity(total) || total < 0 || double.IsNaN(cap) || double.IsInfinity(cap) || cap < 0)
            throw new InvalidOperationException("The player's total skill cap could not be checked.");
        // Swaps the skill's old contribution for the new one. Total 500, current 40 and result 60
        // give 520. The 0.0001 tolerance lets a cap of exactly 520 pass.
        double updated = total - current + result;
        if (updated > cap + 0.0001)
            throw new InvalidOperationException("That change would exceed the player's total skill cap.");
    }
    public static void RequireUnchanged(double previous, double current)
    {
        if (!ValidLevel(previous) || !ValidLevel(current) || Math.Abs(previous - current) > 0.0001)
            throw new InvalidOperationException("This skill changed since inspection. Refresh before editing it.");
    }

    public static bool ValidExperience(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= 1000000000;
    /// <summary>
    /// Unlike levels, experience must match exactly, with no tolerance.
    /// </summary>
    public static void RequireExperienceUnchanged(double previous, double current)
    {
        if (!ValidExperience(previous) || !ValidExperience(current) || previous != current)
            throw new InvalidOperationException("This skill gained experience since inspection. Refresh before editing it.");
    }
}
