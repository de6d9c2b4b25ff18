// Stand-in for TELTATRO.CssKit, the maker's CSS library (not available here).
// A small CSS model written from the Word import kit's calls: it parses and writes real
// CSS text (comments, rulesets with a tag.class selector, and other selectors and at-rules kept
// as written), looks up rules, computes the style of an element from the rules matching its
// tag and class, links stylesheets into a topic's head and minimises or removes the topics'
// style attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CssKit
{
	public enum StylesheetType
	{
		Generic
	}

	public abstract class CssItem
	{
		public abstract string ToFlatString();

		public abstract CssItem Clone();
	}

	/// <summary>An item kept as written.</summary>
	public abstract class CssSourceItem : CssItem
	{
		public string Source { get; set; }

		public override string ToFlatString()
		{
			return Source;
		}

		public override string ToString()
		{
			return Source;
		}
	}

	/// <summary>A comment: its Source is the whole comment, with its /* and */.</summary>
	public class CssCommentItem : CssSourceItem
	{
		public override CssItem Clone()
		{
			return new CssCommentItem { Source = Source };
		}
	}

	/// <summary>An at-rule kept as written: a statement such as @import, or a block such as @media.</summary>
	public class CssAtRuleItem : CssSourceItem
	{
		public override CssItem Clone()
		{
			return new CssAtRuleItem { Source = Source };
		}
	}

	public class CssDeclarationItem : CssItem
	{
		public string Name { get; set; }
		public string Value { get; set; }

		public static CssDeclarationItem Create(string name)
		{
			return new CssDeclarationItem { Name = name };
		}

		public override string ToFlatString()
		{
			return Name + ": " + Value + ";";
		}

		public override CssItem Clone()
		{
			return new CssDeclarationItem { Name = Name, Value = Value };
		}
	}

	/// <summary>One simple selector: an element name (a namespace is written ns|name) and a class.</summary>
	public class CssSimpleSelector
	{
		public string Name { get; set; }
		public string PrimaryClass { get; set; }

		/// <summary>True when the selector applies to an element of the given name and class.</summary>
		public bool Matches(string elementName, string elementClass)
		{
			bool nameMatches = string.IsNullOrEmpty(Name) || Name == "*" || Name.Replace('|', ':').EqualsIgnoreCase(elementName);
			bool classMatches = PrimaryClass == null || (elementClass != null && elementClass.Split(' ').Contains(PrimaryClass));
			return nameMatches && classMatches;
		}

		public override string ToString()
		{
			return (Name ?? string.Empty) + (PrimaryClass == null ? string.Empty : "." + PrimaryClass);
		}
	}

	/// <summary>A selector: one tag.class, or as written when it is more (a group, a combinator, a pseudo-class).</summary>
	public class CssSelector
	{
		static readonly Regex SimpleRegex = new Regex(@"^[\w|*-]*(\.[\w-]+)?$");

		string mText;
		List<CssSimpleSelector> mGroup;

		public CssSelector(string tag, string tagClass)
		{
			PrimarySelector = new CssSimpleSelector { Name = tag, PrimaryClass = string.IsNullOrEmpty(tagClass) ? null : tagClass };
		}

		/// <summary>The selector's tag.class; the first of a group.</summary>
		public CssSimpleSelector PrimarySelector { get; private set; }

		/// <summary>True when the selector is one tag.class alone.</summary>
		public bool IsSimple { get { return mText == null; } }

		/// <summary>True when the selector, or a tag.class of its group, applies to an element of the given name and class.</summary>
		public bool Matches(string elementName, string elementClass)
		{
			if (IsSimple)
				return PrimarySelector.Matches(elementName, elementClass);
			return mGroup != null && mGroup.Any(s => s.Matches(elementName, elementClass));
		}

		public static CssSelector Parse(string text)
		{
			text = Regex.Replace(text.Trim(), @"\s+", " ");
			List<string> parts = text.Split(',').Select(p => p.Trim()).ToList();
			CssSelector selector = ParseSimple(parts[0]);
			if (parts.Count > 1 || !SimpleRegex.IsMatch(parts[0]))
			{
				selector.mText = string.Join(", ", parts);
				if (parts.All(p => SimpleRegex.IsMatch(p)))
					selector.mGroup = parts.Select(p => ParseSimple(p).PrimarySelector).ToList();
			}
			return selector;
		}

		static CssSelector ParseSimple(string text)
		{
			int dot = text.IndexOf('.');
			return dot < 0 ? new CssSelector(text, null) : new CssSelector(text.Substring(0, dot), text.Substring(dot + 1));
		}

		public override string ToString()
		{
			return mText ?? PrimarySelector.ToString();
		}
	}

	public class CssRulesetItem : CssItem
	{
		List<CssDeclarationItem> mDeclarations = new List<CssDeclarationItem>();

		public CssRulesetItem()
		{
		}

		public CssRulesetItem(string tag, string tagClass)
		{
			SetSelector(tag, tagClass);
		}

		/// <summary>The selector, or null for the declarations of a style attribute.</summary>
		public CssSelector PrimarySelector { get; private set; }

		public List<CssDeclarationItem> Declarations { get { return mDeclarations; } }

		public List<CssDeclarationItem> Items { get { return mDeclarations; } }

		public void SetSelector(string tag, string tagClass)
		{
			PrimarySelector = new CssSelector(tag, tagClass);
		}

		/// <summary>Sets the selector from its text, as in "mcTableStyle" or "p.Note".</summary>
		public void AddSelectors(string selector)
		{
			PrimarySelector = CssSelector.Parse(selector);
		}

		/// <summary>Parses declarations ("name: value; ...") into this ruleset.</summary>
		public void Parse(string declarations)
		{
			if (string.IsNullOrEmpty(declarations))
				return;
			foreach (string part in declarations.Split(';'))
			{
				int colon = part.IndexOf(':');
				if (colon > 0)
					Set(part.Substring(0, colon).Trim(), part.Substring(colon + 1).Trim());
			}
		}

		/// <summary>Sets a declaration; a null or empty value removes it.</summary>
		public void Set(string name, string value, string priority = null)
		{
			CssDeclarationItem decl = mDeclarations.Find(d => d.Name.EqualsIgnoreCase(name));
			if (string.IsNullOrEmpty(value))
			{
				if (decl != null)
					mDeclarations.Remove(decl);
			}
			else if (decl != null)
				decl.Value = value;
			else
				mDeclarations.Add(new CssDeclarationItem { Name = name, Value = value });
		}

		/// <summary>Sets every declaration of the other ruleset here.</summary>
		public void Set(CssRulesetItem other)
		{
			foreach (CssDeclarationItem decl in other.Declarations.ToList())
				Set(decl.Name, decl.Value);
		}

		public void Add(string name, string value)
		{
			Set(name, value);
		}

		public void AddGeneric(string name, string value)
		{
			Set(name, value);
		}

		public void Add(CssDeclarationItem decl)
		{
			Set(decl.Name, decl.Value);
		}

		public void Add(CssRulesetItem other)
		{
			Set(other);
		}

		public string LookupString(string name, bool unused = true)
		{
			return mDeclarations.Find(d => d.Name.EqualsIgnoreCase(name))?.Value;
		}

		public string GetDeclarationValue(string name)
		{
			return LookupString(name);
		}

		public bool HasEqualDeclarations(CssRulesetItem other)
		{
			return mDeclarations.Count == other.Declarations.Count &&
			       mDeclarations.All(d => other.Declarations.Any(o => o.Name.EqualsIgnoreCase(d.Name) && o.Value == d.Value));
		}

		public override CssItem Clone()
		{
			var clone = new CssRulesetItem();
			if (PrimarySelector != null)
				clone.PrimarySelector = CssSelector.Parse(PrimarySelector.ToString());
			foreach (CssDeclarationItem decl in mDeclarations)
				clone.mDeclarations.Add((CssDeclarationItem)decl.Clone());
			return clone;
		}

		public string DeclarationsText
		{
			get { return string.Concat(mDeclarations.Select(d => d.ToFlatString())); }
		}

		public override string ToFlatString()
		{
			return (PrimarySelector == null ? string.Empty : PrimarySelector + " { ") + string.Join(" ", mDeclarations.Select(d => d.ToFlatString())) + (PrimarySelector == null ? string.Empty : " }");
		}

		/// <summary>The declarations alone when there is no selector (a style attribute), else the whole rule.</summary>
		public override string ToString()
		{
			if (PrimarySelector == null)
				return DeclarationsText;
			var sb = new StringBuilder();
			sb.Append(PrimarySelector).Append("\r\n{\r\n");
			foreach (CssDeclarationItem decl in mDeclarations)
				sb.Append('\t').Append(decl.ToFlatString()).Append("\r\n");
			return sb.Append("}\r\n").ToString();
		}
	}

	public class CssStylesheet
	{
		static readonly Regex ItemRegex = new Regex(@"\s*(?:(?<comment>/\*.*?\*/)|(?<atrule>@[^{};]*(?:;|\{(?:[^{}]|\{[^{}]*\})*\}))|(?<selector>[^{}]+?)\s*\{(?<body>(?:[^{}]|\{[^{}]*\})*)\})", RegexOptions.Singleline);

		public IUrl SourceUrl { get; set; }

		public List<CssItem> Items { get; private set; } = new List<CssItem>();

		public IEnumerable<CssRulesetItem> Rulesets
		{
			get { return Items.OfType<CssRulesetItem>().Where(r => r.PrimarySelector != null); }
		}

		/// <summary>The rulesets whose selector is one tag.class alone: the ones looked up by tag and class.</summary>
		IEnumerable<CssRulesetItem> SimpleRulesets
		{
			get { return Rulesets.Where(r => r.PrimarySelector.IsSimple); }
		}

		public void Parse(string text)
		{
			Items = new List<CssItem>();
			foreach (Match m in ItemRegex.Matches(text))
			{
				if (m.Groups["comment"].Success)
					Items.Add(new CssCommentItem { Source = m.Groups["comment"].Value });
				else if (m.Groups["atrule"].Success)
					Items.Add(new CssAtRuleItem { Source = m.Groups["atrule"].Value });
				else
				{
					var rule = new CssRulesetItem();
					rule.AddSelectors(m.Groups["selector"].Value.Trim());
					rule.Parse(Regex.Replace(m.Groups["body"].Value, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline));
					Items.Add(rule);
				}
			}
		}

		public void Load(IUrl url)
		{
			Parse(File.ReadAllText(url.ToFileSystemPath()));
			SourceUrl = url;
		}

		public bool TryLoad(IUrl url)
		{
			try
			{
				Load(url);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public override string ToString()
		{
			return string.Concat(Items.Select(i => i.ToString() + (i is CssRulesetItem ? string.Empty : "\r\n")));
		}

		public void Save(bool unused = true)
		{
			FileSystem.Shared.WriteToDisk(ToString(), SourceUrl);
		}

		public MemoryStream SaveToMemory(IUrl url, bool unused1, object unused2, bool unused3)
		{
			return new MemoryStream(new UTF8Encoding(false).GetBytes(ToString()));
		}

		public void Add(CssRulesetItem rule)
		{
			Items.Add(rule);
		}

		public CssRulesetItem AddRule(string tag, string tagClass)
		{
			var rule = new CssRulesetItem(tag, tagClass);
			Items.Add(rule);
			return rule;
		}

		public CssRulesetItem FindRule(string tag, string tagClass)
		{
			if (string.IsNullOrEmpty(tagClass))
				tagClass = null;
			return SimpleRulesets.FirstOrDefault(r => (r.PrimarySelector.PrimarySelector.Name ?? string.Empty).EqualsIgnoreCase(tag ?? string.Empty) &&
			                                    r.PrimarySelector.PrimarySelector.PrimaryClass == tagClass);
		}

		/// <summary>Finds a rule of the same tag whose class is the ruleset's class (or one numbered from it) and whose declarations are equal.</summary>
		public CssRulesetItem FindRuleWithEqualTagClassNameAndDeclarations(CssRulesetItem styles)
		{
			CssSimpleSelector sel = styles.PrimarySelector.PrimarySelector;
			string baseClass = sel.PrimaryClass ?? string.Empty;
			return SimpleRulesets.FirstOrDefault(r =>
				(r.PrimarySelector.PrimarySelector.Name ?? string.Empty).EqualsIgnoreCase(sel.Name ?? string.Empty) &&
				Regex.IsMatch(r.PrimarySelector.PrimarySelector.PrimaryClass ?? string.Empty, "^" + Regex.Escape(baseClass) + "[0-9]*$") &&
				r.HasEqualDeclarations(styles));
		}

		/// <summary>The class name, numbered so that no rule of the tag has it yet.</summary>
		public string ComputeAvailableClassName(string tag, string tagClass)
		{
			string baseName = string.IsNullOrEmpty(tagClass) ? tag : tagClass;
			string name = baseName;
			for (int i = 1; FindRule(tag, name) != null; i++)
				name = baseName + i;
			return name;
		}

		public List<CssRulesetItem> CollectRulesWithClass(string tagClass)
		{
			return SimpleRulesets.Where(r => r.PrimarySelector.PrimarySelector.PrimaryClass == tagClass).ToList();
		}

		/// <summary>The declarations of the rules that match the element's tag and class, the more specific last.</summary>
		public CssRulesetItem ComputeStyle(XmlNode element)
		{
			var style = new CssRulesetItem();
			string elementClass = element.GetAttributeString("class");
			foreach (CssRulesetItem rule in Rulesets.Where(r => r.PrimarySelector.Matches(element.Name, elementClass))
				         .OrderBy(r => r.PrimarySelector.PrimarySelector.PrimaryClass == null ? 0 : 1))
				style.Set(rule);
			return style;
		}

		/// <summary>Removes from the style attributes the declarations that the stylesheet already gives the element.</summary>
		public void MinimizeLocalStyles(XmlNode root, string[] exceptions)
		{
			foreach (XmlElement element in root.SelectNodes("descendant-or-self::*[@style]"))
			{
				if (exceptions.Contains(element.LocalName))
					continue;
				var local = new CssRulesetItem();
				local.Parse(element.GetAttribute("style"));
				CssRulesetItem computed = ComputeStyle(element);
				foreach (CssDeclarationItem decl in local.Declarations.ToList())
					if (computed.LookupString(decl.Name) == decl.Value)
						local.Set(decl.Name, null);
				element.SetAttributeString("style", local.ToString());
			}
		}

		public void RemoveLocalStyles(XmlNode root)
		{
			foreach (XmlElement element in root.SelectNodes("descendant-or-self::*[@style]"))
				element.RemoveAttribute("style");
		}
	}

	public class CssStylesheetLink
	{
		public CssStylesheetLink(CssStylesheet stylesheet)
		{
			Stylesheet = stylesheet;
		}

		public CssStylesheet Stylesheet { get; private set; }
	}

	public class CssStylesheetLinkList : List<CssStylesheetLink>
	{
		static IEnumerable<XmlElement> Links(XmlNode head)
		{
			return head.LookupChildren("link").Cast<XmlElement>().Where(l => l.GetAttribute("rel").EqualsIgnoreCase("stylesheet"));
		}

		/// <summary>The link in the head whose href leads from the folder to the stylesheet, or null.</summary>
		public static XmlNode FindHtmlStylesheetLink(IUrl stylesheet, IUrl folder, XmlNode head, string media, StylesheetType type)
		{
			return head == null ? null : Links(head).FirstOrDefault(l => new Url(folder, l.GetAttribute("href")).EqualsPlain(stylesheet));
		}

		/// <summary>Adds a link to each stylesheet not linked yet, with an href relative to the folder.</summary>
		public static void InsertHtmlStylesheets(IUrl folder, XmlNode head, string media, StylesheetType type, UrlList stylesheets)
		{
			foreach (IUrl url in stylesheets)
			{
				if (FindHtmlStylesheetLink(url, folder, head, media, type) != null)
					continue;
				XmlNode link = head.AddChild("link");
				link.SetAttribute("href", url.ToRelative(folder).ToString());
				link.SetAttribute("rel", "stylesheet");
				link.SetAttribute("type", "text/css");
			}
		}
	}

	/// <summary>The styles that apply to a topic's elements, from a set of stylesheets.</summary>
	public class CssComputedStylesheet
	{
		readonly List<CssStylesheet> mStylesheets = new List<CssStylesheet>();

		public CssComputedStylesheet()
		{
		}

		public CssComputedStylesheet(CssStylesheet stylesheet)
		{
			mStylesheets.Add(stylesheet);
		}

		/// <summary>Computes from the stylesheets that the document's head links.</summary>
		public CssComputedStylesheet(XmlDocument doc)
		{
			XmlNode head = doc.DocumentElement.LookupDecendant("head");
			Url folder = new Url(new Url(doc.BaseURI).ToFolderPath());
			foreach (XmlNode link in head.LookupChildren("link"))
			{
				var css = new CssStylesheet();
				if (css.TryLoad(new Url(folder, link.GetAttributeString("href"))))
					mStylesheets.Add(css);
			}
		}

		public EditorBehavior EditorBehavior { get; set; }

		public void Compute(CssStylesheetLinkList links)
		{
			mStylesheets.Clear();
			mStylesheets.AddRange(links.Select(l => l.Stylesheet));
		}

		/// <summary>Writes each style attribute of the document in the stylesheet's form, dropping the empty ones.</summary>
		public void Normalize(XmlDocument doc)
		{
			foreach (XmlElement element in doc.SelectNodes("//*[@style]"))
			{
				var style = new CssRulesetItem();
				style.Parse(element.GetAttribute("style"));
				element.SetAttributeString("style", style.ToString());
			}
		}

		public CssRulesetItem GetStyle(XmlNode element)
		{
			var style = new CssRulesetItem();
			foreach (CssStylesheet css in mStylesheets)
				style.Set(css.ComputeStyle(element));
			return style;
		}
	}

	/// <summary>How an editor treats the styled elements; nothing here depends on it.</summary>
	public class EditorBehavior
	{
		public EditorBehavior(CssComputedStylesheet stylesheet)
		{
		}
	}

	public static class CssHelpers
	{
		/// <summary>Replaces each character a CSS class name can't hold by an underscore.</summary>
		public static string MakeValidCssClassName(string name)
		{
			if (string.IsNullOrEmpty(name))
				return name;
			string valid = Regex.Replace(name, "[^A-Za-z0-9_-]", "_");
			return char.IsDigit(valid[0]) ? "_" + valid : valid;
		}

		static readonly Regex LanguageSkinRegex = new Regex(@"^\s*mc-language-skin\(\s*(?<language>[^,\s)]+)\s*,\s*(?<skin>[^,\s)]+)\s*\)\s*$");

		/// <summary>Reads a format of the form mc-language-skin(language, skin), which names a project's language skin text.</summary>
		public static bool ExtractLanguageSkinStyle(string format, out string language, out string skin)
		{
			Match m = LanguageSkinRegex.Match(format ?? string.Empty);
			language = m.Success ? m.Groups["language"].Value : null;
			skin = m.Success ? m.Groups["skin"].Value : null;
			return m.Success;
		}
	}
}
