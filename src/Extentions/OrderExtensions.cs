/*
 * Checks an order's items for recurring products and returns a tuple of error message, cycle
 * length, cycle period and total cycles. Each item's product is loaded in turn, and every
 * recurring one must match the first on all three values. The error is empty when the order is
 * consistent. It holds a localized message when two recurring products disagree.
 */
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Extentions
{
    public static class OrderExtensions
    {
        public static async Task<(string, int, RecurringProductCyclePeriod, int)> GetRecurringCycleInfoAsync(this Order order)
        {
            var error = "";
            int cycleLength = 0;
            RecurringProductCyclePeriod cyclePeriod = default;
            int totalCycles = 0;

            // These record the first recurring product's values; a null length after the loop
            // means no recurring product was found.
            int? _cycleLength = null;
            RecurringProductCyclePeriod? _cyclePeriod = null;
            int? _totalCycles = null;

            var orderService = EngineContext.Current.Resolve<IOrderService>();
            var productService = EngineContext.Current.Resolve<IProductService>();

            var recurringItems = await orderService.GetOrderItemsAsync(order.Id);
            foreach (var sci in recurringItems)
            {
                var product = await productService.GetProductByIdAsync(sci.ProductId);
                if (product == null)
                {
                    // A missing product aborts the whole check with an exception rather than
                    // skipping the item.
                    throw new NopException($"Product with id = {sci.ProductId} couldn't be loaded.");
                }

                if (product.IsRecurring)
                {
                    // The message is fetched as soon as any recurring product is met, but only a
                    // mismatch branch returns it. Both normal exits below return an empty string.
                    error = await EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync("Fox.GPHostedPayment.OneRecurringProductPerOrder");

                    // Check if no other products in order have different cycle lengths, periods or total cycles (single error message covers all).
                    if (_cycleLength.HasValue && _cycleLength.Value != product.RecurringCycleLength)
                    {
                        // On a mismatch the numeric results are still unset. For example, cycle
                        // lengths 30 then 60 return (message, 0, default period, 0).
                        return (error, cycleLength, cyclePeriod, totalCycles);
                    }

                    _cycleLength = product.RecurringCycleLength;

                    if (_cyclePeriod.HasValue && _cyclePeriod.Value != product.RecurringCyclePeriod)
                    {
                        return (error, cycleLength, cyclePeriod, totalCycles);
                    }
                    _cyclePeriod = product.RecurringCyclePeriod;

                    if (_totalCycles.HasValue && _totalCycles.Value != product.RecurringTotalCycles)
                    {
                        return (error, cycleLength, cyclePeriod, totalCycles);
                    }
                    _totalCycles = product.RecurringTotalCycles;
                }
            }

            // An order with no recurring item yields an empty error with zero and default values.
            if (!_cycleLength.HasValue)
            {
                return (string.Empty, cycleLength, cyclePeriod, totalCycles);
            }

            cycleLength = _cycleLength.Value;
            cyclePeriod = _cyclePeriod.Value;
            totalCycles = _totalCycles.Value;

            return (string.Empty, cycleLength, cyclePeriod, totalCycles);

        }
    }
}
