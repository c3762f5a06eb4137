/*
 * Runs shipping money and inventory transfers as journaled transactions that stay paired with
 * native game saves. Execute durably writes an intent file before touching native state, then
 * applies the slot edits and the bank and cash changes, runs the caller's commit, and appends the
 * committed receipt to SonService.Save.Journal. On failure it undoes each step and either deletes
 * the intent or faults. BeforeSave and SaveCompleted bracket a native save with a checkpoint file
 * that carries a journal hash, while Loaded reconciles the checkpoint and leftover intents.
 * ConfigurePersistence and then a successful Loaded must happen before any transaction or save,
 * and Fail latches a fault that blocks work until Clear.
 */
using System.Globalization;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;

namespace BrateVo;

public static class SonTransactions
{
    /// <summary>
    /// Full path of the folder holding the checkpoint, the intent files and the notices file; it
    /// stays null until ConfigurePersistence runs.
    /// </summary>
    private static string? _directory;
    private static string? _identity;
    /// <summary>
    /// Non-empty only between BeforeSave and SaveCompleted; Saving and the busy checks read it.
    /// </summary>
    private static Guid _saveToken;
    /// <summary>
    /// Journal hash taken at BeforeSave and compared again in SaveCompleted, so any journal change
    /// made during the native save is detected.
    /// </summary>
    private static string? _savingHash;
    /// <summary>
    /// Only a successful Loaded sets this. ConfigurePersistence and Clear reset it, so every rebind
    /// needs a fresh recovery pass.
    /// </summary>
    private static bool _recovered;

    public static bool Busy { get; private set; }
    public static bool Faulted { get; private set; }
    public static string? FaultReason { get; private set; }
    /// <summary>
    /// Put refuses to write unless this flag is set, and WriteSlots sets it only while its action
    /// runs.
    /// </summary>
    internal static bool WritingSlots { get; private set; }
    public static bool PersistenceConfigured => _directory != null && _identity != null;
    internal static string? NoticePath => _directory == null ? null : Path.Combine(_directory, "shipping-notices.json");
    internal static bool Saving => _saveToken != Guid.Empty;
    /// <summary>
    /// Throws instead of returning null, so callers never proceed without the native money manager.
    /// </summary>
    internal static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance ?? throw new InvalidOperationException("Native money manager is unavailable.");

    /// <summary>
    /// One slot change. Before must still match the live slot contents when Execute starts, and
    /// After is what gets written. Owner and Index are copied into the receipt snapshots.
    /// </summary>
    internal sealed record Edit(ItemSlot Slot, string Owner, int Index,
        ItemInstance? Before, ItemInstance? After);
    /// <summary>
    /// Shape of each intent file. SaveIdentity lets Loaded reject intents left by a different game
    /// save.
    /// </summary>
    private sealed record Intent(string SaveIdentity, SonJournalEntry Entry);

    /// <summary>
    /// Refuses to rebind during a transfer or an open save checkpoint. The identity must be
    /// non-blank and at most 512 characters.
    /// </summary>
    public static void ConfigurePersistence(string directory, string saveIdentity)
    {
        if (Busy || _saveToken != Guid.Empty)
            throw new InvalidOperationException("Shipping is busy.");
        if (string.IsNullOrWhiteSpace(saveIdentity) || saveIdentity.Length > 512)
            throw new ArgumentException("A stable game-save identity is required.");
        _directory = Path.GetFullPath(directory);
        _identity = saveIdentity;
        _recovered = false;
        Directory.CreateDirectory(_directory);
    }

