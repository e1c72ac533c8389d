using System.Reflection;
using System.Text.RegularExpressions;
using FreemakeCommon;

namespace Monetization.Payments.Stripe.CardParsing {
	public static class CardIssuingNetworkParser {
		/// <summary>
		/// The first CardIssuingNetwork member, in declaration order, whose pattern matches the card
		/// number; Default when none does.
		/// </summary>
		public static CardIssuingNetwork Parse(string cardNumber) {
			foreach (FieldInfo member in typeof(CardIssuingNetwork).GetFields(BindingFlags.Public | BindingFlags.Static)) {
				var pattern = member.GetCustomAttribute<RegularExpressionStringAttribute>();
				if (pattern != null && Regex.IsMatch(cardNumber, pattern.Pattern)) {
					return (CardIssuingNetwork)member.GetValue(null);
				}
			}
			return CardIssuingNetwork.Default;
		}
	}
}
