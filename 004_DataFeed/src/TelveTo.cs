/*
 * Bridges a charting host's COM data-feed interfaces to a shared feed engine so the host can
 * request history, real-time bars, status lines, depth of market and symbol lookups. Each host
 * call converts its raw integer arguments to enums, resolves a Symbol through the static
 * DatafeedCenter, and logs the call when its flag is on. Subscriptions then become transaction
 * objects that are registered in the center, passed to a private On... hook, and started. Teardown
 * looks each one up by id, removes it, runs the matching hook and stops it. Replies and events go
 * back through the listener sinks stored by the Advise methods.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using Microsoft.Win32;
using kwPresident64ProxyInterop;
using TSSupport.DataFeeds;

namespace DataFeed
{
    /// <summary>
    /// COM-visible supplier exposing four host interfaces through explicit implementations, so they
    /// are reachable only through those interfaces. Every instance shares the static center_, so
    /// transactions, symbols and connection state are common to all instances loaded in the
    /// process.
    /// </summary>
    [Guid("059A6358-14FF-4ABD-B9D7-40C2B9CCCFAC")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("DataFeed.kwCalteTia.12")]
    public class TelveTo : ItsSupplier, ItsSupplierEx, ItsSymbolListSupplier, ItsSupplierDOM
    {
        /// <summary>
        /// Static and created once per AppDomain: it holds the transaction table keyed by id,
        /// symbol lookup, connection settings (Guide) and the Advise/Unadvise calls that the hooks
        /// below make.
        /// </summary>
        static internal DatafeedCenter center_ = new DatafeedCenter();
        /// <summary>
        /// Returned as ItsSupplier.Name and passed to every log-writer Initialize call as the feed
        /// name.
        /// </summary>
        public const string m_Name = "Sample Markets64";
        const string m_MC = "";
        /// <summary>
        /// Used as the log title prefix (extended with the process name in Advise) and returned as
        /// ShortName.
        /// </summary>
        const string m_ShortName = "PF";
        const string m_Vendor = "範例金融";
        /// <summary>
        /// Filled in the constructor with the assembly version; it stays empty only if the try
        /// block throws before the assignment.
        /// </summary>
        string m_Description = "";
        /// <summary>
        /// Field names looked up in the Fields array of a symbol-list request; the value for each
        /// sits at the same index in the FieldValues array.
        /// </summary>
        const string SL_SYMBOL = "SYMBOL_NAME";
        const string SL_EXCHANGE = "EXCHANGE";
        const string SL_CATEGORY = "SEC_TYPE";
        const string SL_EMPTYVALUE = "EMPTY_VALUE";
        /// <summary>
        /// Listener sinks are held here until released or replaced. m_sink, m_sink2 and
        /// m_status_sink are all cast from the single object the host passes to Advise.
        /// </summary>
        ItsSupplierListener m_sink;
        public ItsSupplierListener2 m_sink2;
        ItsStatusLineListener m_status_sink;
        ItsConnectionsListener m_conn_status_sink;
        ItsSymbolListSupplierListener m_sym_list_sink;

        /// <summary>
        /// Sets log defaults first so that logging during construction and before Advise has a
        /// valid configuration. The registry override is applied afterwards.
        /// </summary>
        public TelveTo()
        {
            // Log 用
            Log.Title = m_ShortName;
            // Defaults: public-work lines go to the host writer and nothing goes to debug output.
            // The writer stays null until Advise, Version or AdviseSymbolList supplies one.
            Log.MCFlag = LogFlag.PublicWork;
            Log.ODSFlag = LogFlag.NOTHING;
            Log.MC_writer = null;

            // get log-parameter
            try
            {
                // Path under HKEY_CURRENT_USER; only its "MC" value is read below.
                string rkey = @"Software\TS Support\President MultiCharts64\Datafeeds\KWAYV2";

                //Prepare Version Info.
                m_Description = string.Format("範例金融MultiCharts行情元件 x64 Ver{0}\r\n\r\n" +
                    "資料提供：台灣證券交易所、台灣期貨交易所、櫃買中心\r\n" +
                    "系統提供：範例科技有限公司\r\n\r\n" +
                    "所有資訊以台灣證券交易所、台灣期貨交易所、櫃買中心公告資料為準\r\n" +
                    "本系統內容僅供參考，恕不負責任何投資損益及法律責任",
                    GetVersion);



                // OpenSubKey returns null when the key does not exist; the using block disposes
                // the handle in either case.
                using (RegistryKey rkeyread = Registry.CurrentUser.OpenSubKey(rkey))
                {
                    if (rkeyread != null)
                    {
                        // Passing the current flag as the default keeps it unchanged when "MC" is
                        // absent. If the stored value is not an int, the cast throws, the empty
                        // catch swallows it, and the default stays in place.
                        Log.MCFlag = Log.Int2Flag((int)rkeyread.GetValue("MC", (int)Log.MCFlag));
                    }
                }
            }
            catch
            {
            }
        }

        // ===================== ItsSupplier =====================
        // !! Called by MultiCharts after initialization !!
        void ItsSupplier.Advise(object pSink)
        {
            // Each cast below throws InvalidCastException if pSink lacks that interface. The outer
            // catch then logs the error and skips every later step, including OnAdvise.
            try
            {
                // Releasing the previous COM reference before overwriting it keeps a repeated
                // Advise from holding the old sink alive.
                Utils.ReleaseComRef<ItsSupplierListener>(ref m_sink);
                m_sink = (ItsSupplierListener)pSink;
                Utils.ReleaseComRef<ItsSupplierListener2>(ref m_sink2);
                m_sink2 = (ItsSupplierListener2)pSink;
                m_status_sink = (ItsStatusLineListener)pSink;

                try
                {
                    // The same sink object also serves as the log writer. If that cast or
                    // Initialize fails, the error is logged, LogQueue is not created, and Advise
                    // carries on.
                    Log.MC_writer = (ILogWriter)pSink;
                    Log.MC_writer.Initialize("TSSupplier", m_Name);
                    // Ring buffer of 4096 entries used by the log subsystem once a writer is
                    // attached.
                    Log.LogQueue = new SvcGuide.CycleQueue(4096);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }

                //  log process information
                if (Log.IsLog(LogFlag.PublicWork))
                {
                    // Title becomes "PF <process name>" so lines from different host processes can
                    // be told apart.
                    Process currentProcess = Process.GetCurrentProcess();
                    Log.Title = string.Format("{0} {1}", m_ShortName, currentProcess.ProcessName);
                    Log.Write(LogFlag.PublicWork, string.Format("PID={0} Name={1} DataFeedName={2}", currentProcess.Id, currentProcess.ProcessName, m_Name));
                    Log.Write(LogFlag.PublicWork, string.Format("Version={0}", GetVersion));
                }

                // OnAdvise only clears the center's ReloadCommoditys_ flag.
                OnAdvise();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.Unadvise()
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, "ItsSupplier.Unadvise");
                }

                // OnUnadvise drops the log writer once the center's plug-in reference count
                // reaches zero. The sinks stored by Advise are not released here.
                OnUnadvise();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.ShowProperties(int Datafeed)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.ShowProperties Datafeed={0}", Datafeed));
                }

                // The datafeed is resolved by its id, but OnShowProperties opens the settings
                // dialog whatever it receives.
                Datafeed datafeed = center_.GetDatafeed(Datafeed);
                OnShowProperties(datafeed);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.AdviseConnectionsStatus(int Datafeed, object pSink)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.AdviseConnectionsStatus Datafeed={0}", Datafeed));
                }

                // Replaces any earlier connections sink, so only the latest one receives
                // ItsConnectionsListener_Status calls.
                Utils.ReleaseComRef<ItsConnectionsListener>(ref m_conn_status_sink);
                m_conn_status_sink = (ItsConnectionsListener)pSink;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.UnadviseConnectionsStatus(int Datafeed, object pSink)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.UnadviseConnectionsStatus Datafeed={0}", Datafeed));
                }

                // Releases the stored sink whatever pSink is passed.
                Utils.ReleaseComRef<ItsConnectionsListener>(ref m_conn_status_sink);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.IsProvide(int _Mode, int Symbol, int _Category, int ResolutionSize, int _Resolution, int _Field, out int pVal)
        {
            // Preset to eRR_NONE so that an exception anywhere below reports "not provided" to the
            // host.
            pVal = (int)RequestResult.eRR_NONE;

            try
            {
                RequestMode mode = (RequestMode)_Mode;
                SymbolCategory category = (SymbolCategory)_Category;
                Resolution resolution = (Resolution)_Resolution;
                Field field = (Field)_Field;
                // This overload takes only the id and may return null; the log line prints an
                // empty name in that case, and OnIsProvide reads symb only for day resolution.
                Symbol symb = center_.GetSymbol(Symbol);

                if (Log.IsLog(LogFlag.MCInterface))
                {
                    string msg = string.Format("ItsSupplier.IsProvide Mode={0} Symb={6}({1}) Cate={2} ReslSize={3} Resl={4} Field={5}",
                        Log.str_enum<RequestMode>(mode), Symbol, Log.str_enum<SymbolCategory>(category),
                        ResolutionSize, Log.str_enum<Resolution>(resolution), Log.str_enum<Field>(field),
                                        symb == null ? "" : symb.Name);
                    Log.Write(LogFlag.MCInterface, msg);
                }

                // Decision logic lives in OnIsProvide; this wrapper only converts arguments, logs
                // and catches.
                pVal = OnIsProvide(mode, category, ResolutionSize, resolution, field, symb);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

        }

        void ItsSupplier.AdviseTransaction(int Id, int Datafeed, int Symbol, string SymbolName, string _Description, int _Category,
            int ResolutionSize, int _Resolution, int _Field, int Exchange, string ExchangeName, int StartDate, int StartTime,
            int FinishDate, int FinishTime, string Sessions, string SessionsTimeZoneInformation, string ExchangeTimeZoneInformation)
        {
        }

        void ItsSupplier.UnadviseTransaction(int Id)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.UnadviseTransaction Id={0}", Id));
                }

                TransactionBase tran = center_.GetTransaction(Id);
                center_.TransactionRemove(Id);
                OnUnadviseTransaction(tran);
                if (tran != null)
                {
                    tran.WorkStop();
                }
                else
                {
                    if (Log.IsLog(LogFlag.PublicWork))
                    {
                        Log.Write(LogFlag.PublicWork, string.Format("ItsSupplier.UnadviseTransaction Id={0}, Not find the transaction", Id));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.GetResolutions(int _Mode, int Datafeed, int Symbol, string SymbolName, string _Description, int _Category,
            int Exchange, string ExchangeName, out object Answer)
        {
            // Stays null if anything below throws.
            Answer = null;

            try
            {
                RequestMode mode = (RequestMode)_Mode;
                SymbolCategory category = (SymbolCategory)_Category;
                // Finds or creates the symbol from id, category, name and description.
                // ImplExchange then records the exchange id on it, which OnGetResolutions uses to
                // choose the lookup key.
                Symbol symb = center_.GetSymbol((int)Symbol, category, SymbolName, _Description);
                symb.ImplExchange(Exchange);

                // The resolution list depends on the symbol's Guide entry and the after-hours key
                // check; see OnGetResolutions.
                Resolution[] resolutions = OnGetResolutions(symb, mode);

                // log
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    string msg = string.Format("ItsSupplier.GetResolutions Mode={0} Datafeed={1} Symb={2} SymbN={3} Desc={4} Cate={5} Exch={6} ExchN={7} Answer={8}",
                        Log.str_enum<RequestMode>(mode), Datafeed, Symbol, SymbolName, _Description,
                        Log.str_enum<SymbolCategory>(category), Exchange, ExchangeName, Log.str_enum_array<Resolution>(resolutions));
                    Log.Write(LogFlag.MCInterface, msg);
                }

                // Utils.Convert wraps the enum array in the object form returned through the out
                // parameter.
                Answer = Utils.Convert(resolutions);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.GetResolutionSizes(int Mode, int Datafeed, int Symbol, string SymbolName, string _Description, int Category,
            int Resolution, int Exchange, string ExchangeName, out object Answer)
        {
            // Stays null if anything below throws.
            Answer = null;

            try
            {
                RequestMode mode = (RequestMode)Mode;
                SymbolCategory category = (SymbolCategory)Category;
                Resolution resolution = (Resolution)Resolution;
                Symbol symb = center_.GetSymbol((int)Symbol, category, SymbolName, _Description);
                symb.ImplExchange(Exchange);

                // log
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    string msg = string.Format("ItsSupplier.GetResolutionSizes Mode={0} Datafeed={1} Symb={2} SymbN={3} Desc={4} Cate={5} Resl={6} Exch={7} ExchN={8} Answer={9}",
                        Log.str_enum<RequestMode>(mode), Datafeed, Symbol, SymbolName, _Description, Log.str_enum<SymbolCategory>(category),
                        Log.str_enum<Resolution>(resolution), Exchange, ExchangeName, Answer);
                    Log.Write(LogFlag.MCInterface, msg);
                }

                // The uint array from OnGetResolutionSizes is assigned directly, without the
                // Utils.Convert used for resolutions and fields.
                Answer = OnGetResolutionSizes(symb, mode, resolution);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.GetFields(int _Mode, int Datafeed, int Symbol, string SymbolName, string _Description, int _Category,
            int ResolutionSize, int _Resolution, int Exchange, string ExchangeName, out object Answer)
        {
            Answer = null;

            try
            {
                RequestMode mode = (RequestMode)_Mode;
                SymbolCategory category = (SymbolCategory)_Category;
                Resolution resolution = (Resolution)_Resolution;
                Symbol symb = center_.GetSymbol((int)Symbol, category, SymbolName, _Description);
                symb.ImplExchange(Exchange);

                // OnGetFields returns eF_TRADE for every input.
                Field[] fields = OnGetFields(symb, mode, ResolutionSize, resolution);

                // log
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    string msg = string.Format("ItsSupplier.GetFields Mode={0} Datafeed={1} Symb={2} SymbN={3} Desc={4} Cate={5} ReslSize={6} Resl={7} Exch={8} ExchN={9} Answer={10}",
                        Log.str_enum<RequestMode>(mode), Datafeed, Symbol, SymbolName, _Description,
                        Log.str_enum<SymbolCategory>(category), ResolutionSize, Log.str_enum<Resolution>(resolution),
                        Exchange, ExchangeName, Log.str_enum_array<Field>(fields));
                    Log.Write(LogFlag.MCInterface, msg);
                }

                Answer = Utils.Convert(fields);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Order matters: the symbol gets exchange and session data, the transaction is registered
        /// in center_ so it can be found by Id, the hook advises the center, and only then does
        /// WorkStart begin delivery.
        /// </summary>
        void ItsSupplier.AdviseStatusLine(int Id, int Datafeed, int Symbol, string SymbolName, string _Description, int _Category,
            int ResolutionSize, int _Resolution, int _Field, int Exchange, string ExchangeName, string _Sessions, string SessionsTimeZoneInformation)
        {
            try
            {
                SymbolCategory category = (SymbolCategory)_Category;
                Resolution resolution = (Resolution)_Resolution;
                Field field = (Field)_Field;
                Symbol symb = center_.GetSymbol((int)Symbol, category, SymbolName, _Description);


                if (Log.IsLog(LogFlag.MCInterface))
                {
                    string msg = string.Format("ItsSupplier.AdviseStatusLine Id={0} Datafeed={1} Symb={2} SymbN={3} Desc={4} Cate={5} ReslSize={6} Resl={7} Field={8} Exch={9} ExchN={10} STZI={11} Sess={12}",
                        Id, Datafeed, Symbol, SymbolName, _Description, Log.str_enum<SymbolCategory>(category), ResolutionSize, Log.str_enum<Resolution>(resolution), Log.str_enum<Field>(field),
                        Exchange, ExchangeName, SessionsTimeZoneInformation, _Sessions);
                    Log.Write(LogFlag.MCInterface, msg);
                }

                // This overload also passes exchange name, sessions and session time zone, unlike
                // the id-only call in the Get... methods.
                symb.ImplExchange(Exchange, ExchangeName, _Sessions, SessionsTimeZoneInformation);
                StatusLineParameter param = new StatusLineParameter(this, ResolutionSize, resolution, field);
                // The host's Id serves as both the transaction id and the request id.
                TransactionStatusLine tran = new TransactionStatusLine(center_, Id, Id, symb, param);
                center_.TransactionAdd(tran);
                OnAdviseStatusLine(tran);
                tran.WorkStart();

            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.UnadviseStatusLine(int Id)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.UnadviseStatusLine Id={0}", Id));
                }

                // Looked up before removal so the hook and WorkStop can still use it. An unknown
                // Id makes the cast yield null, WorkStop then throws, and the catch logs it.
                TransactionStatusLine tran = (TransactionStatusLine)center_.GetTransaction(Id);
                center_.TransactionRemove(Id);

                OnUnadviseStatusLine(tran);
                tran.WorkStop();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplier.IsProvideAddingSymbols(out int pVal)
        {
            // Always reports eRR_COMPLETE.
            pVal = (int)RequestResult.eRR_COMPLETE;

            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.IsProvideAddingSymbols pVal={0}", pVal));
            }
        }

        /// <summary>
        /// Only logs; the portfolio object is not read.
        /// </summary>
        void ItsSupplier.DoAddingSymbols(int Datafeed, object Portfolio)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.DoAddingSymbols Datafeed={0}", Datafeed));
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Storage save and read support are both reported as eRR_COMPLETE.
        /// </summary>
        int ItsSupplier.CanSaveToStorage()
        {
            int ret = (int)RequestResult.eRR_COMPLETE;

            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.CanSaveToStorage ret={0}", ret));
            }

            return ret;
        }

        int ItsSupplier.CanReadFromStorage()
        {
            int ret = (int)RequestResult.eRR_COMPLETE;

            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.CanReadFromStorage ret={0}", ret));
            }

            return ret;
        }

        string ItsSupplier.Name
        {
            get
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.Name ret={0}", m_Name));
                }
                return m_Name;
            }
        }

        string ItsSupplier.ShortName
        {
            get
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.ShortName ret={0}", m_ShortName));
                }
                return m_ShortName;
            }
        }

        string ItsSupplier.Description
        {
            get
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.Description ret={0}", m_Description));
                }
                return m_Description;
            }
        }

        private string GetVersion
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
            }
        }
        string ItsSupplier.Version
        {
            get
            {
                string ret = GetVersion;

                // The host may query Version before Advise, so a local LogWriter is created to let
                // logging work early. Advise later replaces it with the host's writer.
                if (null == Log.MC_writer)
                {
                    LogWriter writer = new LogWriter();
                    Log.MC_writer = writer;
                    Log.MC_writer.Initialize("", m_Name);
                }

                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.Version ret={0}", ret));
                }

                return ret;
            }
        }

        string ItsSupplier.Vendor
        {
            get
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.Vendor ret={0}", m_Vendor));
                }
                return m_Vendor;
            }
        }

        int ItsSupplier.ConnectionsNumber
        {
            get
            {
                // If OnConnectionsNumber throws, 0 connections are reported.
                int ret = 0;

                try
                {
                    ret = OnConnectionsNumber();

                    if (Log.IsLog(LogFlag.MCInterface))
                    {
                        Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.ConnectionsNumber ret={0}", ret));
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }

                return ret;
            }
        }

        int ItsSupplier.ProvideStatusLine
        {
            get
            {
                // Falls back to None (no status-line fields) if the hook throws.
                StatusLineFields ret = StatusLineFields.None;

                try
                {
                    ret = OnProvideStatusLine();

                    if (Log.IsLog(LogFlag.MCInterface))
                    {
                        Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.ProvideStatusLine ret={0}", Log.str_enum<StatusLineFields>(ret)));
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }

                return (int)ret;
            }
        }

        int ItsSupplier.IsAscDataFeed
        {
            get
            {
                // Always 0.
                int ret = 0;

                // Return "1" if the supplier handles tick data with identical timestamps in order of arrival
                //                     order of of arrival is ascending 

                // "0" if the supplier handles tick data with identical timestamps in arbitrary order
                // supplier handles tick data with identical timestamps in arbitrary order


                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.IsAscDataFeed ret={0}", ret));
                }

                return ret;
            }
        }

        // not document in Suplier.h
        string ItsSupplier.get_ConnectionName(int Index)
        {
            string ret = string.Empty;

            try
            {
                // For example, Index 0 yields "ArkConn0".
                ret = OnGetConnectionName(Index);

                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplier.get_ConnectionName Index={0} ret={1}", Index, ret));
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return ret;
        }


        // ===================== ItsSupplierEx =====================
        // not document in Suplier.h

        void ItsSupplierEx.AdviseHistory(int TransactionId, int Id, int Datafeed, int Symbol, string SymbolName, string Description, int Category,
            int ResolutionSize, int _Resolution, int _Field, int Exchange, string ExchangeName,
            int StartDate, int StartTime, int FinishDate, int FinishTime,
            string Sessions, string SessionsTimeZoneInformation, string ExchangeTimeZoneInformation)
        {
            try
            {
                Datafeed datafeed = center_.GetDatafeed(Datafeed);
                SymbolCategory category = (SymbolCategory)Category;
                Resolution resolution = (Resolution)_Resolution;
                Field field = (Field)_Field;
                Symbol symb = center_.GetSymbol((int)Symbol, category, SymbolName, Description);
                // Sessions are applied first, then the exchange with its own time zone. The two
                // ToLocal conversions below run on the symbol as these calls have just set it.
                symb.ImplSessions(Sessions, SessionsTimeZoneInformation);
                symb.ImplExchange(Exchange, ExchangeName, Sessions, ExchangeTimeZoneInformation);
                // The host sends date and time as separate integers; ToLocal combines them into
                // one DateTime.
                DateTime start = symb.ToLocal(StartDate, StartTime);
                DateTime finish = symb.ToLocal(FinishDate, FinishTime);

                // Mode is fixed to eRM_History here and to eRM_RealTime in AdviseRealtime.
                // OnUnadviseTransaction later reads it back to label the teardown.
                ChartsParameter param = new ChartsParameter(this, RequestMode.eRM_History, ResolutionSize, resolution, field, start, finish);
                TransactionCharts tran = new TransactionCharts(center_, TransactionId, Id, symb, param);
                // Registered before WorkStart so a later UnadviseTransaction with this
                // TransactionId can find it.
                center_.TransactionAdd(tran);

                OnAdviseHistory(tran);
                tran.WorkStart();

                if (Log.IsLog(LogFlag.MCInterface))
                {
                    string msg = string.Format("ItsSupplierEx.AdviseHistory TranId={0} Id={1} Datafeed={2} Symb={3} SymbN={4} Desc={5} Cate={6} ReslSize={7} Resl={8} Field={9} Exch={10} ExchN={11} StartDT={12} FinishDT={13} STZI={14} Sess={15} ETZI={16}",
                        TransactionId, Id, Datafeed, Symbol, SymbolName, Description, Log.str_enum<SymbolCategory>(category), ResolutionSize, Log.str_enum<Resolution>(resolution),
                        Log.str_enum<Field>(field), Exchange, ExchangeName, DateTimeKit.toYMDHmSs(start), DateTimeKit.toYMDHmSs(finish),
                        SessionsTimeZoneInformation, Sessions, ExchangeTimeZoneInformation);
                    Log.Write(LogFlag.MCInterface, msg);
                }

                // Reports the request as connected after it has started, stamped with the current
                // time converted to UTC for this symbol. The status goes out under Id, not
                // TransactionId.
                ItsSupplierListener_Status(Id, RequestMode.eRM_History, symb.ToUTC(DateTime.Now), (int)ConnectionStatus.eCS_CONNECTED);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplierEx.AdviseRealtime(int TransactionId, int Id, int Datafeed, int Symbol, string SymbolName, string Description, int Category,
            int ResolutionSize, int _Resolution, int _Field, int Exchange, string ExchangeName,
            int FinishDate, int FinishTime,
            string Sessions, string SessionsTimeZoneInformation, string ExchangeTimeZoneInformation)
        {
            try
            {
                Datafeed datafeed = center_.GetDatafeed(Datafeed);
                SymbolCategory category = (SymbolCategory)Category;
                Resolution resolution = (Resolution)_Resolution;
                Field field = (Field)_Field;
                Symbol symb = center_.GetSymbol((int)Symbol, category, SymbolName, Description);
                symb.ImplSessions(Sessions, SessionsTimeZoneInformation);
                symb.ImplExchange(Exchange, ExchangeName, Sessions, ExchangeTimeZoneInformation);
                // Stays MinValue for tick data and for any resolution the switch below does not
                // handle.
                DateTime start = DateTime.MinValue;
                DateTime finish = symb.ToLocal(FinishDate, FinishTime);

                // 必ず行う時間の算出(資料取得の開始時刻）
                switch (resolution)
                {
                    case Resolution.eR_TICK:
                        start = DateTime.MinValue;
                        break;
                    case Resolution.eR_MINUTE:
                        // Start is the next whole minute in UTC, converted to symbol-local time.
                        // For example, 01:23:45 UTC plus one minute is 01:24:45, which truncates
                        // to 01:24:00.
                        start = DateTime.UtcNow + new TimeSpan(0, 1, 0);
                        start = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, 0);
                        start = symb.ToLocal(start);
                        break;
                    case Resolution.eR_DAY:
                        // Start is today's UTC midnight converted to symbol-local time. For
                        // example, 02:00 UTC becomes 00:00 UTC of the same day before conversion.
                        start = DateTime.UtcNow;
                        start = start.Date;
                        start = symb.ToLocal(start);
                        break;
                }

                if (Log.IsLog(LogFlag.MCInterface))
                {
                    string msg = string.Format("ItsSupplierEx.AdviseRealtime TranId={0} Id={1} Datafeed={2} Symb={3} SymbN={4} Desc={5} Cate={6} ReslSize={7} Resl={8} Field={9} Exch={10} ExchN={11} Start={12} Finish={13} STZI={14} Sess={15} ETZI={16}",
                        TransactionId, Id, Datafeed, Symbol, SymbolName, Description, Log.str_enum<SymbolCategory>(category), ResolutionSize, Log.str_enum<Resolution>(resolution), Log.str_enum<Field>(field), Exchange, ExchangeName,
                        DateTimeKit.toYMDHmSs(start), DateTimeKit.toYMDHmSs(finish), SessionsTimeZoneInformation, Sessions, ExchangeTimeZoneInformation);
                    Log.Write(LogFlag.MCInterface, msg);
                }

                // 設定情報の作成
                ChartsParameter param = new ChartsParameter(this, RequestMode.eRM_RealTime, ResolutionSize, resolution, field, start, finish);
                TransactionCharts tran = new TransactionCharts(center_, TransactionId, Id, symb, param);
                center_.TransactionAdd(tran);

                OnAdviseRealtime(tran);
                tran.WorkStart();

                // Same connected notification as in AdviseHistory, but with real-time mode.
                ItsSupplierListener_Status(Id, RequestMode.eRM_RealTime, symb.ToUTC(DateTime.Now), (int)ConnectionStatus.eCS_CONNECTED);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplierEx.GetProperty(tagSupplierProperties Property, out object Value)
        {
            // Default answer if OnGetProperty throws. Otherwise it is true only for
            // spShowsAutoSymbolNameReplace.
            Value = false;

            try
            {
                Value = OnGetProperty(Property);

                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplierEx.GetProperty Property={0} Value={1}", Log.str_enum<tagSupplierProperties>(Property), Value));
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        // ===================== ItsSymbolListSupplier =====================
        // not document in Suplier.h

        void ItsSymbolListSupplier.AdviseSymbolList(object pSink)
        {
            try
            {
                // Symbol lookup may run in a process where Advise never ran, so a writer is
                // created here as in Version.
                if (null == Log.MC_writer)
                {
                    LogWriter writer = new LogWriter();
                    Log.MC_writer = writer;
                    Log.MC_writer.Initialize("", m_Name);
                }
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Process currentProcess = Process.GetCurrentProcess();
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSymbolListSupplier.AdviseSymbolList PID={0} Name={1}", currentProcess.Id, currentProcess.ProcessName));
                }

                // The previous sink is released before the new one is stored; DataChanged and
                // StatusChanged replies go to this sink.
                Utils.ReleaseComRef<ItsSymbolListSupplierListener>(ref m_sym_list_sink);
                m_sym_list_sink = (ItsSymbolListSupplierListener)pSink;

                // Asks the center to reload its symbol table before lookups arrive.
                OnAdviseSymbolList();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSymbolListSupplier.UnadviseSymbolList()
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, "ItsSymbolListSupplier.UnadviseSymbolList");
                }

                Utils.ReleaseComRef<ItsSymbolListSupplierListener>(ref m_sym_list_sink);

                OnUnadviseSymbolList();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSymbolListSupplier.AdviseSymbolListTransaction(int Id, object Fields, object FieldValues)
        {
            try
            {
                // Fields and FieldValues are parallel string arrays. The logging loop indexes the
                // values by the field index, so it needs at least as many values as fields.
                string[] sFields = (string[])Fields;
                string[] sFieldVals = (string[])FieldValues;

                if (Log.IsLog(LogFlag.MCInterface))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("ItsSymbolListSupplier.AdviseSymbolListTransaction Id={0} Count={1}", Id, sFields.Length);
                    for (int i = 0; i < sFields.Length; i++)
                    {
                        sb.AppendFormat(" {0}={1}", sFields[i], sFieldVals[i]);
                    }
                    Log.Write(LogFlag.MCInterface, sb.ToString());
                }

                if (Log.IsLog(LogFlag.DebugWork))
                {
                    Process currentProcess = Process.GetCurrentProcess();
                    Log.Write(LogFlag.DebugWork, string.Format("== ItsSymbolListSupplier.AdviseSymbolListTransaction  == "));
                }
                // Symbol search and reply happen in OnAdviseSymbolListTransaction.
                OnAdviseSymbolListTransaction(Id, sFields, sFieldVals);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSymbolListSupplier.UnadviseSymbolListTransaction(int Id)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSymbolListSupplier.UnadviseSymbolListTransaction Id={0}", Id));
                }
                if (Log.IsLog(LogFlag.DebugWork))
                {
                    Process currentProcess = Process.GetCurrentProcess();
                    Log.Write(LogFlag.DebugWork, string.Format("== ItsSymbolListSupplier.UnadviseSymbolListTransaction  == "));
                }
                // The hook has an empty body, so only logging happens on this path.
                OnUnadviseSymbolListTransaction(Id);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// This and the next five Is... methods return nothing and only log the query.
        /// </summary>
        void ItsSymbolListSupplier.IsAllSymbolsLookupSupported(string Category)
        {
            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSymbolListSupplier.IsAllSymbolsLookupSupported Cate={0}", Category));
            }
        }

        void ItsSymbolListSupplier.IsFilterFieldSupported(string Category, string Field)
        {
            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSymbolListSupplier.IsFilterFieldSupported Cate={0} Field={1}", Category, Field));
            }
        }

        void ItsSymbolListSupplier.IsFilterSupported(string Category, object Fields)
        {
            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSymbolListSupplier.IsFilterSupported Cate={0}", Category));
            }
        }

        void ItsSymbolListSupplier.IsMaskLookupSupported(string Category)
        {
            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSymbolListSupplier.IsMaskLookupSupported Cate={0}", Category));
            }
        }

        void ItsSymbolListSupplier.IsShortSymbolNames(string Category)
        {
            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSymbolListSupplier.IsShortSymbolNames Cate={0}", Category));
            }
        }

        void ItsSymbolListSupplier.IsSymbolCategorySupported(string Category)
        {
            if (Log.IsLog(LogFlag.MCInterface))
            {
                Log.Write(LogFlag.MCInterface, string.Format("ItsSymbolListSupplier.IsSymbolCategorySupported Cate={0}", Category));
            }
        }

        // ===================== ItsSupplierDOM =====================
        // not document in Suplier.h

        void ItsSupplierDOM.SubscribeDOM(object pSink, SDOMRequest DOMRequest)
        {
            try
            {
                // DOM requests carry no symbol id, so the symbol is found by category, name and
                // description.
                SymbolCategory category = (SymbolCategory)DOMRequest.Category;
                Symbol symb = center_.GetSymbol(category, DOMRequest.SymbolName, DOMRequest.Description);
                // DOM uses a round-the-clock session set and exchange id 0 instead of
                // host-supplied sessions.
                symb.ImplSessions(Sessions.Week24h7d, DOMRequest.ExchangeTimeZoneInformation);
                symb.ImplExchange(0, DOMRequest.ExchangeName, Sessions.Week24h7d, DOMRequest.ExchangeTimeZoneInformation);
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    string msg = string.Format("ItsSupplierDOM.SubscribeDOM Cate={0} Desc={1} ExchN={2} ETZI={3} NumRows={4} SymbN={5} TranId={6}",
                        Log.str_enum<SymbolCategory>((SymbolCategory)DOMRequest.Category),
                        DOMRequest.Description, DOMRequest.ExchangeName, DOMRequest.ExchangeTimeZoneInformation,
                        DOMRequest.NumRows, DOMRequest.SymbolName, DOMRequest.TransactionId);
                    Log.Write(LogFlag.MCInterface, msg);
                }

                // DOMParameter holds the per-request sink, so depth updates do not go through the
                // sinks stored in this class.
                DOMParameter param = new DOMParameter(pSink, DOMRequest);
                // The request's TransactionId serves as both ids, as the status line does with its
                // Id.
                TransactionDOM tran = new TransactionDOM(center_, DOMRequest.TransactionId, DOMRequest.TransactionId, symb, param);
                center_.TransactionAdd(tran);

                OnSubscribeDOM(tran);
                tran.WorkStart();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        void ItsSupplierDOM.UnsubscribeDOM(int TransactionId)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCInterface))
                {
                    Log.Write(LogFlag.MCInterface, string.Format("ItsSupplierDOM.UnsubscribeDOM TranId={0}", TransactionId));
                }

                // Looked up before removal, as in UnadviseStatusLine; an unknown id leads to a
                // null cast whose WorkStop failure is logged by the catch.
                TransactionDOM tran = (TransactionDOM)center_.GetTransaction(TransactionId);
                center_.TransactionRemove(TransactionId);

                OnUnsubscribeDOM(tran);
                tran.WorkStop();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        // ===================== ItsSupplierListener =====================

        internal void ItsSupplierListener_Status(int Id, RequestMode Mode, DateTime Date, int Status)
        {
            try
            {
                int date_val, time_val;

                if (Log.IsLog(LogFlag.MCListener))
                {
                    string msg = string.Format("ItsSupplierListener.Status Id={0} Mode={1} Date={2} Status={3}",
                        Id, Log.str_enum<RequestMode>(Mode), DateTimeKit.toYMDHmSs(Date), Log.str_enum<ConnectionStatus>((ConnectionStatus)Status));
                    Log.Write(LogFlag.MCListener, msg);
                }

                // DT2JD splits the DateTime into the integer date and time pair that the
                // listener's Status takes.
                DateTimeKit.DT2JD(Date, out date_val, out time_val);

                if (Log.IsLog(LogFlag.DebugWork))
                {
                    string debug = string.Format("ItsSupplierListener.Status date={0} time={1} Status={2} mode={3}", date_val, time_val, Status, Mode);
                    Log.Write(LogFlag.DebugWork, debug);
                }

                // Sends the status through the sink stored by Advise; if Advise never ran, the
                // call fails and the catch logs it.
                m_sink.Status(Id, (int)Mode, date_val, time_val, Status);

            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        internal void ItsSupplierListener2_OnEvent(int Id, tagSupplierEvent _Event, object Data)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCListener))
                {
                    Log.Write(LogFlag.MCListener, string.Format("ItsSupplierListener2.OnEvent Id={0} Event={1}", Id, Log.str_enum<tagSupplierEvent>(_Event)));
                }

                // Forwards the event to the ItsSupplierListener2 view of the Advise sink.
                m_sink2.OnEvent(Id, _Event, Data);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        // ===================== ItsStatusLineListener =====================

        internal void ItsStatusLineListener_StatusLine(int Id, object Data)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCListener))
                {
                    Log.Write(LogFlag.MCListener, string.Format("ItsStatusLineListener.StatusLine Id={0}", Id));
                }

                // ItsStatusLineListener は別スレッドから呼ぶ
                Thread thread = new Thread(delegate()
                {
                    try
                    {
                        m_status_sink.StatusLine(Id, Data);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                });
                thread.Start();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        // ===================== ItsConnectionsListener =====================
        internal void ItsConnectionsListener_Status(int Date, int Time, int Index, int Status)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCListener))
                {
                    Log.Write(LogFlag.MCListener, string.Format("ItsConnectionsListener.Status Date={0} Time={1} Index={2} Status={3}", Date, Time, Index, Status));
                }

                // Forwards to the sink from AdviseConnectionsStatus; after
                // UnadviseConnectionsStatus has released it, the call fails and is logged.
                m_conn_status_sink.Status(Date, Time, Index, Status);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        // ===================== ItsSymbolListSupplierListener =====================

        internal void ItsSymbolListSupplierListener_DataChanged(int Id, object Data)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCListener))
                {
                    Log.Write(LogFlag.MCListener, string.Format("ItsSymbolListSupplierListener.DataChanged Id={0}", Id));
                }
                if (Log.IsLog(LogFlag.DebugWork))
                {
                    Log.Write(LogFlag.DebugWork, string.Format("ItsSymbolListSupplierListener.DataChanged Id={0}", Id));
                }
                // Receives the packed symbol bytes built in OnAdviseSymbolListTransaction.
                m_sym_list_sink.DataChanged(Id, Data);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        internal void ItsSymbolListSupplierListener_StatusChanged(int Id, int Code, object Data)
        {
            try
            {
                if (Log.IsLog(LogFlag.MCListener))
                {
                    Log.Write(LogFlag.MCListener, string.Format("ItsSymbolListSupplierListener.StatusChanged Id={0} Code={1}", Id, Code));
                }
                if (Log.IsLog(LogFlag.DebugWork))
                {
                    Log.Write(LogFlag.MCListener, string.Format("ItsSymbolListSupplierListener.StatusChanged Id={0} Code={1}", Id, Code));
                }

                // Receives the -1 "No Symbols" status when a lookup finds nothing.
                m_sym_list_sink.StatusChanged(Id, Code, Data);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        // ======================= Support Routine =================

        private void OnAdvise()
        {
            // Runs at the end of every successful Advise.
            center_.Guide.ReloadCommoditys_ = false;
        }

        private void OnUnadvise()
        {
            // At zero the writer is dropped, so log output has no host writer until Version,
            // AdviseSymbolList or Advise supplies one again.
            int refcount = center_.PlugInRefCount;
            if (0 == refcount)
            {
                Log.MC_writer = null;
            }
        }

        private void OnShowProperties(Datafeed datafeed)
        {
            // Edits the center's current connection settings. On OK, the new values are saved with
            // the kwAddin kind and replace center_.Guide.Params; on cancel nothing changes.
            using (Settings dlg = new Settings(center_.Guide.Params, SvcGuide.EnBrokerage.kwBrokerage))
            {
                if (DialogResult.OK == dlg.ShowDialog())
                {
                    SvcGuide.ConnectionParams.SaveToStorage(dlg.Params, SvcGuide.EnBrokerage.kwAddin);
                    center_.Guide.Params = dlg.Params;
                }
            }
        }

        /// <summary>
        /// Returns eRR_COMPLETE or eRR_NONE. For example, tick or minute with size 1 gives
        /// COMPLETE; minute with size 5 gives NONE; day with size 1 gives COMPLETE only when
        /// IsAfter finds the symbol name; any other resolution gives NONE.
        /// </summary>
        private int OnIsProvide(RequestMode mode, SymbolCategory cate, int resolutionSize, Resolution resolution, Field field, Symbol symb)
        {
            const int RR_YES = (int)RequestResult.eRR_COMPLETE;
            const int RR_NO = (int)RequestResult.eRR_NONE;

            // Resolution:R_TICK, R_MINUTE  ResolutionSize 1 のみ対応
            // Resolution:R_DAY     盤後のみ対応

            switch (resolution)
            {
                case Resolution.eR_TICK:
                case Resolution.eR_MINUTE:
                    { if (1 != resolutionSize)
                        { return RR_NO; }

                      return RR_YES; }
                case Resolution.eR_DAY:
                    { if (1 != resolutionSize || !IsAfter(symb.Name))
                        { return RR_NO; }
                      return RR_YES; }
                default:
                    return RR_NO;
            }
        }

        private void OnUnadviseTransaction(TransactionBase tran)
        {
            // The disconnected status and the center Unadvise call run whatever the log flags;
            // Log.Write itself drops the lines when PublicWork logging is off.
            TransactionCharts historyTran = tran as TransactionCharts;

            // Status-line and DOM transactions fail the as-cast and get no status or center call
            // here; their own unadvise paths call center_.Unadvise instead.
            if (historyTran != null)
            {
                // Reports disconnected before the center is unadvised, reusing the mode stored in
                // the request's ChartsParameter.
                ItsSupplierListener_Status(tran.Id, historyTran.Parameter.Mode, historyTran.Symbol.ToUTC(DateTime.Now), (int)ConnectionStatus.eCS_DISCONNECTED);

                switch (historyTran.Parameter.Mode)
                {
                    case RequestMode.eRM_History:
                        Log.Write(LogFlag.PublicWork, string.Format("[History] Unadvise Id={0}", tran.ToStringId()));
                        center_.Unadvise();
                        break;
                    case RequestMode.eRM_RealTime:
                        Log.Write(LogFlag.PublicWork, string.Format("[Realtime] Unadvise Id={0} Symbol=[{1}]", tran.ToStringId(), tran.Symbol));
                        center_.Unadvise();
                        break;
                }
            }
        }

        /// <summary>
        /// Starts with an empty array, which is also the result for modes other than history or
        /// real time when no Guide entry matches.
        /// </summary>
        private Resolution[] OnGetResolutions(Symbol symb, RequestMode mode)
        {
            Resolution[] resolutions = new Resolution[] { };

            SvcGuide.MiddSymbol mdcsymb = null;
            // With an exchange the Guide lookup uses exchange name plus symbol name, otherwise the
            // symbol name alone.
            if (symb.Exchange != null)
            {
                mdcsymb = center_.Guide.GetSymbolItem(symb.Exchange.Name, symb.Name);
            }
            else
            {
                mdcsymb = center_.Guide.GetSymbolItem(symb.Name);
            }

            // A Guide entry with any MdcField other than None limits the symbol to tick data,
            // whatever the mode.
            if (null != mdcsymb && SvcGuide.DataField.None != mdcsymb.MdcField)
            {
                resolutions = new Resolution[] { Resolution.eR_TICK };
            }
            else
            {
                switch (mode)
                {
                    case RequestMode.eRM_History:
                    case RequestMode.eRM_RealTime:
                        // Symbols that IsAfter finds also offer day bars; this matches the day
                        // rule in OnIsProvide.
                        if (IsAfter(symb.Name))
                        {   // 盤後
                            resolutions = new Resolution[] { Resolution.eR_TICK, Resolution.eR_MINUTE, Resolution.eR_DAY };
                        }
                        else
                        {
                            resolutions = new Resolution[] { Resolution.eR_TICK, Resolution.eR_MINUTE };
                        }
                        break;
                }
            }

            return resolutions;
        }

        private bool IsAfter(string symbName)
        {
            // Delegates to the center's after-hours key lookup by symbol name.
            return center_.FindAfterSymbKey(symbName);
        }

        private uint[] OnGetResolutionSizes(Symbol symb, RequestMode mode, Resolution resolution)
        {
            uint[] resolutionSizes;

            // Every resolution, day or not, gets the single size 1, matching OnIsProvide, which
            // accepts only size 1.
            switch (resolution)
            {
                case Resolution.eR_DAY:
                default:
                    { resolutionSizes = new uint[] { 1 }; }
                    break;
            }
            return resolutionSizes;
        }

        private Field[] OnGetFields(Symbol symb, RequestMode mode, int resolutionSize, Resolution resolution)
        {
            // Only trade data is offered, for every symbol and resolution.
            return new Field[] { Field.eF_TRADE };
        }

        private void OnAdviseStatusLine(TransactionStatusLine tran)
        {
            if (Log.IsLog(LogFlag.PublicWork))
            {
                Log.Write(LogFlag.PublicWork, string.Format("[StatusLine] Advise {0}", tran.ToString()));
            }
            // Status-line, history and real-time advises pass true; DOM passes false.
            center_.Advise(true);
        }

        private void OnUnadviseStatusLine(TransactionStatusLine tran)
        {
            if (Log.IsLog(LogFlag.PublicWork))
            {
                Log.Write(LogFlag.PublicWork, string.Format("[StatusLine] Unadvise Id={0} Symbol=[{1}]", tran.ToStringId(), tran.Symbol));
            }
            // Each status-line teardown makes one center_.Unadvise call.
            center_.Unadvise();
        }

        private int OnConnectionsNumber()
        {
            // One connection, named by OnGetConnectionName.
            return 1;
        }

        private StatusLineFields OnProvideStatusLine()
        {
            // The status-line field set is defined by TransactionStatusLine, not here.
            return TransactionStatusLine.ProvideStatusLine;
        }

        private string OnGetConnectionName(int Index)
        {
            // For example, Index 2 yields "ArkConn2".
            return "ArkConn" + Index.ToString();
        }

        private void OnAdviseHistory(TransactionCharts tran)
        {
            if (Log.IsLog(LogFlag.PublicWork))
            {
                Log.Write(LogFlag.PublicWork, string.Format("[History] Advise {0}", tran.ToString()));
            }
            // Same center call as the real-time advise below.
            center_.Advise(true);
        }

        private void OnAdviseRealtime(TransactionCharts tran)
        {
            if (Log.IsLog(LogFlag.PublicWork))
            {
                Log.Write(LogFlag.PublicWork, string.Format("[Realtime] Advise {0}", tran.ToString()));
            }
            center_.Advise(true);
        }

        private bool OnGetProperty(tagSupplierProperties Property)
        {
            // Only spShowsAutoSymbolNameReplace is answered true; every other property is false.
            if (tagSupplierProperties.spShowsAutoSymbolNameReplace == Property)
            {
                return true;
            }

            return false;
        }

        private void OnAdviseSymbolList()
        {
            // Runs on each AdviseSymbolList.
            center_.ReloadSymbols();
        }

        private void OnUnadviseSymbolList()
        {
            // Symbol-list teardown also unadvises the center, although AdviseSymbolList only
            // reloads symbols.
            center_.Unadvise();
        }

        private void OnAdviseSymbolListTransaction(int Id, string[] sFields, string[] sFieldVals)
        {
            // Array.IndexOf returns -1 when a key is absent; GetValue(-1) then throws, and the
            // exception is logged by AdviseSymbolListTransaction.
            string symbolName = (string)sFieldVals.GetValue(Array.IndexOf(sFields, SL_SYMBOL));
            string symbolExch = (string)sFieldVals.GetValue(Array.IndexOf(sFields, SL_EXCHANGE));
            // The category arrives as text and is mapped back to the enum by
            // SymbolCategory2String.FromString.
            SymbolCategory category = (SymbolCategory)SymbolCategory2String.FromString((string)sFieldVals.GetValue(Array.IndexOf(sFields, SL_CATEGORY)));

            SymbolInfo[] symbsInfo;
            // The result limit passed to Find is 999 when FindLimit is set and -1 otherwise.
            if (center_.Guide.Params.FindLimit)
            {
                symbsInfo = center_.Find(symbolName, symbolExch, category, 999);
            }
            else
            {
                symbsInfo = center_.Find(symbolName, symbolExch, category, -1);
            }
            // Found symbols go back as a byte pack through DataChanged; an empty result instead
            // sends StatusChanged with code -1 and the text "No Symbols".
            if (0 != symbsInfo.Length)
            {
                ItsSymbolListSupplierListener_DataChanged(Id, SymbolInfoPack.SymbolInfo2Bytes(symbsInfo));
            }
            else
            {
                ItsSymbolListSupplierListener_StatusChanged(Id, -1, "No Symbols");
            }
            // デバッグ用
            if (Log.IsLog(LogFlag.DebugWork))
            {
                Log.Write(LogFlag.DebugWork, string.Format("== FenviviaV2.OnAdviseSymbolListTransaction  == "));
                Log.Write(LogFlag.DebugWork, string.Format("Id ={0}  Symbol ={1} Exchange ={2}",
                               Id, symbolName, symbolExch));
                Log.Write(LogFlag.DebugWork, string.Format("SymbolInfos.len={0} ", symbsInfo.Length));
            }
        }

        /// <summary>
        /// Empty, so symbol-list transactions keep no per-id state to clean up.
        /// </summary>
        private void OnUnadviseSymbolListTransaction(int Id)
        {
        }

        private void OnSubscribeDOM(TransactionDOM tran)
        {
            if (Log.IsLog(LogFlag.PublicWork))
            {
                Log.Write(LogFlag.PublicWork, string.Format("[DOM] Advise {0}", tran.ToString()));
            }
            // DOM advises the center with false, unlike the chart and status-line paths.
            center_.Advise(false);
        }

        private void OnUnsubscribeDOM(TransactionDOM tran)
        {
            if (Log.IsLog(LogFlag.PublicWork))
            {
                Log.Write(LogFlag.PublicWork, string.Format("[DOM] Unadvise Id={0}", tran.ToStringId()));
            }
            // Each DOM teardown makes one center_.Unadvise call, mirroring OnSubscribeDOM.
            center_.Unadvise();
        }

    }
}
