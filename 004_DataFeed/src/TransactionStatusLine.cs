/*
 * Subscribes to real-time quotations for one symbol, turns each one into a StatusLineData snapshot
 * and delivers it to the datafeed's status-line listener as a two-row object array. doStart
 * subscribes through DatafeedCenter.Guide with a quotation type derived from the symbol's
 * MdcField, and arms a 60-second retry on request timeout. Each change callback rebuilds the
 * snapshot into sl_data_ under lock(this) and calls pleaseDoOne; doOne takes and clears it under
 * the same lock and formats it. The reference price and the last cumulative tick volume carry over
 * between quotations.
 */
using System;
using System.Linq;
using System.Threading;
using SvcGuide;
using MdcCSApi;
using kwPresident64ProxyInterop;

namespace DataFeed
{
    /// <summary>
    /// Adds nothing to ParameterBase; doOne reaches the listener through its Datafeed.
    /// </summary>
    public class StatusLineParameter : ParameterBase
    {
        public StatusLineParameter(TelveTo datafeed, int resolutionSize, TSSupport.DataFeeds.Resolution resolution, TSSupport.DataFeeds.Field field)
            : base(datafeed, resolutionSize, resolution, field)
        {
        }
    }

    public class TransactionStatusLine : TransactionBase
    {
        /// <summary>
        /// Fields this status line supplies; the value order in doOne follows the order listed
        /// here. It is a public static field, so a change affects every instance.
        /// </summary>
        public static TSSupport.DataFeeds.StatusLineFields ProvideStatusLine =
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_DATE |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_TIME |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_OPEN |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_HIGH |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_LOW |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_CLOSE |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_TOTAL_VOLUME |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_ASK |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_BID |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_PREV |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_OPEN_INTEREST |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_LAST |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_ASK_SIZE |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_BID_SIZE |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_CHANGE |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_PERCENT_CHANGE |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_LAST_SIZE |
                   TSSupport.DataFeeds.StatusLineFields.TS_STATUS_LINE_TIMESTAMP;

        /// <summary>
        /// Last trade session state seen; it starts as UNNORMAL, so a first NORMAL quotation with
        /// an updated state column counts as a change.
        /// </summary>
        MdcCSApi.TradeSessionState tsState = MdcCSApi.TradeSessionState.TRADE_SESSION_UNNORMAL;

        private SubscribeProxy sub_proxy_ = null;
        /// <summary>
        /// Latest snapshot not yet delivered; MakeStatusLineData sets it and doOne takes and clears
        /// it, both under lock(this).
        /// </summary>
        private StatusLineData sl_data_ = null;

        /// <summary>
        /// Reference price from the last quotation that carried any Basic column; 0 means none is
        /// known yet, and then the open price serves as the previous price.
        /// </summary>
        private double m_RefPrice = 0;
        /// <summary>
        /// Cumulative volume of the previous tick quotation, kept only for the tick-feed branch of
        /// _MakeStatusLineData.
        /// </summary>
        private uint uRefVol = 0;

        public TransactionStatusLine(DatafeedCenter dfc, int viewId, int id, Symbol symb, StatusLineParameter parameter)
            :
                base(dfc, viewId, id, symb, TransactionMode.StatusLine, parameter)
        {

        }

        public StatusLineParameter Parameter
        {
            get
            {
                return (StatusLineParameter)m_Parameter;
            }
        }

