using System;
using System.Linq;
using DataFeed;
using kwPresident64ProxyInterop;
using TSSupport.DataFeeds;
using Xunit;

/// <summary>
/// Jobs 11 and 12: status line and depth of market of TXF1 (TXFL6 on the server) from stubs/mdcapi/sample.txt, driven
/// as in TelveToTests; each test waits for the last live trade of TXFL6 (23063 x 2 at 2026-12-11 09:01:30, UTC+8).
/// </summary>
public partial class TelveToTests
{
    static SDOMRequest DOMRequest(int id, string symbol, string exch) => new SDOMRequest
    {
        TransactionId = id, Category = (int)SymbolCategory.eSC_FUTURE, SymbolName = symbol, Description = symbol,
        ExchangeName = exch, ExchangeTimeZoneInformation = "480", NumRows = 5
    };

    static void AdviseStatusLine(int id, string symbol, string exch) => ((ItsSupplier)Feed).AdviseStatusLine(id, 1, id, symbol, symbol,
        (int)SymbolCategory.eSC_FUTURE, 1, (int)Resolution.eR_TICK, (int)Field.eF_TRADE, 0, exch, Sessions.Week24h7d, "480");

    [Fact]
    public void StatusLineFollowsTheQuotes()
    {
        L.Line = null;
        AdviseStatusLine(111, "TXF1", "TAIFEX");
        Assert.True(Pump(() => L.Line != null && (double)L.Line[1, 11] == 23063));
        object[] row = Enumerable.Range(0, 18).Select(i => L.Line[1, i]).ToArray();
        // date, time (UTC), open, high, low, close, total volume, ask, bid, prev (last of 12-10), open interest, last,
        // ask size, bid size, change, percent change, last size, timestamp
        Assert.Equal(new object[] { (int)new DateTime(2026, 12, 11).ToOADate(), 3690, 23051.0, 23063.0, 23049.0, 23063.0, 25.0,
            23062.0, 23060.0, 23050.0, 0.0, 23063.0, 5, 9, 13.0, 13 / 23050.0, 2, new DateTime(2026, 12, 11, 1, 1, 30) }, row);

        DateTime last = DateTime.Now;
        ((ItsSupplier)Feed).UnadviseStatusLine(111);
        Closed(last);
    }

    [Fact]
    public void DepthOfMarketFollowsTheQuotes()
    {
        Listener sink = new Listener();
        ((ItsSupplierDOM)Feed).SubscribeDOM(sink, DOMRequest(121, "TXF1", "TAIFEX"));
        Assert.True(Pump(() => sink.Rows != null && sink.Rows[0].Last == 23063));
        SDOMRow[] rows = sink.Rows;
        Assert.Equal(new[] { "23060x9/23062x5", "23059x14/23063x10", "23058x18/23064x8", "23057x5/23065x10", "23056x4/23066x6" },
            rows.Select(r => string.Format("{0}x{1}/{2}x{3}", r.Bid, r.BidSize, r.Ask, r.AskSize)));
        Assert.All(rows, r => Assert.Equal("23060/23062 23063x2 TXFL6 0x7F",
            string.Format("{0}/{1} {2}x{3} {4} 0x{5:X}", r.BestBid, r.BestAsk, r.Last, r.LastSize, r.MarketMaker, r.Flags)));

        DateTime last = DateTime.Now;
        ((ItsSupplierDOM)Feed).UnsubscribeDOM(121);
        Closed(last);
    }

    /// <summary>An exchange that no signed-in session serves: both transactions stay NotWork and send nothing.</summary>
    [Fact]
    public void SymbolWithoutReadySessionIsNotWorked()
    {
        Listener sink = new Listener();
        int lines = L.StatusLines;
        AdviseStatusLine(131, "ES1", "CME");
        ((ItsSupplierDOM)Feed).SubscribeDOM(sink, DOMRequest(132, "ES1", "CME"));
        Assert.True(Guide.SessionReady("TAIFEX"));
        Assert.Equal(WorkState.NotWork, Center.GetTransaction(131).State);
        Assert.Equal(WorkState.NotWork, Center.GetTransaction(132).State);

        DateTime last = DateTime.Now;
        ((ItsSupplier)Feed).UnadviseStatusLine(131);
        ((ItsSupplierDOM)Feed).UnsubscribeDOM(132);
        Closed(last);
        Assert.Equal(lines, L.StatusLines);
        Assert.Equal(0, sink.DOMs);
    }
}
