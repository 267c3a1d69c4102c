/*
 * Tests Catalog's averaging of ticked SKUs, its XML save and load, the checks Read makes on
 * incoming XML, the Persist hook and CSV export. SKUs come from ProductTests.Sku through the
 * static import, so only group, name, price and cost are set and every id is random. xUnit builds
 * a new instance for each test, so each test gets its own temp directory, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Roi;
using Xunit;
using static ProductTests;

public class CatalogTests : IDisposable
{
    /// <summary>
    /// Not created here: the save test relies on Save creating the missing "data" folder, while the
    /// CSV test creates the folder itself before exporting.
    /// </summary>
    readonly string directory = Path.Combine(Path.GetTempPath(), "roi-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The directory only exists if a test wrote into it, hence the check before the recursive
    /// delete.
    /// </summary>
    public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

    [Fact]
    public void AveragesAreTheArithmeticMeansOfTheTickedSkus()
    {
        var a = Sku("水杯", "500ml", 100, 20);
        var b = Sku("水杯", "750ml", 60, 10);
        var means = Catalog.Averages(new[] { a, b });
        // The third argument is the xUnit precision in decimal places. Index 0 holds break-even, 1
        // holds bid and 2 holds net bid.
        Assert.Equal((a.BreakEven + b.BreakEven) / 2, means[0], 10);
        Assert.Equal((a.Bid + b.Bid) / 2, means[1], 10);
        Assert.Equal((a.NetBid + b.NetBid) / 2, means[2], 10);
    }

    [Fact]
    public void AveragesRefuseNoneUnfinishedAndLossSkus()
    {
        // Each failing list pairs one good SKU with a bad one, so the refusal can only come from
        // the bad one. An empty name fails Validate, and cost equal to price gives a negative
        // contribution.
        var good = Sku("水杯", "500ml", 100, 20);
        Assert.Equal("勾选 SKU 后显示三项算术平均值。",
            Assert.Throws<InvalidOperationException>(() => Catalog.Averages(new Product[0])).Message);
        Assert.Equal("勾选的 SKU 中有未完成的参数，暂不计算平均值。",
            Assert.Throws<InvalidOperationException>(() => Catalog.Averages(new[] { good, Sku("水杯", "", 100, 20) })).Message);
        Assert.Equal("勾选的 SKU 中包含无法保本项，请调整参数或取消勾选。",
            Assert.Throws<InvalidOperationException>(() => Catalog.Averages(new[] { good, Sku("水杯", "亏损款", 100, 100) })).Message);
    }

    [Fact]
    public void SaveThenLoadKeepsProductsAndUsedImagesAndBacksUpThePreviousFile()
    {
        var catalog = new Catalog();
        var p = Sku("不锈钢水杯", "500ml", 25.5, 8.25);
        // Every field gets a non-default value, so the round trip below checks all fourteen
        // properties. The second product keeps the defaults.
        p.Shop = "旗舰店"; p.Port = "抖音"; p.ImageId = "photo-1"; p.Notes = "原表备注"; p.SourceRow = 12;
        p.PreRefund = 0.12; p.HourRefund = 0.03; p.PostRefund = 0.04; p.Fee = 0.065;
        catalog.Products.Add(p);
        catalog.Products.Add(Sku("保温杯", "1L", 80, 30));
        catalog.Images.Add("photo-1", "iVBORw0KGgo=");
        // No product refers to "photo-unused", and after loading only "photo-1" is left.
        catalog.Images.Add("photo-unused", "AAAA");
        string file = Path.Combine(directory, "data", "products.xml");

        catalog.Save(file);
        var loaded = Catalog.Load(file);
        Assert.Equal(2, loaded.Products.Count);
        var q = loaded.Products[0];
        // Index 0 must be p, so load keeps the order of the products.
        Assert.Equal(new object[] { p.Id, p.Name, p.GroupName, p.Shop, p.Port, p.ImageId, p.Notes, p.SourceRow, p.Price, p.Cost, p.PreRefund, p.HourRefund, p.PostRefund, p.Fee },
            new object[] { q.Id, q.Name, q.GroupName, q.Shop, q.Port, q.ImageId, q.Notes, q.SourceRow, q.Price, q.Cost, q.PreRefund, q.HourRefund, q.PostRefund, q.Fee });
        Assert.Equal(new[] { "photo-1" }, loaded.Images.Keys.ToArray());

        catalog.Products.RemoveAt(1);
        // The second save overwrites the file and keeps the previous two-product file as ".bak".
        catalog.Save(file);
        Assert.Single(Catalog.Load(file).Products);
        Assert.Equal(2, Catalog.Load(file + ".bak").Products.Count);
    }

    [Fact]
    public void LoadOfAMissingFileGivesTheShippedSeed()
    {
        // A missing file gives an empty catalog, not an exception.
        var seed = Catalog.Load(Path.Combine(directory, "missing.xml"));
        Assert.Empty(seed.Products);
        Assert.Empty(seed.Images);
    }

    [Fact]
    public void ReadRefusesForeignFilesDuplicateIdsAndInvalidProducts()
    {
        // Builds a complete product element that is valid apart from the id passed in. The Price
        // replacement below breaks only the price.
        Func<string, string> product = (id) => "<Product id=\"" + id + "\"><Name>500ml</Name><GroupName>水杯</GroupName>"
            + "<Price>10</Price><Cost>1</Cost><PreRefund>0.1</PreRefund><HourRefund>0.05</HourRefund><PostRefund>0.02</PostRefund><Fee>0.07</Fee></Product>";
        Func<string, Catalog> read = xml => Catalog.Read(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        // The baseline is accepted. The cases that follow refuse, in turn, a wrong root element,
        // an unknown version, a repeated id and a price of 0.
        Assert.Single(read("<Catalog version=\"1\"><Images/><Products>" + product("a") + "</Products></Catalog>").Products);
        Assert.Throws<InvalidDataException>(() => read("<Other version=\"1\"><Images/><Products/></Other>"));
        Assert.Throws<InvalidDataException>(() => read("<Catalog version=\"2\"><Images/><Products/></Catalog>"));
        Assert.Throws<InvalidDataException>(() => read("<Catalog version=\"1\"><Images/><Products>" + product("a") + product("a") + "</Products></Catalog>"));
        Assert.Throws<InvalidDataException>(() => read("<Catalog version=\"1\"><Images/><Products>" + product("a").Replace("<Price>10</Price>", "<Price>0</Price>") + "</Products></Catalog>"));
    }

    [Fact]
    public void ASetPersistReplacesTheFileWrite()
    {
        var catalog = new Catalog();
        Catalog persisted = null;
        // With Persist set, Save passes the catalog itself to the delegate and writes nothing at
        // the given path.
        catalog.Persist = c => persisted = c;
        string file = Path.Combine(directory, "products.xml");
        catalog.Save(file);
        Assert.Same(catalog, persisted);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void CsvExportWritesTheHeaderEscapesFormulasAndLeavesLossRoiEmpty()
    {
        // A group name that starts with "=" must come out quoted and prefixed with an apostrophe.
        // Split(',') works only because no field here holds a comma.
        var good = Sku("=1+1", "500ml", 100, 20);
        var loss = Sku("水杯", "亏损款", 100, 100);
        string file = Path.Combine(directory, "export.csv");
        Directory.CreateDirectory(directory);
        Catalog.Export(file, new[] { good, loss });
        var lines = File.ReadAllLines(file, Encoding.UTF8);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("商品名称,SKU名称,售价（元）", lines[0]);
        var first = lines[1].Split(',');
        Assert.Equal("\"'=1+1\"", first[0]);
        // Exact equality means the invariant-culture text must round-trip the double. Columns 8 to
        // 10 hold the three figures and column 14 holds the status.
        Assert.Equal(good.BreakEven, double.Parse(first[8], System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal("\"可计算\"", first[14]);
        var second = lines[2].Split(',');
        Assert.Equal(new[] { "", "", "" }, second.Skip(8).Take(3).ToArray());
        Assert.Equal("\"当前参数无法保本\"", second[14]);
    }
}
