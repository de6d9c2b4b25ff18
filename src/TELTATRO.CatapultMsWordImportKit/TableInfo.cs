using TELTATRO.AppKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CompressionKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.HtmlKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultMsWordImportKit
{
	public class TableInfo
	{
		int mCellCount;
		int mRowCount;

		public int CellCount
		{
			get { return mCellCount; }
			set { mCellCount = value; }
		}
		
		public int RowCount
		{
			get { return mRowCount; }
			set { mRowCount = value; }
		}

		/// <summary>
		/// Both counts start at 1, not 0, so the first row and first cell are counted before any
		/// increment.
		/// </summary>
		public TableInfo()
		{
			mCellCount = 1;
			mRowCount = 1;
		}
	}
}
