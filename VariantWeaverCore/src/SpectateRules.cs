/*
 * Validates spectate targets against a world and tells whether two target records describe the
 * same player.
 */
namespace VariantWeaver.Core;

using System;

[Serializable]
public sealed class SpectateTarget
{
    public string session = "", world = "", account = "", name = "";
    public long peer, character, zdoUser;
    public uint zdoId;
    public Vec position;
    public double expires;
}

public static class SpectateRules
{
    public const int MaximumSessions = 16;
    public const double UpdateSeconds = .5, LeaseSeconds = 20;

    /// <summary>
    /// The session must be a 32-hex-digit Guid, and the name may be empty but not null. Peer is not
    /// checked, while character, zdoUser and zdoId must be non-zero and expires must be positive
    /// and finite.
    /// </summary>
    public static bool ValidTarget(SpectateTarget target, string world) =>
        target != null && Guid.TryParseExact(target.session, "N", out _) && !string.IsNullOrEmpty(world) && target.world == world &&
        !string.IsNullOrWhiteSpace(target.account) && target.account.Length <= 200 && target.name != null && target.name.Length <= 100 &&
        target.character != 0 && target.zdoUser != 0 && target.zdoId != 0 && target.position.Finite &&
        !double.IsNaN(target.expires) && !double.IsInfinity(target.expires) && target.expires > 0;

    /// <summary>
    /// Only identity fields are compared, so a later record with a new position, name or expiry
    /// still counts as the same player.
    /// </summary>
    public static bool SamePlayer(SpectateTarget first, SpectateTarget next) => first != null && next != null &&
        first.session == next.session && first.world == next.world && first.account == next.account &&
        first.peer == next.peer && first.character == next.character && first.zdoUser == next.zdoUser && first.zdoId == next.zdoId;
}
