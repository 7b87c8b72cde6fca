/*
 * Charts are tested on TelveToTests's shared Feed and Center. A Charts listener replaces
 * Feed.m_sink2 and records each transaction id with its event and data. AdviseHistory and
 * AdviseRealtime convert UTC+8 times to an OLE date and seconds, then advise a TAIFEX future under
 * the weekday day session. Tests pump until an id sees eSE_Complete or an expected bar or tick,
 * unpack the appended bytes with BarsPack into text, then unadvise and call Closed with a time
 * taken just before. The last test calls Symbol's session and bar-time methods directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataFeed;
using kwPresident64ProxyInterop;
using TSSupport.DataFeeds;
using Xunit;

/// <summary>
/// Jobs 9 and 10: history and realtime charts of stubs/mdcapi/sample.txt, of contracts and of a statistics field,
/// driven as in TelveToTests (times UTC+8, TAIFEX day session); then the session and bar-time rules of Symbol that both rest on.
/// </summary>
public partial class TelveToTests
{
    /// <summary>
    /// Sessions as "day HHmm day HHmm" joined by ';': days 1 to 5 (Monday to Friday, as DayOfWeek
    /// numbers them) from 08:45 to 13:45.
    /// </summary>
    const string TwSessions = "1 0845 1 1345;2 0845 2 1345;3 0845 3 1345;4 0845 4 1345;5 0845 5 1345";

    /// <summary>The platform's ItsSupplierListener2: the chart events of each transaction id.</summary>
    class Charts : ItsSupplierListener2
    {
        /// <summary>
        /// Written from the feed's callbacks and read by the test thread, so every access locks the
        /// list.
        /// </summary>
        readonly List<Tuple<int, tagSupplierEvent, object>> events = new List<Tuple<int, tagSupplierEvent, object>>();
        public void OnEvent(int Id, tagSupplierEvent Event, object Data) { lock (events) events.Add(Tuple.Create(Id, Event, Data)); }
        /// <summary>
        /// The event kinds of one id in arrival order; tests compare whole sequences, so order and
        /// count both matter.
        /// </summary>
        public tagSupplierEvent[] Of(int id) { lock (events) return events.Where(e => e.Item1 == id).Select(e => e.Item2).ToArray(); }

        /// <summary>Every bar or tick appended to id, unpacked as "MM-dd HH:mm O H L C V" or "HH:mm:ss P V" (UTC+8).</summary>
        public string[] Appended(int id, bool ticks)
        {
            byte[][] data;
            // Only eSE_ChartAppend payloads are taken, each cast to byte[]; changes to an existing
            // bar are not unpacked here.
            lock (events) data = events.Where(e => e.Item1 == id && e.Item2 == tagSupplierEvent.eSE_ChartAppend).Select(e => (byte[])e.Item3).ToArray();
            float[] oi;
            // Packed times are DateTime ticks in UTC, shifted 8 hours for display; the
            // open-interest array from Bytes2Bars is discarded.
            return data.SelectMany(d => ticks
                ? BarsPack.Bytes2Ticks(d).Select(t => $"{new DateTime(t.Ticks).AddHours(8):HH:mm:ss} {t.Price} {t.Volume}")
                : BarsPack.Bytes2Bars(d, false, out oi).Select(b => $"{new DateTime(b.Ticks).AddHours(8):MM-dd HH:mm} {b.Open} {b.High} {b.Low} {b.Close} {b.TotalVolume}")).ToArray();
        }
    }

    /// <summary>
    /// Each test installs a new sink, so events collected by earlier tests are not seen.
    /// </summary>
    static Charts ChartSink()
    {
        Charts sink = new Charts();
        Feed.m_sink2 = sink;
        return sink;
    }

    /// <summary>
    /// Converts UTC+8 to UTC, then gives the whole OLE day and the seconds since midnight. For
    /// example, 08:00 local becomes 00:00 UTC with time 0. 07:00 local becomes 23:00 UTC on the
    /// previous day, so the date is one less and the time is 82800.
    /// </summary>
    static void Ole(DateTime local, out int date, out int time)
    {
        DateTime utc = local.AddHours(-8);
        date = (int)utc.ToOADate();
        time = (int)utc.TimeOfDay.TotalSeconds;
    }

    static void AdviseHistory(int id, string symbol, Resolution r, DateTime start, DateTime finish)
    {
        int sd, st, fd, ft;
        Ole(start, out sd, out st);
        Ole(finish, out fd, out ft);
        ((ItsSupplierEx)Feed).AdviseHistory(id, id, 1, id, symbol, symbol, (int)SymbolCategory.eSC_FUTURE, 1, (int)r, (int)Field.eF_TRADE,
            1, "TAIFEX", sd, st, fd, ft, TwSessions, "480", "480");
    }

    static void AdviseRealtime(int id, string symbol, Resolution r, DateTime finish)
    {
        int fd, ft;
        Ole(finish, out fd, out ft);
        ((ItsSupplierEx)Feed).AdviseRealtime(id, id, 1, id, symbol, symbol, (int)SymbolCategory.eSC_FUTURE, 1, (int)r, (int)Field.eF_TRADE,
            1, "TAIFEX", fd, ft, TwSessions, "480", "480");
    }

    [Fact]
    public void HistoryGivesTheMinuteBarsOfTheServerTicksThenComplete()
    {
        Charts c = ChartSink();
        DateTime start = DateTime.Now, from = new DateTime(2026, 12, 10, 8, 0, 0), to = new DateTime(2026, 12, 11, 14, 0, 0);
        // Both histories run at once; the test waits for both ids before checking either.
        AdviseHistory(91, "TXF1", Resolution.eR_MINUTE, from, to);          // continuous code: the history of TXFL6
        AdviseHistory(92, "NOPE", Resolution.eR_MINUTE, from, to);
        Assert.True(Pump(() => c.Of(91).Contains(tagSupplierEvent.eSE_Complete) && c.Of(92).Length > 0));
        // A bar is stamped with its minute's end: 08:45:00 and 08:45:30 in 08:46, 13:44:00 in 13:45.
        Assert.Equal(new[] { "12-10 08:46 23010 23015 23010 23015 15", "12-10 09:01 23008 23008 23008 23008 5",
            "12-10 13:45 23050 23050 23050 23050 8", "12-11 08:46 23051 23051 23049 23049 6",
            "12-11 08:47 23055 23055 23052 23052 7", "12-11 08:48 23060 23060 23060 23060 3" }, c.Appended(91, false));
        // The whole history comes in one append followed by Complete.
        Assert.Equal(new[] { tagSupplierEvent.eSE_ChartAppend, tagSupplierEvent.eSE_Complete }, c.Of(91));
        // An unknown symbol still completes, but without any bars.
        Assert.Equal(new[] { tagSupplierEvent.eSE_Complete }, c.Of(92));
        Assert.True(L.At("[C002]無法轉換 NOPE") > start);

        // Taken before unadvising, so the time passed to Closed is no later than the unadvise.
        DateTime last = DateTime.Now;
        ((ItsSupplier)Feed).UnadviseTransaction(91);
        ((ItsSupplier)Feed).UnadviseTransaction(92);
        Closed(last);
    }

    /// <summary>With PublicWork logging off, Unadvise still gives the center back the history's reference.</summary>
    [Fact]
    public void UnadviseReleasesTheCenterWithoutPublicWorkLog()
    {
        Charts c = ChartSink();
        // Reference count before the advise; after unadvising it must be back to this value.
        int refs = Center.PlugInRefCount;
        LogFlag flags = Log.MCFlag;
        Log.MCFlag = LogFlag.NOTHING;
        AdviseHistory(96, "TXFZ26", Resolution.eR_MINUTE, new DateTime(2026, 12, 10, 8, 0, 0), new DateTime(2026, 12, 11, 14, 0, 0));
        Assert.True(Pump(() => c.Of(96).Contains(tagSupplierEvent.eSE_Complete)));
        DateTime last = DateTime.Now;
        ((ItsSupplier)Feed).UnadviseTransaction(96);
        Log.MCFlag = flags;
        Assert.Equal(refs, Center.PlugInRefCount);
        Closed(last);
    }

    /// <summary>A realtime whose subscription failed still completes at its finish (here a session open, the next minute).</summary>
    [Fact]
    public void RealtimeOfAnUnknownSymbolCompletesAtItsFinish()
    {
        Charts c = ChartSink();
        // Works in UTC+8 whatever the machine's zone. The finish is the next minute boundary, or
        // the one after if fewer than 2 s remain. For example, 10:15:30 gives 10:16 and 10:15:59
        // gives 10:17, so the finish is never already past when the advise runs.
        DateTime now = DateTime.UtcNow.AddHours(8), fin = now.Date.AddHours(now.Hour).AddMinutes(now.Minute + (now.Second < 58 ? 1 : 2));
        // The session string opens on fin's weekday at fin's minute and runs to 2400, so the
        // finish is a session open.
        int fd, ft, day = (int)fin.DayOfWeek;
        Ole(fin, out fd, out ft);
        ((ItsSupplierEx)Feed).AdviseRealtime(97, 97, 1, 97, "NOPE", "NOPE", (int)SymbolCategory.eSC_FUTURE, 1, (int)Resolution.eR_TICK,
            (int)Field.eF_TRADE, 1, "TAIFEX", fd, ft, $"{day} {fin:HHmm} {day} 2400", "480", "480");
        // The finish is at most about 62 s away, e.g. 10:15:58 gives 10:17, so 75 s leaves margin.
        Assert.True(Pump(() => c.Of(97).Contains(tagSupplierEvent.eSE_Complete), 75000));

        DateTime last = DateTime.Now;
        ((ItsSupplier)Feed).UnadviseTransaction(97);
        Closed(last);
    }

    [Fact]
    public void RealtimeGivesTheLiveTradesUntilUnadvised()
    {
        Charts c = ChartSink();
        AdviseRealtime(93, "TXFZ26", Resolution.eR_TICK, DateTime.Now.AddDays(1));    // a finish within a month sets an end
        // Both subscriptions share one symbol; only 93 is unadvised, and 94 keeps running until
        // the end.
        AdviseRealtime(94, "TXFZ26", Resolution.eR_MINUTE, DateTime.Now.AddYears(1));
        Assert.True(Pump(() => c.Appended(93, true).Contains("09:01:05 23058 4")));
        ((ItsSupplier)Feed).UnadviseTransaction(93);
        Pump(() => false, 300);                                     // events already on their way
        int ticks = c.Of(93).Length;
        Assert.True(Pump(() => c.Appended(94, false).LastOrDefault() == "12-11 09:02 23058 23063 23058 23063 6"));
        // No event reached 93 after the unadvise, while 94 went on receiving bars.
        Assert.Equal(ticks, c.Of(93).Length);
        Assert.Equal(new[] { "09:00:01 23061 2", "09:00:10 23062 1", "09:01:05 23058 4" }, c.Appended(93, true));
        // The 09:01 bar holds the 09:00:01 and 09:00:10 trades: open and low 23061, high and close
        // 23062, volume 2 + 1 = 3.
        Assert.Equal("12-11 09:01 23061 23062 23061 23062 3", c.Appended(94, false).Last(b => b.StartsWith("12-11 09:01")));
        // Updates to a bar already sent come as eSE_ChartChange.
        Assert.Contains(tagSupplierEvent.eSE_ChartChange, c.Of(94));

        DateTime last = DateTime.Now;
        ((ItsSupplier)Feed).UnadviseTransaction(94);
        Closed(last);
    }

    [Fact]
    public void RealtimeOfAStatisticsFieldGivesItsLiveValues()
    {
        Charts c = ChartSink();
        AdviseRealtime(95, "TXFZ26_DV", Resolution.eR_TICK, DateTime.Now.AddYears(1));      // inner volume (Deal_Extra)
        Assert.True(Pump(() => c.Appended(95, true).Contains("09:01:05 13 0")));
        Assert.Equal(new[] { "09:01:05 13 0" }, c.Appended(95, true));                     // only when it changes

        DateTime last = DateTime.Now;
        ((ItsSupplier)Feed).UnadviseTransaction(95);
        Closed(last);
    }

    [Fact]
    public void SymbolKeepsTradesInSessionAndStampsBarsAtTheirEnd()
    {
        Symbol s = new Symbol(Center, 0, SymbolCategory.eSC_FUTURE, "RULES", "RULES");
        // One Monday day session plus a night session from Friday 15:00 to Saturday 05:00.
        s.ImplSessions("1 0845 1 1345;5 1500 6 0500", "480");
        DateTime mon = new DateTime(2026, 12, 14), open = mon.AddHours(8.75);
        Sessions.StateEnum se;
        // Returns only the state and discards the adjusted time.
        Func<Resolution, DateTime, Sessions.StateEnum> state = (r, t) => { s.AdjustInSession(r, t, out se); return se; };
        Assert.Equal(open, s.AdjustInSession(Resolution.eR_MINUTE, open.AddSeconds(-1), out se));   // before the open: moved to it
        Assert.Equal(Sessions.StateEnum.SE_NOOPEN, se);
        // 30 s past the 13:45 close, a minute trade is still in session.
        Assert.Equal(Sessions.StateEnum.SE_OPENING, state(Resolution.eR_MINUTE, mon.AddHours(13.75).AddSeconds(30)));
        Assert.Equal(Sessions.StateEnum.SE_OPENING, state(Resolution.eR_MINUTE, mon.AddHours(-44)));   // Saturday 04:00, Friday's night
        Assert.Equal(Sessions.StateEnum.SE_NOOPEN, state(Resolution.eR_DAY, mon.AddDays(1)));          // no session on Tuesday

        // DM_TW stamps every minute bar at its end, so 08:45:00 lands in 08:46. DM_US leaves an
        // exact minute alone but moves 08:45:30 to 08:46.
        Assert.Equal(open.AddMinutes(1), s.DockDateTime(Resolution.eR_MINUTE, MdcCSApi.DockMode.DM_TW, open));
        Assert.Equal(open, s.DockDateTime(Resolution.eR_MINUTE, MdcCSApi.DockMode.DM_US, open));
        Assert.Equal(open.AddMinutes(1), s.DockDateTime(Resolution.eR_MINUTE, MdcCSApi.DockMode.DM_US, open.AddSeconds(30)));
        // A day bar is stamped at the session's close, 13:45.
        Assert.Equal(mon.AddHours(13.75), s.DockDateTime(Resolution.eR_DAY, MdcCSApi.DockMode.DM_TW, mon));
        // Round the clock (a DOM's symbol): still one day bar a day.
        Symbol w = new Symbol(Center, 0, SymbolCategory.eSC_FUTURE, "RULES24", "RULES24");
        w.ImplSessions(Sessions.Week24h7d, "480");
        // Around the clock, the day bar is stamped at 23:59 of its own day.
        Assert.Equal(mon.AddDays(1).AddMinutes(-1), w.DockDateTime(Resolution.eR_DAY, MdcCSApi.DockMode.DM_TW, mon.AddHours(10)));
        // No sessions on the symbol or its exchange: the day bar stays on its day.
        Symbol n = new Symbol(Center, 0, SymbolCategory.eSC_FUTURE, "RULESN", "RULESN");
        Assert.Equal(mon, n.DockDateTime(Resolution.eR_DAY, MdcCSApi.DockMode.DM_TW, mon.AddHours(10)));
    }
}
