/*
 * Pays for an offer in two requests. The card details go to the client's authorisation call, whose
 * JSON answer gives either a token or an error code. The token then goes to a subscription or a
 * charge request that carries the payment parameters identifier given at construction. A failed
 * first step maps to a card-specific status, while the second step reports only Success or Fail.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Monetization.Payments.Stripe {
	/// <summary>
	/// Pays through the client: the card is authorised for a token, which pays the offer by a
	/// subscription or a charge, priced under the split test's payment parameters.
	/// </summary>
	public class StripePayments : IStripePayments {
		private readonly IStripePaymentsClient client;
		private readonly string paymentParametersIdentifier;

		public StripePayments(IStripePaymentsClient client, string paymentParametersIdentifier) {
			this.client = client;
			this.paymentParametersIdentifier = paymentParametersIdentifier;
		}

		public async Task<PaymentResult> Pay(IOffer offer, Customer customer) {
			string token;
			using (HttpResponseMessage authorization = await client.ExecuteCardAuthorizationRequest(customer.CardNumber, customer.ExpiryMonth, customer.ExpiryYear, customer.Cvc)) {
				// The body is parsed before the status is checked, so both branches read the same
				// JSON; a body that isn't JSON makes Pay throw.
				JObject answer = JObject.Parse(await authorization.Content.ReadAsStringAsync());
				if (!authorization.IsSuccessStatusCode) {
					// When error.code is absent, SelectToken yields null, which falls through to
					// CommonStripeError.
					return new PaymentResult(CardErrorStatus((string)answer.SelectToken("error.code")));
				}
				token = (string)answer["id"];
			}

			// Only the status code of this second response counts; its body is never read.
			Task<HttpResponseMessage> payment = offer.IsSubscription
				? client.ExecuteSubscriptionRequest(token, offer, customer.Country, customer.Email, paymentParametersIdentifier)
				: client.ExecuteChargeRequest(token, offer, customer.Country, customer.Email, paymentParametersIdentifier);
			using (HttpResponseMessage response = await payment) {
				return new PaymentResult(response.IsSuccessStatusCode ? StripeOperationStatus.Success : StripeOperationStatus.Fail);
			}
		}

		/// <summary>
		/// For example, "incorrect_cvc" gives InvalidCVC, while a null or unlisted code gives
		/// CommonStripeError.
		/// </summary>
		private static StripeOperationStatus CardErrorStatus(string code) {
			switch (code) {
				case "invalid_number":
				case "incorrect_number":
					return StripeOperationStatus.InvalidCardNumber;
				case "invalid_cvc":
				case "incorrect_cvc":
					return StripeOperationStatus.InvalidCVC;
				case "invalid_expiry_year":
					return StripeOperationStatus.InvalidExpiryYear;
				case "invalid_expiry_month":
					return StripeOperationStatus.InvalidExpiryMonth;
				default:
					return StripeOperationStatus.CommonStripeError;
			}
		}
	}
}
