/*
 * Prints three Helpers results: an 800-character string packed with LZMA and binary serialization,
 * with its byte count and a round-trip check, an int array in compact form, and 3 translated
 * through two value lists.
 */
using System;
using System.Linq;
using Helpers;
using Helpers.Translate;

namespace HelpersExample
{
	/// <summary>
	/// A few Helpers calls and what they give.
	/// </summary>
	static class Program
	{
		static void Main()
		{
			var text = string.Concat(Enumerable.Repeat("Helpers ", 100));
			var packed = CompressedObject.From(text, CompressionType.LZMA, SerializerType.Binary);
			Console.WriteLine("CompressedObject: {0} characters in {1} bytes, round trip {2}",
				text.Length, packed.Raw.Length, packed.Value == text ? "equal" : "different");

			Console.WriteLine("Compact list: " + new[] { 1, 2, 3, 5, 7, 8, 9 }.ToString(Options.Compact));

			var day = 3.TranslateFrom(1, 2, 3, 4, 5).ToType("?", "Mon", "Tue", "Wed", "Thu", "Fri");
			Console.WriteLine("Translator: 3 -> " + day);
		}
	}
}
