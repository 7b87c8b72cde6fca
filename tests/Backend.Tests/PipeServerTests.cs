using System;
using System.IO.Pipes;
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
    class Guide : ConnectGuide
    {
        public string PipeName;
        public Guide() : base(GuideData.Install(), "PipeTest", "1.0.0.0") { }
        protected override void onBeginPipeConnect(string pipeName) { PipeName = pipeName; }
    }

    readonly StringBuilder got_ = new StringBuilder();

    string Got()
    {
        lock (got_)
            return got_.ToString();
    }

    void WaitFor(string text)
    {
        for (int i = 0; i < 100 && !Got().Contains(text); i++)
            Thread.Sleep(100);
        Assert.Contains(text, Got());
    }

    static void Send(NamedPipeClientStream c, string msg)
    {
        byte[] b = Encoding.ASCII.GetBytes(msg);
        c.Write(b, 0, b.Length);
    }

    [Fact]
    public void SubscribesUnsubscribesAndAnswers()
    {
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
                WaitFor("S|TAIFEX|TXFZ26|S||$");
                WaitFor("T|TAIFEX|TXFZ26|23060|23049|23051|20261211084700|$");
                WaitFor("T|TAIFEX|TXFZ26|23061|23049|23051|20261211090001|$");

                Send(c, "U|TAIFEX|TXFZ26|0|");
                Thread.Sleep(300);
                int mark = Got().Length;
                Thread.Sleep(3000);                 // two more live trades of TXFL6 come in this time
                Assert.DoesNotContain("T|", Got().Substring(mark));

                Send(c, "Q|ConnectParam");
                WaitFor("R|Account=");
                Send(c, "S|TAIFEX|NOPE|0|");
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
}
