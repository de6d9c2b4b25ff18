// Stand-in for TELTATRO.MsWordKit, the maker's Word library (not available here), and for
// the host programs behind it: Word's automation (IMsWordWrapper, answered here from the
// document's WordML) and Word's equation converter (OmmlToMml, which here builds a plain
// MathML <math> from the OMML's own text, not Microsoft's full conversion).
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.MsWordKit
{
	/// <summary>A WordML document.</summary>
	public class MsWordDocument
	{
		const string MathMLNamespace = "http://www.w3.org/1998/Math/MathML";

		public XmlDocument Document { get; private set; }

		/// <summary>The w:wordDocument element.</summary>
		public XmlNode Root { get { return Document.DocumentElement; } }

		public void Load(IUrl url)
		{
			Document = new XmlDocument();
			Document.Load(url);
		}

		public static bool IsOmml2MmmlAvailable { get { return true; } }

		/// <summary>Converts the equation of the document whose OMML has the given hash code to MathML; null when there is none.</summary>
		public static XmlDocument OmmlToMml(int ommlHash, IUrl document, object caller)
		{
			if (!document.DoesFileExist())
				return null;
			var word = new MsWordDocument();
			word.Load(document);
			foreach (XmlNode shape in word.Root.LookupDescendantsWithAttribute("v:shape", "equationxml", null))
			{
				var equation = new XmlDocument();
				equation.LoadXml(shape.GetAttributeString("equationxml"));
				XmlNode omml = equation.DocumentElement.LookupDecendant("m:oMathPara") ?? equation.DocumentElement.LookupDecendant("m:oMath");
				if (omml != null && omml.OuterXml.GetHashCode() == ommlHash)
				{
					var mathml = new XmlDocument();
					mathml.AppendChild(mathml.CreateElement("math", MathMLNamespace));
					AppendMathML(mathml.DocumentElement, omml);
					return mathml;
				}
			}
			return null;
		}

		static readonly Dictionary<string, string> Layouts = new Dictionary<string, string>
		{
			{ "sSup", "msup" }, { "sSub", "msub" }, { "f", "mfrac" }, { "rad", "msqrt" }
		};

		static void AppendMathML(XmlElement target, XmlNode omml)
		{
			foreach (XmlNode child in omml.ChildNodes.Cast<XmlNode>().Where(n => n.NodeType == XmlNodeType.Element && !n.LocalName.EndsWith("Pr")))
			{
				if (child.LocalName == "t")
				{
					foreach (char ch in child.InnerText)
					{
						string name = char.IsLetter(ch) ? "mi" : char.IsDigit(ch) ? "mn" : "mo";
						XmlNode token = target.AppendChild(target.OwnerDocument.CreateElement(name, MathMLNamespace));
						token.InnerText = ch.ToString();
					}
				}
				else if (Layouts.ContainsKey(child.LocalName))
				{
					XmlElement layout = target.OwnerDocument.CreateElement(Layouts[child.LocalName], MathMLNamespace);
					target.AppendChild(layout);
					foreach (XmlNode part in child.ChildNodes.Cast<XmlNode>().Where(n => n.NodeType == XmlNodeType.Element && !n.LocalName.EndsWith("Pr")))
					{
						XmlElement row = target.OwnerDocument.CreateElement("mrow", MathMLNamespace);
						layout.AppendChild(row);
						AppendMathML(row, part);
					}
				}
				else
					AppendMathML(target, child);
			}
		}

		/// <summary>Releases what the conversions held; this converter holds nothing.</summary>
		public static void CleanupEquationResources()
		{
		}
	}

	/// <summary>Word's automation, as the host loads it.</summary>
	public interface IMsWordWrapper
	{
		List<string> GetTableStyles(IUrl document);

		void Quit(bool saveChanges);
	}

	/// <summary>Stands in for Word's automation by reading the document's WordML.</summary>
	public class MsWordMLWrapper : IMsWordWrapper
	{
		/// <summary>The style of each table of the body in order; a table without one has the default table style.</summary>
		public List<string> GetTableStyles(IUrl document)
		{
			var word = new MsWordDocument();
			word.Load(document);
			XmlNode styles = word.Root.LookupChild("w:styles");
			string defaultStyle = styles.LookupChildWithAttribute("w:style", "w:type", "table")?.GetAttributeString("w:styleId");
			foreach (XmlNode style in styles.LookupChildren("w:style"))
				if (style.GetAttributeString("w:type") == "table" && style.GetAttributeString("w:default") == "on")
					defaultStyle = style.GetAttributeString("w:styleId");
			return word.Root.LookupChild("w:body").LookupDecendants("w:tbl").Cast<XmlNode>()
				.Select(t => t.LookupChild("w:tblPr").LookupChild("w:tblStyle").GetAttributeString("w:val", defaultStyle)).ToList();
		}

		public void Quit(bool saveChanges)
		{
		}
	}
}
