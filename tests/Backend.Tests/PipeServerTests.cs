/*
 * Drives the named-pipe side of a started ConnectGuide as a client does. Requests are text records
 * written to the pipe, and a background thread appends the answers to one shared buffer that the
 * test polls. The other tests call the guide's Subscribe directly to see how owners of different
 * types share one commodity, or build a pipe record through its non-public constructor. Every test
 * stops the guide in a finally block.
 */
using System;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using SvcGuide;
using Xunit;

/// <summary>
/// Job 15: a pipe client of a started ConnectGuide, signed in to the native stand-in on its sample data
/// (stubs/mdcapi/sample.txt: TXFL6 = TXFZ26 last 23060, bid 23049, ask 23051 at 2026-12-11 08:47:00 before
/// LIVE, then a live trade at 23061).
/// </summary>
public class PipeServerTests
{
    /// <summary>
    /// Keeps the pipe name the guide opens and the last proxy made. It can also hold each
    /// subscription back to widen the window in which a client can leave.
    /// </summary>
    class Guide : ConnectGuide
    {
        public string PipeName;
        public int Hold;                        // ms each subscription waits before it is made
        public SubscribeProxy Last;
        public Guide() : base(GuideData.Install(), "PipeTest", "1.0.0.0") { }
        protected override void onBeginPipeConnect(string pipeName) { PipeName = pipeName; }
        public override SubscribeProxy Subscribe(string McExch, string McName, MdcCSApi.QuotationType TypeFlag, SubscribeProxy.ChangeEvent eventChange)
        {
            Thread.Sleep(Hold);
            return Last = base.Subscribe(McExch, McName, TypeFlag, eventChange);
        }
    }

    /// <summary>
    /// Written by the reader thread and read by the test thread, always under a lock on itself.
    /// </summary>
    readonly StringBuilder got_ = new StringBuilder();

    string Got()
    {
        lock (got_)
            return got_.ToString();
    }

    void WaitFor(string text)
    {
        // Polls for up to 100 x 100 ms, about 10 s. The final Assert.Contains makes a miss fail
        // with the text shown.
        for (int i = 0; i < 100 && !Got().Contains(text); i++)
            Thread.Sleep(100);
        Assert.Contains(text, Got());
    }

    static void Send(NamedPipeClientStream c, string msg)
    {
        // Requests are ASCII; answers are decoded as UTF-8 because error messages hold non-ASCII
        // text.
        byte[] b = Encoding.ASCII.GetBytes(msg);
        c.Write(b, 0, b.Length);
    }

