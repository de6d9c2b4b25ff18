// Stand-in for TELTATRO.CoreKit, the maker's core library (not available here).
// Only the members the Word import kit calls, written from its callers: file URLs,
// URL and string lists, CSS values and units, log entries, the file system helpers
// and a settings registry with no stored values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace TELTATRO.CoreKit
{
	#region Urls

	public enum UrlParseOptions
	{
		None,
		UnixStyle
	}

	public interface IUrl
	{
		string Path { get; }
		string Fragment { get; set; }
		string PlainFragment { get; }
		object Tag { get; set; }
		bool IsEmpty { get; }
		string Name { get; }
		string NameWithoutExtension { get; }
		string Extension { get; set; }
		string ToFileSystemPath();
		string ToFolderPath();
		IUrl ToFolder();
		IUrl AddFile(string name);
		IUrl AddFolder(string name);
		IUrl ToRelative(IUrl baseFolder);
		string ToRelativeFileNameAndExtension(IUrl baseFolder);
		Url ToRootFrom(IUrl baseFolder);
		Url ToAbsolute(IUrl baseFolder);
		IUrl ToPathOnly();
		Url ToUrl();
		string GetFileName();
		string GetFileNameAndExtension();
		bool DoesFileExist();
		bool DoesDirectoryExist();
		bool IsPrefixOf(IUrl url);
		bool HasExtensionIn(params string[] extensions);
		bool EqualsPlain(IUrl url);
	}

	/// <summary>
	/// A file or folder path with an optional fragment. A folder path ends with '/'. Relative paths stay relative
	/// until they are combined with a folder; "resources:" paths resolve under the program's own folder.
	/// </summary>
	public class Url : IUrl
	{
		string mPath = string.Empty;
		string mFragment;

		public Url()
		{
		}

		public Url(string url)
		{
			Parse(url);
		}

		public Url(string url, UrlParseOptions options, UriKind kind)
			: this(url)
		{
		}

		public Url(IUrl url)
		{
			if (url != null)
			{
				mPath = url.Path;
				mFragment = url.PlainFragment;
				Tag = url.Tag;
			}
		}

		public Url(IUrl folder, string relative)
		{
			Parse(relative);
			if (folder != null && !IsRooted(mPath))
				mPath = Combine(folder.ToFolderPath(), mPath);
			else if (folder != null && mPath.Length == 0)
				mPath = folder.Path;
		}

		public Url(IUrl folder, string name, string extension)
			: this(folder, string.IsNullOrEmpty(extension) ? name : name + "." + extension)
		{
		}

		public string Path { get { return mPath; } }
		/// <summary>The fragment with its '#'; it may be set with or without one.</summary>
		public string Fragment { get { return mFragment == null ? null : "#" + mFragment; } set { mFragment = string.IsNullOrEmpty(value) ? null : value.TrimStart('#'); } }
		public string PlainFragment { get { return mFragment; } }
		public object Tag { get; set; }
		public bool IsEmpty { get { return string.IsNullOrEmpty(mPath) && string.IsNullOrEmpty(mFragment); } }
		public bool IsFolder { get { return mPath.EndsWith("/"); } }

		public string Name { get { return GetFileNameAndExtension(); } }
		public string NameWithoutExtension { get { return GetFileName(); } }

		public string Extension
		{
			get
			{
				string name = GetFileNameAndExtension();
				int dot = name.LastIndexOf('.');
				return dot < 0 ? null : name.Substring(dot + 1);
			}
			set
			{
				string name = GetFileName();
				SetName(string.IsNullOrEmpty(value) ? name : name + "." + value);
			}
		}

		static bool IsRooted(string path)
		{
			return path.StartsWith("/") || path.StartsWith("resources:") || (path.Length > 1 && path[1] == ':');
		}

		void Parse(string url)
		{
			url = url ?? string.Empty;
			if (url.StartsWith("file://"))
				url = new Uri(url).LocalPath;
			url = url.Replace('\\', '/');
			int hash = url.IndexOf('#');
			if (hash >= 0)
			{
				Fragment = url.Substring(hash + 1);
				url = url.Substring(0, hash);
			}
			if (url.StartsWith("resources:"))
				url = Combine(AppContext.BaseDirectory.Replace('\\', '/'), url.Substring("resources:".Length));
			mPath = url;
		}

		static string Combine(string folder, string relative)
		{
			if (!folder.EndsWith("/"))
				folder += "/";
			return Normalize(folder + relative);
		}

		static string Normalize(string path)
		{
			bool folder = path.EndsWith("/");
			bool rooted = path.StartsWith("/");
			var parts = new List<string>();
			foreach (string part in path.Split('/'))
			{
				if (part.Length == 0 || part == ".")
					continue;
				if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
					parts.RemoveAt(parts.Count - 1);
				else
					parts.Add(part);
			}
			string result = (rooted ? "/" : "") + string.Join("/", parts);
			return folder && parts.Count > 0 ? result + "/" : result;
		}

		void SetName(string name)
		{
			mPath = ToFolderPath() + name;
		}

		public void SetFileName(string name)
		{
			string ext = Extension;
			SetName(string.IsNullOrEmpty(ext) ? name : name + "." + ext);
		}

		public string ToFileSystemPath()
		{
			return mPath;
		}

		public string ToFolderPath()
		{
			if (IsFolder)
				return mPath;
			int slash = mPath.LastIndexOf('/');
			return slash < 0 ? string.Empty : mPath.Substring(0, slash + 1);
		}

		public IUrl ToFolder()
		{
			return new Url(ToFolderPath());
		}

		public IUrl AddFile(string name)
		{
			return new Url(Combine(IsFolder || mPath.Length == 0 ? mPath : mPath + "/", name));
		}

		public IUrl AddFolder(string name)
		{
			string path = Combine(IsFolder || mPath.Length == 0 ? mPath : mPath + "/", name ?? string.Empty);
			return new Url(path.EndsWith("/") ? path : path + "/");
		}

		public IUrl ToRelative(IUrl baseFolder)
		{
			string[] fromParts = baseFolder.ToFolderPath().TrimEnd('/').Split('/');
			string[] toParts = mPath.Split('/');
			int common = 0;
			while (common < fromParts.Length && common < toParts.Length - 1 && fromParts[common] == toParts[common])
				common++;
			var parts = new List<string>();
			for (int i = common; i < fromParts.Length; i++)
				if (fromParts[i].Length > 0)
					parts.Add("..");
			for (int i = common; i < toParts.Length; i++)
				parts.Add(toParts[i]);
			return new Url(string.Join("/", parts)) { Fragment = mFragment };
		}

		public string ToRelativeFileNameAndExtension(IUrl baseFolder)
		{
			return ToRelative(baseFolder).Path;
		}

		public Url ToRootFrom(IUrl baseFolder)
		{
			return new Url("/" + ToRelative(baseFolder).Path) { Fragment = mFragment };
		}

		public Url ToAbsolute(IUrl baseFolder)
		{
			return new Url(baseFolder, ToString());
		}

		public IUrl ToPathOnly()
		{
			return new Url(mPath);
		}

		public Url ToUrl()
		{
			return this;
		}

		public string GetFileName()
		{
			string name = GetFileNameAndExtension();
			int dot = name.LastIndexOf('.');
			return dot <= 0 ? name : name.Substring(0, dot);
		}

		public string GetFileNameAndExtension()
		{
			string path = mPath.TrimEnd('/');
			return path.Substring(path.LastIndexOf('/') + 1);
		}

		public bool DoesFileExist()
		{
			return mPath.Length > 0 && File.Exists(mPath);
		}

		public bool DoesDirectoryExist()
		{
			return mPath.Length > 0 && Directory.Exists(mPath);
		}

		public bool IsPrefixOf(IUrl url)
		{
			return url != null && url.Path.StartsWith(ToFolderPath(), StringComparison.OrdinalIgnoreCase);
		}

		public bool HasExtensionIn(params string[] extensions)
		{
			string ext = Extension;
			return ext != null && extensions.Any(e => e.TrimStart('.').Equals(ext, StringComparison.OrdinalIgnoreCase));
		}

		public bool EqualsPlain(IUrl url)
		{
			return url != null && string.Equals(Normalize(mPath), Normalize(url.Path), StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals(object obj)
		{
			IUrl url = obj as IUrl;
			return url != null && EqualsPlain(url) && string.Equals(mFragment, url.PlainFragment);
		}

		public override int GetHashCode()
		{
			return Normalize(mPath).ToLowerInvariant().GetHashCode() ^ (mFragment ?? string.Empty).GetHashCode();
		}

		public override string ToString()
		{
			return mFragment == null ? mPath : mPath + "#" + mFragment;
		}
	}

	public interface IUrlList : IEnumerable<IUrl>
	{
		int Count { get; }
		IUrl this[int index] { get; }
	}

	public class UrlList : List<IUrl>, IUrlList
	{
		public UrlList()
		{
		}

		public UrlList(params IUrl[] urls)
			: base(urls)
		{
		}

		public void AddUnique(IUrl url)
		{
			if (!Contains(url))
				Add(url);
		}

		public int RemoveEqual(IUrl url)
		{
			return RemoveAll(u => u.Equals(url));
		}

		public int IndexOfNormalized(IUrl url)
		{
			return url == null ? -1 : FindIndex(u => u.EqualsPlain(url));
		}
	}

	/// <summary>A list of URLs with the time stamp each file had when it was listed.</summary>
	public class UrlTimeStampList : List<KeyValuePair<IUrl, DateTime>>
	{
		public void Add(IUrl url)
		{
			Add(new KeyValuePair<IUrl, DateTime>(url, url.DoesFileExist() ? File.GetLastWriteTimeUtc(url.ToFileSystemPath()) : DateTime.MinValue));
		}

		public UrlList ToUrlList()
		{
			var list = new UrlList();
			foreach (var pair in this)
				list.Add(pair.Key);
			return list;
		}
	}

	#endregion

	#region Strings

	/// <summary>A list of strings that splits text on its separators and joins with the first one.</summary>
	public class StringList : List<string>
	{
		char mSeparator = ',';

		public StringList()
		{
		}

		public StringList(params string[] items)
			: base(items)
		{
		}

		public StringList(char separator, bool unused)
		{
			mSeparator = separator;
		}

		public StringList(string text, char separator, bool unused = true)
			: this(text, new[] { separator })
		{
		}

		/// <summary>Splits text on the separators; a double-quoted part is one item, without its quotes.</summary>
		public StringList(string text, char[] separators)
		{
			mSeparator = separators[0];
			var item = new System.Text.StringBuilder();
			bool quoted = false;
			foreach (char ch in text ?? string.Empty)
			{
				if (ch == '"')
					quoted = !quoted;
				else if (!quoted && separators.Contains(ch))
				{
					Add(item.ToString());
					item.Clear();
				}
				else
					item.Append(ch);
			}
			Add(item.ToString());
		}

		public void AddUnique(string item)
		{
			if (!Contains(item))
				Add(item);
		}

		public bool ContainsNoCase(string item)
		{
			return this.Any(s => string.Equals(s, item, StringComparison.OrdinalIgnoreCase));
		}

		public override string ToString()
		{
			return string.Join(mSeparator.ToString(), this);
		}
	}

	public static class StringHelpers
	{
		public static string TruncateToLength(this string s, int length)
		{
			return s == null || length <= 0 || s.Length <= length ? s : s.Substring(0, length);
		}

		public static bool EqualsIgnoreCase(this string s, string other)
		{
			return string.Equals(s, other, StringComparison.OrdinalIgnoreCase);
		}

		public static bool StartsWithIgnoreCase(this string s, string prefix)
		{
			return s != null && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}

		public static bool ContainsIgnoreCase(this string s, string part)
		{
			return s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public static bool IsWhiteSpace(this string s)
		{
			return s.All(c => char.IsWhiteSpace(c) || c == '\u00a0');
		}

		/// <summary>Splits "tag.class" into the tag (returned) and the class.</summary>
		public static string SplitTagAndClass(this string s, ref string tagClass)
		{
			int dot = s.IndexOf('.');
			if (dot < 0)
				return s;
			tagClass = s.Substring(dot + 1);
			return s.Substring(0, dot);
		}
	}

	/// <summary>Looks up localised program strings; there are no translations here, so the given text is returned.</summary>
	public abstract class StringManager
	{
		protected static string Get(Type owner, int id, string s)
		{
			return s;
		}

		protected static string Get(StringList langs, Type owner, int id, string s)
		{
			return s;
		}

		protected static string GetSL(Type owner, int id, string s)
		{
			return s;
		}
	}

	/// <summary>Stands for a value that differs between several sources.</summary>
	public sealed class MultiplePropertyValue
	{
		public static readonly MultiplePropertyValue Shared = new MultiplePropertyValue();

		MultiplePropertyValue()
		{
		}

		public override string ToString()
		{
			return "(multiple values)";
		}
	}

	#endregion

	#region Values

	public enum Unit
	{
		Pt,
		Point = Pt,
		Points = Pt,
		In,
		Mm,
		Pixel,
		Twip,
		Percent,
		Em
	}

	/// <summary>A number with a CSS unit, as in "12pt". A number without a unit is in twips.</summary>
	public class Value : IComparable<Value>
	{
		static readonly Dictionary<Unit, double> PointsPerUnit = new Dictionary<Unit, double>
		{
			{ Unit.Pt, 1 }, { Unit.In, 72 }, { Unit.Mm, 72 / 25.4 }, { Unit.Pixel, 0.75 }, { Unit.Twip, 0.05 }, { Unit.Percent, 0 }, { Unit.Em, 12 }
		};

		static readonly Dictionary<string, Unit> Suffixes = new Dictionary<string, Unit>
		{
			{ "pt", Unit.Pt }, { "in", Unit.In }, { "mm", Unit.Mm }, { "px", Unit.Pixel }, { "%", Unit.Percent }, { "em", Unit.Em }, { "", Unit.Twip }
		};

		public double NumberValue { get; set; }
		public Unit Unit { get; set; }

		public Value(double number, Unit unit)
		{
			NumberValue = number;
			Unit = unit;
		}

		public Value(Value value)
			: this(value.NumberValue, value.Unit)
		{
		}

		public Value(string text)
		{
			text = (text ?? string.Empty).Trim().ToLowerInvariant();
			int end = 0;
			while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.' || text[end] == '-' || text[end] == '+'))
				end++;
			NumberValue = end == 0 ? 0 : double.Parse(text.Substring(0, end), CultureInfo.InvariantCulture);
			Unit unit;
			if (!Suffixes.TryGetValue(text.Substring(end).Trim(), out unit))
				throw new FormatException("Unknown unit in value: " + text);
			Unit = unit;
		}

		public Value DeepCopy()
		{
			return new Value(this);
		}

		public double ToPoints()
		{
			return NumberValue * PointsPerUnit[Unit];
		}

		public Value ToUnit(Unit unit)
		{
			return new Value(Math.Round(ToPoints() / PointsPerUnit[unit], 4), unit);
		}

		/// <summary>The value in pixels at the given zoom, in percent.</summary>
		public int GetPixelValue(double zoom)
		{
			return (int)Math.Round(ToPoints() / PointsPerUnit[Unit.Pixel] * zoom / 100);
		}

		public static Value operator +(Value a, Value b)
		{
			return new Value(a.NumberValue + b.ToUnit(a.Unit).NumberValue, a.Unit);
		}

		public static Value operator -(Value a, Value b)
		{
			return new Value(a.NumberValue - b.ToUnit(a.Unit).NumberValue, a.Unit);
		}

		public static bool operator >(Value a, Value b)
		{
			return a.CompareTo(b) > 0;
		}

		public static bool operator <(Value a, Value b)
		{
			return a.CompareTo(b) < 0;
		}

		public int CompareTo(Value other)
		{
			return ToPoints().CompareTo(other.ToPoints());
		}

		public override string ToString()
		{
			string suffix = Suffixes.First(s => s.Value == Unit).Key;
			return NumberValue.ToString(CultureInfo.InvariantCulture) + suffix;
		}
	}

	public enum PageSizeType
	{
		Custom,
		Letter,
		Legal,
		A4,
		A5
	}

	/// <summary>A page size, named when it matches a standard size in either orientation.</summary>
	public class PageSize
	{
		static readonly Dictionary<PageSizeType, double[]> Sizes = new Dictionary<PageSizeType, double[]>
		{
			{ PageSizeType.Letter, new[] { 612.0, 792.0 } }, { PageSizeType.Legal, new[] { 612.0, 1008.0 } },
			{ PageSizeType.A4, new[] { 595.3, 841.9 } }, { PageSizeType.A5, new[] { 419.5, 595.3 } }
		};

		public Value Width { get; private set; }
		public Value Height { get; private set; }
		public PageSizeType Type { get; private set; }

		public PageSize(Value width, Value height, float tolerance)
		{
			Width = width;
			Height = height;
			double w = Math.Min(width.ToPoints(), height.ToPoints());
			double h = Math.Max(width.ToPoints(), height.ToPoints());
			Type = Sizes.Where(s => Math.Abs(s.Value[0] - w) <= tolerance && Math.Abs(s.Value[1] - h) <= tolerance)
				.Select(s => s.Key).DefaultIfEmpty(PageSizeType.Custom).First();
		}
	}

	#endregion

	#region Logging

	public class LogEntry
	{
		public LogEntry()
		{
		}

		public LogEntry(string subsystem, string message, int errorID)
		{
			Subsystem = subsystem;
			Message = message;
			ErrorID = errorID;
		}

		public int ErrorID { get; set; } = -1;
		public string Subsystem { get; set; }
		public string Message { get; set; }
		public string File { get; set; }

		public override string ToString()
		{
			return string.Format("{0} {1}: {2}{3}", Subsystem, ErrorID, Message, File == null ? "" : " (" + File + ")");
		}
	}

	public class LogEntryException : Exception
	{
		public LogEntryException(LogEntry entry)
			: base(entry.Message)
		{
			Entry = entry;
		}

		public LogEntry Entry { get; private set; }
	}

	/// <summary>The base of the maker's controllers.</summary>
	public class Controller
	{
	}

	#endregion

	#region File system and settings

	public class FileSystem
	{
		public static readonly FileSystem Shared = new FileSystem();

		static void AssureFolder(IUrl url)
		{
			string folder = System.IO.Path.GetDirectoryName(url.ToFileSystemPath());
			if (!string.IsNullOrEmpty(folder))
				Directory.CreateDirectory(folder);
		}

		public void WriteToDisk(byte[] bytes, IUrl url)
		{
			AssureFolder(url);
			File.WriteAllBytes(url.ToFileSystemPath(), bytes);
		}

		public void WriteToDisk(string text, IUrl url)
		{
			AssureFolder(url);
			File.WriteAllText(url.ToFileSystemPath(), text);
		}

		public bool TryWriteToDisk(Stream stream, IUrl url)
		{
			try
			{
				AssureFolder(url);
				stream.Position = 0;
				using (FileStream file = File.Create(url.ToFileSystemPath()))
					stream.CopyTo(file);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void CopyFile(IUrl from, IUrl to)
		{
			AssureFolder(to);
			File.Copy(from.ToFileSystemPath(), to.ToFileSystemPath(), true);
		}

		public void DeleteFile(IUrl url)
		{
			File.Delete(url.ToFileSystemPath());
		}

		public bool TryDeleteFile(IUrl url)
		{
			try
			{
				File.Delete(url.ToFileSystemPath());
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void SetReadOnly(IUrl url, bool readOnly)
		{
			var info = new FileInfo(url.ToFileSystemPath());
			info.IsReadOnly = readOnly;
		}

		/// <summary>Returns the URL itself when no file is there, else the first free name with a number added.</summary>
		public Url GenerateUniqueUrl(IUrl url)
		{
			Url unique = new Url(url);
			string name = unique.GetFileName();
			for (int i = 1; unique.DoesFileExist(); i++)
				unique.SetFileName(name + i);
			return unique;
		}
	}

	/// <summary>The program settings; nothing is stored here, so every lookup answers its default.</summary>
	public class Registry
	{
		public static readonly Registry Shared = new Registry();

		public bool GetBool(string key, bool defaultValue)
		{
			return defaultValue;
		}
	}

	#endregion
}
