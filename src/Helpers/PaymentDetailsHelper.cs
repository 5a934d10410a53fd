using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Helpers
{
    /// <summary>
    /// Helpers for extracting and formatting Global Payments AVS/CVV (and related
    /// payment-parameter) response data for display.
    /// </summary>
    public static class PaymentDetailsHelper
    {
        /// <summary>Display name for the AVS result, shared by the UI and order note.</summary>
        public const string AvsResultName = "AVS result";

        /// <summary>Display name for the CVV2 result, shared by the UI and order note.</summary>
        public const string Cvv2ResultName = "CVV2 result";

        /// <summary>Display name for the paid-with method, shared by the UI and order note.</summary>
        public const string PaidWithName = "Paid with";

        /// <summary>
        /// Title of the order note that carries the formatted payment details.
        /// </summary>
        public const string OrderNoteTitle = "Global Payments payment details";

        #region Field names

        /// <summary>Global Payments AVS address result field name.</summary>
        public const string AvsAddressResultField = "AVSADDRESSRESULT";

        /// <summary>Global Payments AVS postcode result field name.</summary>
        public const string AvsPostcodeResultField = "AVSPOSTCODERESULT";

        /// <summary>Global Payments CVN result field name.</summary>
        public const string CvnResultField = "CVNRESULT";

        /// <summary>Global Payments payment method field name.</summary>
        public const string PaymentMethodField = "PAYMENTMETHOD";

        /// <summary>Global Payments ECI field name.</summary>
        public const string EciField = "ECI";

        #endregion

        #region Lookup tables

        /// <summary>Friendly meanings for common AVS address and postcode result values.</summary>
        private static readonly Dictionary<string, string> AvsResults = new(StringComparer.OrdinalIgnoreCase)
        {
            {"MATCHED", "matched"},
            {"NOTMATCHED", "not matched"},
            {"NOTCHECKED", "not checked"},
            {"NOTPROVIDED", "not provided"}
        };

        /// <summary>Friendly meanings for common CVN result values.</summary>
        private static readonly Dictionary<string, string> Cvn = new(StringComparer.OrdinalIgnoreCase)
        {
            {"MATCHED", "matched"},
            {"NOTMATCHED", "not matched"},
            {"NOTCHECKED", "security code not checked"},
            {"NOTPROVIDED", "security code not provided"}
        };

        /// <summary>Friendly meanings for normalised payment-method values.</summary>
        private static readonly Dictionary<string, string> PaymentMethods = new(StringComparer.OrdinalIgnoreCase)
        {
            {"PAYPAL", "PayPal"},
            {"CARD", "Card"},
            {"CREDITCARD", "Card"}
        };

        /// <summary>Electronic Commerce Indicator (ECI) meanings for supported values.</summary>
        private static readonly Dictionary<string, string> EciMeanings = new(StringComparer.OrdinalIgnoreCase)
        {
            {"00", "Non-3DS / insecure payment"},
            {"0", "Non-3DS / insecure payment"},
            {"01", "Attempted 3DS, no authentication"},
            {"1", "Attempted 3DS, no authentication"},
            {"02", "Fully 3DS authenticated"},
            {"2", "Fully 3DS authenticated"}
        };

        #endregion

        /// <summary>
        /// Payment data extracted from a Global Payments response. All properties are
        /// optional so callers may present whatever is available.
        /// </summary>
        public class PaymentData
        {
            /// <summary>AVS address result value (for example <c>MATCHED</c>).</summary>
            public string AvsAddressResult { get; set; }

            /// <summary>AVS postcode result value (for example <c>MATCHED</c>).</summary>
            public string AvsPostcodeResult { get; set; }

            /// <summary>CVN result value (for example <c>MATCHED</c>).</summary>
            public string CvnResult { get; set; }

            /// <summary>Normalised payment method value (for example <c>CARD</c>).</summary>
            public string PaymentMethod { get; set; }

            /// <summary>Raw Electronic Commerce Indicator value (for example <c>2</c>).</summary>
            public string Eci { get; set; }
        }

        /// <returns>Trimmed value, null for missing input, and truncated to the specified length.</returns>
        private static string Trim(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            value = value.Trim();
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        /// <summary>
        /// Builds a payment-data record from values read by field name through the
        /// supplied accessor. Returns null when nothing useful was captured.
        /// </summary>
        public static PaymentData GetData(Func<string, string> getValue)
        {
            string read(string field, int maxLength)
            {
                try
                {
                    return Trim(getValue(field), maxLength);
                }
                catch
                {
                    return null;
                }
            }

            if (getValue == null)
            {
                return null;
            }

            try
            {
                PaymentData data = new()
                {
                    AvsAddressResult = read(AvsAddressResultField, 11),
                    AvsPostcodeResult = read(AvsPostcodeResultField, 11),
                    CvnResult = read(CvnResultField, 11),
                    PaymentMethod = read(PaymentMethodField, 50),
                    Eci = read(EciField, 10)
                };

                if (data.AvsAddressResult == null && data.AvsPostcodeResult == null
                    && data.CvnResult == null && data.PaymentMethod == null
                    && data.Eci == null)
                {
                    return null;
                }

                return data;
            }
            catch
            {
                // Never let reading payment details break order confirmation.
                return null;
            }
        }

        /// <summary>
        /// Builds a payment-data record from a dictionary of response values.
        /// </summary>
        public static PaymentData GetData(IDictionary<string, string> responseValues)
        {
            if (responseValues == null)
            {
                return null;
            }
            return GetData(field => responseValues.TryGetValue(field, out string value) ? value : null);
        }

        /// <summary>
        /// Combines a Global Payments raw code with its friendly meaning where known.
        /// </summary>
        /// <param name="lookup">Lookup of known codes to meanings.</param>
        /// <param name="value">Raw value from Global Payments.</param>
        /// <returns>The value, optionally followed by its friendly meaning.</returns>
        private static string ResolveValue(Dictionary<string, string> lookup, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            value = value.Trim().ToUpperInvariant();
            return lookup.TryGetValue(value, out string meaning) ? value + " - " + meaning : value;
        }

        /// <summary>
        /// Formats the AVS address/postcode values for display.
        /// </summary>
        public static string FormatAvs(PaymentData data)
        {
            List<string> parts = [];

            string address = ResolveValue(AvsResults, data?.AvsAddressResult);
            if (address != null)
            {
                parts.Add("Address: " + address);
            }

            string postcode = ResolveValue(AvsResults, data?.AvsPostcodeResult);
            if (postcode != null)
            {
                parts.Add("Postcode: " + postcode);
            }

            return parts.Any() ? string.Join("; ", parts) : null;
        }

        /// <summary>
        /// Formats the CVN value for display.
        /// </summary>
        /// <returns>Formatted CVN result, or null when not available.</returns>
        public static string FormatCvv(PaymentData data)
        {
            return ResolveValue(Cvn, data?.CvnResult);
        }

        /// <summary>
        /// Formats the raw ECI into descriptor sentence.
        /// </summary>
        /// <returns>Formatted ECI, or null when not available.</returns>
        public static string FormatEci(string eci)
        {
            if (string.IsNullOrWhiteSpace(eci))
            {
                return null;
            }

            eci = eci.Trim();
            string normalised = eci.Length == 1 ? "0" + eci : eci;
            return EciMeanings.TryGetValue(normalised, out string meaning)
                ? "ECI " + normalised + ": " + meaning
                : "ECI " + eci;
        }

        /// <summary>
        /// Formats the payment method for display, followed by the formatted ECI when available.
        /// </summary>
        public static string FormatPaidWith(PaymentData data)
        {
            if (data == null)
            {
                return null;
            }

            string method = null;
            if (!string.IsNullOrWhiteSpace(data.PaymentMethod))
            {
                string key = new string(data.PaymentMethod.Where(c => c != '-' && c != '_' && c != ' ').ToArray());
                method = PaymentMethods.TryGetValue(key, out string meaning) ? meaning : data.PaymentMethod.Trim();
            }
            else if (data.AvsAddressResult != null || data.AvsPostcodeResult != null
                     || data.CvnResult != null || data.Eci != null)
            {
                method = "Card";
            }

            string eci = FormatEci(data.Eci);

            if (method != null && eci != null)
            {
                method += " with " + eci;
            }

            return method;
        }

        /// <summary>
        /// Builds the ordered list of friendly name/value display pairs.
        /// 
        /// Supports both AVS signals (address + postcode) and the 3DS ECI, 
        /// in addition to CVV and the payment method.
        /// </summary>
        /// <returns>Display pairs, empty when nothing is available.</returns>
        public static List<KeyValuePair<string, string>> GetValues(PaymentData data)
        {
            List<KeyValuePair<string, string>> values = new();

            void add(string name, string value)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    values.Add(new KeyValuePair<string, string>(name, value));
                }
            }

            if (data == null)
            {
                return values;
            }

            add(AvsResultName, FormatAvs(data));
            add(Cvv2ResultName, FormatCvv(data));
            add(PaidWithName, FormatPaidWith(data));

            return values;
        }

        /// <summary>
        /// Formats stored payment details as an order note, or returns null when there
        /// is nothing to store.
        /// </summary>
        public static string FormatOrderNote(List<KeyValuePair<string, string>> values)
        {
            if (values == null || !values.Any())
            {
                return null;
            }

            StringBuilder builder = new();
            builder.AppendLine(OrderNoteTitle);
            foreach (KeyValuePair<string, string> value in values)
            {
                builder.AppendLine($"{value.Key} {value.Value}");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Names of all values held in payment details.
        /// </summary>
        public static readonly string[] AllNames =
        {
            AvsResultName,
            Cvv2ResultName,
            PaidWithName
        };

        /// <summary>
        /// Formats the values captured for the in-flow log: every wired field, present or not.
        /// </summary>
        public static string FormatLogDetails(PaymentData data)
        {
            return $"{AvsAddressResultField}: {data?.AvsAddressResult}; " +
                   $"{AvsPostcodeResultField}: {data?.AvsPostcodeResult}; " +
                   $"{CvnResultField}: {data?.CvnResult}; " +
                   $"{PaymentMethodField}: {data?.PaymentMethod}; " +
                   $"{EciField}: {data?.Eci}";
        }
    }
}
