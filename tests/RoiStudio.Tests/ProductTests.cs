/*
 * Supplies the Sku helper that the other test classes import, and checks a SKU's derived figures
 * against a hand-worked example. It also checks that the safe figures are null for a SKU that
 * cannot break even, and that Validate gives the right message for each rule. The rates used rely
 * on Product's own defaults, since Sku sets none.
 */
using System;
using System.Collections.Generic;
using Roi;
using Xunit;

public class ProductTests
{
    internal static Product Sku(string group, string name, double price, double cost)
    {
        // The random id keeps SKUs distinct, which matters because Read refuses repeated ids.
        return new Product { Id = Guid.NewGuid().ToString("N"), GroupName = group, Name = name, Price = price, Cost = cost };
    }

    [Fact]
    public void FiguresOfOneSkuMatchTheHandWorkedValues()
    {
        // 100 × (1 − 10% − 2%) × (1 − 7%) − 20 × (1 − 10%) = 81.84 − 18 = 63.84
        var p = Sku("水杯", "500ml", 100, 20);
        Assert.Equal(63.84, p.Contribution, 10);
        // 100 / 63.84 ≈ 1.5664, and Bid divides that by 0.8, giving ≈ 1.9580.
        Assert.Equal(100 / 63.84, p.BreakEven, 10);
        Assert.Equal(100 / 63.84 / 0.8, p.Bid, 10);
        Assert.Equal(95 / 63.84 / 0.8, p.NetBid, 10);
        Assert.Equal(0.63, p.Margin, 10);
        // For a SKU that breaks even, the safe figures equal the plain ones.
        Assert.Equal(p.BreakEven, p.SafeBreakEven);
        Assert.Equal(p.Bid, p.SafeBid);
        Assert.Equal(p.NetBid, p.SafeNetBid);
    }

    [Fact]
    public void SafeFiguresAreEmptyForASkuThatCannotBreakEven()
    {
        // By the same formula, 100 × 0.88 × 0.93 − 100 × 0.9 = 81.84 − 90 = −8.16.
        var p = Sku("水杯", "亏损款", 100, 100);
        Assert.True(p.Contribution < 0);
        Assert.Null(p.SafeBreakEven);
        Assert.Null(p.SafeBid);
        Assert.Null(p.SafeNetBid);
    }

    [Fact]
    public void ValidateNamesEachBrokenRule()
    {
        var cases = new List<Tuple<Action<Product>, string>>
        {
            Tuple.Create<Action<Product>, string>(p => p.Name = "  ", "请填写 SKU 名称。"),
            Tuple.Create<Action<Product>, string>(p => p.GroupName = "", "请填写所属商品。"),
            Tuple.Create<Action<Product>, string>(p => p.Price = double.NaN, "请输入有效数字。"),
            Tuple.Create<Action<Product>, string>(p => p.Price = 0, "售价须大于 0，且不超过 10 亿元。"),
            Tuple.Create<Action<Product>, string>(p => p.Cost = -1, "货运成本须在 0 至 10 亿元之间。"),
            Tuple.Create<Action<Product>, string>(p => p.HourRefund = 1.1, "退款率和扣点比例须在 0% 至 100% 之间。"),
            Tuple.Create<Action<Product>, string>(p => { p.PreRefund = 0.9; p.PostRefund = 0.2; }, "售前退货与售后退货之和不能超过 100%。"),
        };
        foreach (var c in cases)
        {
            // Each case starts from a fresh valid SKU and breaks exactly one rule. In the last
            // case both rates are in range, but 0.9 + 0.2 = 1.1 exceeds 100%.
            var p = Sku("水杯", "500ml", 10, 1);
            c.Item1(p);
            Assert.Equal(c.Item2, p.Validate());
        }
    }

    [Fact]
    public void ValidateAcceptsLegalZeros()
    {
        // Zero cost and zero rates are at the edge of their ranges but valid, and Validate returns
        // null for a valid SKU.
        var p = Sku("水杯", "500ml", 10, 0);
        p.PreRefund = p.HourRefund = p.PostRefund = p.Fee = 0;
        Assert.Null(p.Validate());
    }
}
