namespace Monetization.Payments.Stripe {
	/// <summary>
	/// Who pays, and the card as it was typed in.
	/// </summary>
	public class Customer {
		public string Email { get; set; }
		public string Country { get; set; }
		public string CardNumber { get; set; }
		public string ExpiryMonth { get; set; }
		public string ExpiryYear { get; set; }
		public string Cvc { get; set; }
	}
}
