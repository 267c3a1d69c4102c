/*
 * Models SKUs with pricing inputs and derives break-even ROI figures from them. It also loads and
 * saves a catalog of SKUs and images as versioned XML, and exports rows to CSV. Product holds the
 * inputs and computes Contribution, from which BreakEven, Bid and NetBid follow; the Safe variants
 * return null when Contribution is not positive. Catalog.Read validates every product and rejects
 * duplicate ids, Load falls back to an embedded seed when the file is absent, and Save writes a
 * temporary file before replacing the target. ProductGroupView is a bindable group entry whose
 * mark flag notifies only on real changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Roi
{
    public sealed class Product : INotifyPropertyChanged
    {
        bool isChecked;

        public string Id { get; set; }
        public string Name { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string Shop { get; set; } = "";
        public string Port { get; set; } = "";
        public string ImageId { get; set; } = "";
        public string Notes { get; set; } = "";
        public int SourceRow { get; set; }
        public double Price { get; set; }
        public double Cost { get; set; }
        public double PreRefund { get; set; } = 0.1;
        public double HourRefund { get; set; } = 0.05;
        public double PostRefund { get; set; } = 0.02;
        public double Fee { get; set; } = 0.07;
        public System.Windows.Media.ImageSource Thumbnail { get; set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // The change event fires on every assignment, even when the value is unchanged.
                isChecked = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public Product Copy()
        {
            // MemberwiseClone is shallow, so it also copies the event delegate field and shares
            // the Thumbnail reference.
            var c = (Product)MemberwiseClone();
            // Clearing the event keeps the copy from notifying the original's subscribers.
            c.PropertyChanged = null;
            return c;
        }

        /// <summary>中控文档公式：净利润 = 售价×(1-售前退货-售后退货)×(1-佣金加税) - 成本×(1-售前退货)。</summary>
        public double Contribution => Price * (1 - PreRefund - PostRefund) * (1 - Fee) - Cost * (1 - PreRefund);

        /// <summary>ROI = 成交金额 / 毛利润。此处为 1 单位销售额的付款 ROI 保本点。</summary>
        public double BreakEven => Price / Contribution;

        /// <summary>
        /// With doubles, a zero Contribution gives Infinity and a negative one gives a negative
        /// ROI, so both yield null. Example with Price 100, Cost 40 and default rates:
        /// 100×0.88×0.93 − 40×0.9 = 45.84, BreakEven ≈ 2.18, Bid ≈ 2.73, NetBid = 95/45.84/0.8 ≈
        /// 2.59, Margin = (100 − 57)/100 = 0.43.
        /// </summary>
        public double? SafeBreakEven => Contribution > 0 ? BreakEven : (double?)null;

        /// <summary>中控表数值输入：保本 ROI ÷ 0.8。</summary>
        public double Bid => BreakEven / 0.8;

        public double? SafeBid => Contribution > 0 ? Bid : (double?)null;

        /// <summary>扣除 1 小时内退款后仍保持保本的反推 ROI 出价，同样按中控表数值口径 ÷ 0.8。</summary>
        public double NetBid => Price * (1 - HourRefund) / Contribution / 0.8;

        public double? SafeNetBid => Contribution > 0 ? NetBid : (double?)null;

        /// <summary>按保守 17% 扣点作为概算；未换算成保本 ROI。</summary>
        public double Margin => (Price - (Cost + Price * 0.17)) / Price;

        /// <summary>
        /// Returns the first failing message or null. Names are checked first, then NaN and
        /// Infinity, then ranges. The final sum check keeps 1 − PreRefund − PostRefund from going
        /// negative.
        /// </summary>
        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(Name)) return "请填写 SKU 名称。";
            if (string.IsNullOrWhiteSpace(GroupName)) return "请填写所属商品。";
            var values = new[] { Price, Cost, PreRefund, HourRefund, PostRefund, Fee };
            if (Array.Exists(values, v => double.IsNaN(v) || double.IsInfinity(v))) return "请输入有效数字。";
            if (Price <= 0 || Price > 1_000_000_000) return "售价须大于 0，且不超过 10 亿元。";
            if (Cost < 0 || Cost > 1_000_000_000) return "货运成本须在 0 至 10 亿元之间。";
            foreach (var r in new[] { PreRefund, HourRefund, PostRefund, Fee })
                if (r < 0 || r > 1) return "退款率和扣点比例须在 0% 至 100% 之间。";
            if (PreRefund + PostRefund > 1) return "售前退货与售后退货之和不能超过 100%。";
            return null;
        }
    }

    public sealed class Catalog
    {
        /// <summary>
        /// Serves as a character cap when reading and as a byte cap on the written file when
        /// saving.
        /// </summary>
        const long MaxDocumentSize = 256000000L;
        /// <summary>
        /// When set, Save hands the whole catalog to this callback and writes nothing itself.
        /// </summary>
        public Action<Catalog> Persist;
        public List<Product> Products = new List<Product>();
        /// <summary>
        /// Maps an image id to the text stored as the Image element's value; Product.ImageId refers
        /// to these keys.
        /// </summary>
        public Dictionary<string, string> Images = new Dictionary<string, string>();

        /// <summary>
        /// The source is enumerated once through ToList. The result is always three values in the
        /// order BreakEven, Bid, NetBid. An empty selection, an invalid product or a non-positive
        /// Contribution throws instead.
        /// </summary>
        public static double[] Averages(IEnumerable<Product> source)
        {
            var items = source.ToList();
            if (items.Count == 0) throw new InvalidOperationException("勾选 SKU 后显示三项算术平均值。");
            if (items.Any(p => p.Validate() != null)) throw new InvalidOperationException("勾选的 SKU 中有未完成的参数，暂不计算平均值。");
            if (items.Any(p => p.Contribution <= 0)) throw new InvalidOperationException("勾选的 SKU 中包含无法保本项，请调整参数或取消勾选。");
            return new[] { items.Average(p => p.BreakEven), items.Average(p => p.Bid), items.Average(p => p.NetBid) };
        }

        /// <summary>
        /// A missing element reads as an empty string.
        /// </summary>
        static string Value(XElement e, string key) { return (string)e.Element(key) ?? ""; }
        static double Number(XElement e, string key)
        {
            // A missing or empty element therefore makes double.Parse throw. The invariant culture
            // matches the XmlConvert text that XElement writes for doubles in Save.
            return double.Parse(Value(e, key), CultureInfo.InvariantCulture);
        }
        public static Catalog Read(Stream stream)
        {
            XDocument doc;
            // DTDs are refused, external resolution is off and the document size is capped before
            // loading.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxDocumentSize };
            using (var reader = XmlReader.Create(stream, settings))
                doc = XDocument.Load(reader);
            // Only a Catalog root with version "1" is accepted; anything else fails before any
            // data is read.
            if (doc.Root == null || doc.Root.Name != "Catalog" || (string)doc.Root.Attribute("version") != "1")
                throw new InvalidDataException("无法识别的数据文件。原文件未被修改。");
            var result = new Catalog();
            foreach (var i in doc.Root.Element("Images").Elements("Image"))
                result.Images.Add((string)i.Attribute("id"), i.Value);
            foreach (var e in doc.Root.Element("Products").Elements("Product"))
            {
                var p = new Product
                {
                    Id = (string)e.Attribute("id"), Name = Value(e, "Name"),
                    GroupName = Value(e, "GroupName"), Shop = Value(e, "Shop"), Port = Value(e, "Port"),
                    ImageId = Value(e, "ImageId"), Notes = Value(e, "Notes"), SourceRow = (int?)e.Element("SourceRow") ?? 0,
                    Price = Number(e, "Price"), Cost = Number(e, "Cost"),
                    PreRefund = Number(e, "PreRefund"), HourRefund = Number(e, "HourRefund"),
                    PostRefund = Number(e, "PostRefund"), Fee = Number(e, "Fee")
                };
                // A product without a GroupName takes its own Name as its group, so it passes the
                // group-name check in Validate.
                if (p.GroupName.Length == 0) p.GroupName = p.Name;
                string issue = p.Validate();
                // One invalid product or a missing id rejects the whole file; no partial catalog
                // is returned.
                if (issue != null || string.IsNullOrEmpty(p.Id)) throw new InvalidDataException("商品数据无效：" + p.Name + " " + issue);
                result.Products.Add(p);
            }
            // Duplicate product ids are detected only after every product has been parsed.
            if (result.Products.Select(p => p.Id).Distinct().Count() != result.Products.Count)
                throw new InvalidDataException("商品编号重复。");
            return result;
        }
        public static Catalog Seed()
        {
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("seed.xml"))
                return Read(s);
        }
        public static Catalog Load(string path)
        {
            // Only a missing file falls back to the seed; a file that exists but fails to parse
            // throws.
            if (!File.Exists(path)) return Seed();
            using (var s = File.OpenRead(path))
                return Read(s);
        }
        public void Save(string path)
        {
            if (Persist != null) { Persist(this); return; }
            // Images not referenced by any product are dropped from the saved file.
            var usedImages = new HashSet<string>(Products.Select(p => p.ImageId));
            var doc = new XElement("Catalog", new XAttribute("version", "1"),
                new XElement("Images", Images.Where(kv => usedImages.Contains(kv.Key)).Select(kv =>
                    new XElement("Image", new XAttribute("id", kv.Key), kv.Value))),
                new XElement("Products", Products.Select(p =>
                    new XElement("Product", new XAttribute("id", p.Id),
                        new XElement("Name", p.Name), new XElement("GroupName", p.GroupName),
                        new XElement("SourceRow", p.SourceRow), new XElement("Shop", p.Shop), new XElement("Port", p.Port),
                        new XElement("ImageId", p.ImageId), new XElement("Notes", p.Notes),
                        new XElement("Price", p.Price), new XElement("Cost", p.Cost),
                        new XElement("PreRefund", p.PreRefund), new XElement("HourRefund", p.HourRefund),
                        new XElement("PostRefund", p.PostRefund), new XElement("Fee", p.Fee)))));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits beside the target with a unique name, so Replace or Move
            // stays in the same directory.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                new XDocument(doc).Save(temp);
                // Oversized output throws before the target is touched, and the finally block then
                // deletes the temp file.
                if (new FileInfo(temp).Length > MaxDocumentSize)
                    throw new InvalidDataException("图片与商品数据总量超过 256 MB，请使用更小的图片。原数据未覆盖。");
                if (File.Exists(path))
                    File.Replace(temp, path, path + ".bak");
                else
                    File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>防止从 Excel 打开的导出 CSV 里的单元格被当作公式执行。</summary>
        public static string CsvText(string text)
        {
            text = text ?? "";
            // A leading =, +, -, @, tab or line break gets an apostrophe, so =SUM(A1) is written
            // as "'=SUM(A1)".
            if (text.Length > 0 && "=+-@\t\r\n".IndexOf(text[0]) >= 0) text = "'" + text;
            // Every value is quoted and inner quotes are doubled, so a"b becomes "a""b".
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>CSV 与 Excel 导出共用的表头。</summary>
        public const string ExportHeader = "商品名称,SKU名称,售价（元）,货运成本（元）,售前退货率,1小时内退款率,售后退货率,平台扣点加扣税,保本ROI,ROI出价,净成交ROI出价,毛利率,店铺名称,端口名称,状态";

        /// <summary>一个 SKU 在导出表中的一行：文字为 string，数值为 double，无法保本时三项 ROI 为 null。</summary>
        public static object[] ExportRow(Product p)
        {
            // This uses the same positive-Contribution test as the Safe properties. The row has 15
            // values, one for each column of ExportHeader.
            bool safe = p.Contribution > 0;
            return new object[]
            {
                p.GroupName, p.Name, p.Price, p.Cost, p.PreRefund, p.HourRefund, p.PostRefund, p.Fee,
                safe ? (object)p.BreakEven : null, safe ? (object)p.Bid : null, safe ? (object)p.NetBid : null,
                p.Margin, p.Shop, p.Port, safe ? "可计算" : "当前参数无法保本"
            };
        }

        public static void Export(string path, IEnumerable<Product> products)
        {
            // Overwrites any existing file and writes UTF-8 with a byte order mark.
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                writer.WriteLine(ExportHeader);
                foreach (var p in products)
                    writer.WriteLine(string.Join(",", ExportRow(p).Select(v =>
                        v == null ? "" : v is double ? ((double)v).ToString("G17", CultureInfo.InvariantCulture) : CsvText((string)v))));
            }
        }
    }

    public sealed class ProductGroupView : INotifyPropertyChanged
    {
        bool isMarked;
        public string Name { get; set; }
        public string CountLabel { get; set; }
        public System.Windows.Media.ImageSource Thumbnail { get; set; }
        public bool IsMarked
        {
            get { return isMarked; }
            set
            {
                // Repeated assignments of the same value raise no event.
                if (isMarked == value) return;
                isMarked = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsMarked"));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
