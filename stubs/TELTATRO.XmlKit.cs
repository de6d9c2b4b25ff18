// Stand-in for TELTATRO.XmlKit, the maker's XML helper library (not available here).
// Only the members the Word import kit calls, written from its callers. A name with a
// prefix matches a node's Name; a name without one matches its LocalName.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.HtmlKit;

namespace TELTATRO.XmlKit
{
	/// <summary>A node list built from a plain list of nodes.</summary>
	public class XmlNodeArrayList : XmlNodeList
	{
		readonly List<XmlNode> mNodes;

		public XmlNodeArrayList(IEnumerable<XmlNode> nodes)
		{
			mNodes = nodes.ToList();
		}

		public override int Count { get { return mNodes.Count; } }

		public override XmlNode Item(int index)
		{
			return index >= 0 && index < mNodes.Count ? mNodes[index] : null;
		}

		public override System.Collections.IEnumerator GetEnumerator()
		{
			return mNodes.GetEnumerator();
		}
	}

	public static class XmlNodeWrapper
	{
		#region Lookup

		public static bool IsNamed(XmlNode node, string name)
		{
			return node != null && node.NodeType == XmlNodeType.Element && (name.Contains(':') ? node.Name == name : node.LocalName == name);
		}

		static IEnumerable<XmlNode> Descendants(XmlNode node)
		{
			if (node == null)
				yield break;
			foreach (XmlNode child in node.ChildNodes)
			{
				yield return child;
				foreach (XmlNode d in Descendants(child))
					yield return d;
			}
		}

		static bool HasAttribute(XmlNode node, string attribute, string value)
		{
			if (attribute == null)
				return true;
			XmlAttribute attr = GetAttribute(node, attribute);
			return attr != null && (value == null || attr.Value == value);
		}

		public static XmlNode LookupChild(this XmlNode node, string name)
		{
			return node == null ? null : node.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => IsNamed(n, name));
		}

		public static XmlNodeList LookupChildren(this XmlNode node, string name)
		{
			return new XmlNodeArrayList(node == null ? new XmlNode[0] : node.ChildNodes.Cast<XmlNode>().Where(n => IsNamed(n, name)));
		}

