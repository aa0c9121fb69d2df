namespace VariantWeaver;

public sealed partial class Plugin
{
    /// <summary>
    /// Why a player teleport request was not accepted, sent as packet.number with teleportDecision; the server words
    /// 1 and 2 as gameplay states and anything else as a refusal.
    /// </summary>
    public enum TeleportConsentFailure { Declined = 0, InvalidRecipient = 1, Expired = 2 }
}
