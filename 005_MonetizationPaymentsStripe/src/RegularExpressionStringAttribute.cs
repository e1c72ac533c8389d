using System;

namespace FreemakeCommon {
	/// <summary>
	/// Keeps the regular expression that a member stands for, for a parser to read.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class RegularExpressionStringAttribute : Attribute {
		public RegularExpressionStringAttribute(string pattern) {
			Pattern = pattern;
		}

		public string Pattern { get; }
	}
}
