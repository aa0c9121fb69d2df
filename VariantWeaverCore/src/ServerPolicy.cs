/*
 * Holds server-wide switches and limits, and maps a requested operation and action to a refusal
 * message. BlockedRequest returns an empty string when nothing blocks the request; otherwise it
 * returns the first matching message. AllowsCapability gates only the admin powers capability.
 */
namespace VariantWeaver.Core;

using System;

[Serializable]
public sealed class ServerPolicy
{
    public bool PublicTravel = true, BlockTravelWithRestrictedItems = true, PublicKits = true, NpcTalk = true, AllowPreview = true, AllowAdminPowers = true, AllowDevcommands = true, AdminDebugBypass = true, AllowInspect = true, AllowHistoryCleanup = true, AllowDraftAutosave = true;
    public string BlockedTravelItems = "", AllowedTravelItems = "";
    public float CompanionTravelRange = 10;
    public int CompanionTravelLimit = 8;
    public int GiantFootstepVolume = 50;
    public int MaxKitEntries = 60, MaxKitAmount = 1000, HistoryLimit = 100;
    public int TravelRulesRevision;
    public bool HideSummonedItemWarning;
    public bool BlockTravelWhenEncumbered;
    public bool TravelWithCompanions;
    public bool AdminBuildBypass;
    public bool AdminMysticalBuildBypass;

    /// <summary>
    /// Any capability string other than "admin.powers" is allowed whatever the settings.
    /// </summary>
    public bool AllowsCapability(string capability) => capability != "admin.powers" ||
        AllowAdminPowers;

    public string BlockedRequest(string operation, string action = "")
    {
        if (operation == "warp" && !PublicTravel) return "Public travel is disabled by the server.";
        if (operation == "kit" && !PublicKits) return "Public kits are disabled by the server.";
        if ((operation == "interact" || operation == "questContinue") && !NpcTalk) return "NPC conversations are disabled by the server.";
        if (operation == "previewState" && !AllowPreview) return "Graph previews are disabled by the server.";
        if (operation == "inspect" && !AllowInspect) return "Inspection is disabled by the server.";
        if (operation == "pruneHistory" && !AllowHistoryCleanup) return "History cleanup is disabled by the server.";
        // Only autosaves are gated; saveGraph with any other action passes.
        if (operation == "saveGraph" && action == "autosave" && !AllowDraftAutosave) return "Server draft autosave is disabled by the server.";
        // Debug and Devcommands are checked here first. With both switches off, those actions get
        // the devcommands message rather than the admin powers one.
        if (operation == "player" && (action == "Devcommands" || action == "Debug") && !AllowDevcommands) return "Debug and devcommands are disabled in WeaverEditor by the server.";
        if (operation == "player" && (action == "Duty" || action == "God" || action == "Fly" || action == "Ghost" || action == "Debug" || action == "Camera" || action == "Devcommands") && !AllowAdminPowers)
            return "Admin powers are disabled in WeaverEditor by the server.";
        return "";
    }
}
