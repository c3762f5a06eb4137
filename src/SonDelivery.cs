/*
 * Immutable records describe a delivery. Cargo lines carry ordered and remaining counts with
 * prices in cents, and each transfer ties a quantity and cash debit to an order, revision and
 * cargo line.
 */
using System;

namespace BrateVo;

public sealed record SonCargoLine(string ItemId, int Ordered, int Remaining,
                                  long UnitPriceCents);
public sealed record SonTransfer(Guid Id, Guid OrderId, long Revision, int Line,
                                 int Quantity, long CashDebitCents);
/// <summary>
/// Revision, warning flag, order number and arrival delay default to zero, false and null when
/// omitted.
/// </summary>
public sealed record SonDelivery(Guid Id, string PropertyId, SonPaymentMode Payment,
                                 SonVisit Visit, SonDeliveryStatus Status,
                                 SonCargoLine[] Cargo, SonTransfer[] Transfers,
                                 long Revision = 0, bool WarningSent = false,
                                 string OrderNumber = null,
                                 double ArrivalDelaySecondsRemaining = 0);
