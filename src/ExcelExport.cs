/*
 * Builds a minimal single-sheet .xlsx by hand. Write turns the products into rows: the header, one
 * row per product, then a mean row. Cell renders each value as SpreadsheetML, and Part stores five
 * XML parts in a zip, two of them built by Relationship. The parts find each other only through
 * fixed names and the shared id rId1, so the content types, package relations, workbook and sheet
 * must agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Roi
{
    /// <summary>Excel 导出：与 CSV 相同的列与数值，末行为勾选 SKU 的三项算术平均 ROI。</summary>
    public static class ExcelExport
    {
        /// <summary>
        /// Main is the namespace for workbook and sheet elements; the other three cover the r:id
        /// attribute, the .rels parts and [Content_Types].xml.
        /// </summary>
        static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PackageRelations = "http://schemas.openxmlformats.org/package/2006/relationships";
        static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";

        public static void Write(string path, IEnumerable<Product> products)
        {
            // Materialized once because the products are read twice: for the rows and for the
            // averages of checked products.
            var items = products.ToList();
            var rows = new List<object[]> { Catalog.ExportHeader.Split(',') };
            rows.AddRange(items.Select(Catalog.ExportRow));
            var means = new object[rows[0].Length];
            means[0] = "勾选 SKU 算术平均";
            try
            {
                var values = Catalog.Averages(items.Where(p => p.IsChecked));
                means[8] = values[0]; means[9] = values[1]; means[10] = values[2];
            }
            catch (InvalidOperationException ex) { means[1] = ex.Message; }
            rows.Add(means);

            // A row at index r gets r+1 as its number; a cell joins column letter and row number,
            // e.g. c=2, r=3 gives "C4".
            var sheet = new XElement(Main + "worksheet", new XElement(Main + "sheetData",
                rows.Select((row, r) => new XElement(Main + "row", new XAttribute("r", r + 1),
                    row.Select((value, c) => Cell((char)('A' + c) + (r + 1).ToString(CultureInfo.InvariantCulture), value))))));
            // File.Create replaces any existing file; disposing the archive writes the zip
            // directory.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                Part(zip, "[Content_Types].xml", new XElement(ContentTypes + "Types",
                    new XElement(ContentTypes + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(ContentTypes + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(ContentTypes + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                    new XElement(ContentTypes + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
                Part(zip, "_rels/.rels", Relationship("http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml"));
                // The sheet's r:id rId1 must match the Id in xl/_rels/workbook.xml.rels, which
                // Relationship always writes as rId1.
                Part(zip, "xl/workbook.xml", new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", Relations),
                    new XElement(Main + "sheets", new XElement(Main + "sheet", new XAttribute("name", "ROI"), new XAttribute("sheetId", "1"), new XAttribute(Relations + "id", "rId1")))));
                Part(zip, "xl/_rels/workbook.xml.rels", Relationship("http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet1.xml"));
                Part(zip, "xl/worksheets/sheet1.xml", sheet);
            }
        }

        static XElement Cell(string reference, object value)
        {
            // Returning null omits the cell, since XElement ignores null content.
            if (value == null) return null;
            // Doubles become numeric values written with G17 and the invariant culture, so they
            // round-trip and always use a dot as decimal separator.
            if (value is double)
                return new XElement(Main + "c", new XAttribute("r", reference),
                    new XElement(Main + "v", ((double)value).ToString("G17", CultureInfo.InvariantCulture)));
            // Anything else is written as an inline string, so no shared-strings part is needed;
            // xml:space preserve keeps leading and trailing spaces.
            return new XElement(Main + "c", new XAttribute("r", reference), new XAttribute("t", "inlineStr"),
                new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), (string)value)));
        }

        static XElement Relationship(string type, string target)
        {
            return new XElement(PackageRelations + "Relationships", new XElement(PackageRelations + "Relationship",
                new XAttribute("Id", "rId1"), new XAttribute("Type", type), new XAttribute("Target", target)));
        }

        static void Part(ZipArchive zip, string name, XElement root)
        {
            // Each part is its own zip entry with a UTF-8 declaration; the stream closes before
            // the next entry is created, as Create mode allows only one open entry.
            using (var stream = zip.CreateEntry(name).Open())
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream);
        }
    }
}
