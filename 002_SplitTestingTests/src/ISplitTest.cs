using System.Collections.Generic;

namespace SplitTesting {
	/// <summary>
	/// A split test of the product: its groups, the group the user is in, and the keys it is stored
	/// and priced under.
	/// </summary>
	public interface ISplitTest {
		void Init(SplitTestGroup currentGroup);
		SplitTestGroup CurrentGroup { get; }
		string Identifier { get; }
		string StorageKey { get; }
		string PaymentParametersIdentifier { get; }
		IEnumerable<SplitTestGroup> TestGroups { get; }
	}
}
