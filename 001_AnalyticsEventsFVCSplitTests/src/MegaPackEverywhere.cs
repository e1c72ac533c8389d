/*
 * Defines three immutable analytics event types for one split test, each holding a SplitTestGroup
 * set once in its constructor; the payment-selection event also keeps the chosen payment system
 * string.
 */
using Analytics;

using SplitTesting;

namespace Analytics.Events.FVC.SplitTests
{
	/// <summary>
	/// Has no members of its own and only scopes the nested event names to this test.
	/// </summary>
	public class MegaPackEverywhere
	{
		public class FirstStartEvent : IEvent
		{
			public FirstStartEvent(SplitTestGroup group)
			{
				Group = group;
			}

			public SplitTestGroup Group { get; }
		}

		public class ShowOfferEvent : IEvent
		{
			public ShowOfferEvent(SplitTestGroup group)
			{
				Group = group;
			}

			public SplitTestGroup Group { get; }
		}

		public class PaySelectedEvent : IEvent
		{
			public PaySelectedEvent(
				SplitTestGroup group,
				string paymentSystem)
			{
				Group = group;
				PaymentSystem = paymentSystem;
			}

			public SplitTestGroup Group { get; }
			public string PaymentSystem { get; }
		}
	}
}