		public static XmlNode LookupChildWithAttribute(this XmlNode node, string name, string attribute, string value)
		{
			return node == null ? null : node.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => IsNamed(n, name) && HasAttribute(n, attribute, value));
		}

		public static XmlNode LookupDecendant(this XmlNode node, string name)
		{
			return Descendants(node).FirstOrDefault(n => IsNamed(n, name));
		}

		public static XmlNodeList LookupDecendants(this XmlNode node, string name)
		{
			return new XmlNodeArrayList(Descendants(node).Where(n => IsNamed(n, name)));
		}

		public static XmlNode LookupDescendantWithAttribute(this XmlNode node, string name, string attribute, string value)
		{
			return Descendants(node).FirstOrDefault(n => IsNamed(n, name) && HasAttribute(n, attribute, value));
		}

		public static XmlNodeList LookupDescendantsWithAttribute(this XmlNode node, string name, string attribute, string value)
		{
			return new XmlNodeArrayList(Descendants(node).Where(n => IsNamed(n, name) && HasAttribute(n, attribute, value)));
		}

		public static XmlNode LookupAncestor(this XmlNode node, string name)
		{
			for (XmlNode parent = node?.ParentNode; parent != null; parent = parent.ParentNode)
				if (IsNamed(parent, name))
					return parent;
			return null;
		}

		public static XmlNode LookupPreviousSibling(this XmlNode node, string name)
		{
			for (XmlNode sibling = node?.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
				if (IsNamed(sibling, name))
					return sibling;
			return null;
		}

		public static int GetChildIndex(XmlNode node)
		{
			return node.ParentNode == null ? -1 : node.ParentNode.ChildNodes.Cast<XmlNode>().ToList().IndexOf(node);
		}

		#endregion

		#region Attributes

		public static XmlAttribute GetAttribute(this XmlNode node, string name, bool matchLocalName = true, string unused = null)
		{
			if (node?.Attributes == null)
				return null;
			return node.Attributes[name] ?? (matchLocalName && !name.Contains(':') ? node.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.LocalName == name) : null);
		}

		public static string GetAttributeString(this XmlNode node, string name, string defaultValue = null, bool matchLocalName = true, string unused = null, bool emptyIsDefault = false)
		{
			XmlAttribute attr = GetAttribute(node, name, matchLocalName);
			if (attr == null || (emptyIsDefault && attr.Value.Length == 0))
				return defaultValue;
			return attr.Value;
		}

		public static int GetAttributeInt(this XmlNode node, string name, int defaultValue = int.MinValue)
		{
			int value;
			return int.TryParse(GetAttributeString(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		public static double GetAttributeDouble(this XmlNode node, string name, double defaultValue = double.NaN)
		{
			double value;
			return double.TryParse(GetAttributeString(node, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		public static bool GetAttributeBool(this XmlNode node, string name, bool defaultValue)
		{
			bool value;
			return bool.TryParse(GetAttributeString(node, name), out value) ? value : defaultValue;
		}

		/// <summary>Sets an attribute from the value's text; a null value removes it.</summary>
		public static void SetAttribute(this XmlNode node, string name, object value)
		{
			XmlElement element = (XmlElement)node;
			if (value == null)
			{
				element.RemoveAttribute(name);
				return;
			}
			string text = value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
			int colon = name.IndexOf(':');
			if (colon > 0 && name.Substring(0, colon) != "xml" && name.Substring(0, colon) != "xmlns")
			{
				string ns = XmlDocumentWrapper.AssureNamespace(element, name.Substring(0, colon));
				element.SetAttribute(name.Substring(colon + 1), ns, text);
			}
			else
				element.SetAttribute(name, text);
		}

		public static void SetAttributeString(this XmlNode node, string name, string value, bool removeEmpty = true)
		{
			SetAttribute(node, name, removeEmpty && string.IsNullOrEmpty(value) ? null : value);
		}

		#endregion

		#region Editing

		public static XmlNode AddChild(this XmlNode node, string name, bool unused = false, string value = null)
		{
			XmlElement child = XmlDocumentWrapper.CreateElement(node as XmlDocument ?? node.OwnerDocument, name);
			if (value != null)
				child.InnerText = value;
			node.AppendChild(child);
			return child;
		}

		public static XmlNode AquireChild(this XmlNode node, string name)
		{
			return LookupChild(node, name) ?? AddChild(node, name);
		}

		public static void InsertChildAt(this XmlNode node, int index, XmlNode child)
		{
			if (index >= node.ChildNodes.Count)
				node.AppendChild(child);
			else
				node.InsertBefore(child, node.ChildNodes[index]);
		}

		/// <summary>Replaces the element by one of another name with the same attributes and children.</summary>
		public static XmlNode ReplaceName(this XmlNode node, string name)
		{
			XmlElement replacement = XmlDocumentWrapper.CreateElement(node.OwnerDocument, name);
			foreach (XmlAttribute attr in node.Attributes)
				replacement.Attributes.Append((XmlAttribute)attr.CloneNode(true));
			while (node.FirstChild != null)
				replacement.AppendChild(node.FirstChild);
			node.ParentNode?.ReplaceChild(replacement, node);
			return replacement;
		}

		/// <summary>Replaces the node by the given markup.</summary>
		public static void ReplaceWith(this XmlNode node, string xml)
		{
			XmlNode parent = node.ParentNode;
			foreach (XmlNode n in ParseFragment(node, xml))
				parent.InsertBefore(n, node);
			parent.RemoveChild(node);
		}

		public static void InsertAfter(XmlNode node, string xml)
		{
			XmlNode after = node;
			foreach (XmlNode n in ParseFragment(node, xml))
				after = node.ParentNode.InsertAfter(n, after);
		}

		public static void InsertBefore(XmlNode node, string xml)
		{
			foreach (XmlNode n in ParseFragment(node, xml))
				node.ParentNode.InsertBefore(n, node);
		}

		static List<XmlNode> ParseFragment(XmlNode context, string xml)
		{
			XmlDocument doc = context.OwnerDocument;
			XmlElement holder = doc.CreateElement("holder");
			context.ParentNode.AppendChild(holder);
			holder.InnerXml = xml;
			holder.ParentNode.RemoveChild(holder);
			return holder.ChildNodes.Cast<XmlNode>().ToList();
		}

		/// <summary>Replaces the node by its children.</summary>
		public static void UnbindNode(XmlNode node)
		{
			while (node.FirstChild != null)
				node.ParentNode.InsertBefore(node.FirstChild, node);
			node.ParentNode.RemoveChild(node);
		}

		public static void AppendChildWithClone(this XmlNode parent, XmlNode child)
		{
			parent.AppendChild(parent.OwnerDocument.ImportNode(child, true));
		}

		#endregion

		#region Lists

		public static UrlList GetSafeUrlList(this XmlNode node, string name, IUrl baseUrl)
		{
			var list = new UrlList();
			foreach (XmlNode item in LookupChildren(LookupChild(node, name), "Url"))
				list.Add(new Url(baseUrl, GetAttributeString(item, "Path")));
			return list;
		}

		public static void SetSafeUrlList(this XmlNode node, UrlList list, string name, IUrl baseUrl)
		{
			XmlNode listNode = AquireChild(node, name);
			listNode.RemoveAll();
			foreach (IUrl url in list)
				AddChild(listNode, "Url").SetAttribute("Path", baseUrl == null ? url.ToString() : url.ToRelative(baseUrl).ToString());
		}

		public static UrlTimeStampList GetUrlTimeStampList(this XmlNode node, string name, IUrl baseUrl)
		{
			var list = new UrlTimeStampList();
			foreach (XmlNode item in LookupChildren(LookupChild(node, name), "Url"))
				list.Add(new KeyValuePair<IUrl, DateTime>(new Url(baseUrl, GetAttributeString(item, "Path")),
					DateTime.Parse(GetAttributeString(item, "TimeStamp", DateTime.MinValue.ToString("o")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
			return list;
		}

		public static void SetUrlTimeStampList(this XmlNode node, UrlTimeStampList list, string name, IUrl baseUrl)
		{
			XmlNode listNode = AquireChild(node, name);
			listNode.RemoveAll();
			foreach (var pair in list)
			{
				XmlNode item = AddChild(listNode, "Url");
				item.SetAttribute("Path", baseUrl == null ? pair.Key.ToString() : pair.Key.ToRelative(baseUrl).ToString());
				item.SetAttribute("TimeStamp", pair.Value.ToString("o", CultureInfo.InvariantCulture));
			}
		}

		public static StringList GetStringList(this XmlNode node, string childName, string attribute)
		{
			var list = new StringList();
			foreach (XmlNode item in LookupChildren(node, childName))
				list.Add(GetAttributeString(item, attribute));
			return list;
		}

		public static void SetStringList(this XmlNode node, StringList list, string childName, string attribute)
		{
			node.RemoveAll();
			foreach (string s in list)
				AddChild(node, childName).SetAttribute(attribute, s);
		}

		#endregion
	}

	public static class XmlDocumentWrapper
	{
		/// <summary>Namespaces of the prefixes that the maker's files use, for documents that don't declare them.</summary>
		public static readonly Dictionary<string, string> KnownNamespaces = new Dictionary<string, string>
		{
			{ "TorbeTra", "http://www.teltatro.com/Schemas/TorbeTra.xsd" },
			{ "xhtml", "http://www.w3.org/1999/xhtml" }
		};

		/// <summary>The namespace the document declares for the prefix, declared on its root from the known ones when missing.</summary>
		public static string AssureNamespace(XmlNode context, string prefix)
		{
			string ns = context.GetNamespaceOfPrefix(prefix);
			if (!string.IsNullOrEmpty(ns))
				return ns;
			XmlDocument doc = context as XmlDocument ?? context.OwnerDocument;
			ns = doc.DocumentElement?.GetNamespaceOfPrefix(prefix);
			if (string.IsNullOrEmpty(ns) && KnownNamespaces.TryGetValue(prefix, out ns) && doc.DocumentElement != null)
				doc.DocumentElement.SetAttribute("xmlns:" + prefix, ns);
			return ns ?? string.Empty;
		}

		public static XmlElement CreateElement(XmlDocument doc, string name)
		{
			int colon = name.IndexOf(':');
			if (colon > 0)
				return doc.CreateElement(name, AssureNamespace(doc, name.Substring(0, colon)));
			return doc.CreateElement(name);
		}

		public static XmlElement CreateElement(XmlDocument doc, string name, string ns)
		{
			return doc.CreateElement(name, ns);
		}

		public static void Load(this XmlDocument doc, IUrl url)
		{
			doc.XmlResolver = null;
			using (var reader = XmlReader.Create(url.ToFileSystemPath(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
				doc.Load(reader);
		}

		public static void Save(this XmlDocument doc, IUrl url)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(url.ToFileSystemPath()));
			var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
			using (XmlWriter writer = XmlWriter.Create(url.ToFileSystemPath(), settings))
				doc.Save(writer);
		}

		/// <summary>Saves the document as XHTML: empty elements other than the void ones keep an end tag.</summary>
		public static void SaveAsXhtml(XmlDocument doc, IUrl url)
		{
			foreach (XmlElement element in doc.SelectNodes("//*").Cast<XmlElement>().ToList())
				if (!element.HasChildNodes && !HtmlElementNode.IsAtomicNode(element.LocalName))
					element.IsEmpty = false;
			Save(doc, url);
		}
	}
}
