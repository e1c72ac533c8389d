/*
 * Defines two split tests with fixed identifiers, each offering an Enabled and a Disabled group; a
 * caller passes one group to Init, and CurrentGroup then reports it.
 */
using System.Collections.Generic;

namespace SplitTesting.Tests {
	public class MegaPackEverywhereSplitTest : ISplitTest {
		public void Init(SplitTestGroup currentGroup) {
			// CurrentGroup keeps its default until Init runs, and Init does not check that the
			// group is one of TestGroups.
			CurrentGroup = currentGroup;
		}

		public SplitTestGroup CurrentGroup {
			get;
			private set;
		}

		public string Identifier {
			get;
		} = "MegaPackEverywhere";

		public string StorageKey {
			get;
		} = "megaPackEverywhere";

		public string PaymentParametersIdentifier {
			get;
		} = "MegaPackEverywhere";

		/// <summary>
		/// Built once per instance from the static Groups fields, so every instance lists the same
		/// two group objects.
		/// </summary>
		public IEnumerable<SplitTestGroup> TestGroups {
			get;
		} = new SplitTestGroup[] {
			Groups.Enabled,
			Groups.Disabled
		};

		public class Groups {
			public static SplitTestGroup Enabled = new SplitTestGroup("Enabled");
			public static SplitTestGroup Disabled = new SplitTestGroup("Disabled");
		}
	}

	public class PriceSplitSplitTest : ISplitTest {
		public SplitTestGroup CurrentGroup {
			get;
			private set;
		}

		public void Init(SplitTestGroup currentGroup) {
			CurrentGroup = currentGroup;
		}

		public string Identifier {
			get;
		} = "PriceSplit";

		public string StorageKey {
			get;
		} = "priceSplit";

		public string PaymentParametersIdentifier {
			get;
		} = "PriceSplit";

		public IEnumerable<SplitTestGroup> TestGroups {
			get;
		} = new SplitTestGroup[] {
			Groups.Enabled,
			Groups.Disabled
		};

		/// <summary>
		/// These group objects are separate from MegaPackEverywhereSplitTest's, even though their
		/// names match.
		/// </summary>
		public class Groups {
			public static SplitTestGroup Enabled = new SplitTestGroup("Enabled");
			public static SplitTestGroup Disabled = new SplitTestGroup("Disabled");
		}
	}
}
