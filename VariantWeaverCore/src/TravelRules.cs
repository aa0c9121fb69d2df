/*
 * Decides from bit flags whether travel is blocked, and computes the time left to confirm within
 * the dispatch window. FromPolicy packs policy settings into flags. BlockReason combines the flags
 * with the player's current state to produce a message, and TravelTiming holds the timing
 * constants and the budget calculation.
 */
using System;

namespace VariantWeaver.Core
{
    public static class TravelRules
    {
        public const int Encumbered=1,NonTeleportableItems=2,All=3;
        public const string EncumberedMessage="You cannot use WeaverEditor travel while encumbered. Reduce your carried weight first.",
        ItemsMessage="You cannot use WeaverEditor travel while carrying non-teleportable items. Store them first.",
        UnavailableMessage="Your travel requirements could not be checked. Try again when your inventory is ready.";
        /// <summary>
        /// A null policy blocks nothing. The encumbered bit is set unless its setting is false.
        /// </summary>
        public static int FromPolicy(ServerPolicy policy){return policy==null?0:((policy.BlockTravelWhenEncumbered!=false?Encumbered:0)|(policy.BlockTravelWithRestrictedItems?NonTeleportableItems:0));}
        public static string BlockReason(int rules,bool encumbered,bool restrictedItems)
        {
            // Unknown bits give the unavailable message. Restricted items outrank encumbrance, and
            // an empty string means travel is allowed.
            if((rules&~All)!=0)return UnavailableMessage;
            if((rules&NonTeleportableItems)!=0&&restrictedItems)return ItemsMessage;
            return(rules&Encumbered)!=0&&encumbered?EncumberedMessage:"";
        }
    }
    public static class TravelTiming
    {
        public const double DispatchSeconds=120,ArrivalSeconds=60,ReceiptSeconds=60,FlightSeconds=240,ConfirmRetrySeconds=5;
        public const int CachedReceipts=128;
        public static double ConfirmBudget(double remaining,double roundTrip)
        {
            // Example: 30 s remaining with a 0.5 s round trip leaves 29.5. Non-finite input, a
            // negative round trip, or remaining time outside 0 to DispatchSeconds gives 0.
            if(double.IsNaN(remaining)||double.IsInfinity(remaining)||double.IsNaN(roundTrip)||double.IsInfinity(roundTrip)||remaining<=0||remaining>DispatchSeconds||roundTrip<0)return 0;
            return Math.Max(0,remaining-roundTrip);
        }
    }
}
