/*
 * Keeps an inbox of balance proposals from paired phones inside the desktop household's encrypted
 * records, and signs a receipt for each step. A received file is checked for household, trust,
 * packet identity and device clock order, then stored with a signed "received" receipt. A later
 * decision (accepted, rejected or conflict) replaces that receipt. Accepting commits in two steps:
 * the inbox is first saved with a pending intent holding the before and after balance hashes and
 * the new balance text, then the recovery writes the balance file and clears the intent. Every
 * inbox read below runs that recovery first. Two escape paths set aside the whole unreadable list
 * or the undecided items from inactive pairings.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Phone continuity inbox, receipt signing, and balance review decisions.
/// </summary>
public partial class DataService
{
    /// <summary>
    /// Returns the index of the pending item when the balance file already hashes to the intent's
    /// after hash, and -1 otherwise. It also returns -1 when nothing is pending, when the intent
    /// fails validation, or when a record can't be read. The read goes through
    /// ReadRecordTextForHold, so it also works with encryption off.
    /// </summary>
    private int CommittedBalanceAlreadySaved(ContinuityInboxState state) {
        var p = state.Pending;
        if (p is null) return -1;
        try {
            int index = LocateCommittedContinuityDecision(state, p);
            // A file still at the before hash gives -1: the balance write has not landed yet, so
            // the decision is not counted as saved.
            return LocalRecordHash(ReadRecordTextForHold("account_balances.csv")) == p.AfterHash ? index : -1;
        } catch (Exception ex) when (IsUnreadableContinuityInbox(ex)) {
            return -1;
        }
    }

    /// <summary>
    /// The escape from an inbox the app can no longer read, so no choice can be
    /// recorded for the balances in it. It runs the caller's retirement of every
    /// continuity key first and only then moves the unreadable list aside under a
    /// new name. Desktop household records are untouched.
    /// </summary>
    public string SetAsideUnreadableContinuityInbox(
        string acknowledgment, Action retireEveryContinuityKey) {
        ArgumentNullException.ThrowIfNull(retireEveryContinuityKey);
        // The phrase is checked before the lease is taken, so a wrong phrase locks nothing and
        // changes nothing.
        RequireContinuitySetAsideAcknowledgment(acknowledgment);
        using var dataLease = AcquireDataWriteLease();
        using var machine = EnterContinuityStateMachine();
        // The flag lets a locked state through only when the inbox itself is the store holding the
        // folder.
        RequireContinuityDataOpen(allowWhenOnlyThePhoneListHolds: true);
        string path = DataPath(ContinuityInboxFile);
        // A directory at the inbox path skips the readability probe below and is moved as a whole.
        bool folder = Directory.Exists(path);
        if (!folder && !File.Exists(path)) {
            throw new ContinuityExitRefusedException(
                "There is no phone balance review list to set aside.");
        }
        if (!folder) {
            // A file that still parses records balances, and setting it aside would
            // throw them away. The real content is read, not an existence marker.
            try {
                // An empty read, including a missing file, skips parsing and falls through to the
                // set-aside.
                string readable = ReadContinuityInboxTextForHold();
                if (readable.Length != 0) {
                    // Parsing is the test of readability: an unreadable-type exception from it is
                    // swallowed, and a successful parse refuses.
                    ParseContinuityInbox(readable);
                    throw new ContinuityExitRefusedException(
                        "The phone balance review list can be read, so it was left in place.");
                }
            } catch (Exception ex) when (IsUnreadableContinuityInbox(ex)) {
                // Unreadable, which is what this escape is for.
            }
        }
        // The open checks run again right before the first change.
        RequireContinuityDataOpen(allowWhenOnlyThePhoneListHolds: true);
        // The keys are retired while the file is still here, and the file is set
        // aside only after that completes, so a failure leaves the list in place.
        retireEveryContinuityKey();
        // The list takes the ".bad-" form of the timestamped name, so the original name is free
        // for a fresh inbox.
        string asideName = ContinuityAsideName("bad");
        if (folder) Directory.Move(path, DataPath(asideName));
        else File.Move(path, DataPath(asideName));
        return asideName;
    }

    /// <summary>True only for the exact typed acknowledgment, ignoring surrounding
    /// white space.</summary>
    public static bool IsContinuitySetAsideAcknowledged(string? acknowledgment) =>
        string.Equals(acknowledgment?.Trim(), ContinuitySetAsidePhrase, StringComparison.Ordinal);

    /// <summary>
    /// The refusal text says nothing changed, which holds because every caller runs this before
    /// taking a lease or writing.
    /// </summary>
    private static void RequireContinuitySetAsideAcknowledgment(string? acknowledgment) {
        if (!IsContinuitySetAsideAcknowledged(acknowledgment)) {
            throw new ContinuityExitRefusedException(
                "Type " + ContinuitySetAsidePhrase + " to confirm. Nothing was changed.");
        }
    }

    /// <summary>True when the encryption information is missing and the continuity inbox (the phone list) is the
    /// only sealed store holding the folder: a scan of every other candidate finds nothing sealed or unreadable.</summary>
    public bool MissingEvidenceIsOnlyThePhoneList() {
        // The encryption state is settled before the gate is taken, so the marker fields read
        // below are current.
        EnsureEncryptionInit();
        lock (_encGate) {
            // Anything other than the inbox file as the recorded missing evidence means another
            // store is holding the folder.
            if (!string.Equals(_markerMissingEvidence, ContinuityInboxFile, StringComparison.Ordinal)) return false;
            // Every other candidate is scanned with the inbox left out. Any sealed or unreadable
            // one among them keeps the answer false.
            var rest = ScanMarkerlessFolder(MarkerlessCandidates()
                .Where(name => !string.Equals(name, ContinuityInboxFile, StringComparison.Ordinal)));
            return rest.SealedStore == null && rest.UnreadableStore == null;
        }
    }

    private void RequireContinuityDataOpen(bool allowWhenOnlyThePhoneListHolds = false) {
        // An unfinished data move refuses before any encryption checks run.
        if (SetAsideUnfinished) {
            // The recovery runs from the unlock screen's own flow, not from this
            // exit screen.
            throw new ContinuityExitRefusedException(
                "A move of your data hasn't finished yet. Finish it first, from the unlock screen. Nothing was changed.");
        }
        // Settle the encryption state and re-check it by content before anything else.
        EnsureEncryptionInit();
        // The encryption mode is re-proven from file content, not taken from the cached state.
        ReproveMarkerlessOffByContent();
        if (EncryptionLocked) {
            // The set-aside action exists precisely for an inbox the app cannot
            // read, so this screen must be reachable then — but only when that
            // unreadable inbox is the one holding it. Every other lock still
            // refuses, so a lost password cannot be bypassed through this page.
            if (!allowWhenOnlyThePhoneListHolds || !MissingEvidenceIsOnlyThePhoneList()) {
                // Any lock not explained solely by the inbox refuses here, including every call
                // made without the flag.
                throw new ContinuityExitRefusedException(
                    "Unlock your data first. Nothing was changed.");
            }
        }
        // With encryption off, every marker safety store must still be plain. The two inspection
        // failures are turned into refusals that leave the data unchanged.
        if (_encMode == EncMode.Off) {
            bool plain;
            try {
                plain = MarkerSafetyStoresArePlain();
            } catch (MarkerSafetyInspectionUnavailableException) {
                throw new ContinuityExitRefusedException(
                    "BrimeMex couldn't check every data file just now, so nothing was changed. " +
                    "Close any program using the data folder, then try again.");
            } catch (InvalidOperationException) {
                throw new ContinuityExitRefusedException(
                    "BrimeMex couldn't check every data file, because a file sits where one of " +
                    "its data folders belongs, so nothing was changed. Reload this page to see " +
                    "what BrimeMex found.");
            }
            if (!plain) {
                // Setting the error mode makes later calls see the folder as no longer plain until
                // it is reloaded.
                _encMode = EncMode.Error;
                throw new ContinuityExitRefusedException(
                    "A data file in this folder now looks encrypted, so nothing was changed. Reload this page to see what BrimeMex found.");
            }
        }
        // A restore left half done refuses last, after the encryption checks have passed.
        if (HasAccountSourceRestoreIncompleteMarker) {
            throw new ContinuityExitRefusedException(
                "A restore did not finish. Finish it or undo it first. Nothing was changed.");
        }
    }

    /// <summary>
    /// The name is the inbox file name, a dot, the kind, a dash, then a fixed-width UTC stamp with
    /// seven fractional-second digits and a trailing Z. Invariant culture keeps the digits and
    /// calendar independent of the user's locale.
    /// </summary>
    private static string ContinuityAsideName(string kind) =>
        ContinuityInboxFile + "." + kind + "-" +
        DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only these exception types count as an unreadable inbox. Others, such as I/O errors,
    /// propagate to the caller.
    /// </summary>
    private static bool IsUnreadableContinuityInbox(Exception ex) =>
        ex is InvalidDataException or JsonException or CryptographicException
        or FormatException or ArgumentException or NotSupportedException;

    private string ReadContinuityInboxTextForHold() => ReadRecordTextForHold(ContinuityInboxFile);

    private string ReadRecordTextForHold(string file) {
        // With encryption on, the record is read through the usual decrypting reader.
        if (EncryptionEnabled) return ReadLocalRecordFile(file);
        // With encryption off, the file is read directly with the same size and
        // link checks; a missing file reads as empty.
        string path = DataPath(file);
        // A directory where a record file belongs is treated as unreadable, not as missing.
        if (Directory.Exists(path)) throw new InvalidDataException("A record file is a directory.");
        // A missing file returns empty text. The callers decide whether empty means damaged.
        if (!File.Exists(path)) return "";
        // A link in place of the file is refused rather than followed.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("A record file is a link.");
        // The cap is 8 MiB plus 1 KiB, which is 8,389,632 bytes. It is checked from the file
        // length before any bytes are read.
        if (new FileInfo(path).Length > 8L * 1024 * 1024 + 1024)
            throw new InvalidDataException("Record file exceeds limit.");
        // Shared read, since another reader may hold the file open.
        byte[] bytes = DurableFile.ReadAllBytesShared(path);
        // An encrypted envelope found while encryption is off raises an unreadable error instead
        // of returning ciphertext as text.
        if (AesGcmEnvelope.LooksEnveloped(bytes)) throw new InvalidDataException(
            "A record file is encrypted while encryption is off.");
        // The decoder throws on invalid bytes. Its DecoderFallbackException derives from
        // ArgumentException, so bad UTF-8 counts as unreadable.
        return new System.Text.UTF8Encoding(false, true).GetString(bytes);
    }

    // Deliberately separate from RecoverContinuityInbox: a recovery failure must
    // stay visible, never silently become "already saved".
    private bool CanFinishCommittedContinuityDecision(
        ContinuityInboxState state, string? currentTargetHouseholdHash) {
        // Finishing needs a pending intent and a household hash that matches the inbox's; a null
        // current hash always gives false.
        var p = state.Pending;
        if (p is null || currentTargetHouseholdHash is null ||
            state.TargetHouseholdHash != currentTargetHouseholdHash) return false;
        try {
            if (!EncryptionEnabled || EncryptionLocked ||
                DataFileExists(LocalHouseholdFile)) return false;
            // The return value is ignored; the call is here for its validation throw, which the
            // filter turns into false.
            LocateCommittedContinuityDecision(state, p);
            string now = LocalRecordHash(ReadLocalRecordFile("account_balances.csv"));
            // Either hash can be finished. At the before hash the write is still to do; at the
            // after hash only the inbox needs clearing.
            return now == p.BeforeHash || now == p.AfterHash;
        } catch (Exception ex) when (IsUnreadableContinuityInbox(ex)) {
            return false;
        }
    }

    /// <summary>
    /// Each entry raises the depth. Callers hold the returned lease in a using block for the whole
    /// operation.
    /// </summary>
    private IDisposable EnterContinuityStateMachine() {
        ++_continuityStateMachineDepth;
        return new ContinuityStateMachineLease(this);
    }

    public ContinuityReceipt ReceiveContinuityFile(
        byte[] file, string currentTargetHouseholdHash, Func<ContinuityBinding, ContinuityTrust> resolveTrust,
        ECDiffieHellman recipient, ECDsa receiptSigner) {
        // The 16 KiB cap (16,384 bytes) is checked before any lease or parsing.
        if (file.Length > 16 * 1024) throw new InvalidDataException("Handoff file exceeds limit.");
        using var dataLease = AcquireDataWriteLease();
        using var machine = EnterContinuityStateMachine();
        // The binding is inspected before trust is resolved or the file is opened, so a packet for
        // another household is refused early.
        var binding = ContinuityFileV1.InspectBinding(file);
        if (binding.TargetHouseholdHash != currentTargetHouseholdHash)
            throw new CryptographicException("Wrong desktop household.");
        var trust = resolveTrust(binding);
        // Opening uses the resolved trust and the recipient key and yields the proposal stored
        // below.
        var opened = ContinuityFileV1.Open(file, trust, recipient);
        // The receipt signer is checked against the trust before anything is stored.
        RequireContinuitySigner(trust, receiptSigner);
        // A pending decision is finished before the new packet is compared against the items.
        var state = RecoverContinuityInbox(ReadContinuityInbox(currentTargetHouseholdHash));
        // The same packet arriving again returns its stored receipt unchanged. SingleOrDefault
        // throws if two stored items match.
        var exact = state.Items.SingleOrDefault(i => SameContinuityPacket(i.Binding, binding));
        if (exact is not null) {
            // Record equality on both binding and proposal: a replay with any field changed is
            // refused rather than answered.
            if (exact.Binding != binding || exact.Proposal != opened.Proposal)
                throw new InvalidDataException("The packet identity already has different immutable bindings.");
            return exact.Receipt;
        }
        // A handoff id reused by a different packet is a conflict, whatever the device.
        if (state.Items.Any(i => i.Binding.HandoffId == binding.HandoffId))
            throw new InvalidDataException("Handoff identity conflict.");
        // Clocks must strictly rise per device. For example, if device A holds clock 5, a packet
        // at 5 or below is refused and 6 is accepted; with a pruned high-water mark of 7, clock 7
        // is still refused.
        if (state.Items.Where(i => i.Binding.DeviceId == binding.DeviceId)
                .Any(i => i.Binding.LogicalClock >= binding.LogicalClock) ||
            state.PrunedClocks?.TryGetValue(binding.DeviceId, out long prunedClock) == true &&
            binding.LogicalClock <= prunedClock)
            throw new InvalidDataException("Continuity logical clock did not advance.");
        // Capacity is enforced before any receipt or file change; decided items are
        // pruned first.
        if (state.Items.Count >= ContinuityInboxCapacity) state = PruneDecidedContinuityItems(state);
        // After pruning, a list made up only of undecided items refuses the packet with guidance
        // for the user.
        if (state.Items.Count >= ContinuityInboxCapacity)
            throw new ContinuityInboxFullException(
                $"The phone balance review list is full: it holds {state.Items.Count} balances, and every one is still waiting for a decision. " +
                "Decide at least one of the balances listed under Waiting for review (accept it or choose Do not accept)," +
                " or set aside the ones from a phone pairing that is no longer active, then open this phone file again.");
        // The revision is checked for overflow, and the receipt carries the new value as its
        // decision revision.
        long next = checked(state.Revision + 1);
        var receipt = ContinuityFileV1.SignReceipt(binding, "received", next, Guid.NewGuid().ToString("D"),
                                                   null, receiptSigner);
        state.Items.Add(new ContinuityInboxItem(binding, opened.Proposal, receipt));
        // One save stores the new item, the raised revision and any pruning done above.
        SaveContinuityInbox(state with { Revision = next });
        return receipt;
    }

    private ContinuityInboxState PruneDecidedContinuityItems(ContinuityInboxState state) {
        // A reserve of a tenth of capacity, at least one, is freed. With capacity 100 the target
        // is 90; with capacity 5 the reserve is 1 and the target 4.
        int capacity = ContinuityInboxCapacity, reserve = Math.Max(1, capacity / 10);
        int target = capacity - reserve, excess = state.Items.Count - target;
        // Only decided items are removed, oldest decision revision first, with ties broken by
        // handoff id in ordinal order. With 100 items and target 90, up to ten go; fewer go if
        // fewer are decided.
        var prune = state.Items.Where(i => i.Receipt.Decision != "received")
            .OrderBy(i => i.Receipt.DecisionRevision).ThenBy(i => i.Binding.HandoffId, StringComparer.Ordinal)
            .Take(Math.Max(0, excess)).ToHashSet();
        if (prune.Count == 0) return state;
        // A new dictionary is built, so the clocks of the incoming state are not changed in place.
        var clocks = state.PrunedClocks is not null
            ? new Dictionary<string, long>(state.PrunedClocks, StringComparer.Ordinal)
            : new Dictionary<string, long>(StringComparer.Ordinal);
        // Each device keeps the highest pruned clock, so a removed packet can't be received again
        // as new.
        foreach (var item in prune) clocks[item.Binding.DeviceId] =
            Math.Max(clocks.GetValueOrDefault(item.Binding.DeviceId), item.Binding.LogicalClock);
        return state with {
            Items = state.Items.Where(i => !prune.Contains(i)).ToList(), PrunedClocks = clocks };
    }

    /// <summary>
    /// The phone-side escape for a list that no choice can drain because no
    /// pairing is active for it at all. It moves out only items this
    /// household's inbox holds, in the undecided state, from pairings the
    /// caller could not still finish deciding.
    /// </summary>
    /// <returns>what was set aside, and the acknowledgment to show.</returns>
    public ContinuityUnpairedSetAsideOutcome SetAsideContinuityItemsFromUnpairedPhones(
        string acknowledgment,
        string currentTargetHouseholdHash,
        Func<ContinuityBinding, bool> canStillBeDecided,
        Action<string>? checkpoint = null) {
        // The phrase is checked before any lease or read, so a wrong phrase changes nothing.
        RequireContinuitySetAsideAcknowledgment(acknowledgment);
        using var dataLease = AcquireDataWriteLease();
        using var machine = EnterContinuityStateMachine();
        // No flag is passed here: any lock refuses, because this path rewrites the inbox through
        // the normal reader.
        RequireContinuityDataOpen();
        var state = RecoverContinuityInbox(
            ReadContinuityInbox(currentTargetHouseholdHash));
        // Only undecided items whose pairing the callback reports as no longer decidable are
        // dropped.
        var drop = state.Items
            .Where(i => i.Receipt.Decision == "received" &&
                        !canStillBeDecided(i.Binding))
            .ToHashSet();
        if (drop.Count == 0) {
            throw new ContinuityExitRefusedException(
                "No balance is waiting from a phone pairing that is no longer active. Nothing was changed.");
        }
        // The aside copy holds the full list as it was, including the items that stay.
        string asideName = ContinuityAsideName(SetAsideOperationSetAside);
        // The whole list is copied aside before it shrinks, so a failure here
        // leaves the inbox untouched.
        DurableFile.WriteAllBytesAtomic(DataPath(asideName), DurableFile.ReadAllBytesShared(
            DataPath(ContinuityInboxFile)));
        // The checkpoint runs after the copy and before the list shrinks.
        checkpoint?.Invoke("after_copy");
        // As in pruning, the dropped packets' clocks become per-device high-water marks, so the
        // same packets can't come back.
        var remainingClocks = state.PrunedClocks is not null
            ? new Dictionary<string, long>(state.PrunedClocks,
                StringComparer.Ordinal)
            : new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var item in drop) {
            remainingClocks[item.Binding.DeviceId] = Math.Max(
                remainingClocks.GetValueOrDefault(item.Binding.DeviceId),
                item.Binding.LogicalClock);
        }
        // This save keeps the revision unchanged, since no receipt is signed here.
        SaveContinuityInbox(state with {
            Items = state.Items.Where(i => !drop.Contains(i)).ToList(),
            PrunedClocks = remainingClocks
        });
        // The outcome reports the aside name and how many items were dropped.
        return new ContinuityUnpairedSetAsideOutcome(asideName, drop.Count);
    }

    public IReadOnlyList<ContinuityInboxItem> ListContinuityItemsAwaitingReview(
        string currentTargetHouseholdHash) {
        // The write lease is taken even for a listing, because the recovery below may write both
        // files.
        using var dataLease = AcquireDataWriteLease();
        using var machine = EnterContinuityStateMachine();
        var state = RecoverContinuityInbox(
            ReadContinuityInbox(currentTargetHouseholdHash));
        // Only items still carrying the "received" decision are returned.
        return state.Items.Where(i => i.Receipt.Decision == "received").ToList();
    }

    public ContinuityReviewView ReadContinuityReview(string currentTargetHouseholdHash, string handoffId) {
        using var dataLease = AcquireDataWriteLease();
        using var machine = EnterContinuityStateMachine();
        var state = RecoverContinuityInbox(
            ReadContinuityInbox(currentTargetHouseholdHash));
        // Single throws when the handoff id is unknown.
        var item = state.Items.Single(i => i.Binding.HandoffId == handoffId);
        ReadLocalRecordFile("accounts.csv");
        ReadLocalRecordFile("account_balances.csv");
        // A closed or missing account is shown as unavailable rather than failing the view.
        var account = LoadAccountsFromFlatFile().SingleOrDefault(a =>
            a.AccountId == item.Proposal.AccountId && !a.Closed);
        // The official revision returned here is what the caller passes back as the expected
        // revision when deciding.
        return new ContinuityReviewView(
            item, ContinuityOfficialRevision(), account?.AccountName ?? "Account unavailable");
    }

    public ContinuityReceipt DecideContinuityReview(
        string currentTargetHouseholdHash, string handoffId, string expectedRevision,
        bool accept, Func<ContinuityBinding, ContinuityTrust> resolveTrust,
        ECDsa receiptSigner, Action<string>? checkpoint = null) {
        using var dataLease = AcquireDataWriteLease();
        using var machine = EnterContinuityStateMachine();
        var state = RecoverContinuityInbox(
            ReadContinuityInbox(currentTargetHouseholdHash));
        // A missing id becomes an InvalidDataException rather than an index error.
        int index = state.Items.FindIndex(i => i.Binding.HandoffId == handoffId);
        if (index < 0) throw new InvalidDataException("Unknown continuity handoff.");
        var item = state.Items[index];
        // The trust and the receipt signer are checked before even a decided item
        // returns its receipt.
        var trust = resolveTrust(item.Binding);
        // Trust and signer are checked first, so even a replay of an already decided item needs
        // valid credentials.
        ContinuityFileV1.ValidateTrust(item.Binding, trust);
        RequireContinuitySigner(trust, receiptSigner);
        // An item already decided returns its earlier receipt, which makes a repeated decision
        // idempotent.
        if (item.Receipt.Decision != "received") return item.Receipt;
        ReadLocalRecordFile("accounts.csv");
        string balances = ReadLocalRecordFile("account_balances.csv");
        // The revision is computed from the same two files that were just read.
        string revision = ContinuityOfficialRevision();
        var account = LoadAccountsFromFlatFile().SingleOrDefault(a =>
            a.AccountId == item.Proposal.AccountId && !a.Closed);
        var rows = LoadAccountBalancesFromFlatFile();
        // The stored date must be exactly yyyy-MM-dd. Any other form throws FormatException.
        var date = DateTime.ParseExact(item.Proposal.AsOf, "yyyy-MM-dd",
                                       CultureInfo.InvariantCulture);
        // Revision is the whole-store freshness fence. The duplicate row check
        // covers the only official writer being used between two reviews.
        bool duplicate = expectedRevision != revision || account is null ||
            rows.Any(b => b.AccountId == item.Proposal.AccountId && b.AsOfDate.Date == date);
        // A refusal always gives "rejected". An accept gives "conflict" when the revision is
        // stale, the account is closed or missing, or a row already exists for that account and
        // date, and "accepted" otherwise.
        string decision = !accept ? "rejected" : duplicate ? "conflict" : "accepted";
        int? balanceId = null; string? saved = null;
        if (decision == "accepted") {
            // The new id is one above the highest existing id; an empty table gives 1. The
            // addition is checked for overflow.
            balanceId = checked((rows.Select(b => b.BalanceId).DefaultIfEmpty(0).Max()) + 1);
            rows.Add(new AccountBalance { BalanceId = balanceId.Value, AccountId = item.Proposal.AccountId,
                AsOfDate = date, Balance = decimal.Parse(item.Proposal.Amount, CultureInfo.InvariantCulture),
                Source = "phone-reviewed:" + item.Binding.PacketId });
            // The balance file text is rendered in memory only; no file is written here.
            saved = AccountBalanceAppendText(rows);
        }
        // Every decision, including a rejection, raises the inbox revision by one.
        long revise = checked(state.Revision + 1);
        var receipt = ContinuityFileV1.SignReceipt(item.Binding, decision, revise,
            Guid.NewGuid().ToString("D"), balanceId, receiptSigner);
        var finished = item with { Receipt = receipt };
        // The checkpoint runs before either commit path.
        checkpoint?.Invoke("before_commit");
        if (saved is null) {
            state.Items[index] = finished;
            // Rejections and conflicts touch only the inbox, so one save is enough.
            SaveContinuityInbox(state with { Revision = revise });
        } else {
            // The before hash comes from the text read at the start of the decision. The after
            // hash and the content come from the rendered text.
            var intent = new ContinuityApplyIntent(finished, LocalRecordHash(balances),
                LocalRecordHash(saved), saved);
            state = state with { Revision = revise, Pending = intent };
            // This save is the commit point. From here a crash leaves an intent that a later read
            // will finish.
            SaveContinuityInbox(state);
            checkpoint?.Invoke("after_commit");
            // A failure after the commit stays visible; the pending decision is
            // finished by a later recovery.
            RecoverContinuityInbox(state, checkpoint);
        }
        return receipt;
    }

    public bool HasPendingContinuityDecision() {
        using var dataLease = AcquireDataWriteLease();
        // The raw inbox is read with no household or encryption checks, and an empty read gives
        // false.
        string text = ReadLocalRecordFile(ContinuityInboxFile);
        return text.Length != 0 && ParseContinuityInbox(text).Pending is not null;
    }

    public void RecoverCommittedContinuityDecision(string currentTargetHouseholdHash) {
        using var dataLease = AcquireDataWriteLease();
        using var machine = EnterContinuityStateMachine();
        RecoverContinuityInbox(ReadContinuityInbox(currentTargetHouseholdHash));
    }

    private string ContinuityOfficialRevision() {
        // Both record files feed the hash, so any change to either one changes the revision.
        var inputs = new[] { ReadLocalRecordFile("accounts.csv"), ReadLocalRecordFile("account_balances.csv") };
        // The tag and both texts are serialized as one JSON array and hashed together.
        return LocalRecordHash(JsonSerializer.Serialize(
            new[] { "continuity-official-v1" }.Concat(inputs).ToArray(),
            LocalRecordStorageJsonContext.Default.StringArray));
    }

    private ContinuityInboxState ReadContinuityInbox(string? target) {
        // Continuity needs encrypted, unlocked records. Otherwise it throws before reading.
        if (!EncryptionEnabled || EncryptionLocked)
            throw new InvalidOperationException("Unlock encrypted desktop records first.");
        // A local household file marks an official phone store, which never takes continuity
        // items.
        if (DataFileExists(LocalHouseholdFile))
            throw new InvalidOperationException("Continuity acceptance targets a desktop household, not an official phone store.");
        string text = ReadLocalRecordFile(ContinuityInboxFile);
        // Empty text with the file present is damage. A missing file starts a fresh state: schema
        // 1, the given target, revision 0, no items, and no intent or pruned clocks.
        if (text.Length == 0) {
            if (DataFileExists(ContinuityInboxFile))
                throw new InvalidDataException("Continuity inbox is empty or damaged.");
            return new ContinuityInboxState(1, target, 0, new(), null, null);
        }
        var state = ParseContinuityInbox(text);
        // The inbox must belong to the caller's household; a null target only matches an inbox
        // with a null hash.
        if (state.TargetHouseholdHash != target) throw new CryptographicException("Inbox belongs to another household.");
        return state;
    }

    private static ContinuityInboxState ParseContinuityInbox(string text) {
        // Duplicate JSON properties are rejected on the raw document before deserialization.
        using (var doc = System.Text.Json.JsonDocument.Parse(text)) RejectDuplicateRecordProperties(doc.RootElement);
        var state = System.Text.Json.JsonSerializer.Deserialize<ContinuityInboxState>(
            text, ContinuityInboxJsonContext.Default.ContinuityInboxState) ??
            throw new InvalidDataException("Missing continuity inbox.");
        // The whole-inbox rules are checked here: schema 1, a valid household hash, a non-negative
        // revision, and at most the item limit. Each item needs a matching binding and receipt,
        // the inbox's household, and a decision revision no greater than the inbox revision.
        if (state.SchemaVersion != 1 || !IsLocalHash(state.TargetHouseholdHash) ||
            state.Revision < 0 || state.Items is null || state.Items.Count > ContinuityInboxLimit ||
            state.Items.Any(i => i is null || i.Binding is null || i.Receipt is null ||
                i.Receipt.Binding != i.Binding || i.Binding.TargetHouseholdHash != state.TargetHouseholdHash ||
                i.Receipt.DecisionRevision > state.Revision) ||
            state.Items.Select(i => (i.Binding.DeviceId, i.Binding.PacketId)).Distinct().Count() != state.Items.Count ||
            state.Items.Select(i => i.Binding.HandoffId).Distinct().Count() != state.Items.Count ||
            state.PrunedClocks is not null &&
            (state.PrunedClocks.Count > 10_000 || state.PrunedClocks.Any(kv =>
                !ContinuityFileV1.PairedDeviceIdText(kv.Key) || kv.Value < 0)))
            throw new InvalidDataException("Invalid continuity inbox.");
        // Each binding and proposal is also validated on its own, and every receipt must be schema
        // 2.
        foreach (var item in state.Items) {
            ContinuityFileV1.ValidateBinding(item.Binding);
            ContinuityFileV1.ValidateProposal(item.Proposal);
            if (item.Receipt.SchemaVersion != 2)
                throw new InvalidDataException("Invalid continuity inbox.");
        }
        return state;
    }

    private ContinuityInboxState RecoverContinuityInbox(
        ContinuityInboxState state, Action<string>? checkpoint = null) {
        var p = state.Pending;
        // With no intent, the state is returned unchanged and nothing is written.
        if (p is null) return state;
        int i = LocateCommittedContinuityDecision(state, p);
        // The balance file must be at exactly one of the intent's two hashes; any other content
        // throws and leaves the intent in place.
        string current = LocalRecordHash(ReadLocalRecordFile("account_balances.csv"));
        if (current != p.BeforeHash && current != p.AfterHash)
            throw new InvalidDataException("Balance records conflict with committed continuity decision.");
        if (current == p.BeforeHash) {
            // At the before hash the prepared content is written, and the ledger caches are
            // dropped so readers see the new row.
            WriteDataText("account_balances.csv", p.BalanceContent);
            InvalidateLedgerCaches();
        }
        // The checkpoint runs after the balance write and before the inbox is cleared.
        checkpoint?.Invoke("after_balance");
        // The revision is not raised again: the intent's receipt already carries the revision
        // committed with it.
        state.Items[i] = p.Item;
        var cleared = state with { Pending = null };
        // Clearing the intent is saved last, so a crash before this point repeats only the
        // idempotent after-hash path.
        SaveContinuityInbox(cleared);
        return cleared;
    }

    private static int LocateCommittedContinuityDecision(ContinuityInboxState state, ContinuityApplyIntent p) {
        // The item is found by full binding equality, not by handoff id alone.
        int i = state.Items.FindIndex(x => x.Binding == p.Item.Binding);
        // Require immediate-predecessor revision and both balance hashes, not merely
        // presence of a pending block.
        if (i < 0 || state.Items[i].Receipt.Decision != "received" ||
            p.Item.Receipt.Decision != "accepted" ||
            p.Item.Receipt.DecisionRevision != state.Revision ||
            p.Item.Receipt.Binding != p.Item.Binding || !IsLocalHash(p.BeforeHash) ||
            !IsLocalHash(p.AfterHash) || p.BalanceContent is null ||
            Encoding.UTF8.GetByteCount(p.BalanceContent) > 8 * 1024 * 1024 ||
            LocalRecordHash(p.BalanceContent) != p.AfterHash)
            throw new InvalidDataException("Invalid committed continuity decision.");
        return i;
    }
}
