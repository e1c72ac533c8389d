/*
 * Holds the outcome of one payment attempt as a Stripe operation status.
 */
namespace Monetization.Payments.Stripe {
	public class PaymentResult {
		public PaymentResult(StripeOperationStatus stripeOperationStatus) {
			StripeOperationStatus = stripeOperationStatus;
		}

		public StripeOperationStatus StripeOperationStatus { get; }
	}
}
