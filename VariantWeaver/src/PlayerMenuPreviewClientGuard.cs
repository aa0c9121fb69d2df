using VariantWeaver.Core;
namespace VariantWeaver;

/// <summary>
/// While an admin previews the player menu, only what the server would still take is sent: beginning and ending the
/// preview, infrastructure replies and read-only page requests. Anything else is refused here with the read-only notice.
/// </summary>
internal static class PlayerMenuPreviewClientGuard
{
    /// <summary>True when the request was refused and must not be sent.</summary>
    internal static bool Block(Plugin plugin, Packet packet)
    {
        var ui = plugin ? plugin.UI : null;
        if (ui == null || packet == null || !ui.PlayerMenuPreviewActive && !ui.PlayerMenuPreviewPending) return false;
        if (packet.op == "playerMenuPreviewBegin" || packet.op == "playerMenuPreviewEnd"
            || PlayerMenuPreviewRules.RealInfrastructure(packet.op, packet.token) || PlayerMenuPreviewRules.MenuRead(packet.op, packet.a)) return false;
        ui.RefusePlayerMenuPreviewAction();
        return true;
    }
}
