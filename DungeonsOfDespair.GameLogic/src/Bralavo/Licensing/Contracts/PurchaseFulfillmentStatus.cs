namespace Bralavo.Licensing.Contracts
{
    /// <summary>
    /// Same ordering rule as the other contract enums: Fulfilled is 0 and Failed is 1.
    /// </summary>
    public enum PurchaseFulfillmentStatus
    {
        Fulfilled,
        Failed
    }
}