        /// <summary>
        /// Marks NotWork unless a symbol exists and its exchange session is ready; an existing
        /// proxy just resumes Working.
        /// </summary>
        protected override void doStart()
        {
            if ((Symbol != null) && (DatafeedCenter.Guide.SessionReady(Symbol.Exchange.Name)))
            {
                if (sub_proxy_ != null)
                {
                    State = WorkState.Working;
                    return;
                }

                if (Symbol == null || Symbol.Exchange == null || !DatafeedCenter.Guide.SessionReady(Symbol.Exchange.Name))
                {
                    State = WorkState.NotWork;
                    return;
                }

                try
                {

                    DoSubcribe();
                }
                catch (System.IO.InvalidDataException err)
                {
                    // A timeout message arms a timer that retries after 60 s and then every 60 s;
                    // other failures cancel without retry.
                    State = WorkState.CancelWork;
                    Log.Write(LogFlag.PublicWork, string.Format("CANCEL!!!! Realtime ERR={0} {1}", err.Message, ToString()));

                    if (err.Message == "Request wait timeout")
                    {
                        TimerCallback Callback = new TimerCallback(TryDoSubcribe);
                        ReSubcribeTimer = new System.Threading.Timer(Callback, null, 60000, 60000);
                    }
                }
                catch (System.Exception err)
                {
                    State = WorkState.CancelWork;
                    Log.Write(LogFlag.PublicWork, string.Format("CANCEL!!!! StatusLine ERR={0} {1}", err.Message, ToString()));
                }
            }
            else
            {
                State = WorkState.NotWork;
                return;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; failures are logged, and the timer keeps firing until a
        /// proxy exists, then it is disposed.
        /// </summary>
        void TryDoSubcribe(object state)
        {
            try
            {
                DoSubcribe();
                if (sub_proxy_ != null)
                    ReSubcribeTimer?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write(LogFlag.PublicWork, string.Format("TranStatusLine TryDoSubcribe Error {0} {1}", ex.ToString(), ToString()));
            }
        }

        private void DoSubcribe()
        {
            MiddSymbol msymb = TryGetMdcInfo(true, true, TSSupport.DataFeeds.RequestMode.eRM_RealTime);

            // Working is set only when a proxy was obtained.
            if (doSubscribe_(msymb))
                State = WorkState.Working;
        }

        protected override void doStop()
        {
            // Done is set only when a live proxy was released.
            if ((Symbol != null) && (sub_proxy_ != null))
                if (doUnsubscribe_())
                    State = WorkState.Done;
        }


        /// <summary>
        /// Taking and clearing sl_data_ under the lock means each snapshot is sent once, and the
        /// formatting below runs outside the lock; exceptions are logged.
        /// </summary>
        protected override void doOne()
        {
            try
            {
                if (State == WorkState.Working)
                {
                    StatusLineData sl_data = null;

                    lock (this)
                    {
                        sl_data = sl_data_;
                        sl_data_ = null;
                    }

                    if (sl_data != null)
                    {
                        // The snapshot time is converted with Symbol.ToUTC before being split into
                        // date and time.
                        DateTime dt = Symbol.ToUTC(sl_data.DateTime);

                        // Row 0 holds a bit value per column and row 1 holds the matching value,
                        // in the order of ProvideStatusLine. Column 0 is the whole-day part of the
                        // OLE Automation date: noon on a day gives x.5, truncated to x.
                        object[,] response = new object[,]{
                            {		1			,    2	,		   4	   ,      8	     ,     16     ,    32     ,     64	    ,   128	    ,    256    ,   512     ,   1024    ,     2048  ,    4096    ,    8192    ,  65536   , 131072   , 262144   , 524288 },
                            {(int)dt.ToOADate() , null  ,   null   ,   null    ,    null    ,    null   ,     null   ,    null   ,    null    ,   null    ,   null    ,     null  ,    null    ,    null    ,   null   ,   null   ,   null   ,   null },
						};
                        // Seconds since midnight, for example 09:30:15 gives 34215.
                        response[1, 1] = (int)dt.TimeOfDay.TotalSeconds;
                        response[1, 2] = (double)(sl_data.Open);
                        response[1, 3] = (double)(sl_data.High);
                        response[1, 4] = (double)(sl_data.Low);
                        response[1, 5] = (double)(sl_data.Close);
                        response[1, 6] = (double)(sl_data.TotalVolume);
                        response[1, 7] = (double)(sl_data.Ask);
                        response[1, 8] = (double)(sl_data.Bid);
                        response[1, 9] = (double)(sl_data.Prev);
                        response[1, 10] = (double)(sl_data.OpenInterest);
                        response[1, 11] = (double)(sl_data.Last);
                        // Sizes go out as int, while prices and volumes go out as double.
                        response[1, 12] = (int)(sl_data.AskSize);
                        response[1, 13] = (int)(sl_data.BidSize);
                        response[1, 14] = (double)(sl_data.Change);
                        response[1, 15] = (double)(sl_data.PercentChange);
                        response[1, 16] = (int)(sl_data.LastSize);
                        // The final column carries the full UTC DateTime.
                        response[1, 17] = dt;

                        Parameter.Datafeed.ItsStatusLineListener_StatusLine(Id, response);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Returns true at once when already subscribed. The quotation type follows the symbol's
        /// MdcField through MdcField2Type, and a quotation the guide already holds becomes a
        /// snapshot immediately, marked not real-time.
        /// </summary>
        private bool doSubscribe_(MiddSymbol msymb)
        {
            if (sub_proxy_ != null)
                return true;

            sub_proxy_ = DatafeedCenter.Guide.Subscribe(msymb,
                TransactionBase.MdcField2Type(msymb.MdcField),
                new SubscribeProxy.ChangeEvent(sub_proxy_Change));

            if (sub_proxy_ != null)
            {
                if (sub_proxy_.CommodityItem.ExistLast)
                    MakeStatusLineData(sub_proxy_.CommodityItem.LastQuotation, false);

                return true;
            }

            return false;
        }

        private bool doUnsubscribe_()
        {
            try
            {
                if (sub_proxy_ != null)
                {
                    // The handler is detached before disposal so no further callbacks arrive; an
                    // exception is logged and returns false, leaving sub_proxy_ set.
                    sub_proxy_.Change -= new SubscribeProxy.ChangeEvent(sub_proxy_Change);
                    sub_proxy_.Dispose();
                    sub_proxy_ = null;
                    return true;
                }
            }
            catch (System.Exception err)
            {
                Log.Write(err);
            }

            return false;
        }

        /// <summary>
        /// Every callback rebuilds the snapshot, marked real-time, whatever columns changed. Then
        /// the session check runs: a move to NORMAL or UNNORMAL with an updated state column
        /// rechecks the symbol mapping, and the new state is stored in every case.
        /// </summary>
        private void sub_proxy_Change(object sender, Mdcs_Quotation Quotation, QuotationState State)
        {
            MakeStatusLineData(Quotation, true);

            if (Quotation.Basic.TsState != tsState)
            {
                if ((Quotation.Basic.TsState == MdcCSApi.TradeSessionState.TRADE_SESSION_NORMAL) ||
                    (Quotation.Basic.TsState == MdcCSApi.TradeSessionState.TRADE_SESSION_UNNORMAL))
                {
                    if (Quotation.Basic._flag.IsUpdateSome(QuotColumnBasic.STATE_COLUMN))
                    {
                        Log.Write(LogFlag.PublicWork, string.Format("TranStatusLine Do ClearBefore Commodity={0}", Quotation.Commodity));
                        OnClearBefore();
                    }
                }
                tsState = Quotation.Basic.TsState;
            }
        }

        /// <summary>
        /// Swaps the subscription only for UseVirtual symbols whose resolved MdcName differs from
        /// the subscribed one; the debug line logs both names, and the proxy name renders empty
        /// when no proxy exists.
        /// </summary>
        private void OnClearBefore()
        {
            MiddSymbol msymb = TryGetMdcInfo(true, true, TSSupport.DataFeeds.RequestMode.eRM_RealTime);

            Log.Write(LogFlag.DebugWork, string.Format("TranStatusLine sub_proxy_.Symbol.MdcName={0} Symb.MdcName={1}", sub_proxy_?.Symbol.MdcName, msymb.MdcName));
            if (Condition.UseVirtual == msymb.MdcCondition)
            {
                if (sub_proxy_ != null && sub_proxy_.Symbol.MdcName != msymb.MdcName)
                {
                    if (sub_proxy_ != null)
                    {
                        Log.Write(LogFlag.PublicWork, string.Format("TranStatusLine Unsubscribe Id = {0:X}, Symbol = {1}({2})", Id, Symbol.Name, sub_proxy_.Symbol.MdcName));
                        DatafeedCenter.Guide.UnSubscribe(sub_proxy_);
                        // If the Subscribe below throws, sub_proxy_ stays null and
                        // _MakeStatusLineData returns null until a new proxy exists.
                        sub_proxy_ = null;
                    }
                    try
                    {
                        sub_proxy_ = DatafeedCenter.Guide.Subscribe(msymb,
                            TransactionBase.MdcField2Type(msymb.MdcField),
                            new SubscribeProxy.ChangeEvent(sub_proxy_Change));
                        Log.Write(LogFlag.PublicWork, string.Format("TranStatusLine Subscribe Id = {0:X}, Symbol = {1}({2})", Id, Symbol.Name, sub_proxy_.Symbol.MdcName));
                    }
                    catch (System.Exception err)
                    {
                        Log.Write(LogFlag.PublicWork, string.Format("TranStatusLine Subscribe Fail Id = {0:X}, Symbol = {1}({2}), msg = {3}", Id, msymb.McName, msymb.MdcName, err.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Sets Working, stores the new snapshot under lock(this) and schedules doOne through
        /// pleaseDoOne; a newer snapshot replaces one not yet delivered.
        /// </summary>
        private void MakeStatusLineData(Mdcs_Quotation Quotation, bool isRealtime)
        {
            try
            {
                State = WorkState.Working;
                lock (this)
                {
                    sl_data_ = _MakeStatusLineData(Quotation, isRealtime);
                }
                pleaseDoOne();
            }
            catch (System.Exception err)
            {
                Log.Write(err);
            }
        }

        /// <summary>
        /// Returns null without a proxy, when GetDatetimePriceVolume fails, or when the time is
        /// DateTime's default date 0001-01-01. Otherwise it builds one of two shapes depending on
        /// the subscription type.
        /// </summary>
        private StatusLineData _MakeStatusLineData(Mdcs_Quotation Quotation, bool isRealtime)
        {
            // Any existing Basic column refreshes the reference price, even a price of 0.
            if (Quotation.Basic._flag.Exist != (QuotColumnBasic)0)
                m_RefPrice = Quotation.Basic.ReferencePrice;

            DateTime DT;
            double P;
            uint V;
            double PrevP;
            if (sub_proxy_ == null || !GetDatetimePriceVolume(ref Quotation, sub_proxy_.Symbol, out DT, out P, out V, out PrevP))
                return null;

            if (DT.Year == 1 && DT.Month == 1 && DT.Day == 1)
                return null;

            // Previous price for non-tick feeds: the reference price, or the open price while none
            // is known.
            double RefPrev;
            if (m_RefPrice == 0)
                RefPrev = Quotation.Deal.OpenPrice;
            else
                RefPrev = m_RefPrice;

            // Open interest is 0 unless the quotation carries that column.
            double OpenInterest = Quotation.Deal._flag.IsExistAll(QuotColumnDeal.OPEN_INTEREST_COLUMN) ? Quotation.Deal.OpenInterest : 0;
            
            long TotalVol = (long)Quotation.Deal.TotalVolume;
            // Index symbols put the total traded amount in the total-volume slot instead of the
            // volume.
            if (Symbol != null && Symbol.Category == TSSupport.DataFeeds.SymbolCategory.eSC_INDEX)
                TotalVol = (long)Quotation.Deal.TotalAmount;

            StatusLineData sl_data;

            // Tick feeds use only the base-class price P, its previous PrevP and the cumulative
            // volume V. Open and low carry PrevP, high and close carry P, and ask, bid and their
            // sizes are 0. Change is P - PrevP and percent change is a fraction: PrevP 100 and P
            // 102 give 2 and 0.02, and a PrevP of 0 gives 0 for both.
            if ((sub_proxy_.TypeFlag == MdcCSApi.QuotationType.QUOT_TYPE_TAIFEX_TICK) ||
                (sub_proxy_.TypeFlag == MdcCSApi.QuotationType.QUOT_TYPE_2NDFLOOR_TICK))
            {
                // Tick feeds report cumulative volume, so last size is the difference from the
                // previous tick. For example, 1200 then 1250 gives 50. The first tick after
                // construction, or after the volume restarted lower (a new session or a
                // resubscribe), yields the full V.
                uint uVol = V >= uRefVol ? V - uRefVol : V;
                uRefVol = V;
                sl_data = new StatusLineData(isRealtime, DT,
                    PrevP,
                    P,
                    PrevP,
                    P,
                    (long)V,
                    0,
                    0,
                    PrevP,
                    (uint)OpenInterest,
                    0,
                    0,
                    (PrevP != 0) ? (P - PrevP) : 0,
                    (PrevP != 0) ? (P - PrevP) / PrevP : 0,
                    uVol);
            }
            else
            {
                // Other feeds take open, high, low, ask, bid and their sizes from the Deal section
                // and measure change against RefPrev, so RefPrev 50 and P 49 give -1 and -0.02;
                // last size is V as returned.
                sl_data = new StatusLineData(isRealtime, DT,
                    Quotation.Deal.OpenPrice,
                    Quotation.Deal.HighestPrice,
                    Quotation.Deal.LowestPrice,
                    P,
                    TotalVol,
                    Quotation.Deal.AskPrice,
                    Quotation.Deal.BidPrice,
                    (double)(RefPrev),
                    (uint)OpenInterest,
                    (long)Quotation.Deal.AskVolume,
                    (long)Quotation.Deal.BidVolume,
                    (RefPrev != 0) ? (P - RefPrev) : 0,
                    (RefPrev != 0) ? (P - RefPrev) / RefPrev : 0,
                    V);
            }

            return sl_data;
        }
    }

    /// <summary>
    /// Snapshot of one status line; its fields are public and the constructor sets each of them.
    /// </summary>
    class StatusLineData
    {
        ~StatusLineData()
        {
        }

        /// <summary>
        /// Last is filled from close, so the two start equal, and RefPrev is stored as Prev.
        /// </summary>
        public StatusLineData(bool isRealtime, DateTime dateTime, double open, double high, double low, double close, long totalVolume, double ask, double bid, double RefPrev, double openInterest, long askSize, long bidSize, double change, double percentChange, long lastSize)
        {
            IsRealtime = isRealtime;
            DateTime = dateTime;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            TotalVolume = totalVolume;
            Ask = ask;
            Bid = bid;
            Prev = RefPrev;
            OpenInterest = openInterest;
            Last = close;
            AskSize = askSize;
            BidSize = bidSize;
            Change = change;
            PercentChange = percentChange;
            LastSize = lastSize;
        }

        public bool IsRealtime;
        public DateTime DateTime;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public long TotalVolume;
        public double Ask;
        public double Bid;
        public double Prev;
        public double OpenInterest;
        public double Last;
        public long AskSize;
        public long BidSize;
        public double Change;
        public double PercentChange;
        public long LastSize;
    }

}
