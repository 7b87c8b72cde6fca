/*
 * Runs MdcSession against a data file written to a fresh temporary path, whose name goes into
 * MDC_DATA_FILE before any test calls Start. The nested Session puts every callback on one queue
 * and Next<T> reads it in order, so each test spells out the sequence of callbacks it expects.
 * Each test gets its own instance, and with it its own file and session; Dispose closes the
 * session before deleting the file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using MdcCSApi;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Job 18: MdcSession through ApiEntry and the native stand-in on a data file written here.
    /// MDC_DATA_FILE is process-wide: tests that set it share this collection.
    /// </summary>
    [Collection("MDC_DATA_FILE")]
    public class MdcSessionTests : IDisposable
    {
        /// <summary>
        /// Trades after LIVE arrive as live updates: the subscribe test expects 104, then 105,
        /// after the snapshot. TXFL6 has one trade on the previous day at 100 and four on the test
        /// day before LIVE.
        /// </summary>
        const string Data = @"DELAY|10
ROOT|TAIFEX|TXF|NTD|200|1|1|1
ROOT|TWSE|2330|NTD|1000|5|1|10
CONT|TAIFEX|TXF1|TXFL6
AL|Welcome|Hello|0
AL|Update|Please update|1
AC|Holiday|Closed on 12/25|0
T|TAIFEX|TXFL6|20261210134400|100|1
T|TAIFEX|TXFL6|20261211084500|101|2
T|TAIFEX|TXFL6|20261211084530|103|3
T|TAIFEX|TXFL6|20261211084600|102|4
T|TAIFEX|TXFL6|20261211084601|99|5
LIVE
T|TAIFEX|TXFL6|20261211090000|104|6
AC|Urgent|Halt|1
T|TAIFEX|TXFL6|20261211090001|105|7
";

        class Session : MdcSession
        {
            public readonly BlockingCollection<object> Events = new BlockingCollection<object>();
            public Session() : base(false, false) { }
            protected override void OnConnectionState(ConnectionState state, string description) { Events.Add(state); }
            protected override void OnQuotationChange(Mdcs_Quotation Quotation, QuotationState State) { Events.Add(Tuple.Create(Quotation, State)); }
            protected override void OnHistoryResponse(RequestArgument Argument, HistoryResponse Response) { Events.Add(Response); }
            protected override void OnCommodityResponse(uint RequestId, CommodityResponse Response) { Events.Add(Response); }
            protected override void OnAnnounce(AnnounceCommonList list) { Events.Add(list); }
            protected override void OnAnnounceLogin(AnnounceLoginList list) { Events.Add(list); }

            /// <summary>The next callback of type T; other callbacks are passed over.</summary>
            public T Next<T>()
            {
                object o;
                // The 5000 ms limit restarts after each callback taken. A callback of another type
                // is taken and dropped, so a later Next of its own type will not see it.
                while (Events.TryTake(out o, 5000))
                    if (o is T) return (T)o;
                throw new TimeoutException("no " + typeof(T).Name);
            }
        }

        readonly string file = Path.GetTempFileName();
        readonly Session s = new Session();

        public MdcSessionTests()
        {
            File.WriteAllText(file, Data);
            // Set before any test calls Start, so the session signing in uses this instance's
            // file.
            Environment.SetEnvironmentVariable("MDC_DATA_FILE", file);
        }

        public void Dispose()
        {
            s.Close();
            File.Delete(file);
        }

        Session SignIn()
        {
            // Every connection state before LOGINOK is dropped. If LOGINOK never comes, Next
            // throws TimeoutException after 5 s without a callback.
            Assert.Equal(Result.OK, s.Start("localhost", "demo", "pw", "svc", "1.0"));
            while (s.Next<ConnectionState>() != ConnectionState.LOGINOK) { }
            return s;
        }

        HistoryResponse History(DataType type, DockMode dock, DateTime start, DateTime end, string commodity = "TXFL6")
        {
            // Asks for TXFL6 unless told otherwise, with DockValue 1. The answer is the first
            // HistoryResponse callback.
            SignIn().RequestHistory(new RequestArgument { RequestId = 9, Exchange = "TAIFEX", Commodity = commodity, DataType = type, DockMode = dock, DockValue = 1, Start = start, End = end });
            return s.Next<HistoryResponse>();
        }

        [Fact]
        public void SignIn_GivesLoginOkThenAnnouncements()
        {
            SignIn();
            // Read after SignIn, which would have dropped these had they come before LOGINOK. The
            // two AL lines come in file order, and the AC line before LIVE is the single common
            // entry.
            AnnounceLoginList login = s.Next<AnnounceLoginList>();
            Assert.Equal(new[] { false, true }, login.AnnounceLogins.Select(a => a.IsWarningVersion));
            Assert.Equal("Closed on 12/25", login.AnnounceCommons.Single().Text);
            // The AC line after LIVE, whose last field is 1, arrives later as a list of its own
            // and is urgent.
            AnnounceCommon urgent = s.Next<AnnounceCommonList>().AnnounceCommons.Single();
            Assert.True(urgent.IsUrgent);
            Assert.Equal("Halt", urgent.Text);
        }

        [Fact]
        public void SignIn_EmptyAccount_IsRefused()
        {
            s.Start("localhost", "", "pw", "svc", "1.0");
            // With an empty account the connection is still made, then refused at login, and a
            // message is left in LastErrorMessage.
            Assert.Equal(ConnectionState.Connected, s.Next<ConnectionState>());
            Assert.Equal(ConnectionState.LoginFail, s.Next<ConnectionState>());
            Assert.NotEqual("", s.LastErrorMessage);
        }

        [Fact]
        public void Subscribe_GivesSnapshotThenFileQuotes()
        {
            SignIn().Subscribe("TAIFEX", "TXFL6", QuotationType.QuotationType_Total);
            var init = s.Next<Tuple<Mdcs_Quotation, QuotationState>>();
            Assert.Equal(QuotationState.QS_INIT, init.Item2);
            Mdcs_Quot_Deal d = init.Item1.Deal;
            // Traced from the file: last 99 is the final trade before LIVE; open 101 and high 103
            // come from the test day only; volume 14 is 2+3+4+5; reference 100 is the previous
            // day's trade.
            Assert.Equal(new double[] { 99, 101, 103, 99, 14, 100 }, new double[] { d.LastPrice, d.OpenPrice, d.HighestPrice, d.LowestPrice, d.TotalVolume, init.Item1.Basic.ReferencePrice });
            foreach (double price in new double[] { 104, 105 })
            {
                var q = s.Next<Tuple<Mdcs_Quotation, QuotationState>>();
                Assert.Equal(QuotationState.QS_UPDATE, q.Item2);
                Assert.True(q.Item1.Deal._flag.IsUpdateSome(QuotColumnDeal.LAST_PRICE));
                Assert.Equal(price, q.Item1.Deal.LastPrice);
            }
        }

        [Fact]
        public void TickHistory_HoldsTheTicksOfTheRange()
        {
            // Both ends are kept: 08:45:00 and 08:46:00 are in the answer, while 08:46:01 is not.
            HistoryResponse r = History(DataType.eMdcDataTypeTick, DockMode.End, new DateTime(2026, 12, 11, 8, 45, 0), new DateTime(2026, 12, 11, 8, 46, 0));
            Assert.Equal(ResponseDataType.RDT_Tick, r.RespDataType);
            Assert.Equal(new double[] { 101, 103, 102 }, r.Datas.Cast<Mdcs_Tick>().Select(t => t.Price));
        }

        [Fact]
        public void MinuteHistory_AggregatesTheTicksByDockMode()
        {
            DateTime day = new DateTime(2026, 12, 11);
            var tw = History(DataType.eMdcDataTypeMinKBar, DockMode.DM_TW, day, day.AddDays(1)).Datas.Cast<Mdcs_Candlestick>().ToList();
            // DM_TW labels a bar by the minute it starts. 08:45 holds 101 and 103, with volume 2+3
            // = 5 and both ticks up. 08:46 holds 102 and 99, with volume 4+5 = 9 and no up tick.
            Assert.Equal(new[] { "08:45 101 103 101 103 5 2", "08:46 102 102 99 99 9 0" },
                tw.Select(b => $"{b.DateTime:HH:mm} {b.OpenPrice} {b.HighestPrice} {b.LowestPrice} {b.ClosePrice} {b.TotalVolume} {b.UpTicks}"));
            // DM_US labels a bar by its end: 08:45:00 falls in 08:45, 08:45:30 and 08:46:00 fall
            // in 08:46, and 08:46:01 falls in 08:47.
            s.RequestHistory(new RequestArgument { Exchange = "TAIFEX", Commodity = "TXFL6", DataType = DataType.eMdcDataTypeMinKBar, DockMode = DockMode.DM_US, DockValue = 1, Start = day, End = day.AddDays(1) });
            var us = s.Next<HistoryResponse>().Datas.Cast<Mdcs_Candlestick>();
            Assert.Equal(new[] { "08:45 1", "08:46 2", "08:47 1" }, us.Select(b => $"{b.DateTime:HH:mm} {b.UpTicks + b.UnchangedTicks + b.DownTicks}"));
        }

        [Fact]
        public void History_UnknownCommodity_AnswersAnError()
        {
            HistoryResponse r = History(DataType.eMdcDataTypeDayKBar, DockMode.End, new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), "NOSUCH");
            // An unknown commodity is answered through the same callback, with a non-zero
            // ErrorCode and no data, not by a timeout.
            Assert.NotEqual(0, r.ErrorCode);
            Assert.Empty(r.Datas);
        }

        [Fact]
        public void Commodities_AndContinuousCode_ComeFromTheFile()
        {
            SignIn().RequestCommodity(3, "TAIFEX", "", "");
            // Only the TAIFEX root comes back, since 2330 is under TWSE. ToString shows the TXF,
            // 200 and NTD fields of its ROOT line.
            CommodityRoot root = s.Next<CommodityResponse>().CommodityRoots.Single();
            Assert.Equal("TXF x200 NTD", root.ToString());
            Assert.Equal(1, root.PriceScales[0].Denominator);
            // The CONT line maps TXF1 to TXFL6.
            Assert.Equal("TXFL6", s.ContinuousCodeGet("TAIFEX", "TXF1"));
        }
    }
}
