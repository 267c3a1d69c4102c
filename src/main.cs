/*
 * Runs one of three modes picked by the arguments. One is a cloud test against accounts read from
 * environment variables. Another is an offline self-test that checks seeded catalog numbers
 * against an XML file of expected values. Otherwise it starts the interactive app, guarded by a
 * per-session mutex. Each test mode writes either a pass line or the full exception to a result
 * file in the output directory and returns 0 or 1. Interactive mode repeats login, then main
 * window, then logout, and starts over only when the closed window asks to switch account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Path = System.IO.Path;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Roi;
using Microsoft.Win32;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Sets the default thread culture to zh-CN, so threads that have no culture of their own
        // format and parse with it.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("zh-CN");
        if (args.Length == 2 && args[0] == "--cloud-test") {
            string output = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(output);
            try {
                string url = Environment.GetEnvironmentVariable("ROI_TEST_URL");
                string userA = Environment.GetEnvironmentVariable("ROI_TEST_USER_A");
                string passwordA = Environment.GetEnvironmentVariable("ROI_TEST_PASSWORD_A");
                CloudClient.SelfTest(url, userA, passwordA, Environment.GetEnvironmentVariable("ROI_TEST_USER_B"), Environment.GetEnvironmentVariable("ROI_TEST_PASSWORD_B"));
                CloudClient client = new CloudClient(url);
                // Logs in with user A's configured password plus a fixed suffix, not the
                // configured password itself.
                client.Login(userA, passwordA + "-changed-again");
                client.LoadCatalog();
                // With OnExplicitShutdown, closing a window does not end the Application, so the
                // app only stops at the explicit Shutdown call below.
                Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                AppWindow window = new AppWindow(client.Catalog, null, client);
                window.Window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Puts the window far off-screen and hides it from the taskbar, so it is really
                // shown and laid out but not seen during the test.
                window.Window.Left = -4000;
                window.Window.Top = -4000;
                window.Window.ShowInTaskbar = false;
                window.Window.Show();
                // Forces measure and arrange before the smoke test reads or drives the controls.
                window.Window.UpdateLayout();
                window.CloudSmokeTest(output);
                window.Window.Close();
                client.Logout();
                app.Shutdown();
                File.WriteAllText(Path.Combine(output, "cloud-result.txt"), "PASS: desktop login, forced password change, account isolation, remote save/reload, conflict rejection, session revocation, actual UI cloud autosave and account controls.");
                return 0;
            } catch (Exception error) {
                File.WriteAllText(Path.Combine(output, "cloud-result.txt"), error.ToString());
                return 1;
            }
        } else if (args.Length == 3 && args[0] == "--self-test") {
            string output = Path.GetFullPath(args[2]);
            Directory.CreateDirectory(output);
            try {
                SelfTest(args[1], output);
                File.WriteAllText(Path.Combine(output, "result.txt"), "PASS: 264 SKUs; 1056 source results; 157 groups / 54 multi-SKU; three arithmetic means; invalid/zero/loss cases; product-card navigation and add SKU; upload/replace/inherit image, invalid image and save failure rollback, draft image and reopen; product checkbox binding, batch delete/cancel/save failure rollback/backup/reopen/empty catalog; real autosave timer; Excel export; UI; 8 native window resize edges/corners.\r\n", Encoding.UTF8);
                return 0;
            } catch (Exception error) {
                File.WriteAllText(Path.Combine(output, "result.txt"), error.ToString(), Encoding.UTF8);
                return 1;
            }
        }
        bool singleton;
        // The owner flag is true and the name is session-local, so singleton comes back false when
        // another instance in the same session already holds the mutex.
        Mutex mutex = new Mutex(true, "Local\\RoiProductCalculator", out singleton);
        try {
            if (!singleton) { MessageBox.Show("ROI 商品计算器已经打开。", "ROI Studio"); return 0; }
            try {
                Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                while (true) {
                    // A null client ends the loop and the app.
                    CloudClient client = CloudLogin.Show(Environment.GetEnvironmentVariable("ROI_CLOUD_URL"));
                    if (client == null) break;
                    AppWindow window = new AppWindow(client.Catalog, null, client);
                    window.Window.ShowDialog();
                    // A failed logout is ignored so the account-switch decision still runs.
                    try { client.Logout(); } catch (Exception) { }
                    if (!window.SwitchAccount) break;
                }
                app.Shutdown();
                return 0;
            } catch (Exception error) { MessageBox.Show("软件未能正常打开：\n" + error.Message, "ROI Studio"); return 1; }
        } finally { if (mutex != null) mutex.Dispose(); }
    }
    /// <summary>
    /// The thrown message reaches Main's catch and is written to result.txt.
    /// </summary>
    static void Check(bool condition, string text) { if (!condition) throw new Exception(text); }
    /// <summary>
    /// Uses an absolute tolerance of 1e-10. A difference of 1e-12 passes, while 1e-9 throws.
    /// </summary>
    static void Near(double actual, double expected) { Check(Math.Abs(actual - expected) < 1e-10, "计算与原表不一致。"); }
    static void SelfTest(string expectedPath, string directory) {
        Catalog catalog = Catalog.Seed();
        Check(catalog.Products.Count == 264, "SKU数量错误");
        // Single throws unless each expected id matches exactly one seeded product. Attributes H,
        // I, J and N are compared to BreakEven, Bid, NetBid and Margin.
        foreach (XElement e in XDocument.Load(expectedPath).Root.Elements("Product")) {
            Product p = catalog.Products.Single(x => x.Id == (string)e.Attribute("id"));
            Near(p.BreakEven, (double)e.Attribute("H"));
            Near(p.Bid, (double)e.Attribute("I"));
            Near(p.NetBid, (double)e.Attribute("J"));
            Near(p.Margin, (double)e.Attribute("N"));
        }
        List<Product> group = catalog.Products.Where(p => p.GroupName == "不锈钢水杯").ToList();
        Check(group.Count == 2, "SKU归组错误");
        double[] averages = Catalog.Averages(group);
        Near(averages[0], 2.3179894966833805);
        Near(averages[1], 2.8974868708542254);
        Near(averages[2], 2.752612527311514);
        // All later edits go to the object returned by Copy rather than to group[0] itself.
        Product probe = group[0].Copy();
        double baseBid = probe.Bid;
        // A 0.25 hour refund must cut NetBid to 75% of the unchanged Bid. For example, a Bid of 4
        // gives a NetBid of 3.
        probe.HourRefund = .25;
        Near(probe.NetBid, baseBid * .75);
        Near(probe.Bid, baseBid);

        // Each change below sets one field and checks whether Validate reports an error, and a
        // non-null result means rejected.
        probe.Price = 0;
        Check(probe.Validate() != null, "零售价未校验");
        probe.Price = 10;
        probe.Cost = -1;
        Check(probe.Validate() != null, "负成本未校验");
        probe.Cost = 100;
        // With price 10 and cost 100, contribution is negative and SafeBreakEven must be null.
        Check(probe.Contribution < 0 && probe.SafeBreakEven == null, "亏损出价未屏蔽");
        bool rejectedLoss = false;
        // Averages must throw InvalidOperationException when a loss-making SKU is included, rather
        // than skip it.
        try { Catalog.Averages(new[] { group[0], probe }); } catch (InvalidOperationException) { rejectedLoss = true; }
        Check(rejectedLoss, "平均值静默丢弃亏损SKU");
        // Pre- and post-refund rates that add up to 1.1 must be rejected.
        probe.PreRefund = .90;
        probe.PostRefund = .20;
        Check(probe.Validate() != null, "退款合计未校验");
        probe.PreRefund = .10;
        probe.PostRefund = .02;
        probe.HourRefund = 1.1;
        Check(probe.Validate() != null, "退款上限未校验");
        // The chained assignment sets HourRefund, Fee and Cost to 0 together, and zeros must pass.
        probe.HourRefund = probe.Fee = probe.Cost = 0;
        Check(probe.Validate() == null, "合法零值被拒绝");
        probe.Price = Double.NaN;
        Check(probe.Validate() != null, "NaN未校验");

        Check(catalog.Products.Select(p => p.GroupName).Distinct().Count() == 157, "商品组数量错误");
        Check(catalog.Products.GroupBy(p => p.GroupName).Count(g => g.Count() > 1) == 54, "多SKU数量错误");
        Check(catalog.Products.Count(p => p.ImageId.Length > 0) == 85 && catalog.Images.Count == 3, "图片映射错误");

        string file = Path.Combine(directory, "products.xml");
        // Saves twice so the second save finds an existing file. The check below then requires a
        // .bak file beside it.
        catalog.Save(file);
        catalog.Save(file);
        Catalog persisted = Catalog.Load(file);
        Check(persisted.Products.Count == 264 && File.Exists(file + ".bak"), "数据存储往返失败");
        // A cell that starts with "=" must be prefixed with an apostrophe and quoted.
        Check(Catalog.CsvText("=1+1") == "\"'=1+1\"", "CSV公式转义失败");

        Catalog.Export(Path.Combine(directory, "export.csv"), catalog.Products);
        // Marks the group's SKUs as checked before the workbook is written.
        foreach (Product p in group) p.IsChecked = true;
        ExcelExport.Write(Path.Combine(directory, "baseline.xlsx"), catalog.Products);
        Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Opens the window on the reloaded catalog with its file path and no cloud client.
        AppWindow window = new AppWindow(persisted, file, null);
        window.Window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Window.Left = -4000;
        window.Window.Top = -4000;
        window.Window.ShowInTaskbar = false;
        window.Window.Show();
        window.Window.UpdateLayout();
        window.SmokeTest(directory);
        window.Window.Close();
        app.Shutdown();
    }
}
