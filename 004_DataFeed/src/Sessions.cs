using System;
using System.Collections.Generic;
using TSSupport.DataFeeds;

namespace DataFeed
{
    /// <summary>
    /// Trading sessions of a symbol or exchange, parsed from the session string the platform hands in.
    /// Format: sessions separated by ';', each "D HHmm D HHmm" = open day and time, close day and time, in the
    /// exchange's local time; D is the day of week (0 = Sunday ... 6 = Saturday), HHmm 0000-2400.
    /// Example (TAIFEX day session): "1 0845 1 1345;2 0845 2 1345;3 0845 3 1345;4 0845 4 1345;5 0845 5 1345".
    /// A close not after its open runs into the next week. Times from open to close (both included) are in session.
    /// </summary>
    public class Sessions
    {
        /// <summary>Round the clock, every day of the week; one session a day, so that day bars stay days.</summary>
        public const string Week24h7d = "0 0000 0 2359;1 0000 1 2359;2 0000 2 2359;3 0000 3 2359;4 0000 4 2359;5 0000 5 2359;6 0000 6 2359";

        const int WeekMinutes = 7 * 24 * 60;

        public enum StateEnum
        {
            SE_OPENING,
            SE_NOOPEN
        }

        /// <summary>One session in minutes from Sunday 00:00 (see DateTimeKit.ToWeekMinute).</summary>
        public class Region
        {
            public int Start;
            public int End;

            public bool Contains(int weekMinute)
            {
                return (Start <= weekMinute && weekMinute <= End) || (Start <= weekMinute + WeekMinutes && weekMinute + WeekMinutes <= End);
            }
        }

        readonly string data_;
        readonly List<Region> regions_ = new List<Region>();

        public Sessions(string data)
        {
            data_ = data;
            foreach (string s in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Region r = new Region { Start = WeekMinute(p[0], p[1]), End = WeekMinute(p[2], p[3]) };
                if (r.End <= r.Start)
                    r.End += WeekMinutes;
                regions_.Add(r);
            }
        }

        static int WeekMinute(string day, string hhmm)
        {
            int t = int.Parse(hhmm);
            return int.Parse(day) * 1440 + t / 100 * 60 + t % 100;
        }

        /// <summary>
        /// The session holding dateTime; when there is none, the next session to open if next is true, else null.
        /// </summary>
        public Region GetRegion(DateTime dateTime, bool next)
        {
            int m = DateTimeKit.ToWeekMinute(dateTime);
            Region found = regions_.Find(r => r.Contains(m));
            if (found == null && next)
            {
                DateTime open = GetNextOpenTime(dateTime);
                found = regions_.Find(r => r.Start % WeekMinutes == DateTimeKit.ToWeekMinute(open));
            }
            return found;
        }

        /// <summary>
        /// The first session open at or after dateTime; DateTime.MinValue when there is no session.
        /// </summary>
        public DateTime GetNextOpenTime(DateTime dateTime)
        {
            DateTime best = DateTime.MinValue;
            foreach (Region r in regions_)
            {
                DateTime open = DateTimeKit.AdjustWeekMinute(dateTime, r.Start % WeekMinutes);
                if (open < dateTime)
                    open = open.AddDays(7);
                if (best == DateTime.MinValue || open < best)
                    best = open;
            }
            return best;
        }

        /// <summary>
        /// A time in a session stays as it is (SE_OPENING); any other time is SE_NOOPEN and moves to the next
        /// open. Day bars count by their day: in session when a session opens on that day of week.
        /// </summary>
        public DateTime AdjustInSession(Resolution resl, DateTime dateTime, out StateEnum se)
        {
            bool open = resl == Resolution.eR_DAY
                ? regions_.Exists(r => r.Start % WeekMinutes / 1440 == (int)dateTime.DayOfWeek)
                : GetRegion(dateTime, false) != null;
            se = open ? StateEnum.SE_OPENING : StateEnum.SE_NOOPEN;
            return open ? dateTime : GetNextOpenTime(dateTime);
        }

        /// <summary>
        /// Moves a start outside the sessions to the next open, then widens the range by the buffers (minutes):
        /// start earlier by startForwardBuffer, finish later by endBackwardBuffer.
        /// </summary>
        public void AdjustStartFinish(ref DateTime start, int startForwardBuffer, ref DateTime finish, int endBackwardBuffer)
        {
            if (regions_.Count > 0 && GetRegion(start, false) == null)
                start = GetNextOpenTime(start);
            start = start.AddMinutes(-startForwardBuffer);
            finish = finish.AddMinutes(endBackwardBuffer);
        }

        public override string ToString()
        {
            return data_;
        }
    }

    /// <summary>
    /// Time zone of a symbol or exchange, parsed from the time-zone string the platform hands in:
    /// the offset of local time from UTC in minutes, e.g. "480" for UTC+8 (Taipei), "-300" for UTC-5.
    /// </summary>
    public class TimeZoneInformation
    {
        readonly string data_;
        readonly TimeSpan offset_;

        public TimeZoneInformation(string data)
        {
            data_ = data;
            offset_ = TimeSpan.FromMinutes(int.Parse(data));
        }

        public DateTime ToLocal(DateTime dtUTC)
        {
            return dtUTC + offset_;
        }

        public DateTime ToUTC(DateTime dt)
        {
            return dt - offset_;
        }

        public override string ToString()
        {
            return data_;
        }
    }
}