    [Fact]
    public void SubscribesUnsubscribesAndAnswers()
    {
        // Set before the guide is made, so its session signs in on the sample file.
        Environment.SetEnvironmentVariable("MDC_DATA_FILE", GuideData.Repo("stubs/mdcapi/sample.txt"));
        Guide g = new Guide();
        g.Params.Account = "pipetest";          // this brokerage keeps its account in the registry
        g.Start(true, true);
        try
        {
            Assert.True(g.SessionReady("TAIFEX"));
            using (NamedPipeClientStream c = new NamedPipeClientStream(".", g.PipeName, PipeDirection.InOut))
            {
                c.Connect(5000);
                // A background thread, so it cannot keep the process alive. It ends when a read
                // returns 0 or throws once the pipe is closed.
                new Thread(() =>
                {
                    byte[] b = new byte[4096];
                    int n;
                    try
                    {
                        while ((n = c.Read(b, 0, b.Length)) > 0)
                            lock (got_)
                                got_.Append(Encoding.UTF8.GetString(b, 0, n));
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                WaitFor("TW|LOGINOK|");

                Send(c, "S|TAIFEX|TXFZ26|0|");
                // The S reply acknowledges the subscription. The snapshot record (last, bid, ask,
                // time) and then the live trade follow under the requested name.
                WaitFor("S|TAIFEX|TXFZ26|S||$");
                WaitFor("T|TAIFEX|TXFZ26|23060|23049|23051|20261211084700|$");
                WaitFor("T|TAIFEX|TXFZ26|23061|23049|23051|20261211090001|$");

                Send(c, "U|TAIFEX|TXFZ26|0|");
                // 300 ms lets records already under way arrive before the mark is taken, so only
                // records sent after the unsubscribe are checked.
                Thread.Sleep(300);
                int mark = Got().Length;
                Thread.Sleep(3000);                 // two more live trades of TXFL6 come in this time
                Assert.DoesNotContain("T|", Got().Substring(mark));

                Send(c, "S|TAIFEX|TXF1|0|");         // a continuous symbol: its contract's quotes
                WaitFor("S|TAIFEX|TXF1|S||$");
                // Records carry the requested name TXF1, not that of its contract.
                WaitFor("T|TAIFEX|TXF1|23060|23049|23051|20261211084700|$");

                Send(c, "Q|ConnectParam");
                WaitFor("R|Account=");
                Send(c, "S|TAIFEX|NOPE|0|");
                // An unknown commodity and a field suffix such as _B1 are each refused with an E
                // record instead of quotes.
                WaitFor("S|TAIFEX|NOPE|E|訂閱失敗，此商品不存在，請更新行情商品表|$");
                Send(c, "S|TAIFEX|TXFZ26_B1|0|");
                WaitFor("S|TAIFEX|TXFZ26_B1|E|訂閱失敗，不支援此類別訂閱|$");
            }
        }
        finally
        {
            g.Stop();
        }
    }

    /// <summary>
    /// A client that leaves while its subscription is being made leaves no subscription behind.
    /// </summary>
    [Fact]
    public void ClientLeavingWhileSubscribingLeavesNoSubscription()
    {
        Environment.SetEnvironmentVariable("MDC_DATA_FILE", GuideData.Repo("stubs/mdcapi/sample.txt"));
        // Hold 1000 makes the subscription wait a second, and the client closes the pipe 300 ms
        // after sending, well inside that wait.
        Guide g = new Guide { Hold = 1000 };
        g.Params.Account = "pipetest";
        g.Start(true, true);
        try
        {
            using (NamedPipeClientStream c = new NamedPipeClientStream(".", g.PipeName, PipeDirection.InOut))
            {
                c.Connect(5000);
                Send(c, "S|TAIFEX|TXFZ26|0|");
                Thread.Sleep(300);
            }
            // 2.5 s lets the held subscription finish after the client has gone. Last being set
            // proves it was made, and it must then be missing from its commodity's proxies.
            Thread.Sleep(2500);
            Assert.NotNull(g.Last);
            Assert.DoesNotContain(g.Last, g.Last.CommodityItem.Proxys);
        }
        finally
        {
            g.Stop();
        }
    }

    /// <summary>
    /// A 32-character code fills the pipe record's 32-char field: 31 characters are kept, so the field stays ended.
    /// </summary>
    [Fact]
    public void PipeRecordKeepsLongCodesInsideTheirFields()
    {
        string code = new string('X', 32);
        var rec = (TQuotPipeData)typeof(TQuotPipeData).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0]
            .Invoke(new object[] { new MdcCSApi.Mdcs_Quotation(), code, code });
        MdcCSApi.Mdcs_Quotation q = rec.ToMdcs_Quotation();
        // Every character is X, so Substring(1) only checks that 31 of the 32 were kept.
        Assert.Equal(code.Substring(1), q.Exchange);
        Assert.Equal(code.Substring(1), q.Commodity);
    }

    /// <summary>
    /// The plug-in's type (Basic|Deal|Depth) and the pipe's (Basic|Deal) on one commodity: when either
    /// leaves, the other still gets the live trades.
    /// </summary>
    [Fact]
    public void OneTypeLeavingKeepsTheOthersQuotes()
    {
        string file = System.IO.Path.GetTempFileName();
        // One trade before LIVE, then 200 live trades a minute apart: i = 75 gives 10:15:00 at
        // 175. The price rises with each one, so every trade changes LastPrice.
        StringBuilder data = new StringBuilder("DELAY|50\nT|TAIFEX|TXFL6|20261211084500|100|1\nLIVE\n");
        for (int i = 1; i <= 200; i++)
            data.AppendFormat("T|TAIFEX|TXFL6|20261211{0:D2}{1:D2}00|{2}|1\n", 9 + i / 60, i % 60, 100 + i);
        System.IO.File.WriteAllText(file, data.ToString());
        Environment.SetEnvironmentVariable("MDC_DATA_FILE", file);
        Guide g = new Guide();
        g.Params.Account = "pipetest";
        g.Start(true, true);
        try
        {
            Assert.True(g.SessionReady("TAIFEX"));
            double[] last = new double[2];
            // Only QS_UPDATE is recorded, so the snapshot given on subscribing does not count as a
            // live trade.
            SubscribeProxy.ChangeEvent On(int n) => (sender, q, state) => { if (state == MdcCSApi.QuotationState.QS_UPDATE) last[n] = q.Deal.LastPrice; };
            Action<int> live = n =>
            {
                Thread.Sleep(300);
                // After 300 ms, polls up to 40 x 50 ms = 2 s for slot n to change, and fails if no
                // new live trade reached that owner.
                double before = last[n];
                for (int i = 0; i < 40 && last[n] == before; i++)
                    Thread.Sleep(50);
                Assert.NotEqual(before, last[n]);
            };
            SubscribeProxy plugin = g.Subscribe("TAIFEX", "TXFZ26", MdcCSApi.QuotationType.QuotationType_Total, On(0));
            // One commodity with two owners of different types: QuotationType_Total for the
            // plug-in and the tick type for the pipe.
            SubscribeProxy pipe = g.Subscribe("TAIFEX", "TXFZ26", MdcCSApi.QuotationType.A_QUOT_TYPE_TICK, On(1));
            live(1);
            pipe.Dispose();
            live(0);
            pipe = g.Subscribe("TAIFEX", "TXFZ26", MdcCSApi.QuotationType.A_QUOT_TYPE_TICK, On(1));
            plugin.Dispose();
            live(1);
        }
        finally
        {
            g.Stop();
            System.IO.File.Delete(file);
        }
    }
}
