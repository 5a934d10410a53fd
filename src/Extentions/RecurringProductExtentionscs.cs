/*
 * Produces UTC date strings in yyyyMMdd form for the start and end of a recurring schedule. The
 * end is today plus the given number of periods.
 */
using System;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Extentions
{
    public static class RecurringProductExtentionscs
    {
        public static string GetStartDate()
        {
            return DateTime.UtcNow.ToString("yyyyMMdd");
        }

        public static string GetEndDate(RecurringProductCyclePeriod period, int length)
        {
            var endDate = DateTime.UtcNow;

            // An unlisted period leaves the end date at today. AddMonths clamps to the month's
            // last day, so one month from 31 January ends on the last day of February.
            switch (period)
            {
                case RecurringProductCyclePeriod.Days:
                    endDate = endDate.AddDays(length);
                    break;
                case RecurringProductCyclePeriod.Weeks:
                    endDate = endDate.AddDays(length * 7);
                    break;
                case RecurringProductCyclePeriod.Months:
                    endDate = endDate.AddMonths(length);
                    break;
                case RecurringProductCyclePeriod.Years:
                    endDate = endDate.AddYears(length);
                    break;
                default:
                    break;
            }

            return endDate.ToString("yyyyMMdd");
        }
    }
}
