/*
 * Writes a workbook with ExcelExport.Write to a unique temp file, opens it as a zip, and maps each
 * cell reference of sheet1 to its stored text. The tests check the header, the SKU rows, the empty
 * figure cells of a losing SKU, and the means row placed after the SKU rows.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Roi;
using Xunit;
using static ProductTests;

public class ExcelExportTests : IDisposable
{
    /// <summary>
    /// The c, is and v elements live in this namespace, so every lookup needs it.
    /// </summary>
    static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    readonly string file = Path.Combine(Path.GetTempPath(), "roi-export-" + Guid.NewGuid().ToString("N") + ".xlsx");

    /// <summary>
    /// File.Delete does not throw when the file is missing.
    /// </summary>
    public void Dispose() { File.Delete(file); }

    // Cell reference → inline text or number, as the sheet stores it.
    System.Collections.Generic.Dictionary<string, string> ReadSheet()
    {
        using (var zip = ZipFile.OpenRead(file))
        {
            // Sorting makes the check independent of the order in which entries were written. The
            // exact list means the package has no shared-strings part.
            Assert.Equal(new[] { "[Content_Types].xml", "_rels/.rels", "xl/_rels/workbook.xml.rels", "xl/workbook.xml", "xl/worksheets/sheet1.xml" },
                zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            // Text cells (t="inlineStr") keep their value under "is" and numbers keep theirs under
            // "v". A cell absent from the sheet is absent from the map, which is how empty cells
            // are tested.
            using (var stream = zip.GetEntry("xl/worksheets/sheet1.xml").Open())
                return XDocument.Load(stream).Descendants(Main + "c")
                    .ToDictionary(c => (string)c.Attribute("r"), c => (string)c.Attribute("t") == "inlineStr" ? c.Element(Main + "is").Value : c.Element(Main + "v").Value);
        }
    }

    [Fact]
    public void WorkbookHoldsTheSkuRowsAndTheMeansOfTheTickedOnes()
    {
        var a = Sku("不锈钢水杯", "500ml", 100, 20);
        var b = Sku("不锈钢水杯", "750ml", 60, 10);
        var loss = Sku("水杯", "亏损款", 100, 100);
        // The loss SKU is left unticked so that the means can be computed. Row 4 holds the loss
        // SKU and row 5 holds the means.
        a.IsChecked = b.IsChecked = true;
        ExcelExport.Write(file, new[] { a, b, loss });

        var cells = ReadSheet();
        Assert.Equal("商品名称", cells["A1"]);
        Assert.Equal("状态", cells["O1"]);
        Assert.Equal("不锈钢水杯", cells["A2"]);
        Assert.Equal("500ml", cells["B2"]);
        Assert.Equal(100, double.Parse(cells["C2"], CultureInfo.InvariantCulture));
        Assert.Equal(a.BreakEven, double.Parse(cells["I2"], CultureInfo.InvariantCulture));
        Assert.Equal(a.NetBid, double.Parse(cells["K2"], CultureInfo.InvariantCulture));
        Assert.Equal("亏损款", cells["B4"]);
        Assert.False(cells.ContainsKey("I4") || cells.ContainsKey("J4") || cells.ContainsKey("K4"));
        Assert.Equal("当前参数无法保本", cells["O4"]);
        // The expected means come from Catalog.Averages itself, so the workbook must match it
        // exactly.
        var means = Catalog.Averages(new[] { a, b });
        Assert.Equal(means[0], double.Parse(cells["I5"], CultureInfo.InvariantCulture));
        Assert.Equal(means[1], double.Parse(cells["J5"], CultureInfo.InvariantCulture));
        Assert.Equal(means[2], double.Parse(cells["K5"], CultureInfo.InvariantCulture));
    }

    [Fact]
    public void WithNothingTickedTheMeansRowCarriesTheRefusal()
    {
        // The single unticked SKU fills row 2, so row 3 is the means row. B3 carries the same
        // empty-selection message that Averages throws, and I3 stays empty.
        ExcelExport.Write(file, new[] { Sku("水杯", "500ml", 100, 20) });
        var cells = ReadSheet();
        Assert.Equal("勾选 SKU 后显示三项算术平均值。", cells["B3"]);
        Assert.False(cells.ContainsKey("I3"));
    }
}
