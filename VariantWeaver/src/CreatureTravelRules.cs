using System;
namespace VariantWeaver;

/// <summary>
/// Which tame companions go along on WeaverEditor travel, within the limits of the "Companion travel" settings.
/// </summary>
internal static class CreatureTravelRules
{
    internal const float MinimumRange = 1f, MaximumRange = 30f;
    internal const int MaximumLimit = 20;

    /// <summary>A setting outside 1 to 30 metres is brought back into it; zero, less or not a number means nothing travels.</summary>
    internal static float Range(float value) => float.IsNaN(value) || value <= 0f ? 0f : Math.Max(MinimumRange, Math.Min(MaximumRange, value));

    /// <summary>Zero or less means nothing travels; more than 20 is held at 20.</summary>
    internal static int Limit(int value) => value <= 0 ? 0 : Math.Min(MaximumLimit, value);

    /// <summary>
    /// A companion goes when travel with companions is on, it is tame, alive and owned here, it follows the traveller or
    /// carries them, it is no costume body, and it stands within range across the ground and within range above or below.
    /// </summary>
    internal static bool Eligible(bool enabled, bool tamed, bool alive, bool owner, bool follows, bool rides, bool costumeBody,
        float horizontalDistance, float verticalOffset, float range) =>
        enabled && tamed && alive && owner && (follows || rides) && !costumeBody && range > 0f
        && !float.IsNaN(horizontalDistance) && !float.IsNaN(verticalOffset)
        && horizontalDistance <= range && Math.Abs(verticalOffset) <= range;
}
