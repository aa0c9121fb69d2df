/*
 * Turns raw refusal and status strings into player-facing text. On the server, overrides come from
 * MessageSettings. On a client, ApplySnapshot must run first to fill the remote table and the
 * per-message overrides. Denial sorts a reason into one of the Definitions keys by keyword, and
 * Text or ConfiguredRefusal fills that key's template, falling back to ActionMessagePresentation
 * wording while the template is still the standard one. Prepare rewrites qualifying packet text
 * once and marks the packet so that later calls leave it alone.
 */
using System.Collections.Generic;
using System.Linq;
using VariantWeaver.Core;

namespace VariantWeaver
{
    internal static class ActionMessages
    {
        /// <summary>
        /// Shared by both validators: text longer than 4096 characters is rejected.
        /// </summary>
        internal const int MaximumTextLength = 4096;
        /// <summary>
        /// Key is looked up by Text and ConfiguredRefusal, Default is the built-in wording, and
        /// Placeholders names the tokens the template may contain.
        /// </summary>
        internal sealed class ActionMessage { internal string Key, Label, Default; internal string[] Placeholders; internal ActionMessage(string key,string label,string value,params string[] placeholders){Key=key;Label=label;Default=value;Placeholders=placeholders;}}
        /// <summary>
        /// Every key Denial passes to ConfiguredRefusal must appear here, because ConfiguredRefusal
        /// uses First and throws when the key is missing.
        /// </summary>
        internal static readonly ActionMessage[] Definitions = {
            new ActionMessage("Combat","Combat travel","You're still in combat. Try travelling again in {seconds} seconds.","seconds"),
            new ActionMessage("Encumbered","Overweight","You're carrying too much to travel. Put some items away first."),
            new ActionMessage("Restricted items","Restricted items","You cannot travel with {item}. Store it first."),
            new ActionMessage("Travel unavailable","Travel unavailable","Travel isn't ready yet. Wait a moment and try again."),
            new ActionMessage("Cooldown","Cooldown","Wait for the current action to finish, then try again."),
            new ActionMessage("No access","Permission denied","You don't have permission for this. Ask an admin."),
            new ActionMessage("Other refusal","Other refusal","{reason}","reason","action")
        };
        /// <summary>
        /// Accepts text that isn't blank, has at most MaximumTextLength characters and contains no
        /// control characters such as newlines.
        /// </summary>
        internal static bool ValidTemplate(ActionMessage definition,string value){return !string.IsNullOrWhiteSpace(value)&&value.Length<=MaximumTextLength&&!value.Any(char.IsControl);}
        internal static bool ValidOverride(string value){return !string.IsNullOrWhiteSpace(value)&&value.Length<=MaximumTextLength&&!value.Any(char.IsControl);}
        internal static void ApplySnapshot(Dictionary<string,string> values)
        {
            // A null snapshot becomes an empty table, so the lookups in Text never see null.
            remote=values??new Dictionary<string,string>();
            // Only prefixed entries become per-message overrides, with the prefix removed, so
            // "$text:Foo" overrides "Foo"; the other entries stay in remote for Text to look up by
            // definition key.
            remoteOverrides=new ActionMessageOverrides(remote.Where(value=>value.Key.StartsWith("$text:",System.StringComparison.Ordinal)).Select(value=>new KeyValuePair<string,string>(value.Key.Substring("$text:".Length),value.Value)));
        }
        internal static void ResetClient(){ApplySnapshot(null);}
        internal static void Prepare(Packet packet)
        {
            // The textPresented flag makes a second call a no-op, so text is never presented
            // twice.
            if(packet==null||packet.textPresented||packet.authoredText||string.IsNullOrEmpty(packet.text))return;
            string op=packet.op??"";
            // Any op ending in "Status" qualifies; mediaDownloadState qualifies only when b isn't
            // "chunk".
            if(op!="status"&&op!="notice"&&!op.EndsWith("Status",System.StringComparison.Ordinal)&&op!="costumeClaimed"&&op!="spectateStopped"&&op!="lightPlacementResult"&&op!="sceneSetupCreated"&&op!="objectGroupCreated"&&op!="mediaUploadState"&&!(op=="mediaDownloadState"&&packet.b!="chunk"))return;
            packet.text=Present(packet.text,op);packet.textPresented=true;
        }
        private static string Custom(string message,string action="")
        {
            // Present treats an unchanged return as "no override", so both sources must hand the
            // message back untouched when nothing matches.
            if(Plugin.Instance&&Plugin.Instance.IsServer)return MessageSettings.Present(message,action);
            return remoteOverrides.Resolve(message,action);
        }
        internal static string Present(string message,string action="")
        {
            string configured=Custom(message,action);
            // An override whose text equals the message itself is indistinguishable from none and
            // falls through to the default wording.
            return configured!=message?configured:DefaultMessage(message);
        }
        private static string DefaultMessage(string message)
        {
            if(ActionMessagePresentation.IsUnexpectedTechnicalError(message))
            {
                Plugin plugin=Plugin.Instance;
                // The same error is logged again only after 5 units of Now have passed; a
                // different error logs at once. Repeats at 10 and 12 log once, and a repeat at 15
                // logs again.
                if(plugin&&(lastTechnicalError!=message||plugin.Now-lastTechnicalTime>=5d)){lastTechnicalError=message;lastTechnicalTime=plugin.Now;plugin.LogWarning("Action error: "+message);}
                // The replacement text goes through Custom itself, so it can be overridden like
                // any other message.
                return Custom("That action hit an unexpected error. Close this menu and open it again. If it keeps happening, ask an admin to check the game and server logs.");
            }
            return ActionMessagePresentation.Present(message);
        }
        private static string lastTechnicalError="";
        private static double lastTechnicalTime;
        internal static void Popup(Player player,MessageHud.MessageType type,string message){if(player)player.Message(type,Present(message));}
        internal static string Text(string key,string fallback,params (string Name,string Value)[] replacements)
        {
            // An unknown key uses the caller's fallback as its standard text.
            string standard=Definitions.FirstOrDefault(value=>value.Key==key)?.Default??fallback;
            string value=Plugin.Instance&&Plugin.Instance.IsServer
                ? MessageSettings.Export().TryGetValue(key,out string configured)?configured:standard
                : remote.TryGetValue(key,out string sent)&&!string.IsNullOrWhiteSpace(sent)?sent:standard;
            // A value that still matches the standard template is swapped for the definition's
            // default.
            if(ActionMessagePresentation.IsStandardTemplate(key,value))value=standard;
            // Matching is exact and case-sensitive. A null value inserts an empty string, and
            // tokens without a pair stay in the text.
            foreach((string Name,string Value)pair in replacements)value=value.Replace("{"+pair.Name+"}",pair.Value??"",System.StringComparison.Ordinal);
            return value;
        }
        internal static string Denial(string reason,string action="")
        {
            if(string.IsNullOrWhiteSpace(reason))reason="That didn't work. Wait a moment and try again.";
            string configured=Custom(reason,action);if(configured!=reason)return configured;
            string lower=reason.ToLowerInvariant();
            // The item test runs before the travel test, so a reason mentioning both an item and
            // travel lands in "Restricted items", not "Travel unavailable".
            if(reason.StartsWith("You cannot use WeaverEditor travel while carrying non-teleportable items. Store them first.",System.StringComparison.Ordinal)||lower.Contains("non-teleportable")||lower.Contains("nonteleportable")||lower.Contains("cannot be taken through")||(lower.Contains("item")&&(lower.Contains("teleport")||lower.Contains("travel")||lower.Contains("taken"))))
            {
                int itemStart=reason.IndexOf(" Item: ",System.StringComparison.Ordinal);
                // For "... Item: Iron ore" the item is "Iron ore"; everything after the marker is
                // taken.
                string item=itemStart>=0?reason.Substring(itemStart+" Item: ".Length):"a restricted item";
                return Text("Restricted items",reason,("item",item),("reason",reason),("action",action));
            }
            // "In combat for 3.2 seconds" yields "4" and fills the Combat template; with no
            // number, the configured refusal is used instead.
            if(lower.Contains("combat")){string seconds=ExtractSeconds(reason);if(seconds!="")return Text("Combat",reason,("seconds",seconds),("reason",reason),("action",action));return ConfiguredRefusal("Combat",reason,action);}
            if(lower.Contains("encumber")||lower.Contains("carrying too much")||lower.Contains("overweight"))return Text("Encumbered",reason,("reason",reason),("action",action));
            if(lower.Contains("cooldown")||lower.StartsWith("please wait",System.StringComparison.Ordinal)||lower.StartsWith("wait a moment",System.StringComparison.Ordinal))return ConfiguredRefusal("Cooldown",reason,action);
            if(lower.Contains("permission")||lower.StartsWith("no access",System.StringComparison.Ordinal)||lower.Contains("only an admin")||lower.Contains("only the owner"))return ConfiguredRefusal("No access",reason,action);
            if(lower.Contains("travel")||lower.Contains("warp")||lower.Contains("portal"))return ConfiguredRefusal("Travel unavailable",reason,action);
            return ConfiguredRefusal("Other refusal",reason,action);
        }
        private static string ConfiguredRefusal(string key,string reason,string action)
        {
            ActionMessage definition=Definitions.First(value=>value.Key==key);
            string message=Text(key,definition.Default);
            // While the template is unchanged, the reason itself is shown through DefaultMessage
            // rather than generic template text.
            if(ActionMessagePresentation.IsStandardTemplate(key,message))return DefaultMessage(reason);
            return message.Replace("{reason}",reason,System.StringComparison.Ordinal).Replace("{action}",action,System.StringComparison.Ordinal).Replace("{seconds}",ExtractSeconds(reason),System.StringComparison.Ordinal);
        }
        private static string ExtractSeconds(string value)
        {
            // The first token that parses as a number wins, after trailing periods and commas are
            // trimmed. "Try again in 2.5 seconds." gives "3", while "2.5s" doesn't parse. Parsing
            // uses the current culture.
            foreach(string token in value.Split(' ',System.StringSplitOptions.RemoveEmptyEntries))if(double.TryParse(token.TrimEnd('.',','),out double seconds))return System.Math.Ceiling(seconds).ToString("0");
            return "";
        }
        /// <summary>
        /// Holds the latest snapshot. Text reads it on clients, and ApplySnapshot replaces it.
        /// </summary>
        private static Dictionary<string,string> remote=new Dictionary<string,string>();
        private static ActionMessageOverrides remoteOverrides=new ActionMessageOverrides(System.Array.Empty<KeyValuePair<string,string>>());
    }
}
