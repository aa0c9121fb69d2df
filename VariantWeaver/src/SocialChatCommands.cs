using HarmonyLib;

namespace VariantWeaver
{
    /// <summary>
    /// Chat lines that name a community or travel command (/home, /sethome, /delhome, /clan, /checkpoint, /ranks, /trade, /wallet,
    /// /warp, /return, /tp) go to AdminUI.HandleSocialCommand instead of the chat.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "InputText")]
    static class SocialChatCommands
    {
        static bool Prefix(Chat __instance)
        {
            if (Plugin.Instance?.UI == null || __instance.m_input == null || !Plugin.Instance.UI.HandleSocialCommand(__instance.m_input.text.Trim())) return true;
            __instance.m_input.text = "";
            return false;
        }
    }
}
