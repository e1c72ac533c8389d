namespace Monetization.Payments.Stripe {
	/// <summary>
	/// What the customer pays for: paid once through a charge, or as a subscription.
	/// </summary>
	public interface IOffer {
		string Identifier { get; }
		bool IsSubscription { get; }
	}
}
