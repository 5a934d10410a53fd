/*
 * Converts an amount in the primary store currency into the given currency, resolving the currency
 * service and cart settings from the engine container on each call.
 */
using System.Threading.Tasks;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Extentions
{
    public static class CurrecyExtensions
    {
        public static async Task<decimal> ConvertAmountToCurrencyAsync(this Currency currency, decimal amount)
        {
            var currencyService = EngineContext.Current.Resolve<ICurrencyService>();
            var shoppingCartSettings = EngineContext.Current.Resolve<ShoppingCartSettings>();

            amount = await currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);

            // Rounding runs only after conversion, and only when the cart settings enable rounding
            // during calculation, so the result matches calculated prices.
            if (shoppingCartSettings.RoundPricesDuringCalculation)
            {
                var priceCalculationService = EngineContext.Current.Resolve<IPriceCalculationService>();
                amount = await priceCalculationService.RoundPriceAsync(amount, currency);
            }

            return amount;
        }
    }
}
