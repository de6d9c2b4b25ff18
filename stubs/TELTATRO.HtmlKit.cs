// Stand-in for TELTATRO.HtmlKit, the maker's HTML library (not available here).
// Only the member the Word import kit calls.
using System.Collections.Generic;

namespace TELTATRO.HtmlKit
{
	public static class HtmlElementNode
	{
		static readonly HashSet<string> AtomicNodes = new HashSet<string> { "br", "img", "hr", "col", "meta", "link", "input", "area", "base", "param" };

		/// <summary>True for an element that never has content (a void element).</summary>
		public static bool IsAtomicNode(string name)
		{
			return AtomicNodes.Contains(name);
		}
	}
}
