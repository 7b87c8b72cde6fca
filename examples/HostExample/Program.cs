// Example host: does the trading platform's part for the data-feed plug-in DataFeed.TelveTo and prints what comes
// back, unpacking bytes with the SDK stand-in's own pack format (stubs/HostSdk). One job per run:
//   identity [symbol [exchange [category]]]
//   lookup <name> [exchange] [category]
//   history <symbol> <exchange> tick|minute|day <start> <end> [category]   (times yyyy-MM-ddTHH:mm, exchange time)
//   realtime <symbol> <exchange> tick|minute|day [seconds] [category]
//   statusline <symbol> <exchange> [seconds] [category]
//   dom <symbol> <exchange> [seconds] [category]
//   properties
// The exchange's sessions and time zone sent to the plug-in come from HOST_SESSIONS and HOST_TZ (formats: see
// DataFeed.Sessions and DataFeed.TimeZoneInformation). HOST_ACCOUNT / HOST_PASSWORD, when set, are stored where the
// platform's login keeps them (the plug-in's settings read the account from there). Plug-in log lines go to stderr.
// Like the platform, the host calls the plug-in on a UI thread that keeps pumping messages while it waits (the
// plug-in's guide shows non-modal message windows on the calling thread and closes them from other threads).
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DataFeed;
using kwPresident64ProxyInterop;
using Microsoft.Win32;
using SvcGuide;
using TSSupport.DataFeeds;

namespace HostExample
{
    public class Host : ItsSupplierListener, ItsSupplierListener2, ItsStatusLineListener, ItsConnectionsListener,
        ItsSymbolListSupplierListener, ItsDOMListener, ILogWriter
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public readonly ManualResetEvent Closed = new ManualResetEvent(false);
        public Resolution Resolution;
        public int TzMinutes;

        DateTime Local(long utcTicks)
        {
            return new DateTime(utcTicks).AddMinutes(TzMinutes);
        }

        public void Status(int Id, int Mode, int Date, int Time, int Status)
        {
            Console.WriteLine("Status id={0} mode={1} {2:yyyy-MM-dd HH:mm:ss} (UTC) {3}", Id, (RequestMode)Mode,
                DateTime.FromOADate(Date).AddSeconds(Time), (ConnectionStatus)Status);
        }

        public void OnEvent(int Id, tagSupplierEvent Event, object Data)
        {
            Console.WriteLine("Event id={0} {1}", Id, Event);
            if (Event == tagSupplierEvent.eSE_Complete)
                Done.Set();
            if (Event != tagSupplierEvent.eSE_ChartAppend)
                return;
            if (Resolution == Resolution.eR_TICK)
            {
                foreach (STick2 t in BarsPack.Bytes2Ticks((byte[])Data))
                    Console.WriteLine("  tick {0:yyyy-MM-dd HH:mm:ss.fff} P={1} V={2} S=0x{3:X}", Local(t.Ticks), t.Price, t.Volume, t.Status);
                return;
            }
            float[] oi;
            SBar2[] bars = BarsPack.Bytes2Bars((byte[])Data, Resolution == Resolution.eR_DAY, out oi);
            for (int i = 0; i < bars.Length; i++)
            {
                SBar2 b = bars[i];
                Console.WriteLine("  bar {0:yyyy-MM-dd HH:mm} O={1} H={2} L={3} C={4} V={5} T={6} Up={7}/{8} Unch={9}/{10} Down={11}/{12} OI={13} S=0x{14:X}",
                    Local(b.Ticks), b.Open, b.High, b.Low, b.Close, b.TotalVolume, b.TotalTicks, b.UpTicks, b.UpVolume,
                    b.UnchangedTicks, b.UnchangedVolume, b.DownTicks, b.DownVolume, oi[i], b.Status);
            }
        }

        public void StatusLine(int Id, object Data)
        {
            object[,] d = (object[,])Data;
            Console.Write("StatusLine id={0}", Id);
            for (int i = 0; i < d.GetLength(1); i++)
                Console.Write(" {0}={1}", ((StatusLineFields)(int)d[0, i]).ToString().Replace("TS_STATUS_LINE_", ""), d[1, i]);
            Console.WriteLine();
        }

        void ItsConnectionsListener.Status(int Date, int Time, int Index, int Status)
        {
            Console.WriteLine("Connection {0} {1}", Index, (ConnectionStatus)Status);
        }

        public void DataChanged(int Id, object Data)
        {
            SymbolInfo[] infos = SymbolInfoPack.Bytes2SymbolInfos((byte[])Data);
            Console.WriteLine("Symbols id={0} count={1}", Id, infos.Length);
            foreach (SymbolInfo s in infos)
                Console.WriteLine("  {0} {1} {2} \"{3}\" root={4} exp={5:yyyy-MM-dd} {6} {7} point={8} move={9}{10}", s.Name, s.Exchange,
                    s.Category, s.Description, s.Root, s.Expiration, s.Currency, s.PriceScale, s.PointValue, s.MinMovement,
                    s.OptionType != "" ? string.Format(" strike={0} {1}", s.StrikePrice, s.OptionType) : "");
            Done.Set();
        }

