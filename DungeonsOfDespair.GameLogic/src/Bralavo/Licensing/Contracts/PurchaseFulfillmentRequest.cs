/*
 * Immutable request record carrying a provider's checkout and payment references together with
 * product, amount, currency and customer details.
 */
namespace Bralavo.Licensing.Contracts
{
    /// <summary>
    /// ExternalPaymentReference, CustomerEmail and CorrelationId may be null, but every parameter
    /// has to be passed because none has a default.
    /// </summary>
    public sealed record PurchaseFulfillmentRequest(
        string Provider,
        string ExternalCheckoutReference,
        string? ExternalPaymentReference,
        string Environment,
        string ProductId,
        int MajorVersion,
        string? CustomerEmail,
        long AmountMinor,
        string Currency,
        bool LiveMode,
        string? CorrelationId);
}