    public static Guid BeforeSave()
    {
        if (Busy || SonVanRuntime.Spawning || Faulted || _saveToken != Guid.Empty)
            throw new InvalidOperationException("Shipping cannot be saved now.");
        if (!PersistenceConfigured || !_recovered)
            throw new InvalidOperationException("Bind and recover shipping persistence before saving.");
        // SonVanPersistence.BeforeSave can call Fail, so the fault flag is checked again right
        // after it.
        SonVanPersistence.BeforeSave();
        if (Faulted) throw new InvalidOperationException(FaultReason ?? "Shipping cleanup requires recovery.");
        SonShippingStateRules.Validate(SonService.Save, StrainPersistence.Data.Strains);
        // Receipt ids are captured before pruning, so SaveCompleted also deletes the intent files
        // of receipts that pruning removes.
        _savingReceipts = SonService.Save.Journal.Select(j => j.Id).ToArray();
        SonShippingStateRules.PruneCompleted(SonService.Save, 128);
        // Validation runs again after pruning so that the journal is checked in the form about to
        // be saved.
        SonShippingStateRules.Validate(SonService.Save, StrainPersistence.Data.Strains);
        _savingHash = JournalHash();
        // The checkpoint is written with its flag false, marking a save in progress; SaveCompleted
        // rewrites it with true. A write failure faults the system and rethrows.
        _saveToken = Guid.NewGuid();
        try { WriteCheckpoint(new(_identity!, _saveToken, false, _savingHash)); }
        catch (Exception ex)
        {
            Fail("Could not begin the paired save checkpoint: " + ex.Message);
            throw;
        }
        return _saveToken;
    }
    /// <summary>
    /// Must receive the token BeforeSave returned. The finally block clears the save state on every
    /// path, including the fault paths.
    /// </summary>
    public static void SaveCompleted(Guid token, bool nativeAndSonSaveSucceeded)
    {
        if (token == Guid.Empty || token != _saveToken)
            throw new InvalidOperationException("Unknown shipping save checkpoint.");
        try
        {
            // If either save failed, the checkpoint stays in its in-progress form and the intents
            // stay on disk, and the fault blocks further shipping.
            if (!nativeAndSonSaveSucceeded || SaveManager.SaveError)
            {
                Fail("Native and SON save did not both complete. Restore a matching game-save backup before continuing shipping.");
                return;
            }
            if (JournalHash() != _savingHash) throw new InvalidDataException("SON changed while the native save was in progress.");
            WriteCheckpoint(new(_identity!, token, true, _savingHash!));
            // Intents are deleted only after the completed checkpoint is durably written.
            foreach (Guid id in _savingReceipts) DeleteIntent(id);
        }
        catch (Exception ex) { Fail("Could not finalize shipping checkpoint: " + ex.Message); throw; }
        finally { _saveToken = Guid.Empty; _savingReceipts = []; _savingHash = null; }
    }

