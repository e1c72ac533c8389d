/*
 * Sends the three HTTP requests that StripePayments makes, each a form-encoded POST through the
 * one HttpClient this instance holds. The card authorisation goes to the Stripe API base at
 * /v1/tokens, with the publishable key as the bearer credential. Charge and subscription requests
 * go to the payment server base and differ only in their path. Each method returns the pending
 * response, which the caller disposes.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Monetization.Payments.Stripe {
	/// <summary>
	/// Card authorisation is Stripe's token request, made with the publishable key; charges and
	/// subscriptions go to the payment server with the token.
	/// </summary>
	public class StripePaymentsClient : IStripePaymentsClient {
		private readonly HttpClient httpClient = new HttpClient();
		private readonly string stripeApiAddress;
		private readonly string paymentServerAddress;
		private readonly string publishableKey;

		public StripePaymentsClient(string stripeApiAddress, string paymentServerAddress, string publishableKey) {
			// The bases are trimmed because every appended path starts with '/'; a base ending in
			// '/' would otherwise give a doubled slash.
			this.stripeApiAddress = stripeApiAddress.TrimEnd('/');
			this.paymentServerAddress = paymentServerAddress.TrimEnd('/');
			this.publishableKey = publishableKey;
		}

		/// <summary>
		/// The card values are sent exactly as typed, under bracketed form field names.
		/// </summary>
		public Task<HttpResponseMessage> ExecuteCardAuthorizationRequest(string number, string month, string year, string cvc) {
			var request = new HttpRequestMessage(HttpMethod.Post, stripeApiAddress + "/v1/tokens") {
				Content = new FormUrlEncodedContent(new Dictionary<string, string> {
					["card[number]"] = number,
					["card[exp_month]"] = month,
					["card[exp_year]"] = year,
					["card[cvc]"] = cvc
				})
			};
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", publishableKey);
			return httpClient.SendAsync(request);
		}

		public Task<HttpResponseMessage> ExecuteChargeRequest(string token, IOffer offer, string country, string customerEmail, string paramId) {
			return PostToPaymentServer("/charge", token, offer, country, customerEmail, paramId);
		}

		public Task<HttpResponseMessage> ExecuteSubscriptionRequest(string token, IOffer offer, string country, string customerEmail, string paramId) {
			return PostToPaymentServer("/subscription", token, offer, country, customerEmail, paramId);
		}

		private Task<HttpResponseMessage> PostToPaymentServer(string path, string token, IOffer offer, string country, string customerEmail, string paramId) {
			// This request sets no Authorization header. The token from the authorisation step and
			// the paramId identifier are sent as plain form fields.
			return httpClient.PostAsync(paymentServerAddress + path, new FormUrlEncodedContent(new Dictionary<string, string> {
				["token"] = token,
				["offer"] = offer.Identifier,
				["country"] = country,
				["email"] = customerEmail,
				["paramId"] = paramId
			}));
		}
	}
}
