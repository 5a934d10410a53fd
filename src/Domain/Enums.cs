/*
 * Option sets for how the hosted payment page is shown, whether payment is only authorised or also
 * captured, and whether the order is created before or after payment.
 */
namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout.Domain {
    public enum PaymentMode { Redirect = 0, Lightbox = 1, EmbeddedIframe = 2 }
    public enum TransactMode { Authorize = 0, AuthorizeAndCapture = 2 }
    public enum CreateOrderMode { BeforePayment = 0, AfterPayment = 2 }
}

namespace MelveVo.Plugin.Payments.GlobalPayHostedCheckout {
    public enum LicenseStatus { Unregistered = 0, Registered = 1, Expired = 3, BadProof = 4, BadSerialNumber = 5, Development = 6, ContactToSupport = 7, TrialExpired = 8 }
}
