/*
 * Resolves and caches the market data objects that chart plug-ins ask for, on top of a
 * ConnectGuide subclass that holds the connection and the exchange and symbol tables. Plug-ins
 * share one connection through a reference count. The first Advise starts the guide plus a repair
 * thread and, when configured, a refresh thread. Both threads keep calling onRefresh on every
 * registered transaction. Dropping to zero schedules a stop three seconds later that a new Start
 * can cancel. Symbols, exchanges, sessions and time zone data are created lazily and shared by id
 * or key, and Symbol uses those objects for time zone and session arithmetic.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using TSSupport.DataFeeds;
using System.Diagnostics;
using System.Reflection;

using MdcCSApi;
using SvcGuide;

using SymbolCategory = TSSupport.DataFeeds.SymbolCategory;

namespace DataFeed
{
    /// <summary>
    /// One instance owns the guide, every lookup table and the background threads, and all
    /// Datafeed, Symbol and Exchange objects keep a reference back to it.
    /// </summary>
    public class DatafeedCenter
    {
        /// <summary>
        /// Also serves as the lock object in Find while the symbol tables are walked.
        /// </summary>
        internal MyGuide Guide;
        /// <summary>
        /// A search text equal to this matches every symbol and lets Find stop early once max
        /// results are collected.
        /// </summary>
        private const string SL_ALLSYMBOLS = "*";
        /// <summary>
        /// An exchange argument equal to this matches every exchange in Find.
        /// </summary>
        private const string SL_EMPTYVALUE = "EMPTY_VALUE";

        /// <summary>
        /// Name prefixes read from AfterSymbKeys.txt; FindAfterSymbKey tests symbol names against
        /// them.
        /// </summary>
        private List<string> AfterSymbKeys;
        private List<string> AfterExchs;

        /// <summary>
        /// The tables are created before the guide because MyGuide receives this instance in its
        /// constructor.
        /// </summary>
        public DatafeedCenter()
        {
            Datafeeds = new Dictionary<int, Datafeed>();

            Views = new Dictionary<int, View>();
            Symbols = new Dictionary<int, Symbol>();
            Key_Symbols_ = new Dictionary<SymbolKey, Symbol>();
            Exchanges = new Dictionary<int, Exchange>();
            Sessions_ = new Dictionary<string, Sessions>();
            TimeZoneInformations_ = new Dictionary<string, TimeZoneInformation>();
            Transactions_ = new Dictionary<int, TransactionBase>();
            AfterSymbKeys = new List<string>();
            AfterExchs = new List<string>();

            // 取得組件版本號碼
            string strVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString(); // 能取出實際的軟體版本

            // The version comes from the file version of the executing assembly, read just above.
            Guide = new MyGuide(this, "President Futures64", strVersion);
            Guide.OnLog += new ConnectGuide.OnLogEvent(Guide_OnLog);
            // Both lists stay empty when their file is missing or cannot be read.
            LoadAfterSymbs();
            LoadAfterExchs();
        }

        /// <summary>
        /// Reads one prefix per line from the application data folder and skips empty lines. An
        /// empty prefix would be found at index 0 of every name and so match every symbol. Lines
        /// are not trimmed. Any read error is swallowed and leaves the list as far as it was
        /// filled.
        /// </summary>
        private void LoadAfterSymbs()
        {
            EnBrokerage eB = EnBrokerage.Brokerage_PrimexPresidentReal64V2;

            try
            {
                string strFile = APILib.GetAppDataPath(eB) + "AfterSymbKeys.txt";
                var list = File.ReadAllLines(strFile);
                foreach (var s in list)
                {
                    if (s.Length > 0)
                    {
                        AfterSymbKeys.Add(s);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Same loading rules as LoadAfterSymbKeys, for exchange codes in AfterExchs.txt.
        /// </summary>
        private void LoadAfterExchs()
        {
            EnBrokerage eB = EnBrokerage.Brokerage_PrimexPresidentReal64V2;

            try
            {
                string strFile = APILib.GetAppDataPath(eB) + "AfterExchs.txt";
                var list = File.ReadAllLines(strFile);
                foreach (var s in list)
                {
                    if (s.Length > 0)
                    {
                        AfterExchs.Add(s);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True when the name starts with any loaded prefix; with "TX" loaded, "TXF" matches and
        /// "MTX" does not.
        /// </summary>
        public bool FindAfterSymbKey(string symbName)
        {
            bool a = false;
            foreach (string str in AfterSymbKeys)
            {
                if (symbName.IndexOf(str) == 0)
                {
                    a = true;
                    break;
                }
            }
            return a;
        }
        /// <summary>
        /// Exact, case-sensitive match against the loaded exchange codes.
        /// </summary>
        public bool FindAfterExch(string exch)
        {
            return (AfterExchs.IndexOf(exch) != -1);
        }

        private void Guide_OnLog(string log)
        {
            Log.Write(LogFlag.PublicWork, log);
        }

        /// <summary>
        /// Number of plug-ins currently attached; Advise raises it and Unadvise lowers it.
        /// </summary>
        public int PlugInRefCount { get; private set; }
        /// <summary>
        /// The first caller starts the connection. Later callers only trigger a symbol reload, and
        /// only while a reload has been requested.
        /// </summary>
        public void Advise(bool waitThread = true)
        {
            PlugInRefCount++;

            if (Log.IsLog(LogFlag.PublicWork))
                Log.Write(LogFlag.PublicWork, string.Format("[DatafeedCenter] Advise RefCount={0}", PlugInRefCount));

            // The count is forced back to 1 here, so a count pushed below zero by extra Unadvise
            // calls still ends in a single start.
            if (PlugInRefCount <= 1)
            {
                PlugInRefCount = 1;

                Start(true, true);
            }
            else
            {
                // Reached through ReloadSymbols while the connection is already held by another
                // plug-in.
                if (Guide.ReloadCommoditys_)
                    Guide.ReloadSymbols();
            }
        }

        /// <summary>
        /// Returns the remaining count. Only the exact transition to zero schedules the delayed
        /// stop.
        /// </summary>
        public int Unadvise()
        {
            PlugInRefCount--;

            if (Log.IsLog(LogFlag.PublicWork))
                Log.Write(LogFlag.PublicWork, string.Format("[DatafeedCenter] Unadvise RefCount={0}", PlugInRefCount));

            if (PlugInRefCount == 0)
            {
                Stop();
            }

            return PlugInRefCount;
        }

        /// <summary>
        /// Thread that waits three seconds and then closes the connection; Start and Stop check it
        /// to cancel or wait for it.
        /// </summary>
        Thread thDelayStop = null;
        /// <summary>
        /// Held by the delayed-stop thread while it tears down. A zero-timeout WaitOne that
        /// succeeds elsewhere means the teardown has not begun.
        /// </summary>
        Mutex mtxDelayStop = new Mutex(false);

        /// <summary>
        /// Cancels a pending delayed stop when possible instead of reconnecting. Otherwise it
        /// starts the guide and the polling threads.
        /// </summary>
        public void Start(bool connect, bool waitThread = true)
        {
            if (thDelayStop != null && thDelayStop.IsAlive)
            {
                // The mutex was free, so the stop thread is still sleeping. Interrupting it makes
                // Sleep throw, and the catch below logs the cancel. The guide was never stopped,
                // so nothing needs starting again.
                if (mtxDelayStop.WaitOne(0))
                {
                    thDelayStop.Interrupt();
                    mtxDelayStop.ReleaseMutex();
                    return;
                }
                else
                {
                    // The teardown already holds the mutex, so this waits for it to finish and
                    // then starts afresh.
                    thDelayStop.Join();
                }
            }

            Log.Write(LogFlag.PublicWork, "[Session] " + "Start");
            Guide.Start(connect, waitThread);

            // The refresh thread runs only with a positive Refresh period and not during a symbol
            // reload. Its period is Refresh milliseconds.
            if (Guide.Params.Refresh > 0 && !Guide.ReloadCommoditys_)
            {
                thRefresh = new Thread(new ParameterizedThreadStart(Refresh_Thread_Callback));
                thRefresh.Start();
            }
            // The repair thread is always started and polls every 1000 ms.
            thRepair = new Thread(new ParameterizedThreadStart(Repair_Thread_Callback));
            thRepair.Start();
        }
        /// <summary>
        /// Schedules the close on a background thread so that a quick re-Advise within three
        /// seconds keeps the connection alive.
        /// </summary>
        public void Stop()
        {
            if (thDelayStop != null && thDelayStop.IsAlive)
            {
                // A pending stop that has not begun its teardown is interrupted and replaced,
                // which restarts the three-second wait.
                if (mtxDelayStop.WaitOne(0))
                {
                    //強制關閉
                    thDelayStop.Interrupt();
                    mtxDelayStop.ReleaseMutex();
                }
                else
                {
                    // A teardown is already running, so no second one is queued.
                    return;
                }
            }

            thDelayStop = new Thread(new ThreadStart(delegate()
            {
                try
                {
                    Log.Write(LogFlag.PublicWork, "[Session] " + "Close after 3 seconds");
                    // An Interrupt from Start or Stop during this sleep throws
                    // ThreadInterruptedException. It is caught below and the close is abandoned.
                    Thread.Sleep(3000);

                    // From here the teardown cannot be cancelled, because Start and Stop fail
                    // their zero-timeout WaitOne and wait or return.
                    mtxDelayStop.WaitOne();
                    Log.Write(LogFlag.PublicWork, "[Session] " + "Closing...");
                    Guide.Stop();

                    // Both polling threads run endless loops, so they are aborted and joined
                    // before their fields are cleared.
                    if (thRefresh != null && thRefresh.IsAlive)
                    {
                        thRefresh.Abort();
                        thRefresh.Join();
                        thRefresh = null;
                    }
                    if (thRepair != null && thRepair.IsAlive)
                    {
                        thRepair.Abort();
                        thRepair.Join();
                        thRepair = null;
                    }
                    mtxDelayStop.ReleaseMutex();

                    Log.Write(LogFlag.PublicWork, "[Session] " + "Closed");
                }
                catch (Exception e)
                {
                    Log.Write(LogFlag.PublicWork, "[Session] Cancel to close {0}", e.Message);
                }
            }));
            thDelayStop.Start();
        }

        /// <summary>
        /// Raises the reload flag and then goes through Advise. That also counts as one more
        /// attach, so the connection is either started or reloaded.
        /// </summary>
        public void ReloadSymbols()
        {
            Guide.ReloadCommoditys_ = true;

            Advise();
        }

        #region Symbol Infos

        /// <summary>
        /// Builds the SymbolInfo that Find caches in MiddSymbol.Tag from the symbol's expiry and
        /// its commodity root. When the root cannot be found, the scale values keep their defaults.
        /// </summary>
        internal SymbolInfo CreateSymbolInfo(MiddSymbol msymb)
        {
            PriceScaleCodes priceScale = PriceScaleCodes.BASECODE_E;
            double minMov = 0;
            double pointVal = 0;
            string currencySign = "";

            DateTime date = DateTime.Now;
            // MdcExpire is a yyyymmdd integer: 20240315 gives year 20240315/10000 = 2024, month
            // (20240315/100)%100 = 3, day 15. Zero or an invalid date keeps the current time.
            if (msymb.MdcExpire > 0)
            {
                try
                {
                    date = new DateTime(msymb.MdcExpire / 10000, (msymb.MdcExpire / 100) % 100, msymb.MdcExpire % 100);
                }
                catch (Exception e)
                {
                    Log.Write(e, "CreateSymbolInfo");
                }
            }

            CommodityRoot croot = null;
            try
            {
                // A failure is only logged, and croot stays null.
                croot = Guide.GetSymboolRoot(msymb);
            }
            catch (Exception e)
            {
                Log.Write(e, string.Format("GetSymboolRoot({0})", msymb));
            }

            if (croot != null)
            {
                // Only the first price scale is used. The minimum move is MinMovement times
                // Numerator, so 1 and 5 give 5.
                minMov = croot.PriceScales[0].MinMovement * croot.PriceScales[0].Numerator;
                pointVal = croot.ContractMultiplier;
                currencySign = croot.Currency;
                priceScale = ParseUtils.DenominatorToPriceScaleCode(croot.PriceScales[0].Denominator);
            }

            // Option categories carry a strike price and an option type, so they use the longer
            // factory overload.
            if
            (
                (msymb.McCate == (int)MdcCSApi.SymbolCategory.SC_Option_FUT)
            || (msymb.McCate == (int)MdcCSApi.SymbolCategory.SC_Option)
            || (msymb.McCate == (int)MdcCSApi.SymbolCategory.SC_OPContract)
            || (msymb.McCate == (int)MdcCSApi.SymbolCategory.SC_FXOption)
            )
            {
                return SymbolInfoPack.CreateSymbolInfo(msymb.McName, (TSSupport.DataFeeds.SymbolCategory)msymb.McCate, msymb.McRoot, msymb.McDesc, msymb.McExch, date, msymb.MdcStrikPrice, msymb.McOptType, currencySign, priceScale, pointVal, minMov);
            }
            else
            {
                return SymbolInfoPack.CreateSymbolInfo(msymb.McName, (TSSupport.DataFeeds.SymbolCategory)msymb.McCate, msymb.McRoot, msymb.McDesc, msymb.McExch, date, currencySign, priceScale, pointVal, minMov);
            }
        }

        /// <summary>
        /// Collects MiddSymbols of one category from matching exchanges whose name, description or
        /// MdcName contains the text, case-insensitively. It fills each symbol's cached SymbolInfo
        /// on first sight. A max of -1 means no limit.
        /// </summary>
        public SymbolInfo[] Find(string Symbol, string Exchange, TSSupport.DataFeeds.SymbolCategory Category, int max = -1)
        {
            List<MiddSymbol> symbols = new List<MiddSymbol>();
            // A literal "*" returns every symbol of the category, and only this case stops the
            // scan at max.
            bool isall = Symbol == SL_ALLSYMBOLS;

            lock (Guide)
            {
                foreach (var exch in Guide.SymbolCenter.McExchanges)
                {
                    // Exchange codes compare case-insensitively, and EMPTY_VALUE accepts every
                    // exchange.
                    if (IsEqExchange(Exchange, exch.Value.ExchCode))//比對交易所
                    {
                        int cate = (int)Category;
                        foreach (var symb in exch.Value.Symbols)
                        {
                            MiddSymbol s = symb.Value;
                            if (s.McCate == cate)//比對類型
                            {
                                if (isall || IsLikeName(Symbol, s.McName) || IsLikeName(Symbol, s.McDesc) || IsLikeName(Symbol, s.MdcName))
                                {
                                    // Tag caches the SymbolInfo, so each MiddSymbol is converted
                                    // once and later searches reuse it.
                                    if (s.Tag == null)
                                    {
                                        s.Tag = CreateSymbolInfo(s);
                                    }

                                    symbols.Add(s);

                                    // The goto leaves both loops and skips the sort, since "*"
                                    // results keep table order.
                                    if (max != -1 && symbols.Count >= max && isall)
                                        goto label;
                                }
                            }
                        }
                    }

                    // Also checked after each exchange, because the inner loop is skipped for
                    // exchanges that do not match.
                    if (max != -1 && symbols.Count >= max && isall)
                        goto label;
                }
            }
        label:
            if (!isall)
            {
                // Text searches are ordered by description length: symbols without a description
                // come first, then shorter descriptions, so "TXF" (3) precedes "TXF Mini" (8). The
                // list is only cut to max afterwards.
                symbols.Sort(delegate(MiddSymbol x, MiddSymbol y)
                {
                    return x.McDesc != null || y.McDesc != null ? x.McDesc != null ? y.McDesc != null ? x.McDesc.Length - y.McDesc.Length : 1 : -1 : 0;
                });
            }

            return ToSymbolInfoArray(symbols, max);
        }

        /// <summary>
        /// Copies the cached SymbolInfo of each entry. A positive max truncates, so 10 matches with
        /// max 4 give 4 entries; -1 or 0 returns all.
        /// </summary>
        private SymbolInfo[] ToSymbolInfoArray(List<MiddSymbol> symbols, int max)
        {
            int len = (max > 0 && symbols.Count > max ? max : symbols.Count);
            SymbolInfo[] infos = new SymbolInfo[len];
            for (int i = 0; i < len; i++)
            {
                infos[i] = (SymbolInfo)symbols[i].Tag;
            }
            return infos;
        }

        private static bool IsEqName(string s, string symbol)
        {
            return SL_ALLSYMBOLS == s || IsLikeName(s, symbol);
        }

        private static bool IsLikeName(string s, string symbol)
        {
            // A null text (a symbol without a description) matches nothing.
            return (symbol != null && symbol.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// EMPTY_VALUE matches every exchange; any other value must equal the code ignoring case.
        /// </summary>
        private static bool IsEqExchange(string s, string exchange)
        {
            return SL_EMPTYVALUE == s || string.Compare(s, exchange, true) == 0;
        }

        #endregion

        public Dictionary<int, Datafeed> Datafeeds { get; private set; }
        /// <summary>
        /// Returns the feed for an id and creates and registers it on first request. On an
        /// exception it logs and returns whatever feed was obtained, which may be null.
        /// </summary>
        public Datafeed GetDatafeed(int id)
        {
            Datafeed feed = null;

            try
            {
                if (!Datafeeds.TryGetValue(id, out feed))
                {
                    feed = new Datafeed(this, id);

                    if (Log.IsLog(LogFlag.PublicWork))
                        Log.Write(LogFlag.PublicWork, string.Format("Add Datafeed Id={0}", feed.Id));

                    Datafeeds.Add(id, feed);
                }
            }
            catch (Exception e)
            {
                if (Log.IsLog(LogFlag.PublicWork))
                    Log.Write(LogFlag.PublicWork, string.Format("GetDatafeed fail, id = {0}, msg = {1}", id, e.ToString()));
            }
            return feed;
        }

        public Dictionary<int, View> Views;
        /// <summary>
        /// Creates a View on first request for an id and returns the same instance afterwards.
        /// </summary>
        public View GetView(int id)
        {
            View view;
            if (!Views.TryGetValue(id, out view))
            {
                view = new View(id);
                Views.Add(id, view);
            }
            return view;
        }



        /// <summary>
        /// Symbols registered by their numeric id; only the id-taking GetSymbol adds to it.
        /// </summary>
        public Dictionary<int, Symbol> Symbols;
        /// <summary>
        /// The same Symbol objects keyed by category and name. Symbol derives from SymbolKey, so
        /// each symbol is its own key.
        /// </summary>
        private Dictionary<SymbolKey, Symbol> Key_Symbols_;
        public Symbol GetSymbol(int id)
        {
            Symbol s;
            if (Symbols.TryGetValue(id, out s))
            {
                return s;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lookup by category and name alone. A new symbol gets Id 0 and is not placed in Symbols,
        /// so GetSymbol(int) cannot find it until the id overload adopts it.
        /// </summary>
        public Symbol GetSymbol(SymbolCategory category, string name, string description)
        {
            SymbolKey key = new SymbolKey(category, name);

            Symbol symbol;
            if (!Key_Symbols_.TryGetValue(key, out symbol))
            {
                symbol = new Symbol(this, 0, category, name, description);
                Key_Symbols_.Add(symbol, symbol);
            }
            return symbol;
        }

        /// <summary>
        /// Resolves by id first, then by category and name. A symbol created earlier without an id
        /// is adopted and given this id, so both tables share one object. Duplicate insertions are
        /// logged and the returned symbol is still used.
        /// </summary>
        public Symbol GetSymbol(int id, SymbolCategory category, string name, string description)
        {
            Symbol symbol;
            if (!Symbols.TryGetValue(id, out symbol))
            {
                SymbolKey key = new SymbolKey(category, name);
                if (Key_Symbols_.TryGetValue(key, out symbol))
                {
                    symbol.Id = id;
                }
                else
                {
                    symbol = new Symbol(this, id, category, name, description);
                    try
                    {
                        Key_Symbols_.Add(symbol, symbol);
                    }
                    catch (ArgumentException e)
                    {
                        Log.Write(e, "Key_Symbols_");
                    }
                }
                try
                {
                    Symbols.Add(id, symbol);
                }
                catch (ArgumentException e)
                {
                    Log.Write(e, "Symbols");
                }
            }
            // The name is refreshed on every lookup by id. Key_Symbols_ was hashed with the old
            // name, so the entry is taken out and put back under the new one.
            if (symbol.Name != name) { Key_Symbols_.Remove(symbol); symbol.Name = name; Key_Symbols_[symbol] = symbol; }
            return symbol;
        }

        /// <summary>
        /// Exchanges registered by id; GetExchange(int) returns null for ids never added.
        /// </summary>
        public Dictionary<int, Exchange> Exchanges;
        public Exchange GetExchange(int id)
        {
            Exchange exch;
            if (Exchanges.TryGetValue(id, out exch))
                return exch;
            else
                return null;
        }

        /// <summary>
        /// Creates an exchange on first request for an id, with its session and time zone strings.
        /// Exceptions are logged, and the exchange or null is returned.
        /// </summary>
        public Exchange GetExchange(int id, string name, string sessions, string timeZoneInformation)
        {
            Exchange exch = null;

            try
            {
                if (!Exchanges.TryGetValue(id, out exch))
                {
                    exch = new Exchange(this, id, name, sessions, timeZoneInformation);

                    Log.Write(LogFlag.PublicWork, string.Format("Add Exchange {0}", exch.ToString()));

                    // An exchange with id 0 is built and returned but never cached, so every call
                    // with id 0 builds a new one.
                    if (id != 0)
                        Exchanges.Add(id, exch);
                }
            }
            catch (Exception e)
            {
                Log.Write(LogFlag.PublicWork, string.Format("GetExchange fail, id = {0}, name = {1}, sessions = {2}, timeZoneInformation = {3}, e = {4}", id, name, sessions, timeZoneInformation, e));
            }
            return exch;
        }

        /// <summary>
        /// Parsed Sessions objects keyed by their raw text, so symbols and exchanges with identical
        /// text share one instance.
        /// </summary>
        private Dictionary<string, Sessions> Sessions_;
        /// <summary>
        /// A null text throws from the dictionary lookup.
        /// </summary>
        public Sessions GetSessions(string data)
        {
            Sessions sessions;
            if (!Sessions_.TryGetValue(data, out sessions))
            {
                sessions = new Sessions(data);
                Sessions_.Add(data, sessions);
            }
            return sessions;
        }

        private Dictionary<string, TimeZoneInformation> TimeZoneInformations_;
        /// <summary>
        /// Same caching by raw text as GetSessions, for time zone data.
        /// </summary>
        public TimeZoneInformation GetTimeZoneInformation(string data)
        {
            TimeZoneInformation tzi;
            if (!TimeZoneInformations_.TryGetValue(data, out tzi))
            {
                tzi = new TimeZoneInformation(data);
                TimeZoneInformations_.Add(data, tzi);
            }
            return tzi;
        }

        /// <summary>
        /// Live transactions by Id, guarded by locking the dictionary itself. The repair and
        /// refresh threads enumerate it under the same lock.
        /// </summary>
        private Dictionary<int, TransactionBase> Transactions_;

        private Thread thRepair;

        /// <summary>
        /// A duplicate Id throws inside Add; that is logged and the transaction already stored
        /// stays.
        /// </summary>
        public void TransactionAdd(TransactionBase tran)
        {
            try
            {
                lock (Transactions_)
                {
                    Transactions_.Add(tran.Id, tran);
                }
            }
            catch (Exception e)
            {
                Log.Write(e, "TransactionAdd");
            }
        }
        /// <summary>
        /// True only when the id was present and has been removed.
        /// </summary>
        public bool TransactionRemove(int id)
        {
            lock (Transactions_)
            {
                if (Transactions_.ContainsKey(id))
                {
                    Transactions_.Remove(id);
                    return true;
                }
            }
            return false;
        }
        public TransactionBase GetTransaction(int id)
        {
            lock (Transactions_)
            {
                TransactionBase tran;
                if (Transactions_.TryGetValue(id, out tran))
                    return tran;
            }
            return null;
        }
        /// <summary>
        ///  當訂閱時，而DataFeed端尚未訂閱，則會不斷訂閱
        /// </summary>
        /// <param name="state"></param>
        private void Repair_Thread_Callback(object state)
        {
            // Runs until Stop aborts it. Once a second it starts one new thread per registered
            // transaction to call onRefresh.
            while (true)
            {
                lock (Transactions_)
                {
                    try
                    {
                        foreach (TransactionBase tran in Transactions_.Values)
                        {
                            // The lock covers only enumeration and thread start. Each onRefresh
                            // runs on its own thread, and the foreach variable is fresh per pass,
                            // so each thread gets its own transaction.
                            Thread th = new Thread(() =>
                            {
                                tran.onRefresh();
                            });
                            th.Start();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogFlag.PublicWork, "[Refresh_Thread_Callback] ex:" + e.ToString());
                    }
                }

                Thread.Sleep(1000);
            }
        }

        private Thread thRefresh;

        /// <summary>
        /// Same fan-out as the repair loop, with the configured Refresh period between passes.
        /// </summary>
        private void Refresh_Thread_Callback(object state)
        {
            while (true)
            {
                lock (Transactions_)
                {
                    foreach (TransactionBase tran in Transactions_.Values)
                    {
                        Thread th = new Thread(() =>
                        {
                            tran.onRefresh();
                        });
                        th.Start();
                    }
                }

                Thread.Sleep((int)Guide.Params.Refresh);
            }
        }

        //======================================================================

        internal class MyGuide : ConnectGuide
        {
            /// <summary>
            /// Ties the guide to its center and fixes the brokerage, display name and version
            /// passed to the base.
            /// </summary>
            public MyGuide(DatafeedCenter datafeedCenter, string DatafeedName, string version) :
                base(EnBrokerage.Brokerage_PrimexPresidentReal64V2, DatafeedName, version)
            {
                DatafeedCenter = datafeedCenter;
            }

            public DatafeedCenter DatafeedCenter { get; private set; }

            /// <summary>
            /// During a symbol reload, any box already shown for this session is closed before the
            /// reload notice appears.
            /// </summary>
            protected override void onBeginLogon(ConnectSession ses)
            {
                Log.Write(LogFlag.PublicWork, string.Format("[Connect] Logon Id:{0}[{1}], {2}", ses.ID, ses.Name, Params.ToInfoString()));

                if (ReloadCommoditys_)
                {
                    m_MsgBox.Close(ses);
                    m_MsgBox.Show(ses, "Reloading symbol list...", MessageBoxButtons.AbortRetryIgnore);
                }
            }

            protected override void onLogonOK(ConnectSession ses)
            {
                Log.Write(LogFlag.PublicWork, "Logon OK!");
            }

            /// <summary>
            /// A null session means the failure is not tied to one connection, so only the message
            /// is logged.
            /// </summary>
            protected override void onLogonFail(string message, ConnectSession ses)
            {
                if (ses == null)
                {
                    Log.Write(LogFlag.PublicWork, string.Format("Logon fail {0}", message));
                }
                else
                {
                    Log.Write(LogFlag.PublicWork, string.Format("Logon fail Id:{0}[{1}], {2}", ses.ID, ses.Name, message));
                }

                if (ReloadCommoditys_)
                {
                    m_MsgBox.Close(ses);
                    m_MsgBox.Show(ses, "Logon fail (" + message + ")", MessageBoxButtons.OK);
                }
            }

            protected override void onBeginPipeConnect(string pipeName)
            {
                Log.Write(LogFlag.PublicWork, string.Format("[Pipe] connect name = {0}", pipeName));
            }

            protected override void onPipeDisconnect(string pipeName)
            {
                Log.Write(LogFlag.PublicWork, string.Format("[Pipe] disconnect name = {0}", pipeName));
            }

            protected override void onPipeConnectOK()
            {
                Log.Write(LogFlag.PublicWork, string.Format("[Pipe] accepted, id = {0}", pipeAcceptID));
            }

            protected override void onPipeConnectFail(string message)
            {
                Log.Write(LogFlag.PublicWork, string.Format("[Pipe] connect fail " + message));
            }

            protected override void onPipeDisconnect()
            {
                Log.Write(LogFlag.PublicWork, string.Format(string.Format("[Pipe] disconnect id = {0}", pipeDisconID)));
            }

            protected override void onConnectionState(ConnectSession session, ConnectionState state, string description)
            {
                if (session == null)
                {
                    Log.Write(LogFlag.PublicWork, string.Format("[ConnectionState] State:{0} Thread:{1} Msg:{2}", state, Thread.CurrentThread.ManagedThreadId, description));
                }
                else
                {
                    Log.Write(LogFlag.PublicWork, string.Format("[ConnectionState] Id:{0}[{1}] State:{2} Thread:{3} Msg:{4}", session.ID, session.Name, state, Thread.CurrentThread.ManagedThreadId, description));
                }
            }

            protected override void onQuotationChange(Mdcs_Quotation Quotation, QuotationState State)
            {
            }

            protected override void onHistoryResponse(RequestArgument Argument, HistoryResponse Response)
            {
            }

            public override SubscribeProxy Subscribe(string McExch, string McName, QuotationType TypeFlag, SubscribeProxy.ChangeEvent eventChange)
            {
                SubscribeProxy proxy = base.Subscribe(McExch, McName, TypeFlag, eventChange);

                Log.Write(LogFlag.PublicWork, string.Format("Subcribe quotation exch = {0}, symbol = {1}, type = {2}", McExch, McName, TypeFlag));
                return proxy;
            }

            /// <summary>
            /// Clears the cached continuous-month codes under their own lock. During a reload it
            /// also shows a notice, once per session.
            /// </summary>
            protected override void onConnectionFail(ConnectionState state, string description, ConnectSession sess)
            {
                // The codes cannot be trusted after a lost connection and are filled again by the
                // base class.
                if (dicContinousMonthCode != null)
                {
                    lock (dicContinousMonthCode)
                    {
                        dicContinousMonthCode.Clear();
                        Log.Write(LogFlag.DebugWork, "ConnectionFail,清空 ContinousMonthCode");
                    }
                }

                if (ReloadCommoditys_)
                {
                    if (sess == null)
                    {
                        m_MsgBox.Close();
                        m_MsgBox.Show("ConnectFail , Msg: 連線異常，請檢查網路是否正常", MessageBoxButtons.OK);
                    }
                    else
                    {
                        // firstSess records sessions that already got the reconnect notice, so
                        // repeated failures of one session show it once.
                        if (firstSess.FindIndex(x => x.ID == sess.ID) < 0)
                        {
                            m_MsgBox.Close(sess);
                            m_MsgBox.Show(sess, "ConnectFail , Msg: 連線異常中斷，重新連線中", MessageBoxButtons.OK);
                            firstSess.Add(sess);
                        }
                    }
                }
            }
            /// <summary>
            /// Grows by one entry per distinct failing session and is never cleared.
            /// </summary>
            List<ConnectSession> firstSess = new List<ConnectSession>();
        }
    }

    /// <summary>
    /// Identifies a data feed by id and links it back to its center.
    /// </summary>
    public class Datafeed
    {
        public Datafeed(DatafeedCenter center, int id)
        {
            Center = center;
            Id = id;
        }

        public DatafeedCenter Center { get; private set; }
        public int Id { get; private set; }

        public override string ToString()
        {
            return string.Format("Id={0}", Id);
        }
    }

    /// <summary>
    /// View keyed by id, with a counter that only Inc raises.
    /// </summary>
    public class View
    {
        public View(int id)
        {
            Id = id;
            AdviseCount = 0;
        }

        public int Id { get; private set; }
        public int AdviseCount { get; private set; }

        public void Inc()
        {
            AdviseCount++;
        }
    }

    /// <summary>
    /// Key for the name table. Equality and hash use category and name.
    /// </summary>
    public class SymbolKey
    {
        public SymbolKey(SymbolCategory category, string name)
        {
            Category = category;
            Name = name;
        }

        /// <summary>
        /// A public mutable field. Changing it while the key sits in a dictionary changes its hash,
        /// which is why GetSymbol removes and re-adds on rename.
        /// </summary>
        public string Name;
        public SymbolCategory Category { get; private set; }

        /// <summary>
        /// XOR of both hashes; a null Name throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return Category.GetHashCode() ^ Name.GetHashCode();
        }

        /// <summary>
        /// obj must be null or a SymbolKey, since any other type throws on the cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            SymbolKey key = (SymbolKey)obj;
            if (key.Category == Category && key.Name == Name)
                return true;

            return false;
        }
    }

    /// <summary>
    /// A symbol with its id, description and optional sessions, time zone and exchange. Each of
    /// these falls back to the exchange's when absent, for time conversion and session alignment.
    /// </summary>
    public class Symbol : SymbolKey, IChartAdjustment
    {
        public Symbol(DatafeedCenter center, int id, SymbolCategory category, string name, string description)
            :
            base(category, name)
        {
            try
            {
                Center = center;
                Id = id;
                Description = description;
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            if (Log.IsLog(LogFlag.PublicWork))
                Log.Write(LogFlag.PublicWork, string.Format("Add Symbol {0}", ToString()));
        }

        public DatafeedCenter Center { get; private set; }
        public int Id { get; internal set; }
        public string Description { get; private set; }

        public Sessions Sessions { get; private set; }
        public TimeZoneInformation TimeZoneInformation { get; private set; }

        public Exchange Exchange { get; private set; }

        /// <summary>
        /// Each value is set once from the center's shared caches, and later calls with other text
        /// are ignored.
        /// </summary>
        public void ImplSessions(string sessions, string timeZoneInformation)
        {
            if (Sessions == null)
                Sessions = Center.GetSessions(sessions);
            if (TimeZoneInformation == null)
                TimeZoneInformation = Center.GetTimeZoneInformation(timeZoneInformation);
        }

        /// <summary>
        /// Id 0 is skipped. An id not yet registered leaves Exchange null, so a later call can try
        /// again.
        /// </summary>
        public void ImplExchange(int ExchangeId)
        {
            if (Exchange == null && ExchangeId != 0)
            {
                Exchange = Center.GetExchange(ExchangeId);
            }
        }

        /// <summary>
        /// Sets the exchange once and creates it in the center when the id is new.
        /// </summary>
        public void ImplExchange(int ExchangeId, string name, string sessions, string timeZoneInformation)
        {
            if (Exchange == null)
            {
                Exchange = Center.GetExchange(ExchangeId, name, sessions, timeZoneInformation);
            }
        }

        /// <summary>
        /// Turns the integer date and time pair into a DateTime with DateTimeKit.JD2DT, then
        /// converts it like the overload below.
        /// </summary>
        public DateTime ToLocal(int Date, int Time)
        {
            return ToLocal(DateTimeKit.JD2DT(Date, Time));
        }

        /// <summary>
        /// The symbol's own time zone wins, then the exchange's. Without either the value is
        /// returned unchanged.
        /// </summary>
        public DateTime ToLocal(DateTime dtUTC)
        {
            if (TimeZoneInformation != null)
                return TimeZoneInformation.ToLocal(dtUTC);
            else if (Exchange != null && Exchange.TimeZoneInformation != null)
                return Exchange.TimeZoneInformation.ToLocal(dtUTC);
            else
                return dtUTC;
        }

        public DateTime ToUTC(DateTime dt)
        {
            if (TimeZoneInformation != null)
                return TimeZoneInformation.ToUTC(dt);
            else if (Exchange != null && Exchange.TimeZoneInformation != null)
                return Exchange.TimeZoneInformation.ToUTC(dt);
            else
                return dt;
        }

        public override string ToString()
        {
            return string.Format("Id={0} Name={1} Desc={2} Cate={3} TZI={4} Sess={5}",
                                 Id, Name, Description, Log.str_enum<SymbolCategory>(Category),
                                 TimeZoneInformation, Sessions);
        }


        /// <summary>
        /// Delegates to the symbol's sessions, else to the exchange.
        /// </summary>
        public DateTime AdjustInSession(Resolution resl, DateTime dateTime, out Sessions.StateEnum se)
        {
            if (Sessions != null)
                return Sessions.AdjustInSession(resl, dateTime, out se);
            else if (Exchange != null)
                return Exchange.AdjustInSession(resl, dateTime, out se);


            // With neither sessions nor exchange the time counts as opening and is unchanged.
            se = Sessions.StateEnum.SE_OPENING;
            return dateTime;
        }

        /// <summary>
        /// With symbol sessions, the exchange's start and end buffers are applied when its
        /// MCExchange exists, else 0. Without symbol sessions the exchange adjusts. With neither,
        /// start and finish stay.
        /// </summary>
        public void AdjustStartFinish(ref DateTime start, ref DateTime finish)
        {
            if (Sessions != null)
            {
                if (Exchange != null && Exchange.MCExchange != null)
                    Sessions.AdjustStartFinish(ref start, Exchange.MCExchange.StartForwardBuffer, ref finish, Exchange.MCExchange.EndBackwardBuffer);
                else
                    Sessions.AdjustStartFinish(ref start, 0, ref finish, 0);
            }
            else if (Exchange != null)
            {
                Exchange.AdjustStartFinish(ref start, ref finish);
            }
        }

        /// <summary>
        /// Moves a bar time to the time it is labelled with. Minute bars move to the end of their
        /// minute and day bars to the end of their session region. Other resolutions are returned
        /// unchanged.
        /// </summary>
        public DateTime DockDateTime(Resolution resl, DockMode dockMode, DateTime dateTime)
        {
            switch (resl)
            {
                case Resolution.eR_MINUTE:
                    {
                        int h = dateTime.Hour;
                        int m = dateTime.Minute;
                        int s = dateTime.Second;
                        {
                            switch (dockMode)
                            {
                                // End always advances: 10:15:30 and 10:15:00 both become 10:16:00.
                                case DockMode.End: ++m; break;
                                // EndStrict advances only with leftover seconds: 10:15:00 stays,
                                // 10:15:01 becomes 10:16:00.
                                case DockMode.EndStrict: if (s > 0) ++m; break;
                                // Other dock modes return the input as is, seconds included.
                                default: return dateTime;
                            }
                        }

                        // Carries an overflowing minute into the hour, so 10:59:30 with End gives
                        // 11:00.
                        if (m >= 60)
                        {
                            ++h;
                            m -= 60;
                        }

                        // 23:59:30 with End reaches hour 24, so the date moves one day and the
                        // hour wraps to 0, giving 00:00 the next day.
                        if (h >= 24)
                        {
                            dateTime += new TimeSpan(1, 0, 0, 0);
                            h -= 24;
                        }

                        // Rebuilds from the date plus hour and minute, dropping seconds and
                        // milliseconds.
                        return dateTime.Date + new TimeSpan(0, h, m, 0, 0);
                    }
                // Regions come from the symbol's sessions first, else from the exchange's.
                case Resolution.eR_DAY:
                    {
                        Sessions.Region r = null;

                        if (this.Sessions != null)
                            r = this.Sessions.GetRegion(dateTime, true);
                        else if (this.Exchange != null && this.Exchange.Sessions != null)
                            r = this.Exchange.Sessions.GetRegion(dateTime, true);

                        // The day bar is aligned to the session region's end; without sessions on
                        // the symbol or exchange (r null) to the start of its day.
                        dateTime = r != null ? DateTimeKit.AdjustWeekMinute(dateTime, r.End) : dateTime.Date;
                    } break;
            }
            return dateTime;
        }
    }

}
