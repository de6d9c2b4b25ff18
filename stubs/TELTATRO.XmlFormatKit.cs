// Stand-in for TELTATRO.XmlFormatKit, the maker's formatting library (not available here).
// Cross-reference formats such as {paratext} computed from the target topic, and number formats.
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XmlFormatKit
{
	/// <summary>Fills a cross-reference format from the target topic and the bookmark in it.</summary>
	public class Formatter
	{
		readonly XmlDocument mTarget;

		public Formatter(XmlDocument target, CssComputedStylesheet stylesheet)
		{
			mTarget = target;
		}

		public string Bookmark { get; set; }

		/// <summary>
		/// Replaces {paratext} by the text of the block holding the bookmark (else the topic's first heading),
		/// {title} by the topic's title and {page} by the page, which is only known when the topic is printed:
		/// it stays a token for that build. The result is markup.
		/// </summary>
		public string Format(string format)
		{
			XmlNode bookmark = string.IsNullOrEmpty(Bookmark) ? null : mTarget.DocumentElement.LookupDescendantWithAttribute("a", "name", Bookmark);
			XmlNode block = bookmark;
			while (block != null && !(block.LocalName == "p" || Regex.IsMatch(block.LocalName, "^(h[1-6]|li|td|th)$")))
				block = block.ParentNode;
			if (block == null)
				block = Enumerable.Range(1, 6).Select(i => mTarget.DocumentElement.LookupDecendant("h" + i)).FirstOrDefault(h => h != null);
			string paratext = block == null ? string.Empty : block.InnerText.Trim();
			string title = mTarget.DocumentElement.LookupDecendant("title")?.InnerText ?? string.Empty;
			return Escape(format).Replace("{paratext}", Escape(paratext)).Replace("{title}", Escape(title));
		}

		static string Escape(string text)
		{
			return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}
	}

	public static class XslHelper
	{
		/// <summary>Formats a number as xsl:number does for the formats 1, I, i, A and a.</summary>
		public static string Format(int number, string format)
		{
			switch (format)
			{
				case "I":
					return Roman(number);
				case "i":
					return Roman(number).ToLowerInvariant();
				case "A":
					return Letters(number);
				case "a":
					return Letters(number).ToLowerInvariant();
				default:
					return number.ToString();
			}
		}

		static string Roman(int number)
		{
			int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
			string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
			var sb = new StringBuilder();
			for (int i = 0; i < values.Length; i++)
				for (; number >= values[i]; number -= values[i])
					sb.Append(numerals[i]);
			return sb.ToString();
		}

		static string Letters(int number)
		{
			string s = string.Empty;
			for (; number > 0; number = (number - 1) / 26)
				s = (char)('A' + (number - 1) % 26) + s;
			return s;
		}
	}
}
