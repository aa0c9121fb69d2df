using System;
namespace VariantWeaver;

/// <summary>
/// One player's view of a custom event lobby or round, sent by the server as customEventView.
/// </summary>
[Serializable] public sealed class CustomEventView
{
    public string eventId = "", name = "", state = "", result = "", startHint = "";
    public double seconds;
    public bool joined, spectator, canStart, canJoin;
    public int players, maximumPlayers;
}
