/*
 * Payment order data plus a parser that turns a server status string into PaymentState, where only
 * Pending counts as unfinished.
 */
namespace SyleVia.Models;

public sealed class PaymentOrder
{
    public string OrderNo { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public long AmountFen { get; set; }
    public string Method { get; set; } = string.Empty;
    public string? PaymentUrl { get; set; }
    public string? ErrorMessage { get; set; }
}

public enum PaymentState
{
    Pending,
    Paid,
    Failed,
    Cancelled,
    Expired
}

public static class PaymentStatus
{
    /// <summary>
    /// Trims and lowercases with the invariant culture before matching, so " PAID " gives Paid;
    /// null, empty and any unrecognised text all become Pending, so the order stays open.
    /// </summary>
    public static PaymentState Parse(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "paid" => PaymentState.Paid,
        "failed" => PaymentState.Failed,
        "cancelled" or "canceled" => PaymentState.Cancelled,
        "expired" or "closed" => PaymentState.Expired,
        _ => PaymentState.Pending
    };

    public static bool IsTerminal(PaymentState state) => state != PaymentState.Pending;
}
