/*
 * Operation outcomes: success, failure, a general Stripe error, or one invalid card field.
 */
namespace Monetization.Payments.Stripe {
	public enum StripeOperationStatus {
		Success,
		Fail,
		CommonStripeError,
		InvalidCardNumber,
		InvalidCVC,
		InvalidExpiryYear,
		InvalidExpiryMonth
	}
}
