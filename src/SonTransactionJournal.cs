/*
 * Immutable records for the shipping transaction journal. Each entry carries slot snapshots before
 * and after, plus bank and cash balances and deltas in cents. A checkpoint ties a save identity
 * and token to a journal hash.
 */
using System;

namespace BrateVo;

public sealed record SonSlotSnapshot(string Owner, int Index, string DataType, string Json);

public sealed record SonShippingCheckpoint(string SaveIdentity, Guid Token, bool Complete,
    string JournalHash);

public sealed record SonJournalEntry
{
    public Guid Id { get; init; }
    public Guid WorkId { get; init; }
    public SonJournalKind Kind { get; init; }
    public SonJournalPhase Phase { get; init; }
    public long GameMinute { get; init; }
    public long Revision { get; init; }
    /// <summary>
    /// An entry that never sets Line keeps -1.
    /// </summary>
    public int Line { get; init; } = -1;
    public int Quantity { get; init; }
    public long BankDeltaCents { get; init; }
    public long CashDeltaCents { get; init; }
    public long BankBeforeCents { get; init; }
    public long CashBeforeCents { get; init; }
    public string ItemId { get; init; } = "";
    public SonSlotSnapshot[] Before { get; init; } = Array.Empty<SonSlotSnapshot>();
    public SonSlotSnapshot[] After { get; init; } = Array.Empty<SonSlotSnapshot>();
}
