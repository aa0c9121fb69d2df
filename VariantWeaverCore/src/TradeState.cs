/*
 * Holds the serializable trade and economy state: wallets, two-party trade sessions, parcels,
 * transfers, admin adjustments and runs. It also holds the view and settings records, and converts
 * currency between text and long minor units. TradeMoney.Scale gives the factor for a number of
 * decimal places. Parse turns invariant decimal text into minor units within plus or minus
 * Maximum, and Format turns minor units back into text. The default of 2 decimal places appears in
 * the state, both views and the "1.00"-style setting amounts.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class TradeState
    {
        /// <summary>
        /// Any decimals value outside 0 to 4 makes TradeMoney.Scale throw when it is used.
        /// </summary>
        public int schema = 1; public string world = ""; public int decimals = 2; public double lastTax;
        public List<WalletAccount> accounts = new List<WalletAccount>();
        public List<TradeSession> sessions = new List<TradeSession>();
        public List<TradeParcel> parcels = new List<TradeParcel>();
        public List<TradeTransfer> transfers = new List<TradeTransfer>();
        public List<EconomyChange> adjustments = new List<EconomyChange>();
        public List<EconomyRun> economyRuns = new List<EconomyRun>();
    }
    [Serializable] public sealed class WalletAccount { public string owner = ""; public string name = ""; public long balanceMinor; public double lastPayday; }
    [Serializable] public sealed class TradeParty
    {
        /// <summary>
        /// walletMinor and the other long Minor fields hold amounts in the units TradeMoney.Parse
        /// returns, so 12.50 at 2 decimals is stored as 1250.
        /// </summary>
        public long character; public string identity = ""; public string name = ""; public bool accepted, confirmed; public long walletMinor;
        public List<TradeEscrowOffer> items = new List<TradeEscrowOffer>();
    }
    [Serializable] public sealed class TradeEscrowOffer { public string id = ""; public VendorItem item = new VendorItem(); }
    /// <summary>
    /// A new session starts at revision 1, in the "invited" state, with an empty reason.
    /// </summary>
    [Serializable] public sealed class TradeSession { public string id = ""; public long revision = 1; public string state = "invited", reason = ""; public double expires; public TradeParty first = new TradeParty(), second = new TradeParty(); }
    [Serializable] public sealed class TradeParcel
    {
        public string id = "", session = "", owner = "", label = "", transfer = "";
        public long character; public bool delivered, attempted; public List<VendorItem> items = new List<VendorItem>();
    }
    [Serializable] public sealed class TradeTransfer { public string session = "", parcel = ""; public long creditMinor; public VendorTransfer transfer = new VendorTransfer(); }
    [Serializable] public sealed class TradeView
    {
        public TradeSession session; public long balanceMinor, availableMinor; public bool economyEnabled, enabled, busy;
        public int parcelPage, parcelCount, decimals = 2;
        public string self = "", label = "Coins";
        public List<TradeNearbyPlayer> nearby = new List<TradeNearbyPlayer>(); public List<TradeParcel> parcels = new List<TradeParcel>();
    }
    [Serializable] public sealed class TradeNearbyPlayer { public long peer; public string identity = "", name = ""; }
    [Serializable] public sealed class EconomyView
    {
        public bool enabled, payday, tax, admin; public long balanceMinor, availableMinor, itemUnitsMinor;
        public int accountPage, accountCount, decimals = 2;
        public string accountSearch = "", label = "Coins", itemPrefab = "";
        public EconomySettings settings; public List<WalletAccount> accounts = new List<WalletAccount>();
    }
    [Serializable] public sealed class EconomyChange { public string id = "", owner = "", admin = ""; public long amount; }
    [Serializable] public sealed class EconomyRun { public string id = "", admin = "", operation = "", fingerprint = ""; }
    [Serializable] public sealed class EconomySettings
    {
        public bool enabled = false, payday = false, tax = false;
        /// <summary>
        /// Amounts are stored as text in the invariant decimal-point form that TradeMoney.Parse
        /// accepts, such as "10.00".
        /// </summary>
        public string label = "Coins", itemPrefab = "", itemValue = "1.00", paydayAmount = "10.00", taxPercent = "1.00";
        /// <summary>
        /// Intervals are in minutes: 60 for payday and 1440, one day, for tax by default.
        /// </summary>
        public int paydayMinutes = 60, taxMinutes = 1440;
    }
    public static class TradeMoney
    {
        /// <summary>
        /// Nine trillion minor units, the bound for any parsed amount of either sign.
        /// </summary>
        public const long Maximum = 9000000000000;
        public static long Scale(int decimals)
        {
            // The check rejects negative counts and keeps the scale at most 10000.
            if (decimals < 0 || decimals > 4) throw new InvalidOperationException("Choose between 0 and 4 currency decimal places.");
            // Example: 2 decimals give a scale of 100, and 4 decimals give 10000.
            long scale = 1; for (int i = 0; i < decimals; i++) scale *= 10;
            return scale;
        }
        public static long Parse(string text, int decimals)
        {
            decimal value;
            // Only a leading sign and a decimal point are allowed, in invariant culture. Thousands
            // separators, exponents, surrounding whitespace and null text all fail here.
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException("Enter a currency amount using a decimal point.");
            long scale = Scale(decimals);
            // The limit is checked in major units first, so multiplying by the scale cannot
            // overflow decimal.
            if (value > (decimal)Maximum / scale || value < (decimal)-Maximum / scale) throw new InvalidOperationException("The currency amount exceeds the balance limit.");
            decimal minor = value * scale;
            // Rejects digits finer than the scale: "1.234" at 2 decimals gives 123.4 and throws,
            // while "12.50" gives 1250.
            if (minor != decimal.Truncate(minor) || minor > (decimal)Maximum || minor < (decimal)-Maximum) throw new InvalidOperationException("The currency amount exceeds the precision or balance limit.");
            return (long)minor;
        }
        /// <summary>
        /// Example: 1250 at 2 decimals formats as "12.50", and -5 formats as "-0.05".
        /// </summary>
        public static string Format(long minor, int decimals) { return ((decimal)minor / Scale(decimals)).ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture); }
    }
}
