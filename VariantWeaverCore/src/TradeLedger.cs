/*
 * Tracks two-player trades, wallet balances, item-to-currency conversions, admin wallet
 * adjustments and economy runs over one persisted TradeState. The constructor builds dictionary
 * indexes from the state lists and then validates everything, and the mutating methods keep the
 * lists and indexes in step. Moving items is two-phase: a method records a pending VendorTransfer
 * keyed by a caller token and a content fingerprint, and Acknowledge later applies or undoes its
 * effect from the character receipt. A session goes from invited to open and then to settled or
 * cancelled. Each offer change bumps its revision and clears both confirmations, so callers must
 * pass the current revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VariantWeaver.Core;

public sealed class TradeLedger
{
    /// <summary>
    /// Caps the items in one party's offer, in one parcel, and in a receipt's removals or
    /// additions.
    /// </summary>
    public const int MaximumOffers = 12;
    public const int MaximumAccounts = 10_000;
    public const int MaximumSessions = 20_000;
    /// <summary>
    /// Also caps the parcel, adjustment and economy run lists, not just transfers.
    /// </summary>
    public const int MaximumTransfers = 100_000;

    private readonly Dictionary<string, TradeSession> sessionsById = new();
    /// <summary>
    /// An open session is stored here twice, once under each participant's identity. Settling or
    /// cancelling removes both keys, while sessionsById keeps the session.
    /// </summary>
    private readonly Dictionary<string, TradeSession> activeByOwner = new();
    private readonly Dictionary<string, TradeTransfer> transfersById = new();
    /// <summary>
    /// Holds only transfers still in the "pending" state. Acknowledge removes a transfer from its
    /// owner's list once it commits or fails.
    /// </summary>
    private readonly Dictionary<string, List<VendorTransfer>> pendingByOwner = new();
    /// <summary>
    /// Counts pending transfers per session id. Editable refuses edits while the count is above
    /// zero.
    /// </summary>
    private readonly Dictionary<string, int> pendingBySession = new();
    /// <summary>
    /// Parcels that have never had a delivery started. Deliver removes a parcel from this list even
    /// if that delivery later fails.
    /// </summary>
    private readonly Dictionary<string, List<TradeParcel>> unattemptedByOwner = new();
    /// <summary>
    /// Parcels not yet confirmed delivered, including those with a delivery in flight.
    /// </summary>
    private readonly Dictionary<string, List<TradeParcel>> undeliveredByOwner = new();
    private readonly Dictionary<string, WalletAccount> accountsByOwner = new();
    private readonly Dictionary<string, EconomyRun> economyRunsById = new();
    /// <summary>
    /// While false, the Find methods and Active scan the raw State lists instead of the
    /// dictionaries.
    /// </summary>
    private bool indexed;

    public TradeLedger(TradeState state)
    {
        State = state ?? throw new ArgumentNullException(nameof(state));
        // Checked before indexing because the loops below would throw on a null list.
        // ValidateState later repeats these checks together with the size limits.
        Require(State.accounts is not null && State.sessions is not null && State.parcels is not null &&
            State.transfers is not null && State.economyRuns is not null,
            "Invalid trade data. Keep the file and its backup.");
        foreach (TradeSession session in State.sessions)
        {
            // Dictionary.Add throws ArgumentException on a duplicate id here, before
            // ValidateState's own duplicate check can run. The same applies to accounts and
            // economy runs below.
            sessionsById.Add(session.id, session);
            // Only invited or open sessions reserve their players. Loading a state where one
            // player is in two such sessions is rejected.
            if (Open(session))
            {
                Require(!activeByOwner.ContainsKey(session.first.identity) &&
                    !activeByOwner.ContainsKey(session.second.identity),
                    "A player has more than one active trade.");
                activeByOwner.Add(session.first.identity, session);
                activeByOwner.Add(session.second.identity, session);
            }
        }
        foreach (TradeTransfer entry in State.transfers)
            IndexTransfer(entry);
        foreach (WalletAccount account in State.accounts)
            accountsByOwner.Add(account.owner, account);
        foreach (EconomyRun run in State.economyRuns)
            economyRunsById.Add(run.id, run);
        foreach (TradeParcel parcel in State.parcels.Where(parcel => !parcel.delivered))
            IndexUndelivered(parcel);
        // A parcel whose delivery was started goes into the undelivered index only, not the
        // unattempted one.
        foreach (TradeParcel parcel in State.parcels.Where(parcel => !parcel.delivered && !parcel.attempted))
            IndexParcel(parcel);
        // The flag is set before validation, so ValidateState's FindTransfer and Available calls
        // use the new indexes.
        indexed = true;
        ValidateState();
    }

    public TradeState State { get; }

    public TradeSession? FindSession(string id) => indexed
        ? sessionsById.TryGetValue(id, out TradeSession? session) ? session : null
        : State.sessions.FirstOrDefault(session => session.id == id);

    public TradeTransfer? FindTransfer(string id) => indexed
        ? transfersById.TryGetValue(id, out TradeTransfer? entry) ? entry : null
        : State.transfers.FirstOrDefault(entry => entry.transfer.id == id);

    /// <summary>
    /// Returns an array snapshot filtered to one character, so a caller's enumeration is unaffected
    /// when Acknowledge later removes entries.
    /// </summary>
    public IEnumerable<VendorTransfer> Pending(string owner, long character) =>
        pendingByOwner.TryGetValue(owner, out List<VendorTransfer>? transfers)
            ? transfers.Where(transfer => transfer.character == character).ToArray()
            : Enumerable.Empty<VendorTransfer>();

    public TradeSession? Active(string owner) => indexed
        ? activeByOwner.TryGetValue(owner, out TradeSession? session) ? session : null
        : State.sessions.FirstOrDefault(session => Open(session) && Includes(session, owner));

    public bool Busy(string session) => pendingBySession.TryGetValue(session, out int count) && count > 0;

    public int PendingCount(string owner) =>
        pendingByOwner.TryGetValue(owner, out List<VendorTransfer>? transfers) ? transfers.Count : 0;

    /// <summary>
    /// Distinct is needed because each open session sits in activeByOwner under both participants.
    /// </summary>
    public IEnumerable<TradeSession> OpenSessions => activeByOwner.Values.Distinct().ToArray();

    public IEnumerable<TradeParcel> Unattempted(string owner, long character) =>
        unattemptedByOwner.TryGetValue(owner, out List<TradeParcel>? parcels)
            ? parcels.Where(parcel => parcel.character == character).ToArray()
            : Enumerable.Empty<TradeParcel>();

    /// <summary>
    /// Returns the live index list rather than a snapshot, so it shrinks as delivery receipts are
    /// acknowledged.
    /// </summary>
    public IReadOnlyList<TradeParcel> Undelivered(string owner) =>
        undeliveredByOwner.TryGetValue(owner, out List<TradeParcel>? parcels) ? parcels : Array.Empty<TradeParcel>();

    /// <summary>
    /// Gets or creates the owner's account. A non-empty name overwrites the stored name, while an
    /// empty name leaves it as it is. Read-only callers such as Available can therefore create an
    /// account as a side effect.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public WalletAccount Account(string owner, string name = "")
    {
        Text(owner, 256, "player");
        Text(name, 128, "player name", true);
        accountsByOwner.TryGetValue(owner, out WalletAccount? account);
        if (account is not null)
        {
            if (name != "") account.name = name;
            return account;
        }
        Require(State.accounts.Count < MaximumAccounts, "The economy account archive is full.");
        account = new WalletAccount { owner = owner, name = name };
        State.accounts.Add(account);
        accountsByOwner.Add(owner, account);
        return account;
    }

    /// <summary>
    /// Spendable balance is the stored balance minus what the owner is offering in their open
    /// trade. For example, a balance of 1000 with 300 offered gives 700. Offered money stays in the
    /// balance until Confirm moves it.
    /// </summary>
    public long Available(string owner)
    {
        TradeSession? active = Active(owner);
        long reserved = active is null ? 0 : Party(active, owner).walletMinor;
        return Account(owner).balanceMinor - reserved;
    }

    /// <summary>
    /// Idempotent on id: replaying an id with the same identities and characters returns the stored
    /// session without rechecking expiry or busy players. Any other reuse of the id throws.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public TradeSession Invite(string id, TradeParty first, TradeParty second, double expires)
    {
        IdValue(id);
        ValidateParty(first);
        ValidateParty(second);
        // Both the identity and the character must differ, so a player cannot trade with another
        // of their own characters.
        Require(first.identity != second.identity && first.character != second.character,
            "Choose another player to trade with.");
        Require(Finite(expires) && expires > 0, "Invalid trade expiry.");
        TradeSession? existingSession = FindSession(id);
        if (existingSession is not null)
        {
            Require(existingSession.first.identity == first.identity &&
                existingSession.second.identity == second.identity &&
                existingSession.first.character == first.character &&
                existingSession.second.character == second.character,
                "That trade request was already used.");
            return existingSession;
        }
        Require(State.sessions.Count < MaximumSessions, "The trade archive is full.");
        Require(Active(first.identity) is null && Active(second.identity) is null,
            "One of these players is already trading.");
        // Copies only identity, name and character, so any items, wallet amount or flags on the
        // caller's parties are dropped. The inviter counts as accepted, and the invitee must call
        // Accept.
        first = CopyParty(first);
        second = CopyParty(second);
        first.accepted = true;
        second.accepted = false;
        TradeSession created = new() { id = id, first = first, second = second, expires = expires };
        State.sessions.Add(created);
        sessionsById.Add(id, created);
        activeByOwner.Add(first.identity, created);
        activeByOwner.Add(second.identity, created);
        // Ensures both players have wallet accounts and refreshes their stored names.
        Account(first.identity, first.name);
        Account(second.identity, second.name);
        return created;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Accept(string owner, string id, long revision)
    {
        TradeSession session = Current(owner, id, revision);
        Require(session.state == "invited" && owner == session.second.identity,
            "That trade invitation is no longer available.");
        session.second.accepted = true;
        session.state = "open";
        Touch(session);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void SetWallet(string owner, string id, long revision, long amount)
    {
        TradeSession session = Editable(owner, id, revision);
        // Blocked while a currency conversion for this owner is pending, because that can change
        // the balance.
        Require(!WalletBusy(owner), "A wallet item transfer is still finishing.");
        Require(amount is >= 0 and <= 9_000_000_000_000, "Choose a nonnegative payment amount.");
        TradeParty party = Party(session, owner);
        // The checked addition throws OverflowException instead of wrapping.
        Require(amount <= checked(Available(owner) + party.walletMinor), "Your available wallet balance is too low.");
        party.walletMinor = amount;
        Touch(session);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public VendorTransfer Deposit(string owner, string id, long revision, string token, VendorItem item)
    {
        VendorLedger.ValidateItem(item);
        // The fingerprint includes the revision and the item's grid position, so the same token
        // cannot be reused for another stack or another revision.
        string fingerprint = Digest("tradeDeposit", owner, id, revision.ToString(), ItemKey(item, true));
        VendorTransfer? existing = Existing(owner, token, fingerprint);
        if (existing is not null) return existing;
        TradeSession session = Editable(owner, id, revision);
        TradeParty party = Party(session, owner);
        Require(party.items.Count < MaximumOffers, "This trade has no free offer slots.");
        Require(!item.equipped && item.gridX >= 0 && item.gridY >= 0, "Choose an unequipped inventory stack.");
        // Reserving with the session id makes Busy true for this session, which blocks further
        // edits until the receipt arrives.
        VendorTransfer transfer = Reserve(owner, party.character, token, "tradeDeposit", id, fingerprint);
        transfer.removals.Add(VendorLedger.Copy(item));
        AddTransfer(new TradeTransfer { transfer = transfer, session = id });
        Touch(session);
        return transfer;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public VendorTransfer WithdrawOffer(string owner, string id, long revision, string offerId, string token)
    {
        string fingerprint = Digest("tradeDelivery", owner, id, revision.ToString(), offerId);
        VendorTransfer? existing = Existing(owner, token, fingerprint);
        if (existing is not null) return existing;
        TradeSession session = Editable(owner, id, revision);
        TradeParty party = Party(session, owner);
        TradeEscrowOffer offer = party.items.FirstOrDefault(candidate => candidate.id == offerId) ??
            throw new InvalidOperationException("Choose an item from your offer.");
        // The single-item list always yields a parcel, so the null-forgiving operator holds here.
        TradeParcel parcel = Parcel(session, party, new[] { offer.item }, "Withdrawn offer")!;
        party.items.Remove(offer);
        Touch(session);
        return Deliver(owner, parcel.id, token, fingerprint);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public bool Confirm(string owner, string id, long revision)
    {
        TradeSession session = Editable(owner, id, revision);
        Require(!WalletBusy(session.first.identity) && !WalletBusy(session.second.identity),
            "A player's wallet item transfer is still finishing.");
        Party(session, owner).confirmed = true;
        session.revision++;
        if (!session.first.confirmed || !session.second.confirmed) return false;
        WalletAccount firstAccount = Account(session.first.identity);
        WalletAccount secondAccount = Account(session.second.identity);
        // Each side's new balance nets both offers. For example, first holds 1000 and offers 300
        // while second offers 100, so first ends at 800 and second gains 200.
        long firstBalance = checked(firstAccount.balanceMinor - session.first.walletMinor + session.second.walletMinor);
        long secondBalance = checked(secondAccount.balanceMinor - session.second.walletMinor + session.first.walletMinor);
        // All checks run before any account or session is changed, so a failed settlement leaves
        // the state untouched.
        Require(firstBalance is >= 0 and <= 9_000_000_000_000 && secondBalance is >= 0 and <= 9_000_000_000_000,
            "The payment exceeds a player's balance limit.");
        Require(session.first.items.Count > 0 || session.second.items.Count > 0 ||
            session.first.walletMinor > 0 || session.second.walletMinor > 0,
            "Add an item or payment before confirming.");
        RequireParcelRoom(session);
        firstAccount.balanceMinor = firstBalance;
        secondAccount.balanceMinor = secondBalance;
        // Each side receives the other's items. Parcel returns null for an empty side, so a
        // money-only trade creates no parcel for that side.
        Parcel(session, session.second, session.first.items.Select(offer => offer.item), "Trade received from " + session.first.name);
        Parcel(session, session.first, session.second.items.Select(offer => offer.item), "Trade received from " + session.second.name);
        session.first.items.Clear();
        session.second.items.Clear();
        session.first.walletMinor = session.second.walletMinor = 0;
        session.state = "settled";
        activeByOwner.Remove(session.first.identity);
        activeByOwner.Remove(session.second.identity);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Cancel(string id, string reason)
    {
        TradeSession session = FindSession(id) ?? throw new InvalidOperationException("Trade missing.");
        if (!Open(session)) return;
        RequireParcelRoom(session);
        session.state = "cancelled";
        activeByOwner.Remove(session.first.identity);
        activeByOwner.Remove(session.second.identity);
        // A null reason falls back to a default message.
        session.reason = reason ?? "Trade cancelled.";
        session.first.walletMinor = session.second.walletMinor = 0;
        foreach (TradeParty party in new[] { session.first, session.second })
        {
            Parcel(session, party, party.items.Select(offer => offer.item), "Cancelled trade return");
            party.items.Clear();
            party.confirmed = false;
        }
        session.revision++;
    }

    /// <summary>
    /// Not synchronized. Touch runs only when an offer was non-zero, so an unchanged session keeps
    /// its revision and confirmations.
    /// </summary>
    public void DisableWalletOffers(TradeSession session)
    {
        if (session.first.walletMinor == 0 && session.second.walletMinor == 0) return;
        session.first.walletMinor = session.second.walletMinor = 0;
        Touch(session);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public VendorTransfer Deliver(string owner, string parcelId, string token, string? fingerprint = null)
    {
        // Without a supplied fingerprint, a retry is matched on owner and parcel id alone.
        fingerprint ??= Digest("tradeDelivery", owner, parcelId);
        VendorTransfer? existing = Existing(owner, token, fingerprint);
        if (existing is not null) return existing;
        // Matching on both id and owner means another player's parcel is reported as not theirs
        // instead of being delivered.
        TradeParcel parcel = State.parcels.FirstOrDefault(candidate => candidate.id == parcelId && candidate.owner == owner) ??
            throw new InvalidOperationException("That delivery belongs to another player.");
        Require(!parcel.delivered && parcel.transfer == "",
            "This delivery has already been collected or is still finishing.");
        VendorTransfer transfer = Reserve(owner, parcel.character, token, "tradeDelivery", parcel.session, fingerprint);
        transfer.additions = parcel.items.Select(VendorLedger.Copy).ToList();
        parcel.transfer = transfer.id;
        // The attempted flag stays true even after a failed delivery, so a retried parcel is
        // listed only by Undelivered.
        parcel.attempted = true;
        if (unattemptedByOwner.TryGetValue(owner, out List<TradeParcel>? parcels)) parcels.Remove(parcel);
        AddTransfer(new TradeTransfer { transfer = transfer, session = parcel.session, parcel = parcel.id });
        return transfer;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public VendorTransfer CurrencyDeposit(string owner, long character, string token, VendorItem item, long unitsMinor)
    {
        VendorLedger.ValidateItem(item);
        Require(unitsMinor is > 0 and <= 9_000_000_000_000, "Invalid item currency value.");
        // Only plain stacks count as currency: quality 1, variant 0, no custom data and not
        // equipped.
        Require(item.quality == 1 && item.variant == 0 && item.customData.Count == 0 && !item.equipped,
            "Use an ordinary currency stack without custom item data.");
        long credit = checked(item.amount * unitsMinor);
        string fingerprint = Digest("currencyDeposit", owner, character.ToString(),
            ItemKey(item, true), unitsMinor.ToString());
        VendorTransfer? existing = Existing(owner, token, fingerprint);
        if (existing is not null) return existing;
        // Written as a subtraction so the check cannot overflow. It keeps the final balance within
        // the same 9e12 cap used elsewhere.
        Require(credit <= 9_000_000_000_000 - Account(owner).balanceMinor,
            "This deposit exceeds your wallet limit.");
        Require(!WalletBusy(owner), "A wallet item transfer is still finishing.");
        VendorTransfer transfer = Reserve(owner, character, token, "currencyDeposit", "", fingerprint);
        transfer.removals.Add(VendorLedger.Copy(item));
        AddTransfer(new TradeTransfer { transfer = transfer, creditMinor = credit });
        return transfer;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public VendorTransfer CurrencyWithdraw(string owner, long character, string token, VendorItem item, long unitsMinor)
    {
        VendorLedger.ValidateItem(item);
        Require(unitsMinor is > 0 and <= 9_000_000_000_000, "Invalid item currency value.");
        long debit = checked(item.amount * unitsMinor);
        string fingerprint = Digest("currencyWithdraw", owner, character.ToString(),
            ItemKey(item, false), unitsMinor.ToString());
        VendorTransfer? existing = Existing(owner, token, fingerprint);
        if (existing is not null) return existing;
        Require(!WalletBusy(owner), "A wallet item transfer is still finishing.");
        // Checking against Available rather than the raw balance keeps money offered in an open
        // trade from being withdrawn.
        Require(debit > 0 && debit <= Available(owner), "Your available wallet balance is too low.");
        VendorTransfer transfer = Reserve(owner, character, token, "currencyWithdraw", "", fingerprint);
        transfer.additions.Add(VendorLedger.Copy(item));
        Account(owner).balanceMinor -= debit;
        // The negative creditMinor records the debit so Acknowledge can refund it by negating it.
        AddTransfer(new TradeTransfer { transfer = transfer, creditMinor = -debit });
        return transfer;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public VendorTransfer Acknowledge(string owner, VendorResult result)
    {
        Require(result is not null && !result.pending, "The character receipt is still pending.");
        TradeTransfer entry = FindTransfer(result!.id) ?? throw new InvalidOperationException("Unknown trade receipt.");
        VendorTransfer transfer = entry.transfer;
        Require(transfer.owner == owner, "This receipt belongs to another player.");
        if (transfer.state != "pending") return transfer;
        Require(result.removed is not null && result.removed.Count <= MaximumOffers,
            "Invalid trade removal receipt.");
        foreach (VendorItem item in result.removed!) VendorLedger.ValidateItem(item);
        // On success the removed items must match the reserved removals as a multiset, ignoring
        // grid position and equipped state. On failure nothing may have been removed.
        Require(!result.success || SameItems(transfer.removals, result.removed),
            "The item receipt does not match the server's transfer.");
        Require(result.success || result.removed.Count == 0, "A rejected transfer cannot remove items.");
        if (result.success)
        {
            switch (transfer.operation)
            {
                case "tradeDeposit":
                    TradeSession session = FindSession(entry.session) ?? throw new InvalidOperationException("Trade missing.");
                    TradeParty party = Party(session, owner);
                    // Editable blocks Confirm while a deposit is pending, but Cancel does not, so
                    // a deposit can land after cancellation. In that case it is returned to the
                    // depositor as a parcel.
                    if (session.state == "cancelled")
                    {
                        Parcel(session, party, result.removed, "Cancelled trade return");
                    }
                    else
                    {
                        Require(session.state == "open", "This trade is no longer open.");
                        // Removals for a deposit hold exactly one item, so the matching receipt
                        // has exactly one and Single cannot fail. The offer takes the transfer id
                        // as its own id.
                        party.items.Add(new TradeEscrowOffer { id = transfer.id, item = VendorLedger.Copy(result.removed.Single()) });
                        Touch(session);
                    }
                    break;
                case "tradeDelivery":
                    TradeParcel parcel = State.parcels.Single(candidate => candidate.id == entry.parcel);
                    Require(!parcel.delivered && parcel.transfer == transfer.id, "This delivery receipt changed.");
                    parcel.delivered = true;
                    if (undeliveredByOwner.TryGetValue(owner, out List<TradeParcel>? parcels)) parcels.Remove(parcel);
                    break;
                case "currencyDeposit":
                    // Credit is applied only now, through Adjust's range checks. A successful
                    // withdrawal needs nothing here because its debit was already taken.
                    Adjust(owner, entry.creditMinor);
                    break;
            }
        }
        else switch (transfer.operation)
        {
            case "tradeDelivery":
                // A failed delivery frees the parcel for another Deliver call. A failed deposit
                // needs no undo because nothing was moved.
                State.parcels.Single(candidate => candidate.id == entry.parcel).transfer = "";
                break;
            case "currencyWithdraw":
                // Negating the stored negative credit refunds the withdrawn amount.
                Adjust(owner, -entry.creditMinor);
                break;
        }
        transfer.state = result.success ? "committed" : "failed";
        if (pendingByOwner.TryGetValue(owner, out List<VendorTransfer>? pending)) pending.Remove(transfer);
        // Releases this transfer's hold on its session, which lets Editable succeed again once the
        // count reaches zero.
        if (pendingBySession.ContainsKey(entry.session)) pendingBySession[entry.session]--;
        transfer.error = result.error ?? "";
        transfer.removedInventoryItems = result.removed.Select(VendorLedger.Copy).ToList();
        return transfer;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Adjust(string owner, long change)
    {
        WalletAccount account = Account(owner);
        long balance = checked(account.balanceMinor + change);
        Require(balance is >= 0 and <= 9_000_000_000_000 && Available(owner) + change >= 0,
            "The wallet adjustment exceeds the balance or reserved funds.");
        account.balanceMinor = balance;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void AdminAdjust(string owner, string admin, long change, string token)
    {
        IdValue(token);
        Text(admin, 256, "admin");
        EconomyChange? existing = State.adjustments.FirstOrDefault(entry => entry.id == token);
        if (existing is not null)
        {
            Require(existing.owner == owner && existing.admin == admin && existing.amount == change,
                "That adjustment ID was already used.");
            return;
        }
        Require(State.adjustments.Count < MaximumTransfers, "The economy adjustment archive is full.");
        Require(!WalletBusy(owner), "A wallet item transfer is still finishing.");
        Adjust(owner, change);
        State.adjustments.Add(new EconomyChange { id = token, owner = owner, admin = admin, amount = change });
    }

    /// <summary>
    /// True while the owner has any pending operation whose name starts with "currency". Trade item
    /// transfers do not count.
    /// </summary>
    public bool WalletBusy(string owner) =>
        pendingByOwner.TryGetValue(owner, out List<VendorTransfer>? transfers) &&
        transfers.Any(transfer => transfer.operation.StartsWith("currency", StringComparison.Ordinal));

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public bool RunEconomy(string token, string admin, string operation, string fingerprint, Action apply)
    {
        IdValue(token);
        Text(admin, 256, "admin");
        Text(fingerprint, 256, "economy settings");
        Require(operation is "economyPayday" or "economyTax", "Unknown economy run.");
        Require(apply is not null, "Missing economy run.");
        if (economyRunsById.TryGetValue(token, out EconomyRun? existing))
        {
            Require(existing.admin == admin && existing.operation == operation && existing.fingerprint == fingerprint,
                "That economy run ID was already used.");
            return false;
        }
        Require(State.economyRuns.Count < MaximumTransfers, "The economy run archive is full.");
        apply!();
        EconomyRun run = new() { id = token, admin = admin, operation = operation, fingerprint = fingerprint };
        State.economyRuns.Add(run);
        economyRunsById.Add(token, run);
        return true;
    }

    /// <summary>
    /// Invited sessions count as open, so an unanswered invitation already blocks both players from
    /// other trades.
    /// </summary>
    public static bool Open(TradeSession session) => session.state is "invited" or "open";

    public static bool Includes(TradeSession session, string owner) =>
        session.first.identity == owner || session.second.identity == owner;

    /// <summary>
    /// Throws for a non-participant, which also makes it a membership check.
    /// </summary>
    public static TradeParty Party(TradeSession session, string owner) =>
        session.first.identity == owner ? session.first :
        session.second.identity == owner ? session.second :
        throw new InvalidOperationException("You are not part of this trade.");

    /// <summary>
    /// Resolves a session for a participant at the caller's expected revision. The Party result is
    /// discarded because the call is only a membership check.
    /// </summary>
    private TradeSession Current(string owner, string id, long revision)
    {
        TradeSession session = FindSession(id) ?? throw new InvalidOperationException("Trade missing.");
        Party(session, owner);
        Require(session.revision == revision, "The trade changed. Review the current offer before continuing.");
        return session;
    }

    /// <summary>
    /// Adds to Current that the session is open, that both players have accepted, and that no item
    /// transfer for the session is pending.
    /// </summary>
    private TradeSession Editable(string owner, string id, long revision)
    {
        TradeSession session = Current(owner, id, revision);
        Require(session.state == "open" && session.first.accepted && session.second.accepted,
            "Both players must accept the trade first.");
        Require(!Busy(id), "An item transfer is still finishing.");
        return session;
    }

    /// <summary>
    /// Any change to an offer invalidates both confirmations, so each player must confirm the new
    /// terms again.
    /// </summary>
    private static void Touch(TradeSession session)
    {
        session.first.confirmed = session.second.confirmed = false;
        session.revision++;
    }

    /// <summary>
    /// Returns null and creates nothing when there are no items. Otherwise the new parcel goes into
    /// both the unattempted and the undelivered index.
    /// </summary>
    private TradeParcel? Parcel(
        TradeSession session,
        TradeParty recipient,
        IEnumerable<VendorItem> items,
        string label)
    {
        List<VendorItem> copies = items.Select(VendorLedger.Copy).ToList();
        if (copies.Count == 0) return null;
        Require(copies.Count <= MaximumOffers && State.parcels.Count < MaximumTransfers,
            "The trade delivery archive is full.");
        TradeParcel parcel = new()
        {
            id = Id.New(), session = session.id, owner = recipient.identity,
            character = recipient.character, label = label, items = copies,
        };
        State.parcels.Add(parcel);
        IndexParcel(parcel);
        IndexUndelivered(parcel);
        return parcel;
    }

    private void IndexParcel(TradeParcel parcel)
    {
        if (!unattemptedByOwner.TryGetValue(parcel.owner, out List<TradeParcel>? parcels))
            unattemptedByOwner[parcel.owner] = parcels = new List<TradeParcel>();
        parcels.Add(parcel);
    }

    private void IndexUndelivered(TradeParcel parcel)
    {
        if (!undeliveredByOwner.TryGetValue(parcel.owner, out List<TradeParcel>? parcels))
            undeliveredByOwner[parcel.owner] = parcels = new List<TradeParcel>();
        parcels.Add(parcel);
    }

    /// <summary>
    /// Keeps the stored list and the indexes in step. Callers must fill the transfer's items before
    /// calling, because this does not store them separately.
    /// </summary>
    private void AddTransfer(TradeTransfer transfer)
    {
        State.transfers.Add(transfer);
        IndexTransfer(transfer);
    }

    /// <summary>
    /// Only transfers in the "pending" state add to the per-owner list and the per-session count.
    /// </summary>
    private void IndexTransfer(TradeTransfer entry)
    {
        transfersById.Add(entry.transfer.id, entry);
        if (entry.transfer.state != "pending") return;
        if (!pendingByOwner.TryGetValue(entry.transfer.owner, out List<VendorTransfer>? transfers))
            pendingByOwner[entry.transfer.owner] = transfers = new List<VendorTransfer>();
        transfers.Add(entry.transfer);
        pendingBySession.TryGetValue(entry.session, out int count);
        pendingBySession[entry.session] = count + 1;
    }

    /// <summary>
    /// Returns the transfer already stored under the token when its owner and fingerprint match,
    /// which makes retries idempotent. A token reused for a different action throws, and a token
    /// that is not a 32-digit GUID is rejected first.
    /// </summary>
    private VendorTransfer? Existing(string owner, string token, string fingerprint)
    {
        IdValue(token);
        TradeTransfer? existing = FindTransfer(token);
        if (existing is null) return null;
        Require(existing.transfer.owner == owner && existing.transfer.fingerprint == fingerprint,
            "That transfer ID was already used for another action.");
        return existing.transfer;
    }

    /// <summary>
    /// Builds the transfer without storing it. The caller adds removals or additions and then calls
    /// AddTransfer. The session id is carried in the shop field, and an empty session is used for
    /// currency conversions.
    /// </summary>
    private VendorTransfer Reserve(
        string owner,
        long character,
        string token,
        string operation,
        string session,
        string fingerprint)
    {
        Text(owner, 256, "player");
        IdValue(token);
        Require(character != 0, "Your character is not ready.");
        Require(State.transfers.Count < MaximumTransfers, "The trade receipt archive is full.");
        return new VendorTransfer
        {
            id = token, world = State.world, owner = owner, character = character,
            shop = session, operation = operation, fingerprint = fingerprint,
        };
    }

    private static TradeParty CopyParty(TradeParty party) => new()
    {
        identity = party.identity, name = party.name, character = party.character,
    };

    /// <summary>
    /// Compares the lists as multisets of location-free keys. For example, [A,B] matches [B,A], but
    /// [A,A] does not match [A,B].
    /// </summary>
    private static bool SameItems(List<VendorItem> expected, List<VendorItem> actual) =>
        expected.Count == actual.Count &&
        expected.Select(item => ItemKey(item, false)).OrderBy(value => value, StringComparer.Ordinal)
            .SequenceEqual(actual.Select(item => ItemKey(item, false)).OrderBy(value => value, StringComparer.Ordinal));

    /// <summary>
    /// With location set, grid position and equipped state are included, which ties a fingerprint
    /// to a specific inventory slot. Custom data is sorted by key so dictionary order does not
    /// change the key, and durability uses round-trip invariant formatting.
    /// </summary>
    private static string ItemKey(VendorItem item, bool location)
    {
        List<string> fields = new()
        {
            item.prefab, item.amount.ToString(), item.quality.ToString(), item.variant.ToString(),
            item.worldLevel.ToString(), item.durability.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            item.crafterId.ToString(), item.crafterName, item.pickedUp.ToString(), item.cheated.ToString(),
        };
        if (location) fields.AddRange(new[] { item.gridX.ToString(), item.gridY.ToString(), item.equipped.ToString() });
        foreach (KeyValuePair<string, string> pair in item.customData.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            fields.AddRange(new[] { pair.Key, pair.Value });
        return Digest(fields.ToArray());
    }

    /// <summary>
    /// Each field is prefixed with its length so field boundaries cannot shift. For example,
    /// ("ab","c") becomes "2:ab1:c" and ("a","bc") becomes "1:a2:bc". The result is lowercase hex
    /// SHA-256, 64 characters long.
    /// </summary>
    private static string Digest(params string[] fields)
    {
        StringBuilder builder = new();
        foreach (string field in fields) builder.Append(field.Length).Append(':').Append(field);
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(builder.ToString())))
            .Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Checks the whole loaded state after indexing and throws on the first violation, so a bad
    /// file is rejected as a whole.
    /// </summary>
    private void ValidateState()
    {
        Require(State.schema == 1 && State.world != "", "Invalid trade data. Keep the file and its backup.");
        TradeMoney.Scale(State.decimals);
        Require(State.accounts is not null && State.accounts.Count <= MaximumAccounts &&
            State.sessions is not null && State.sessions.Count <= MaximumSessions &&
            State.parcels is not null && State.parcels.Count <= MaximumTransfers &&
            State.transfers is not null && State.transfers.Count <= MaximumTransfers &&
            State.adjustments is not null && State.adjustments.Count <= MaximumTransfers &&
            State.economyRuns is not null && State.economyRuns.Count <= MaximumTransfers &&
            Finite(State.lastTax), "Invalid trade archive limits.");
        Require(State.accounts!.Select(account => account.owner).Distinct().Count() == State.accounts.Count,
            "Duplicate wallet accounts.");
        foreach (WalletAccount account in State.accounts)
        {
            Text(account.owner, 256, "wallet owner");
            Text(account.name, 128, "wallet name", true);
            Require(account.balanceMinor is >= 0 and <= 9_000_000_000_000 && Finite(account.lastPayday),
                "Invalid wallet balance.");
        }
        Require(State.sessions!.Select(session => session.id).Distinct().Count() == State.sessions.Count,
            "Duplicate trade sessions.");
        foreach (TradeSession session in State.sessions)
        {
            IdValue(session.id);
            ValidateParty(session.first);
            ValidateParty(session.second);
            // Session expiry and the state's lastTax must be finite and non-negative.
            Require(session.revision is > 0 and < int.MaxValue && Finite(session.expires) &&
                new[] { "invited", "open", "settled", "cancelled" }.Contains(session.state) &&
                session.first.identity != session.second.identity, "Invalid trade session.");
        }
        Require(State.transfers!.Select(entry => entry.transfer.id).Distinct().Count() == State.transfers.Count,
            "Duplicate trade receipts.");
        foreach (TradeTransfer entry in State.transfers)
        {
            VendorTransfer transfer = entry.transfer;
            IdValue(transfer.id);
            Text(transfer.owner, 256, "receipt owner");
            Require(transfer.world == State.world && transfer.character != 0 &&
                new[] { "pending", "committed", "failed" }.Contains(transfer.state) &&
                new[] { "tradeDeposit", "tradeDelivery", "currencyDeposit", "currencyWithdraw" }.Contains(transfer.operation) &&
                transfer.removals is not null && transfer.removals.Count <= MaximumOffers &&
                transfer.additions is not null && transfer.additions.Count <= MaximumOffers, "Invalid trade receipt.");
            foreach (VendorItem item in transfer.removals!.Concat(transfer.additions!)) VendorLedger.ValidateItem(item);
        }
        Require(State.parcels!.Select(parcel => parcel.id).Distinct().Count() == State.parcels.Count,
            "Duplicate trade deliveries.");
        foreach (TradeParcel parcel in State.parcels)
        {
            IdValue(parcel.id);
            Text(parcel.owner, 256, "delivery owner");
            Require(parcel.character != 0 && parcel.items is not null && parcel.items.Count > 0 &&
                parcel.items.Count <= MaximumOffers, "Invalid trade delivery.");
            foreach (VendorItem item in parcel.items!) VendorLedger.ValidateItem(item);
            // A parcel marked in flight must point to a receipt that refers back to the same
            // parcel.
            Require(parcel.transfer == "" || FindTransfer(parcel.transfer)?.parcel == parcel.id,
                "Missing trade delivery receipt.");
        }
        // Each account's reservation in an open trade must fit within its balance.
        foreach (WalletAccount account in State.accounts)
            Require(Available(account.owner) >= 0, "Wallet reservations exceed its balance.");
        Require(State.adjustments!.Select(entry => entry.id).Distinct().Count() == State.adjustments.Count,
            "Duplicate economy adjustments.");
        foreach (EconomyChange entry in State.adjustments)
        {
            IdValue(entry.id);
            Text(entry.owner, 256, "adjustment owner");
            Text(entry.admin, 256, "adjustment admin");
            Require(entry.amount is >= -9_000_000_000_000 and <= 9_000_000_000_000, "Invalid economy adjustment.");
        }
        Require(State.economyRuns!.Select(run => run.id).Distinct().Count() == State.economyRuns.Count,
            "Duplicate economy runs.");
        foreach (EconomyRun run in State.economyRuns)
        {
            IdValue(run.id);
            Text(run.admin, 256, "economy run admin");
            Text(run.fingerprint, 256, "economy settings");
            Require(run.operation is "economyPayday" or "economyTax", "Invalid economy run.");
        }
    }

    /// <summary>
    /// Shared by Invite and ValidateState, so invitations and loaded sessions follow the same
    /// participant rules.
    /// </summary>
    private static void ValidateParty(TradeParty? party)
    {
        Require(party is not null, "Missing trade participant.");
        Text(party!.identity, 256, "participant");
        Text(party.name, 128, "participant name", true);
        Require(party.character != 0 && party.walletMinor is >= 0 and <= 9_000_000_000_000 &&
            party.items is not null && party.items.Count <= MaximumOffers, "Invalid trade participant.");
        foreach (TradeEscrowOffer offer in party.items!)
        {
            IdValue(offer.id);
            VendorLedger.ValidateItem(offer.item);
        }
    }

    /// <summary>
    /// Also rejects negative values, so this means finite and non-negative.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;

    /// <summary>
    /// Accepts only the "N" GUID format: 32 hex digits with no hyphens or braces.
    /// </summary>
    private static void IdValue(string value) =>
        Require(Guid.TryParseExact(value, "N", out _), "Invalid trade request ID.");

    /// <summary>
    /// Null always fails. The empty flag allows empty or whitespace-only text but still enforces
    /// the length limit.
    /// </summary>
    private static void Text(string value, int limit, string field, bool empty = false) =>
        Require(value is not null && value.Length <= limit && (empty || !string.IsNullOrWhiteSpace(value)),
            "Invalid trade " + field + ".");

    /// <summary>
    /// Settling or cancelling makes a parcel for each side that offered items, so there must be
    /// room for all of them before anything changes.
    /// </summary>
    private void RequireParcelRoom(TradeSession session) =>
        Require(State.parcels.Count + (session.first.items.Count > 0 ? 1 : 0) +
            (session.second.items.Count > 0 ? 1 : 0) <= MaximumTransfers,
            "The trade delivery archive is full.");

    /// <summary>
    /// Every validation failure surfaces as an InvalidOperationException carrying a player-facing
    /// message.
    /// </summary>
    private static void Require(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
}
