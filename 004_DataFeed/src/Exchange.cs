using System;
using SvcGuide;
using TSSupport.DataFeeds;

namespace DataFeed
{
    /// <summary>
    /// Marks an object that moves chart times into its trading sessions (Symbol). Nothing is called through it.
    /// </summary>
    public interface IChartAdjustment
    {
    }

    /// <summary>
    /// An exchange as the platform names it, with its sessions and time zone (shared through the center's
    /// caches) and its entry in the guide's symbol mapping.
    /// </summary>
    public class Exchange
    {
        public Exchange(DatafeedCenter center, int id, string name, string sessions, string timeZoneInformation)
        {
            Center = center;
            Id = id;
            Name = name;
            Sessions = center.GetSessions(sessions);
            TimeZoneInformation = center.GetTimeZoneInformation(timeZoneInformation);
        }

        public DatafeedCenter Center { get; private set; }
        public int Id { get; private set; }
        public string Name { get; private set; }
        public Sessions Sessions { get; private set; }
        public TimeZoneInformation TimeZoneInformation { get; private set; }

        /// <summary>The guide's exchange of the same name (SymbMapping.txt), null when it has none.</summary>
        public MCExchange MCExchange
        {
            get
            {
                MCExchange exch;
                Center.Guide.SymbolCenter.McExchanges.TryGetValue(Name, out exch);
                return exch;
            }
        }

        public DateTime AdjustInSession(Resolution resl, DateTime dateTime, out Sessions.StateEnum se)
        {
            return Sessions.AdjustInSession(resl, dateTime, out se);
        }

        public void AdjustStartFinish(ref DateTime start, ref DateTime finish)
        {
            MCExchange exch = MCExchange;
            if (exch != null)
                Sessions.AdjustStartFinish(ref start, exch.StartForwardBuffer, ref finish, exch.EndBackwardBuffer);
            else
                Sessions.AdjustStartFinish(ref start, 0, ref finish, 0);
        }

        public override string ToString()
        {
            return string.Format("Id={0} Name={1} Sess={2} TZI={3}", Id, Name, Sessions, TimeZoneInformation);
        }
    }
}
