// Stand-in for an Excel workbook (Excel cannot run here): sheets, defined names and custom XML
// parts in memory, read from and written to a plain XML file of this stand-in's own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed class ExcelWorkbook : Workbook
    {
        private readonly ExcelApplication application;
        private string fullName;
        internal readonly List<ExcelSheet> Sheets = new List<ExcelSheet>();
        internal readonly List<ExcelName> NameList = new List<ExcelName>();
        internal readonly List<ExcelXmlPart> Parts = new List<ExcelXmlPart>();
        internal readonly ExcelWindow Window;

        internal ExcelWorkbook(ExcelApplication application, string fullName, bool readOnly, int hwnd)
        {
            this.application = application;
            this.fullName = fullName;
            ReadOnly = readOnly;
            Window = new ExcelWindow(hwnd);
        }

        internal ExcelApplication App => application;
        public Microsoft.Office.Interop.Excel.Application Application => application;
        /// <summary>
        /// An unsaved workbook is always named Book1 here, whereas Excel numbers new workbooks
        /// Book1, Book2 and so on.
        /// </summary>
        public string Name => fullName == null ? "Book1" : System.IO.Path.GetFileName(fullName);
        public string Path => fullName == null ? string.Empty : System.IO.Path.GetDirectoryName(fullName);
        public string FullName => fullName ?? Name;
        public bool ReadOnly { get; }
        public bool Saved { get; set; } = true;
        public bool Date1904 { get; set; }
        public Microsoft.Office.Interop.Excel.Windows Windows => new ItemList(() => new[] { Window });
        public Microsoft.Office.Interop.Excel.Sheets Worksheets => new ItemList(() => Sheets);
        public Names Names => new ExcelNames(this);
        public CustomXMLParts CustomXMLParts => new ExcelXmlParts(this, null);

        public ExcelSheet AddSheet(string name)
        {
            var sheet = new ExcelSheet(this, name, "Sheet" + (Sheets.Count + 1));
            Sheets.Add(sheet);
            return sheet;
        }

        public ExcelSheet Sheet(string name) => Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Activate() => application.Activate(this);

        /// <summary>Saves as Excel does from the menu: the events run first and may cancel.</summary>
        public bool Save() => SaveTo(fullName ?? throw new InvalidOperationException("The workbook has no file yet."), false);

        public bool SaveAs(string path) => SaveTo(System.IO.Path.GetFullPath(path), true);

        public bool Close() => application.BeforeClose(this);

        private bool SaveTo(string path, bool saveAsUi)
        {
            if (!application.BeforeSave(this, saveAsUi)) return false;
            try
            {
                if (ReadOnly && path == fullName) throw new IOException("The workbook is read-only.");
                Write(path);
                fullName = path;
                Saved = true;
            }
            catch
            {
                application.AfterSave(this, false);
                throw;
            }
            application.AfterSave(this, true);
            return true;
        }

        private void Write(string path)
        {
            var root = new XElement("workbook", new XAttribute("date1904", Date1904),
                Sheets.Select(sheet => new XElement("sheet",
                    new XAttribute("name", sheet.Name), new XAttribute("codeName", sheet.CodeName),
                    new XAttribute("protect", sheet.ProtectContents),
                    sheet.Cells.Select(pair => pair.Value.ToXml(pair.Key)))),
                NameList.Select(name => new XElement("name", new XAttribute("name", name.Name), new XAttribute("refersTo", name.RefersTo), new XAttribute("visible", name.Visible))),
                Parts.Select(part => new XElement("part", part.XML)));
            root.Save(path);
        }

        internal void Load()
        {
            var root = XElement.Load(fullName);
            Date1904 = (bool)root.Attribute("date1904");
            foreach (var element in root.Elements("sheet"))
            {
                var sheet = new ExcelSheet(this, (string)element.Attribute("name"), (string)element.Attribute("codeName"))
                {
                    ProtectContents = (bool)element.Attribute("protect")
                };
                foreach (var cell in element.Elements("cell")) sheet.Cells[(long)cell.Attribute("key")] = CellData.FromXml(cell);
                Sheets.Add(sheet);
            }
            foreach (var element in root.Elements("name"))
                NameList.Add(new ExcelName(this, (string)element.Attribute("name"), (string)element.Attribute("refersTo"), (bool)element.Attribute("visible")));
            foreach (var element in root.Elements("part")) Parts.Add(new ExcelXmlPart(this, element.Value));
        }
    }

    internal sealed class ExcelNames : Names
    {
        private readonly ExcelWorkbook book;
        public ExcelNames(ExcelWorkbook book) { this.book = book; }
        public int Count => book.NameList.Count;
        public IEnumerator GetEnumerator() => book.NameList.ToList().GetEnumerator();

        public Name Item(object Index, object IndexLocal, object RefersTo)
        {
            var name = Index is string text
                ? book.NameList.FirstOrDefault(n => string.Equals(n.Name, text, StringComparison.OrdinalIgnoreCase))
                : book.NameList.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
            return name ?? throw new COMException("The name was not found.");
        }

        public Name Add(object Name, object RefersTo, object Visible)
        {
            var text = (string)Name;
            book.NameList.RemoveAll(n => string.Equals(n.Name, text, StringComparison.OrdinalIgnoreCase));
            var name = new ExcelName(book, text, (string)RefersTo, Visible == null || Visible == Type.Missing || (bool)Visible);
            book.NameList.Add(name);
            return name;
        }
    }

    internal sealed class ExcelName : Name
    {
        private readonly ExcelWorkbook book;

        public ExcelName(ExcelWorkbook book, string name, string refersTo, bool visible)
        {
            this.book = book;
            Name = name;
            RefersTo = refersTo;
            Visible = visible;
        }

        public string Name { get; set; }
        public string RefersTo { get; }
        public bool Visible { get; }

        /// <summary>Reads "='Sheet'!$A$1" or "=Sheet!$A$1"; a sheet that is gone throws as in Excel.</summary>
        public Range RefersToRange
        {
            get
            {
                var text = RefersTo.TrimStart('=');
                int bang = text.LastIndexOf('!');
                if (bang < 0) throw new COMException("The name does not refer to a range.");
                var sheetName = text.Substring(0, bang);
                if (sheetName.StartsWith("'") && sheetName.EndsWith("'")) sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
                var sheet = book.Sheet(sheetName) ?? throw new COMException("The name refers to a missing sheet.");
                return sheet.get_Range(text.Substring(bang + 1), null);
            }
        }

        public void Delete() => book.NameList.Remove(this);
    }

    internal sealed class ExcelXmlParts : CustomXMLParts
    {
        private readonly ExcelWorkbook book;
        private readonly string namespaceUri;

        public ExcelXmlParts(ExcelWorkbook book, string namespaceUri)
        {
            this.book = book;
            this.namespaceUri = namespaceUri;
        }

        private IEnumerable<ExcelXmlPart> Items => book.Parts.Where(p => namespaceUri == null || p.NamespaceUri == namespaceUri);
        public int Count => Items.Count();
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
        public CustomXMLParts SelectByNamespace(string NamespaceURI) => new ExcelXmlParts(book, NamespaceURI);

        public CustomXMLPart Add(string XML, object SchemaCollection)
        {
            var part = new ExcelXmlPart(book, XML);
            book.Parts.Add(part);
            return part;
        }
    }

    internal sealed class ExcelXmlPart : CustomXMLPart
    {
        private readonly ExcelWorkbook book;

        public ExcelXmlPart(ExcelWorkbook book, string xml)
        {
            this.book = book;
            XML = xml;
            NamespaceUri = XElement.Parse(xml).Name.NamespaceName;
        }

        public string XML { get; }
        public string NamespaceUri { get; }
        public void Delete() => book.Parts.Remove(this);
    }
}
