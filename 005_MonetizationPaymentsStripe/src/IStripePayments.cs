/*
 * Charges a customer for an offer asynchronously and returns the payment result.
 */
using System.Threading.Tasks;

namespace Monetization.Payments.Stripe {
	public interface IStripePayments {
		Task<PaymentResult> Pay(IOffer offer, Customer customer);
	}
}
