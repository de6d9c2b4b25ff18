// Stand-in for TELTATRO.XmlTableStyleKit, the maker's table style library (not available here).
// A table style is a CSS file headed by a /*<meta ... Version="N" />*/ comment; applying it to a
// table marks the table with it.
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XmlTableStyleKit
{
	public class XmlTableStyle
	{
		static readonly Regex MetaRegex = new Regex(@"^/\*<meta .*/>\*/$", RegexOptions.Singleline);
		static readonly Regex VersionRegex = new Regex("Version=\"(?<version>[0-9]+)\"");

		CssStylesheet mStylesheet = new CssStylesheet();

		public IUrl SourceUrl { get; set; }

		/// <summary>The version in the meta comment; 1 when there is none.</summary>
		public int Version { get; private set; } = 1;

		public void Load(IUrl url)
		{
			mStylesheet = new CssStylesheet();
			mStylesheet.Load(url);
			CssCommentItem meta = mStylesheet.Items.OfType<CssCommentItem>().FirstOrDefault(c => MetaRegex.IsMatch(c.Source));
			if (meta != null)
			{
				Match version = VersionRegex.Match(meta.Source);
				Version = version.Success ? int.Parse(version.Groups["version"].Value) : 1;
				mStylesheet.Items.Remove(meta);
			}
			SourceUrl = url;
		}

		public bool TryLoad(IUrl url)
		{
			try
			{
				Load(url);
				return true;
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		/// <summary>Writes the style with its meta comment first.</summary>
		public void Save(Stream stream)
		{
			byte[] bytes = new UTF8Encoding(false).GetBytes(string.Format("/*<meta Version=\"{0}\" />*/\r\n", Version) + mStylesheet);
			stream.Write(bytes, 0, bytes.Length);
		}
	}

	/// <summary>Applies a table style to a table of a topic.</summary>
	public class TableFactory
	{
		readonly XmlNode mTable;
		readonly IUrl mTopicUrl;

		public TableFactory(CssComputedStylesheet stylesheet, XmlNode table, IUrl topicUrl)
		{
			mTable = table;
			mTopicUrl = topicUrl;
		}

		/// <summary>Marks the table with the style, through a link relative to the topic.</summary>
		public void ApplyStyle(IUrl tableStyle)
		{
			var style = new CssRulesetItem();
			style.Parse(mTable.GetAttributeString("style"));
			style.Set("mc-table-style", "url('" + tableStyle.ToRelative(mTopicUrl.ToFolder()) + "')");
			mTable.SetAttribute("style", style.ToString());
			mTable.SetAttribute("class", "TableStyle-" + tableStyle.GetFileName());
		}
	}
}
