/*
 * Raw Stripe HTTP calls: card authorization, one-off charge and subscription, each returning the
 * unparsed response for the caller to read.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Monetization.Payments.Stripe {
	public interface IStripePaymentsClient {
		Task<HttpResponseMessage> ExecuteCardAuthorizationRequest(string number, string month, string year, string cvc);
		/// <summary>
		/// Charge and subscription requests take the same parameters, including a token.
		/// </summary>
		Task<HttpResponseMessage> ExecuteChargeRequest(string token, IOffer offer, string country, string customerEmail, string paramId);
		Task<HttpResponseMessage> ExecuteSubscriptionRequest(string token, IOffer offer, string country, string customerEmail, string paramId);
	}
}
