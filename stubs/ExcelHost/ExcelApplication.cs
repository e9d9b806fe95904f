// Stand-in for the Excel host (Excel cannot run here): an Application holding workbooks in
// memory. A workbook is opened from and saved to a plain XML file of this stand-in's own, with
// its cells (values, formulas, number formats, fills, comments), defined names and custom XML
// parts. Save and close raise the application's events as Excel does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed class ExcelApplication : Microsoft.Office.Interop.Excel.Application
    {
        internal readonly List<ExcelWorkbook> Books = new List<ExcelWorkbook>();
        private ExcelWorkbook active;
        private object selection;
        private int nextHwnd = 0x1000;

        /// <summary>
        /// Always true in this stub, unlike Excel, which reports false while it is busy, such as
        /// during cell editing.
        /// </summary>
        public bool Ready => true;
        public object Selection => selection;
        public Workbook ActiveWorkbook => active;
        public Window ActiveWindow => active?.Window;
        public Workbooks Workbooks => new ItemList(() => Books);
        public bool EnableEvents { get; set; } = true;

        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetBeforeDoubleClickEventHandler SheetBeforeDoubleClick;
        public event AppEvents_WindowActivateEventHandler WindowActivate;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        /// <summary>Opens a workbook file written by this stand-in and makes it active.</summary>
        public ExcelWorkbook Open(string path, bool readOnly = false)
        {
            var book = new ExcelWorkbook(this, Path.GetFullPath(path), readOnly, nextHwnd++);
            book.Load();
            return Activate(book);
        }

        /// <summary>A new, never saved workbook with one sheet.</summary>
        public ExcelWorkbook Add()
        {
            var book = new ExcelWorkbook(this, null, false, nextHwnd++);
            book.AddSheet("Sheet1");
            return Activate(book);
        }

        internal ExcelWorkbook Activate(ExcelWorkbook book)
        {
            if (!Books.Contains(book)) Books.Add(book);
            active = book;
            if (EnableEvents) WindowActivate?.Invoke(book, book.Window);
            return book;
        }

        internal void Select(ExcelRange range)
        {
            selection = range;
            if (EnableEvents) SheetSelectionChange?.Invoke(range.Worksheet, range);
        }

        internal void Changed(ExcelRange range)
        {
            if (EnableEvents) SheetChange?.Invoke(range.Worksheet, range);
        }

        /// <summary>The double click a user makes on a cell; true when a handler cancelled it.</summary>
        public bool DoubleClick(ExcelRange range)
        {
            bool cancel = false;
            if (EnableEvents) SheetBeforeDoubleClick?.Invoke(range.Worksheet, range, ref cancel);
            return cancel;
        }

        internal bool BeforeSave(ExcelWorkbook book, bool saveAsUi)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeSave?.Invoke(book, saveAsUi, ref cancel);
            return !cancel;
        }

        internal void AfterSave(ExcelWorkbook book, bool success)
        {
            if (EnableEvents) WorkbookAfterSave?.Invoke(book, success);
        }

        internal bool BeforeClose(ExcelWorkbook book)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(book, ref cancel);
            if (cancel) return false;
            Books.Remove(book);
            if (active == book) active = Books.LastOrDefault();
            return true;
        }

        /// <summary>
        /// Scroll is ignored and only a range reference does anything, whereas Excel also takes a
        /// text reference and, when Scroll is true, scrolls the range to the window's top left.
        /// </summary>
        public void Goto(object Reference, object Scroll)
        {
            if (Reference is ExcelRange range) range.Select();
        }

        public Range Intersect(Range Arg1, Range Arg2, object Arg3, object Arg4, object Arg5, object Arg6, object Arg7,
            object Arg8, object Arg9, object Arg10, object Arg11, object Arg12, object Arg13, object Arg14, object Arg15,
            object Arg16, object Arg17, object Arg18, object Arg19, object Arg20, object Arg21, object Arg22, object Arg23,
            object Arg24, object Arg25, object Arg26, object Arg27, object Arg28, object Arg29, object Arg30)
        {
            // Only Arg1 and Arg2 are intersected and the other arguments are ignored, unlike
            // Excel, which intersects every range passed.
            var first = (ExcelRange)Arg1;
            var second = (ExcelRange)Arg2;
            if (first.Sheet != second.Sheet) throw new COMException("The ranges are on different sheets.");
            var areas = first.Rects.SelectMany(a => second.Rects.Select(b => a.Intersect(b))).Where(r => r != null).ToList();
            return areas.Count == 0 ? null : new ExcelRange(first.Sheet, areas);
        }
    }

    /// <summary>A collection that Excel only lets the add-in walk.</summary>
    internal sealed class ItemList : Workbooks, Windows, Sheets
    {
        private readonly Func<IEnumerable> items;
        public ItemList(Func<IEnumerable> items) { this.items = items; }
        public IEnumerator GetEnumerator() => items().Cast<object>().ToList().GetEnumerator();
    }

    internal sealed class ExcelWindow : Window
    {
        public ExcelWindow(int hwnd) { Hwnd = hwnd; }
        public int Hwnd { get; }
        /// <summary>
        /// A fixed width, unlike Excel, where it follows the window's actual size.
        /// </summary>
        public double Width => 1200;
    }
}
