/*
 * Card networks, each tagged with a regular expression over the card number except Default, which
 * has none.
 */
using FreemakeCommon;
using JetBrains.Annotations;

namespace Monetization.Payments.Stripe.CardParsing {
	public enum CardIssuingNetwork {
		[UsedImplicitly]
		Default,
		[RegularExpressionString(@"^4[0-9]{6,}$")]
		Visa,
		/// <summary>
		/// This pattern and Maestro's match only a prefix, and a long enough digit string matching
		/// it also matches Visa's pattern.
		/// </summary>
		[RegularExpressionString(@"^(4026|417500|4508|4844|491(3|7))")]
		VisaElectron,
		[RegularExpressionString(@"^3[47][0-9]{5,}$")]
		[UsedImplicitly]
		AmericanExpress,
		[RegularExpressionString(@"^(5(018|0[23]|[68])|6(39|7))")]
		[UsedImplicitly]
		Maestro,
		[RegularExpressionString(@"^(5[1-5][0-9]{3}|222[1-9]|22[3-9][0-9]|2[3-6][0-9]{2}|27[01][0-9]|2720)[0-9]{2,}$")]
		[UsedImplicitly]
		Mastercard
	}
}
