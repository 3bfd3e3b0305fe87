/*
 * String wrapper built only through its conversions: from a string directly, or from an exception
 * via its compact text.
 */
using System;

namespace Helpers
{
    [System.Diagnostics.DebuggerDisplay("{Text}")]

	public class Compact
	{
		public string Text { get; private set; }
		private Compact( ) { }
		public static explicit operator Compact(Exception E) => (Compact)E.ToString(Options.Compact);
		public static implicit operator Compact(string s) => new Compact { Text = s };
		public override string ToString( ) => Text;
	}
}
