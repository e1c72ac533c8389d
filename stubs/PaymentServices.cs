// Stand-in for Stripe's token service and the product's payment server, billing services that are
// not rebuilt. A loopback HTTP server on a free port answers the three requests that
// StripePaymentsClient sends. Card authorisation checks the card as the real service does;
// charges and subscriptions take only the tokens it issued, each once, and answer unpaid unless a
// test's own call sets Paid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs {
	public class PaymentServices : IDisposable {
		private readonly HttpListener listener = new HttpListener();
		private readonly HashSet<string> tokens = new HashSet<string>();

		public PaymentServices() {
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			BaseAddress = "http://" + IPAddress.Loopback + ":" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			listener.Prefixes.Add(BaseAddress);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Where both the token service and the payment server answer.
		/// </summary>
		public string BaseAddress { get; }

		public bool Paid { get; set; }

		public string LastPaymentPath { get; private set; }

		public void Dispose() {
			listener.Close();
		}

		private void Serve() {
			while (true) {
				HttpListenerContext context;
				try {
					context = listener.GetContext();
				} catch (Exception) {
					return;
				}
				int status = 400;
				string body = "{\"error\":{\"type\":\"invalid_request_error\"}}";
				try {
					Dictionary<string, string> form;
					using (var reader = new StreamReader(context.Request.InputStream)) {
						form = reader.ReadToEnd().Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => Decode(pair[0]), pair => Decode(pair[1]));
					}
					string path = context.Request.Url.AbsolutePath;
					if (path == "/v1/tokens") {
						string error = CardError(form["card[number]"], form["card[exp_month]"], form["card[exp_year]"], form["card[cvc]"]);
						if (error != null) {
							status = 402;
							body = "{\"error\":{\"type\":\"card_error\",\"code\":\"" + error + "\"}}";
						} else {
							string token = "tok_" + Guid.NewGuid().ToString("N");
							tokens.Add(token);
							status = 200;
							body = "{\"id\":\"" + token + "\"}";
						}
					} else if ((path == "/charge" || path == "/subscription") && tokens.Remove(form["token"])) {
						LastPaymentPath = path;
						status = Paid ? 200 : 402;
						body = Paid ? "{\"status\":\"paid\"}" : "{\"status\":\"unpaid\"}";
					}
				} catch (Exception) {
				}
				byte[] answer = Encoding.UTF8.GetBytes(body);
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			}
		}

		private static string Decode(string text) {
			return Uri.UnescapeDataString(text.Replace('+', ' '));
		}

		/// <summary>
		/// The card error's code: the number by the Luhn check, the month 1 to 12, the year not past,
		/// a CVC of 3 or 4 digits; null for a good card.
		/// </summary>
		private static string CardError(string number, string month, string year, string cvc) {
			int sum = 0;
			for (int i = 0; i < number.Length; i++) {
				int digit = (number[number.Length - 1 - i] - '0') * (i % 2 + 1);
				sum += digit > 9 ? digit - 9 : digit;
			}
			int expiryMonth, expiryYear;
			if (!Regex.IsMatch(number, "^[0-9]{12,19}$") || sum % 10 != 0) {
				return "incorrect_number";
			}
			if (!int.TryParse(month, out expiryMonth) || expiryMonth < 1 || expiryMonth > 12) {
				return "invalid_expiry_month";
			}
			if (!int.TryParse(year, out expiryYear) || (expiryYear < 100 ? expiryYear + 2000 : expiryYear) < DateTime.UtcNow.Year) {
				return "invalid_expiry_year";
			}
			return Regex.IsMatch(cvc, "^[0-9]{3,4}$") ? null : "invalid_cvc";
		}
	}
}
