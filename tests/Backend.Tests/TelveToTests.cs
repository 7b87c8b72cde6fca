/*
 * Tests TelveTo through the interfaces the platform calls, with one feed and one listener shared
 * by every test of this partial class, including those in other files. Create runs once: it
 * installs the data files, writes the host login to the registry, names the sample file and
 * advises L. As a result all tests share one DatafeedCenter and its sessions. Listener records
 * each callback and time-stamps its log lines for At. Pump keeps the message loop running while
 * waiting, and Closed measures the delayed close after the last Unadvise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DataFeed;
using kwPresident64ProxyInterop;
using Microsoft.Win32;
using SvcGuide;
using TSSupport.DataFeeds;
using Xunit;

/// <summary>
/// Jobs 7, 8 and 14: TelveTo driven as the example host drives it (listener objects, calls on a thread that pumps
/// messages), with the shipped data files installed and signed in to the native stand-in on stubs/mdcapi/sample.txt.
/// </summary>
[Collection("Forms")]
public partial class TelveToTests
{
    class Listener : ItsSupplierListener, ItsSupplierListener2, ItsStatusLineListener, ItsSymbolListSupplierListener,
        ItsDOMListener, ILogWriter
    {
        /// <summary>
        /// Each line starts with a 13-character time, "HH:mm:ss.fff ", which At strips and parses.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Symbol-list answers: a SymbolInfo array from DataChanged, or "code data" text from
        /// StatusChanged.
        /// </summary>
        public readonly List<object> Got = new List<object>();
        public int StatusLines, DOMs;
        public object[,] Line;
        public SDOMRow[] Rows;

        public void Status(int Id, int Mode, int Date, int Time, int Status) { }
        public void OnEvent(int Id, tagSupplierEvent Event, object Data) { }
        /// <summary>
        /// Counters use Interlocked; Line and Rows hold only the latest delivery.
        /// </summary>
        public void StatusLine(int Id, object Data) { Line = (object[,])Data; Interlocked.Increment(ref StatusLines); }
        public void UpdateDOM(int Id, SDOMRow[] Rows) { this.Rows = Rows; Interlocked.Increment(ref DOMs); }
        public void DataChanged(int Id, object Data) { lock (Got) Got.Add(SymbolInfoPack.Bytes2SymbolInfos((byte[])Data)); }
        public void StatusChanged(int Id, int Code, object Data) { lock (Got) Got.Add(Code + " " + Data); }
        public void Initialize(string Category, string Id) { }
        public void LogText(string s) { lock (Log) Log.Add(DateTime.Now.ToString("HH:mm:ss.fff ") + s); }

        public DateTime? At(string text)
        {
            lock (Log)
            {
                // Takes the last matching line, so callers compare it with a time noted before
                // acting. The parsed time carries today's date.
                string l = Log.LastOrDefault(x => x.Substring(13).StartsWith(text));
                return l == null ? (DateTime?)null : DateTime.ParseExact(l.Substring(0, 12), "HH:mm:ss.fff", null);
            }
        }
    }

    static readonly Listener L = new Listener();
    /// <summary>
    /// A static initializer, so the feed is made once, on first use of the class. Its sessions and
    /// transactions carry over from test to test.
    /// </summary>
    static readonly TelveTo Feed = Create();

    /// <summary>The platform's part before it loads the plug-in: data files, its login in the registry, then Advise.</summary>
    static TelveTo Create()
    {
        EnBrokerage brok = GuideData.Install();
        RegistryKey reg = Registry.CurrentUser.OpenSubKey("SOFTWARE", true).CreateSubKey(ConnectionParams.RegPath(brok));
        // Account and password are encrypted with the brokerage's key, the form ConnectionParams
        // reads back.
        reg.SetValue("Account", APILib.Encrypt(Encoding.Default.GetBytes("HOST"), ConnectionParams.Key(brok)));
        reg.SetValue("Password", APILib.Encrypt(Encoding.Default.GetBytes("pw"), ConnectionParams.Key(brok)));
        // Set before TelveTo is constructed, so its sessions sign in on the sample file.
        Environment.SetEnvironmentVariable("MDC_DATA_FILE", GuideData.Repo("stubs/mdcapi/sample.txt"));
        TelveTo feed = new TelveTo();
        ((ItsSupplier)feed).Advise(L);
        return feed;
    }

    /// <summary>
    /// Both come from private fields: the static center_ of TelveTo and the instance field Guide of
    /// the center.
    /// </summary>
    static DatafeedCenter Center => (DatafeedCenter)typeof(TelveTo).GetField("center_", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    static ConnectGuide Guide => (ConnectGuide)typeof(DatafeedCenter).GetField("Guide", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Center);

    static bool Pump(Func<bool> done, int ms = 15000)
    {
        // Calls DoEvents every 10 ms until done holds or ms pass (15 s by default). done() is
        // checked once more at the end, so a condition met at the deadline still counts.
        for (DateTime end = DateTime.Now.AddMilliseconds(ms); !done() && DateTime.Now < end; Thread.Sleep(10))
            Application.DoEvents();
        return done();
    }

    /// <summary>Waits for the delayed close that the last Unadvise (called at unadvised) starts; returns the time it took.</summary>
    static TimeSpan Closed(DateTime unadvised)
    {
        // Only a Closed entry logged after unadvised counts, so closes from earlier tests are
        // ignored.
        Assert.True(Pump(() => L.At("[Session] Closed") > unadvised));
        return L.At("[Session] Closed").Value - unadvised;
    }

    static int[] Ints(object answer) => (int[])answer;

    [Fact]
    public void AnswersIdentityAndCapabilities()
    {
        ItsSupplier s = Feed;
        object a;
        Assert.Equal("Sample Markets64", s.Name);
        Assert.Equal("PF", s.ShortName);
        Assert.Equal("範例金融", s.Vendor);
        Assert.Equal("1.0.0.0", s.Version);
        Assert.Contains("Ver1.0.0.0", s.Description);
        Assert.Equal(1, s.ConnectionsNumber);
        Assert.Equal("ArkConn0", s.get_ConnectionName(0));
        Assert.Equal(0xF3FFF, s.ProvideStatusLine);            // the 18 status-line columns
        ((ItsSupplierEx)Feed).GetProperty(tagSupplierProperties.spShowsAutoSymbolNameReplace, out a);
        Assert.Equal(true, a);

        int fut = (int)SymbolCategory.eSC_FUTURE, hist = (int)RequestMode.eRM_History, yes = (int)RequestResult.eRR_COMPLETE;
        // TXF1 starts with a key of AfterSymbKeys.txt (TXF): day bars too; MXF1 does not.
        s.GetResolutions(hist, 1, 71, "TXF1", "TXF1", fut, 0, "TAIFEX", out a);
        Assert.Equal(new[] { (int)Resolution.eR_TICK, (int)Resolution.eR_MINUTE, (int)Resolution.eR_DAY }, Ints(a));
        s.GetResolutions((int)RequestMode.eRM_RealTime, 1, 72, "MXF1", "MXF1", fut, 0, "TAIFEX", out a);
        Assert.Equal(new[] { (int)Resolution.eR_TICK, (int)Resolution.eR_MINUTE }, Ints(a));
        s.GetResolutionSizes(hist, 1, 71, "TXF1", "TXF1", fut, (int)Resolution.eR_DAY, 0, "TAIFEX", out a);
        Assert.Equal(new uint[] { 1 }, a);
        s.GetFields(hist, 1, 71, "TXF1", "TXF1", fut, 1, (int)Resolution.eR_MINUTE, 0, "TAIFEX", out a);
        Assert.Equal(new[] { (int)Field.eF_TRADE }, Ints(a));

        // IsProvide gets only a symbol id: 71 and 72 are the ids given with TXF1 and MXF1 above,
        // and 99 was never given.
        Func<int, int, Resolution, int> provide = (symbol, size, resl) =>
        {
            int v;
            s.IsProvide(hist, symbol, fut, size, (int)resl, (int)Field.eF_TRADE, out v);
            return v;
        };
        Assert.Equal(yes, provide(72, 1, Resolution.eR_TICK));
        Assert.Equal(yes, provide(72, 1, Resolution.eR_MINUTE));
        Assert.NotEqual(yes, provide(72, 5, Resolution.eR_MINUTE));   // bar size 1 only
        Assert.Equal(yes, provide(71, 1, Resolution.eR_DAY));
        Assert.NotEqual(yes, provide(72, 1, Resolution.eR_DAY));      // no day bars for MXF1
        Assert.NotEqual(yes, provide(99, 1, Resolution.eR_DAY));      // unknown symbol id
        Assert.NotEqual(yes, provide(71, 1, Resolution.eR_HOUR));
    }

    [Fact]
    public void LooksUpSymbolsOfTheSymbolFiles()
    {
        ItsSymbolListSupplier list = Feed;
        string[] fields = { "SYMBOL_NAME", "EXCHANGE", "SEC_TYPE" };
        Func<string, string, string, object> find = (name, exch, cate) =>
        {
            // Opens and closes transaction 8 and expects exactly one answer by then; Single throws
            // on none or on more.
            lock (L.Got) L.Got.Clear();
            list.AdviseSymbolListTransaction(8, fields, new[] { name, exch, cate });
            list.UnadviseSymbolListTransaction(8);
            lock (L.Got) return L.Got.Single();
        };
        list.AdviseSymbolList(L);
        // Waits until the guide has a signed-in TAIFEX session before any lookup.
        Assert.True(Pump(() => Guide.SessionReady("TAIFEX")));

        // "txf" matches in any case, and EMPTY_VALUE as the exchange does not limit the exchange.
        SymbolInfo[] txf = (SymbolInfo[])find("txf", "EMPTY_VALUE", "FUTURE");
        Assert.Equal("TXF1", txf[0].Name);                           // shortest description first
        Assert.Equal(new[] { "TXFF27", "TXFZ26" }, txf.Skip(1).Select(i => i.Name).OrderBy(n => n));
        Assert.Equal(new DateTime(2026, 12, 16), txf.Single(i => i.Name == "TXFZ26").Expiration);
        Assert.Equal("TXFF27", ((SymbolInfo[])find("2027", "taifex", "FUTURE")).Single().Name);   // description, any case
        MiddSymbol f27 = Guide.SymbolCenter.McExchanges["TAIFEX"].Symbols["TXFF27"];
        string desc = f27.McDesc;
        // This changes the SymbolCenter of the one shared feed, so the finally puts the
        // description back for later tests.
        f27.McDesc = null;                                            // a symbol without a description
        try { Assert.Equal("TXFZ26", ((SymbolInfo[])find("2026", "TAIFEX", "FUTURE")).Single().Name); }
        finally { f27.McDesc = desc; }
        Assert.Equal("2330", ((SymbolInfo[])find("*", "EMPTY_VALUE", "STOCK")).Single().Name);
        // Every miss is answered with the StatusChanged text "-1 No Symbols": TXF under TWSE, 2330
        // as a future, and an unknown name.
        Assert.Equal("-1 No Symbols", find("TXF", "TWSE", "FUTURE"));
        Assert.Equal("-1 No Symbols", find("2330", "TWSE", "FUTURE"));
        Assert.Equal("-1 No Symbols", find("NOPE", "EMPTY_VALUE", "FUTURE"));

        DateTime last = DateTime.Now;
        list.UnadviseSymbolList();
        // After the last symbol-list client leaves, the session closes only after at least 3 s.
        Assert.True(Closed(last) >= TimeSpan.FromSeconds(3));
    }

    [Fact]
    public void UnadviseStopsItsTransactionAndTheLastClosesAfterTheDelay()
    {
        ItsSupplier s = Feed;
        int fut = (int)SymbolCategory.eSC_FUTURE;
        DateTime start = DateTime.Now;
        s.AdviseStatusLine(141, 1, 141, "TXF1", "TXF1", fut, 1, (int)Resolution.eR_TICK, (int)Field.eF_TRADE, 0, "TAIFEX",
            Sessions.Week24h7d, "480");
        ((ItsSupplierDOM)Feed).SubscribeDOM(L, new SDOMRequest
        {
            TransactionId = 142, Category = fut, SymbolName = "TXF1", Description = "TXF1", ExchangeName = "TAIFEX",
            ExchangeTimeZoneInformation = "480", NumRows = 5
        });
        // Both transactions must have delivered before one of them is stopped.
        Assert.True(Pump(() => L.StatusLines > 0 && L.DOMs > 0));
        TransactionBase line = Center.GetTransaction(141);

        s.UnadviseStatusLine(141);
        // Unadvise removes the transaction from the center at once and marks it Done.
        Assert.Null(Center.GetTransaction(141));
        Assert.Equal(WorkState.Done, line.State);
        Pump(() => false, 300);                                     // rows already on their way
        int lines = L.StatusLines, doms = L.DOMs;
        Pump(() => false, 2500);
        Assert.True(L.DOMs > doms);                                 // live quotes keep coming, but not to it
        Assert.Equal(lines, L.StatusLines);
        Assert.True(Guide.SessionReady("TAIFEX"));                  // the DOM still holds the connection

        // The last Unadvise closes after the delay; advising again within it keeps the connection.
        ((ItsSupplierDOM)Feed).UnsubscribeDOM(142);
        s.AdviseStatusLine(143, 1, 141, "TXF1", "TXF1", fut, 1, (int)Resolution.eR_TICK, (int)Field.eF_TRADE, 0, "TAIFEX",
            Sessions.Week24h7d, "480");
        // A new advise within the delay logs that the pending close was cancelled.
        Assert.True(Pump(() => L.At("[Session] Cancel to close") > start));
        // 3.5 s is past the 3 s delay, yet the session is still ready and no Closed entry has been
        // logged since start.
        Pump(() => false, 3500);
        Assert.True(Guide.SessionReady("TAIFEX"));
        Assert.False(L.At("[Session] Closed") > start);

        DateTime last = DateTime.Now;
        s.UnadviseStatusLine(143);
        Assert.True(Guide.SessionReady("TAIFEX"));
        // With no transaction left, the close comes at least 3 s later, and the session is then no
        // longer ready.
        Assert.True(Closed(last) >= TimeSpan.FromSeconds(3));
        Assert.False(Guide.SessionReady("TAIFEX"));
    }
}
