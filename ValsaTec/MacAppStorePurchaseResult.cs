/*
 * Reports Mac App Store purchase state, though every service method returns an already completed
 * result without any store request. Entitlement reads as Inactive, purchase and restore read as
 * ProductUnavailable, and productId is ignored.
 */
using System.Threading.Tasks;
using Avalonia.Threading;

namespace ValsaTec
{
    internal sealed class MacAppStorePurchaseResult
    {
        /// <summary>
        /// Message defaults to an empty string and is stored as given.
        /// </summary>
        public MacAppStorePurchaseResult(MacAppStorePurchaseStatus status, string message = "")
        {
            Status = status;
            Message = message;
        }

        public MacAppStorePurchaseStatus Status { get; }
        public string Message { get; }
        /// <summary>
        /// Each flag tests exactly one status, and Inactive has no flag of its own, so an Inactive
        /// result has all four flags false.
        /// </summary>
        public bool IsActive => Status == MacAppStorePurchaseStatus.Active;
        public bool IsUnavailable => Status == MacAppStorePurchaseStatus.ProductUnavailable;
        public bool IsError => Status == MacAppStorePurchaseStatus.Error;
        public bool IsPending => Status == MacAppStorePurchaseStatus.Pending;
    }

    internal static class MacAppStorePurchaseService
    {
        private const int OperationTimeoutSeconds = 45;
        public static Task<MacAppStorePurchaseResult> GetEntitlementAsync(string productId)
        {
            return Task.FromResult(new MacAppStorePurchaseResult(MacAppStorePurchaseStatus.Inactive));
        }

        public static Task<MacAppStorePurchaseResult> PurchaseAsync(string productId)
        {
            return Task.FromResult(new MacAppStorePurchaseResult(
                MacAppStorePurchaseStatus.ProductUnavailable));
        }

        public static Task<MacAppStorePurchaseResult> RestoreAsync()
        {
            return Task.FromResult(new MacAppStorePurchaseResult(
                MacAppStorePurchaseStatus.ProductUnavailable));
        }
    }
}