        public void StatusChanged(int Id, int Code, object Data)
        {
            Console.WriteLine("SymbolList id={0} status={1} {2}", Id, Code, Data);
            Done.Set();
        }

        public void UpdateDOM(int Id, SDOMRow[] Rows)
        {
            Console.WriteLine("DOM id={0} rows={1}", Id, Rows.Length);
            foreach (SDOMRow r in Rows)
                Console.WriteLine("  bid {0} x {1}  ask {2} x {3}  best {4}/{5}  last {6} x {7}  flags=0x{8:X}", r.Bid, r.BidSize, r.Ask,
                    r.AskSize, r.BestBid, r.BestAsk, r.Last, r.LastSize, r.Flags);
        }

        public void Initialize(string Category, string Id)
        {
        }

        public void LogText(string s)
        {
            Console.Error.WriteLine("log: " + s);
            if (s.StartsWith("[Session] Closed"))
                Closed.Set();
        }
    }

    public static class Program
    {
        static string Arg(string[] a, int i, string dflt)
        {
            return a.Length > i ? a[i] : dflt;
        }

        /// <summary>Waits for h (null: the whole time) while pumping the thread's messages.</summary>
        static bool Pump(WaitHandle h, int ms)
        {
            h = h ?? new ManualResetEvent(false);
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Application.DoEvents())
                if (h.WaitOne(10))
                    return true;
            return false;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            string sessions = Environment.GetEnvironmentVariable("HOST_SESSIONS") ?? "1 0845 1 1345;2 0845 2 1345;3 0845 3 1345;4 0845 4 1345;5 0845 5 1345";
            string tz = Environment.GetEnvironmentVariable("HOST_TZ") ?? "480";
            Host host = new Host { TzMinutes = int.Parse(tz) };
            SaveLogin(Environment.GetEnvironmentVariable("HOST_ACCOUNT"), Environment.GetEnvironmentVariable("HOST_PASSWORD"));
            TelveTo feed = new TelveTo();
            ItsSupplier sup = feed;
            ItsSupplierEx supEx = feed;
            string job = Arg(args, 0, "identity");
            string symbol = Arg(args, 1, "");
            string exch = Arg(args, 2, "");

            sup.Advise(host);
            switch (job)
            {
                case "identity":
                    {
                        symbol = Arg(args, 1, "TXF1");
                        exch = Arg(args, 2, "TAIFEX");
                        int cate = SymbolCategory2String.FromString(Arg(args, 3, "FUTURE"));
                        object answer;
                        Console.WriteLine("Name={0}\nShortName={1}\nVendor={2}\nVersion={3}\nDescription={4}", sup.Name, sup.ShortName,
                            sup.Vendor, sup.Version, sup.Description);
                        Console.WriteLine("ConnectionsNumber={0} ConnectionName(0)={1} ProvideStatusLine={2}", sup.ConnectionsNumber,
                            sup.get_ConnectionName(0), (StatusLineFields)sup.ProvideStatusLine);
                        supEx.GetProperty(tagSupplierProperties.spShowsAutoSymbolNameReplace, out answer);
                        Console.WriteLine("GetProperty(spShowsAutoSymbolNameReplace)={0}", answer);
                        foreach (RequestMode mode in new[] { RequestMode.eRM_History, RequestMode.eRM_RealTime })
                        {
                            sup.GetResolutions((int)mode, 1, 1, symbol, symbol, cate, 0, exch, out answer);
                            Console.WriteLine("{0} {1}: GetResolutions={2}", symbol, mode, Names<Resolution>(answer));
                            foreach (Resolution r in new[] { Resolution.eR_TICK, Resolution.eR_MINUTE, Resolution.eR_DAY })
                            {
                                int provide;
                                sup.IsProvide((int)mode, 1, cate, 1, (int)r, (int)Field.eF_TRADE, out provide);
                                sup.GetResolutionSizes((int)mode, 1, 1, symbol, symbol, cate, (int)r, 0, exch, out answer);
                                string sizes = string.Join(",", (uint[])answer);
                                sup.GetFields((int)mode, 1, 1, symbol, symbol, cate, 1, (int)r, 0, exch, out answer);
                                Console.WriteLine("  {0}: IsProvide={1} GetResolutionSizes={2} GetFields={3}", r, (RequestResult)provide,
                                    sizes, Names<Field>(answer));
                            }
                        }
                        break;
                    }
                case "lookup":
                    {
                        ItsSymbolListSupplier list = feed;
                        list.AdviseSymbolList(host);
                        Pump(null, 1000);                   // the user types the name
                        list.AdviseSymbolListTransaction(1, new[] { "SYMBOL_NAME", "EXCHANGE", "SEC_TYPE" },
                            new[] { symbol, Arg(args, 2, "EMPTY_VALUE"), Arg(args, 3, "FUTURE") });
                        Pump(host.Done, 30000);
                        list.UnadviseSymbolListTransaction(1);
                        list.UnadviseSymbolList();
                        break;
                    }
                case "history":
                case "realtime":
                    {
                        host.Resolution = args[3] == "tick" ? Resolution.eR_TICK : args[3] == "minute" ? Resolution.eR_MINUTE : Resolution.eR_DAY;
                        int cate = SymbolCategory2String.FromString(Arg(args, job == "history" ? 6 : 5, "FUTURE"));
                        int sd, st, fd, ft;
                        if (job == "history")
                        {
                            Ole(Parse(args[4], host.TzMinutes), out sd, out st);
                            Ole(Parse(args[5], host.TzMinutes), out fd, out ft);
                            supEx.AdviseHistory(1, 1, 1, 1, symbol, symbol, cate, 1, (int)host.Resolution, (int)Field.eF_TRADE, 1, exch,
                                sd, st, fd, ft, sessions, tz, tz);
                            Pump(host.Done, 60000);
                        }
                        else
                        {
                            // Open-ended: a finish a year ahead (the plug-in sets no end for finishes a month or more ahead).
                            Ole(DateTime.UtcNow.AddYears(1), out fd, out ft);
                            supEx.AdviseRealtime(1, 1, 1, 1, symbol, symbol, cate, 1, (int)host.Resolution, (int)Field.eF_TRADE, 1, exch,
                                fd, ft, sessions, tz, tz);
                            Pump(null, int.Parse(Arg(args, 4, "10")) * 1000);
                        }
                        sup.UnadviseTransaction(1);
                        break;
                    }
                case "statusline":
                    sup.AdviseStatusLine(1, 1, 1, symbol, symbol, SymbolCategory2String.FromString(Arg(args, 4, "FUTURE")), 1,
                        (int)Resolution.eR_TICK, (int)Field.eF_TRADE, 1, exch, sessions, tz);
                    Pump(null, int.Parse(Arg(args, 3, "10")) * 1000);
                    sup.UnadviseStatusLine(1);
                    break;
                case "dom":
                    ((ItsSupplierDOM)feed).SubscribeDOM(host, new SDOMRequest
                    {
                        TransactionId = 1, Category = SymbolCategory2String.FromString(Arg(args, 4, "FUTURE")), SymbolName = symbol,
                        Description = symbol, ExchangeName = exch, ExchangeTimeZoneInformation = tz, NumRows = 5
                    });
                    Pump(null, int.Parse(Arg(args, 3, "10")) * 1000);
                    ((ItsSupplierDOM)feed).UnsubscribeDOM(1);
                    break;
                case "properties":
                    sup.ShowProperties(1);
                    break;
                default:
                    Console.Error.WriteLine("unknown job " + job);
                    Environment.Exit(2);
                    break;
            }
            // The last Unadvise closes the plug-in's connection after its delay; wait for that, then let go of the plug-in.
            if (job != "identity" && job != "properties")
                Console.WriteLine(Pump(host.Closed, 15000) ? "Connection closed" : "Connection still open");
            sup.Unadvise();
            // Leave the process explicitly, whatever threads of the plug-in still run.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>The platform's login: account and password, encrypted, in the feed's registry key.</summary>
        static void SaveLogin(string account, string password)
        {
            if (account == null)
                return;
            RegistryKey reg = Registry.CurrentUser.OpenSubKey("SOFTWARE", true).CreateSubKey(ConnectionParams.RegPath(EnBrokerage.EB_PRESIDENT));
            reg.SetValue("Account", APILib.Encrypt(Encoding.Default.GetBytes(account), ConnectionParams.Key(EnBrokerage.EB_PRESIDENT)));
            reg.SetValue("Password", APILib.Encrypt(Encoding.Default.GetBytes(password ?? ""), ConnectionParams.Key(EnBrokerage.EB_PRESIDENT)));
        }

        /// <summary>Exchange-local "yyyy-MM-ddTHH:mm" as UTC.</summary>
        static DateTime Parse(string local, int tzMinutes)
        {
            return DateTime.Parse(local, CultureInfo.InvariantCulture).AddMinutes(-tzMinutes);
        }

        /// <summary>A UTC time as the platform passes it: date (OLE day number) and time (seconds of the day).</summary>
        static void Ole(DateTime utc, out int date, out int time)
        {
            date = (int)utc.ToOADate();
            time = (int)utc.TimeOfDay.TotalSeconds;
        }

        static string Names<T>(object answer)
        {
            return answer == null ? "null" : string.Join(",", Array.ConvertAll((int[])answer, v => Enum.ToObject(typeof(T), v).ToString()));
        }
    }
}