    /// <summary>
    /// Does nothing when unbound. Any error here becomes a fault, and _recovered stays false.
    /// </summary>
    internal static void Loaded()
    {
        if (!PersistenceConfigured) return;
        try
        {
            var checkpointPath = Path.Combine(_directory!, "shipping-checkpoint.json");
            if (!File.Exists(checkpointPath))
            {
                // A missing checkpoint is accepted only when the journal is empty and no intent
                // files exist. A fresh checkpoint with the current hash is then written so later
                // loads find one.
                if (SonService.Save.Journal.Count != 0 || Directory.EnumerateFiles(_directory!, "*.son-intent.json").Any())
                    throw new InvalidDataException("Shipping has no verified native save checkpoint.");
                WriteCheckpoint(new(_identity!, Guid.NewGuid(), true, JournalHash()));
            }
            var checkpoint = JsonSerializer.Deserialize<SonShippingCheckpoint>(File.ReadAllText(checkpointPath))!;
            SonShippingStateRules.ValidateCheckpoint(checkpoint, _identity!, SonService.Save.Journal,
                SonService.Save.BankRoundingCreditCents, SonService.Save.CashRoundingCreditCents);
            foreach (var path in Directory.EnumerateFiles(_directory!, "*.son-intent.json"))
            {
                // Caps each intent file at 4 MiB (4L << 20) before reading it.
                if (new FileInfo(path).Length > 4L << 20) throw new InvalidDataException("Oversized shipping intent.");
                var intent = JsonSerializer.Deserialize<Intent>(File.ReadAllText(path))
                    ?? throw new InvalidDataException("Empty shipping intent.");
                if (intent.SaveIdentity != _identity) throw new InvalidDataException("Shipping intent belongs to another save.");
                var current = SonService.Save.Journal.SingleOrDefault(j => j.Id == intent.Entry.Id);
                // A rolled-back intent whose receipt is absent from the journal is consistent, so
                // its file is simply removed.
                if (intent.Entry.Phase == SonJournalPhase.RolledBack && current == null) { File.Delete(path); continue; }
                // A receipt present in the journal must serialize identically to its intent with
                // the phase set to Committed, so both Prepared and Committed intents can match. An
                // intent with no journal receipt that is not RolledBack falls through and is
                // deleted.
                if (current != null && JsonSerializer.Serialize(current) !=
                    JsonSerializer.Serialize(intent.Entry with { Phase = SonJournalPhase.Committed }))
                    throw new InvalidDataException("Saved shipping receipt differs from its intent.");
                File.Delete(path);
            }
            _recovered = true;
            RefreshBankDisplay();
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Ordered gate checked before each transfer: the fault first, then the binding and recovery,
    /// then any concurrent activity, then the availability of the network.
    /// </summary>
    internal static void RequireReady()
    {
        if (Faulted) throw new InvalidOperationException(FaultReason ?? "Shipping recovery is required.");
        if (!PersistenceConfigured || !_recovered)
            throw new InvalidOperationException("Shipping persistence has not been bound and recovered for this game save.");
        if (Busy || SonVanRuntime.Spawning || _saveToken != Guid.Empty ||
            InventoryExchange.IsBusy || SupplierDropBox.Busy)
            throw new InvalidOperationException("Wait for the current exchange or save to finish.");
        InventoryExchange.RequireReady();
        if (!SonService.Ready || !SonService.Unlocked || !SonService.PhoneInstalled)
            throw new InvalidOperationException("The SON network is not available yet.");
        RefreshBankDisplay();
    }

    /// <summary>
    /// Pushes the native online balance to the HUD. Failures are only logged so that a display
    /// problem cannot abort a transfer.
    /// </summary>
    private static void RefreshBankDisplay()
    {
        try
        {
            var display = HUD.Instance?.OnlineBalanceDisplay;
            if (display != null) display.SetBalance(Money.sync___get_value_onlineBalance());
        }
        catch (Exception ex) { BrateVoMod.Log.Warning("SON bank display refresh failed: " + ex.Message); }
    }

    internal static void RequireStationIdle()
    {
        var reason = StationBlockReason;
        if (reason != null) throw new InvalidOperationException(reason);
    }

    /// <summary>
    /// The first matching condition wins, so the fault message takes precedence over the busy
    /// messages; null means the station is idle.
    /// </summary>
    internal static string? StationBlockReason =>
        Faulted ? ModText.T("SON save recovery required. Quit without saving and restore a matching backup.") :
        ReGeneRuntime.Faulted ? ModText.T("Station inventory recovery failed. Quit without saving.") :
        ReGeneRuntime.Saving ? ModText.T("Wait for the game save to finish.") :
        Busy || ReGeneRuntime.Busy ? ModText.T("Wait for the current inventory exchange to finish.") : null;

    /// <summary>
    /// Converts a native float to whole cents, rounding half away from zero. For example, 19.99f is
    /// about 19.9899997711 as a double, which gives 1998.99997 and rounds to 1999.
    /// </summary>
    internal static long Cents(float value, string account = "money")
    {
        var raw = value.ToString("R", CultureInfo.InvariantCulture);
        if (!float.IsFinite(value) || value < 0)
            throw new InvalidOperationException($"Native {account} balance is invalid ({raw}). It must be finite and non-negative.");
        double cents = Math.Round((double)value * 100, MidpointRounding.AwayFromZero);
        // The range is checked before the cast because converting an out-of-range double to long
        // is unspecified in C#.
        if (cents >= long.MaxValue)
            throw new InvalidOperationException($"Native {account} balance exceeds SON's supported receipt range ({raw}).");
        return (long)cents;
    }

    /// <summary>
    /// Converts cents to a float, which can lose precision at large values. The result must be
    /// finite and within the long cents range.
    /// </summary>
    private static float NativeAmount(long cents)
    {
        var value = (float)(cents / 100d);
        if (!float.IsFinite(value) || Math.Abs((double)value * 100) >= long.MaxValue)
            throw new InvalidOperationException("This amount exceeds SON's supported native currency range.");
        return value;
    }

    /// <summary>
    /// The nearest float can represent more cents than were asked for, so it steps down one float.
    /// For example, 20000001 cents becomes 200000.015625f, which reads back as 20000002, so the
    /// value drops to 200000f (20000000); Execute keeps the 1-cent difference as rounding credit.
    /// </summary>
    private static float NativeBalance(long cents)
    {
        var value = NativeAmount(cents);
        if (Cents(value) > cents) value = MathF.BitDecrement(value);
        return value;
    }

    /// <summary>
    /// Spendable cash is the native cash balance plus the stored rounding credit, and the addition
    /// is checked.
    /// </summary>
    internal static long CashAvailableCents => checked(Cents(InventoryExchange.Inventory.cashInstance.Balance,
        "cash") + SonService.Save.CashRoundingCreditCents);

    /// <summary>
    /// Builds a Prepared receipt stamped with the current game minute. Execute later fills in the
    /// before-cents and the slot snapshots.
    /// </summary>
    internal static SonJournalEntry Receipt(Guid id, Guid work, SonJournalKind kind,
        long bank = 0, long cash = 0, int line = -1, int quantity = 0,
        string item = "", long revision = 0)
        => new()
        {
            Id = id, WorkId = work, Kind = kind, Phase = SonJournalPhase.Prepared,
            GameMinute = SonService.GameMinute, BankDeltaCents = bank,
            CashDeltaCents = cash, Line = line, Quantity = quantity,
            ItemId = item, Revision = revision
        };

    /// <summary>
    /// Performs one shipping transfer. The intent is persisted first, then the slots are written,
    /// then the bank and cash are set and verified, then commit runs and the results are verified
    /// again, and finally the Committed receipt is journaled and persisted. The rollback delegate
    /// must undo whatever commit changed.
    /// </summary>
    internal static void Execute(SonJournalEntry entry, IReadOnlyList<Edit> edits,
        Action commit, Action rollback)
    {
        RequireReady();
        // Receipt ids must be unique, so replaying an already-journaled id is refused.
        if (SonService.Save.Journal.Any(j => j.Id == entry.Id))
            throw new InvalidOperationException("Transaction already committed.");
        var money = Money; var inventory = InventoryExchange.Inventory;
        var bankBefore = money.sync___get_value_onlineBalance();
        var cashBefore = inventory.cashInstance.Balance;
        var earningsBefore = money.sync___get_value_lifetimeEarnings();
        var bankCreditBefore = SonService.Save.BankRoundingCreditCents;
        var cashCreditBefore = SonService.Save.CashRoundingCreditCents;
        // Rounding credits must lie between 0 and 10^12 cents.
        if (bankCreditBefore < 0 || bankCreditBefore > 1_000_000_000_000 ||
            cashCreditBefore < 0 || cashCreditBefore > 1_000_000_000_000)
            throw new InvalidDataException("Invalid shipping money rounding credit.");
        // The totals include the rounding credit. For example, a bank of 10.00 with a 1-cent
        // credit is 1001 cents, so a debit of 1001 is allowed and leaves 0.
        var bankBeforeCents = checked(Cents(bankBefore, "bank") + bankCreditBefore);
        var cashBeforeCents = checked(Cents(cashBefore, "cash") + cashCreditBefore);
        var bankAfterCents = checked(bankBeforeCents + entry.BankDeltaCents);
        var cashAfterCents = checked(cashBeforeCents + entry.CashDeltaCents);
        if (bankAfterCents < 0 || cashAfterCents < 0)
            throw new InvalidOperationException((bankAfterCents < 0 ? "Insufficient bank balance." : "Insufficient cash."));
        // An account with a zero delta keeps its exact native float and its existing credit.
        float bankAfter = entry.BankDeltaCents == 0 ? bankBefore : NativeBalance(bankAfterCents);
        float cashAfter = entry.CashDeltaCents == 0 ? cashBefore : NativeBalance(cashAfterCents);
        // The new credit is the exact target minus what the native float actually holds.
        // NativeBalance keeps that float at or below the target, so the credit is not negative.
        long bankCreditAfter = entry.BankDeltaCents == 0 ? bankCreditBefore :
            checked(bankAfterCents - Cents(bankAfter, "bank"));
        long cashCreditAfter = entry.CashDeltaCents == 0 ? cashCreditBefore :
            checked(cashAfterCents - Cents(cashAfter, "cash"));
        float payment = NativeAmount(entry.BankDeltaCents);
        // Each edit must target a distinct slot (by Pointer), and each slot must still hold its
        // Before contents.
        if (edits.Select(e => e.Slot.Pointer).Distinct().Count() != edits.Count ||
            edits.Any(e => !Same(e.Slot.ItemInstance, e.Before)))
            throw new InvalidOperationException("Inventory changed before the shipping transfer.");
        // The before-cents and the slot snapshots are attached before the first Persist, so the
        // intent on disk describes the whole transfer.
        entry = entry with { BankBeforeCents = bankBeforeCents, CashBeforeCents = cashBeforeCents,
            Before = edits.Select(e => Snapshot(e, e.Before)).ToArray(),
            After = edits.Select(e => Snapshot(e, e.After)).ToArray() };
        // A copy of the native ledger is taken so a rollback can restore it exactly.
        var ledgerBefore = money.ledger.ToArray();

        Busy = true; bool persisted = false, notify = false;
        try
        {
            // The intent becomes durable before any native state changes. If this write fails,
            // persisted stays false and nothing is rolled back.
            Persist(entry); persisted = true;
            WriteSlots(() => { foreach (var e in edits) Put(e.Slot, e.After); });
            if (edits.Any(e => !Same(e.Slot.ItemInstance, e.After)))
                throw new InvalidOperationException("Native transfer was rejected.");
            if (entry.BankDeltaCents != 0)
            {
                money.sync___set_value_onlineBalance(bankAfter, true);
                // The ledger entry is tagged with the receipt id in "N" format.
                money.ledger.Add(new Transaction("Son's Shipping", payment, 1f, entry.Id.ToString("N")));
                money.HasChanged = true;
            }
            if (entry.CashDeltaCents != 0)
            {
                inventory.cashInstance.SetBalance(cashAfter, true);
                inventory.cashSlot.ItemDataChanged();
            }
            SonService.Save.BankRoundingCreditCents = bankCreditAfter;
            SonService.Save.CashRoundingCreditCents = cashCreditAfter;
            // The balances are compared with exact float equality against the values that were
            // just set.
            if (money.sync___get_value_onlineBalance() != bankAfter || inventory.cashInstance.Balance != cashAfter ||
                edits.Any(e => !Same(e.Slot.ItemInstance, e.After)))
                throw new InvalidOperationException("Native payment or inventory verification failed.");
            // The caller's commit runs only after the native changes are verified, and everything
            // is checked again afterwards in case commit altered money, credits or slots.
            commit();
            if (money.sync___get_value_onlineBalance() != bankAfter || inventory.cashInstance.Balance != cashAfter ||
                SonService.Save.BankRoundingCreditCents != bankCreditAfter ||
                SonService.Save.CashRoundingCreditCents != cashCreditAfter ||
                edits.Any(e => !Same(e.Slot.ItemInstance, e.After)))
                throw new InvalidOperationException("Money or inventory changed during shipping completion.");
            var committed = entry with { Phase = SonJournalPhase.Committed };
            // The receipt is appended and then validated. The serialized strain data must stay
            // under 67,043,328 bytes or the transfer is undone.
            SonService.Save.Journal.Add(committed);
            SonShippingStateRules.Validate(SonService.Save, StrainPersistence.Data.Strains);
            if (JsonSerializer.SerializeToUtf8Bytes(StrainPersistence.Data, new JsonSerializerOptions { WriteIndented = true })
                .Length > 67_043_328)
                throw new InvalidOperationException("Shipping history has reached the strain save's size limit.");
            // The intent file for this id is overwritten with the Committed phase.
            Persist(committed);
            notify = true;
        }
        catch (Exception ex)
        {
            if (persisted)
            {
                var recoveryErrors = new List<Exception>();
                // Restore records each failure and carries on, so every undo step is attempted
                // before the errors are reported.
                void Restore(Action action)
                {
                    try { action(); }
                    catch (Exception restoreError) { recoveryErrors.Add(restoreError); }
                }

                try
                {
                    // The undo runs in a fixed order: the journal receipt, the caller's rollback,
                    // the credits, each slot, the bank, lifetime earnings, the ledger, then cash.
                    Restore(() => SonService.Save.Journal.RemoveAll(j => j.Id == entry.Id));
                    Restore(rollback);
                    Restore(() => { SonService.Save.BankRoundingCreditCents = bankCreditBefore;
                        SonService.Save.CashRoundingCreditCents = cashCreditBefore; });
                    foreach (var edit in edits) Restore(() => WriteSlots(() => Put(edit.Slot, edit.Before)));
                    Restore(() => money.sync___set_value_onlineBalance(bankBefore, true));
                    Restore(() => money.sync___set_value_lifetimeEarnings(earningsBefore, true));
                    Restore(() => { money.ledger.Clear(); foreach (var t in ledgerBefore) money.ledger.Add(t); });
                    Restore(() => { inventory.cashInstance.SetBalance(cashBefore, true); inventory.cashSlot.ItemDataChanged(); });
                    // The restored state is verified, and any collected undo error also counts as
                    // a rollback failure.
                    if (money.sync___get_value_onlineBalance() != bankBefore ||
                        inventory.cashInstance.Balance != cashBefore ||
                        SonService.Save.BankRoundingCreditCents != bankCreditBefore ||
                        SonService.Save.CashRoundingCreditCents != cashCreditBefore ||
                        edits.Any(e => !Same(e.Slot.ItemInstance, e.Before)))
                        throw new InvalidOperationException("Rollback verification failed.");
                    if (recoveryErrors.Count != 0) throw new AggregateException(recoveryErrors);
                    // After a clean rollback the intent is rewritten as RolledBack before
                    // deletion, so a leftover file is still one that Loaded removes without error.
                    Persist(entry with { Phase = SonJournalPhase.RolledBack });
                    DeleteIntent(entry.Id);
                }
                catch (Exception rollbackError)
                {
                    BrateVoMod.Log.Error("Shipping " + entry.Kind + " failed: " + ex + "\nRollback failed: " + rollbackError);
                    Fail("Shipping rollback failed: " + rollbackError.Message);
                }
            }
            else Fail("Could not durably record shipping intent: " + ex.Message);
            // The rethrown message is the fault reason when faulted; otherwise it reports a
            // completed rollback.
            throw new InvalidOperationException(Faulted ? FaultReason : "Shipping transfer failed and was rolled back. " + ex.Message, ex);
        }
        finally
        {
            // NotifyChanged runs only after a full commit. Busy is cleared in the inner finally
            // even if the notification throws.
            RefreshBankDisplay();
            try { if (notify) SonService.NotifyChanged(); }
            catch (Exception ex) { BrateVoMod.Log.Warning("Shipping committed; UI refresh failed: " + ex.Message); }
            finally { Busy = false; }
        }
    }

    /// <summary>
    /// The previous flag is restored afterwards, so nested WriteSlots calls keep the outer
    /// authorization.
    /// </summary>
    internal static void WriteSlots(Action action)
    {
        var previous = WritingSlots; WritingSlots = true;
        try { action(); } finally { WritingSlots = previous; }
    }

    /// <summary>
    /// Two nulls count as equal. Otherwise both items need the same definition ID, the same
    /// quantity and the same item-data JSON.
    /// </summary>
    internal static bool Same(ItemInstance? a, ItemInstance? b)
        => a == null ? b == null :
        b != null && a.Definition.ID == b.Definition.ID && a.Quantity == b.Quantity &&
        a.GetItemData().GetJson(false) == b.GetItemData().GetJson(false);

    /// <summary>
    /// Stores a copy of the item through SonSampleRules.WriteReserved, which receives the slot's
    /// current lock flags and a setter for them. The write is then confirmed to match.
    /// </summary>
    internal static void Put(ItemSlot slot, ItemInstance? item)
    {
        if (!WritingSlots) throw new InvalidOperationException("Shipping slot writes require an authorized transaction.");
        SonSampleRules.WriteReserved(slot.IsAddLocked, slot.IsRemovalLocked,
            (add, remove) => { slot.SetIsAddLocked(add); slot.SetIsRemovalLocked(remove); },
            () => { if (item == null) slot.ClearStoredInstance(true); else slot.SetStoredItem(item.GetCopy(item.Quantity), true); if (!Same(slot.ItemInstance, item)) throw new InvalidOperationException("Native slot rejected shipping contents."); });
    }

    /// <summary>
    /// An empty slot gives a snapshot with null data type and null JSON.
    /// </summary>
    private static SonSlotSnapshot Snapshot(Edit e, ItemInstance? item)
    {
        var data = item?.GetItemData();
        return new(e.Owner, e.Index, data?.DataType, data?.GetJson(false));
    }

    private static string IntentPath(Guid id) => Path.Combine(_directory!, id.ToString("N") + ".son-intent.json");
    /// <summary>
    /// Each receipt id maps to one intent file, so every Persist overwrites that id's previous
    /// phase.
    /// </summary>
    private static void Persist(SonJournalEntry entry)
        => WriteDurable(IntentPath(entry.Id), JsonSerializer.SerializeToUtf8Bytes(new Intent(_identity!, entry)));

    private static string JournalHash() => SonShippingStateRules.JournalHash(
        SonService.Save.Journal, SonService.Save.BankRoundingCreditCents, SonService.Save.CashRoundingCreditCents);

    private static void WriteCheckpoint(SonShippingCheckpoint value)
        => WriteDurable(Path.Combine(_directory!, "shipping-checkpoint.json"), JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>
    /// Writes a temporary file with write-through and a flushed stream, then replaces or moves it
    /// into place, so the target path never holds a partly written file.
    /// </summary>
    private static void WriteDurable(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes); stream.Flush(true); }
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }

    /// <summary>
    /// Does nothing when unbound.
    /// </summary>
    private static void DeleteIntent(Guid id)
    {
        if (_directory != null) File.Delete(IntentPath(id));
    }

    /// <summary>
    /// The fault stays latched; only Clear resets it.
    /// </summary>
    internal static void Fail(string message)
    {
        Faulted = true; FaultReason = message;
        BrateVoMod.Log.Error("Son's Shipping stopped: " + message);
    }

    /// <summary>
    /// The receipt ids captured by BeforeSave, whose intents are deleted once the save completes.
    /// </summary>
    private static Guid[] _savingReceipts = [];

    /// <summary>
    /// Resets everything, including the fault and the binding, so ConfigurePersistence and Loaded
    /// are needed again.
    /// </summary>
    internal static void Clear()
    {
        Busy = false; Faulted = false; FaultReason = null; WritingSlots = false;
        _recovered = false;
        _saveToken = Guid.Empty; _savingReceipts = []; _savingHash = null;
        _directory = null; _identity = null;
    }
}
