/*
 * Subscribes to bid/ask quotations for one symbol and turns relevant quotations into a
 * market-depth snapshot of up to five price levels for a DOM listener. doStart resolves the symbol
 * and subscribes through DatafeedCenter.Guide, and arms a 60-second retry timer when the request
 * times out. sub_proxy_Change rebuilds the snapshot on the initial callback, on depth updates or
 * on close-price updates. MakeDOMSData stores the rows in doms under lock(this) and calls
 * pleaseDoOne; doOne takes them under the same lock and pushes them to the listener, so only the
 * newest undelivered snapshot is kept.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using SvcGuide;
using MdcCSApi;
using kwPresident64ProxyInterop;

namespace DataFeed
{
    /// <summary>
    /// Carries the listener that receives DOM rows and the request that opened this transaction;
    /// doOne reads pSink for every delivery.
    /// </summary>
    public class DOMParameter
    {
        public ItsDOMListener pSink { get; private set; }
        public SDOMRequest DOMRequest { get; private set; }

        public DOMParameter(object psink, SDOMRequest domRequest)
        {
            // The listener arrives as object; a sink that does not implement ItsDOMListener makes
            // this cast throw InvalidCastException during construction.
            pSink = (ItsDOMListener)psink;
            DOMRequest = domRequest;
        }

        public override string ToString()
        {
            // Used in log lines, and describes the request by its requested row count only.
            return string.Format("NumRows={0}", DOMRequest.NumRows);
        }
    }

    public class TransactionDOM : TransactionBase
    {
        public FindDelay m_TranDOM_Log = null;

        /// <summary>
        /// Last trade session state seen in a quotation; it starts as UNNORMAL, so a first
        /// quotation reporting NORMAL with an updated state column counts as a change.
        /// </summary>
        MdcCSApi.TradeSessionState tsState = MdcCSApi.TradeSessionState.TRADE_SESSION_UNNORMAL;

        /// <summary>
        /// Active subscription; null means not subscribed. doStart, doStop and OnClearBefore test
        /// it to decide whether to subscribe again, release it or swap it.
        /// </summary>
        private SubscribeProxy sub_proxy_ = null;
        /// <summary>
        /// Latest built snapshot awaiting delivery; MakeDOMSData writes it and doOne consumes and
        /// clears it, both under lock(this).
        /// </summary>
        private SDOMRow[] doms = null;

        public TransactionDOM(DatafeedCenter dfc, int viewId, int id, Symbol symb, DOMParameter parameter)
            :
                base(dfc, viewId, id, symb, TransactionMode.DOM, parameter)
        {

        }

        /// <summary>
        /// Casts the base class's m_Parameter back to DOMParameter, the type the constructor takes.
        /// </summary>
        public DOMParameter Parameter
        {
            get
            {
                return (DOMParameter)m_Parameter;
            }
        }

        protected override void doStart()
        {
            // Without a symbol, or when the guide reports its exchange session not ready, the
            // transaction is only marked NotWork.
            if ((Symbol != null) && (DatafeedCenter.Guide.SessionReady(Symbol.Exchange.Name)))
            {
                // Already subscribed: the transaction is just marked Working again instead of
                // subscribing twice.
                if (sub_proxy_ != null)
                {
                    State = WorkState.Working;
                    return;
                }

                try
                {
                    DoSubcribe();
                }
                catch (System.IO.InvalidDataException err)
                {
                    // A failed request cancels the work; only the timeout message below gets a
                    // retry, and any other InvalidDataException stays cancelled.
                    State = WorkState.CancelWork;
                    Log.Write(LogFlag.PublicWork, string.Format("CANCEL!!!! Realtime ERR={0} {1}", err.Message, ToString()));

                    // The retry is keyed on the exact message text, so a different wording means
                    // no timer is armed.
                    if (err.Message == "Request wait timeout")
                    {
                        TimerCallback Callback = new TimerCallback(TryDoSubcribe);
                        // First retry after 60 s, then every 60 s until TryDoSubcribe obtains a
                        // proxy and disposes the timer.
                        ReSubcribeTimer = new System.Threading.Timer(Callback, null, 60000, 60000);
                    }
                }
                catch (System.Exception err)
                {
                    // Any other failure, including the rejection in DoSubcribe, cancels without
                    // retry.
                    State = WorkState.CancelWork;
                    Log.Write(LogFlag.PublicWork, string.Format("CANCEL!!!! DOM ERR={0} {1}", err.Message, ToString()));
                }
            }
            else
            {
                State = WorkState.NotWork;
                return;
            }
        }

        protected override void doStop()
        {
            // Done is set only when a live proxy was released; without a proxy the state is left
            // as it was.
            if ((Symbol != null) && (sub_proxy_ != null))
                if (doDOMUnsubscribe_())
                    State = WorkState.Done;
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. Failures are logged and the timer keeps firing;
        /// it is disposed once a subscription exists.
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
                Log.Write(LogFlag.PublicWork, string.Format("TranDOM TryDoSubcribe Error {0} {1}", ex.ToString(), ToString()));
            }
        }

        private void DoSubcribe()
        {
            MiddSymbol msymb = TryGetMdcInfo(true, true, TSSupport.DataFeeds.RequestMode.eRM_RealTime);


            // Any MdcField other than MDC2_FIELD_NULL is rejected with a plain Exception, so
            // doStart cancels without arming the retry timer.
            if (msymb.MdcField != DataField.MDC2_FIELD_NULL) // 不支援使用虛擬商品
                throw new Exception("[C003]不支援使用虛擬商品");

            // Working is set only when a proxy was obtained; a null result from the guide leaves
            // the state unchanged.
            if (doDOMSubscribe_(msymb))
                State = WorkState.Working;
        }

        private bool doDOMSubscribe_(MiddSymbol msymb)
        {
            // Makes repeated calls, such as those from the retry timer, return at once after
            // subscribing.
            if (sub_proxy_ != null)
                return true;

            // DOM always asks for bid/ask quotations, whatever the symbol's MdcField.
            sub_proxy_ = DatafeedCenter.Guide.Subscribe(msymb,
                    MdcCSApi.QuotationType.QUOT_TYPE_BID_ASK,
                    new SubscribeProxy.ChangeEvent(sub_proxy_Change));

            if (sub_proxy_ != null)
            {
                // When the guide already holds a quotation for this commodity, a snapshot is built
                // at once instead of waiting for the next change event.
                if (sub_proxy_.CommodityItem.ExistLast)
                    MakeDOMSData(sub_proxy_.CommodityItem.LastQuotation);

                return true;
            }

            return false;
        }

        private bool doDOMUnsubscribe_()
        {
            try
            {
                if (sub_proxy_ != null)
                {
                    // Detaching first stops further callbacks into this object; removing a new
                    // delegate works because delegates on the same method and target compare
                    // equal.
                    sub_proxy_.Change -= new SubscribeProxy.ChangeEvent(sub_proxy_Change);
                    sub_proxy_.Dispose();
                    sub_proxy_ = null;
                    return true;
                }
            }
            catch (System.Exception err)
            {
                // After an exception false is returned and sub_proxy_ may still be set, so doStop
                // does not mark Done.
                Log.Write(err);
            }

            return false;
        }

        /// <summary>
        /// Inside this callback, State is the QuotationState parameter, not the WorkState property.
        /// The snapshot is rebuilt for the initial callback, when the depth flags report an update
        /// among the bid or ask columns of levels one to ten, or else on a close-price update;
        /// other quotations only go through the session check below.
        /// </summary>
        private void sub_proxy_Change(object sender, Mdcs_Quotation Quotation, QuotationState State)
        {
            try
            {
                if ((State & QuotationState.STATE_CALLBACK_INIT) == QuotationState.STATE_CALLBACK_INIT)
                {
                    MakeDOMSData(Quotation);
                }
                else if (Quotation.Depth._flag.IsUpdateSome(MdcCSApi.QuotColumnDepth.P1_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P1_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P2_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P2_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P3_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P3_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P4_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P4_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P5_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P5_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P6_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P6_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P7_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P7_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P8_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P8_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P9_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P9_SELL_COLUMN |
                    MdcCSApi.QuotColumnDepth.P10_BUY_COLUMN |
                    MdcCSApi.QuotColumnDepth.P10_SELL_COLUMN))
                {
                    MakeDOMSData(Quotation);
                }
                else if (Quotation.Deal._flag.IsUpdateSome(MdcCSApi.QuotColumnDeal.CLOSE_PRICE_COLUMN))
                {
                    MakeDOMSData(Quotation);
                }

                // When the session state moves to NORMAL or UNNORMAL and this quotation updated
                // the state column, the symbol mapping is rechecked. The new state is stored in
                // every case, so each transition triggers at most once.
                if (Quotation.Basic.TsState != tsState)
                {
                    if ((Quotation.Basic.TsState == MdcCSApi.TradeSessionState.TRADE_SESSION_NORMAL) ||
                        (Quotation.Basic.TsState == MdcCSApi.TradeSessionState.TRADE_SESSION_UNNORMAL))
                    {
                        if (Quotation.Basic._flag.IsUpdateSome(QuotColumnBasic.STATE_COLUMN))
                        {
                            Log.Write(LogFlag.PublicWork, string.Format("TranDOM Do ClearBefore Commodity={0}", Quotation.Commodity));
                            OnClearBefore();
                        }
                    }
                    tsState = Quotation.Basic.TsState;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and not rethrown to the caller of the callback.
                Log.Write(LogFlag.PublicWork, string.Format("sub_proxy_Change error, msg = {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Re-resolves the symbol and swaps the subscription only for UseVirtual symbols whose
        /// resolved MdcName differs from the subscribed one. For example, a proxy on name A with a
        /// resolution of B releases A through Guide.UnSubscribe and subscribes B with the same
        /// handler and quotation type.
        /// </summary>
        private void OnClearBefore()
        {
            MiddSymbol msymb = TryGetMdcInfo(true, true, TSSupport.DataFeeds.RequestMode.eRM_RealTime);

            if (Condition.UseVirtual == msymb.MdcCondition)
            {
                if (sub_proxy_ != null && sub_proxy_.Symbol.MdcName != msymb.MdcName)
                {
                    if (sub_proxy_ != null)
                    {
                        Log.Write(LogFlag.PublicWork, string.Format("TranDOM Unsubscribe Id = {0:X}, Symbol = {1}({2})", Id, Symbol.Name, sub_proxy_.Symbol.MdcName));
                        DatafeedCenter.Guide.UnSubscribe(sub_proxy_);
                        // If the Subscribe below throws, sub_proxy_ stays null, and doStart would
                        // then subscribe afresh as it does for any null proxy.
                        sub_proxy_ = null;
                    }
                    try
                    {
                        sub_proxy_ = DatafeedCenter.Guide.Subscribe(msymb,
                        MdcCSApi.QuotationType.QUOT_TYPE_BID_ASK,
                        new SubscribeProxy.ChangeEvent(sub_proxy_Change));
                        Log.Write(LogFlag.PublicWork, string.Format("TranDOM Subscribe Id = {0:X}, Symbol = {1}({2})", Id, Symbol.Name, sub_proxy_.Symbol.MdcName));
                    }
                    catch (System.Exception err)
                    {
                        Log.Write(LogFlag.PublicWork, string.Format("TranDOM Subscribe Fail Id = {0:X}, Symbol = {1}({2}), msg = {3}", Id, msymb.McName, msymb.MdcName, err.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Marks the transaction Working before building, so doOne will deliver what is stored.
        /// Building and storing happen under lock(this), then pleaseDoOne schedules delivery; an
        /// exception from these steps is logged.
        /// </summary>
        private void MakeDOMSData(Mdcs_Quotation Quotation)
        {
            try
            {
                State = WorkState.Working;
                lock (this)
                {
                    // Overwrites any undelivered snapshot, so only the newest one reaches the
                    // listener; a null result leaves nothing to send.
                    doms = _MakeDOMData(Quotation);
                }
                pleaseDoOne();
            }
            catch (System.Exception err)
            {
                Log.Write(err);
            }
        }

        /// <summary>
        /// Builds rows from depth levels one to five. Returns null when no level exists or on an
        /// exception, which is logged.
        /// </summary>
        private static SDOMRow[] _MakeDOMData(Mdcs_Quotation Quotation)
        {
            try
            {
                SDOMRow[] rows = null;
                DateTime DT = Quotation.Depth.DateTime;
                // 0001-01-01 is DateTime's default date, taken here as a quotation with no depth
                // time.
                if ((DT.Year == 1 && DT.Month == 1) && DT.Day == 1)
                    return null;

                // Levels are visited from five down to one so the deepest present level fixes the
                // array length. For example, with levels one to three present, P5 and P4 are
                // skipped, level three creates SDOMRow[3] and fills index 2, then indexes 1 and 0
                // follow. A level counts as present when either its bid or its ask column exists.
                if (Quotation.Depth._flag.IsExistSome(QuotColumnDepth.P5_BUY_COLUMN | QuotColumnDepth.P5_SELL_COLUMN))
                {
                    if (rows == null)
                        rows = new SDOMRow[5];

                    // Bid and ask times both take the depth timestamp, and volumes are narrowed to
                    // float.
                    rows[4].Bid = Quotation.Depth.BidPrice5;
                    rows[4].BidSize = (float)Quotation.Depth.BidVolume5;
                    rows[4].BidTime = DT;
                    rows[4].Ask = Quotation.Depth.AskPrice5;
                    rows[4].AskSize = (float)Quotation.Depth.AskVolume5;
                    rows[4].AskTime = DT;
                }

                if (Quotation.Depth._flag.IsExistSome(QuotColumnDepth.P4_BUY_COLUMN | QuotColumnDepth.P4_SELL_COLUMN))
                {
                    if (rows == null)
                        rows = new SDOMRow[4];

                    rows[3].Bid = Quotation.Depth.BidPrice4;
                    rows[3].BidSize = (float)Quotation.Depth.BidVolume4;
                    rows[3].BidTime = DT;
                    rows[3].Ask = Quotation.Depth.AskPrice4;
                    rows[3].AskSize = (float)Quotation.Depth.AskVolume4;
                    rows[3].AskTime = DT;
                }

                if (Quotation.Depth._flag.IsExistSome(QuotColumnDepth.P3_BUY_COLUMN | QuotColumnDepth.P3_SELL_COLUMN))
                {
                    if (rows == null)
                        rows = new SDOMRow[3];
                    rows[2].Bid = Quotation.Depth.BidPrice3;
                    rows[2].BidSize = (float)Quotation.Depth.BidVolume3;
                    rows[2].BidTime = DT;
                    rows[2].Ask = Quotation.Depth.AskPrice3;
                    rows[2].AskSize = (float)Quotation.Depth.AskVolume3;
                    rows[2].AskTime = DT;
                }

                if (Quotation.Depth._flag.IsExistSome(QuotColumnDepth.P2_BUY_COLUMN | QuotColumnDepth.P2_SELL_COLUMN))
                {
                    if (rows == null)
                        rows = new SDOMRow[2];

                    rows[1].Bid = Quotation.Depth.BidPrice2;
                    rows[1].BidSize = (float)Quotation.Depth.BidVolume2;
                    rows[1].BidTime = DT;
                    rows[1].Ask = Quotation.Depth.AskPrice2;
                    rows[1].AskSize = (float)Quotation.Depth.AskVolume2;
                    rows[1].AskTime = DT;
                }

                if (Quotation.Depth._flag.IsExistSome(QuotColumnDepth.P1_BUY_COLUMN | QuotColumnDepth.P1_SELL_COLUMN))
                {
                    if (rows == null)
                        rows = new SDOMRow[1];

                    rows[0].Bid = Quotation.Depth.BidPrice1;
                    rows[0].BidSize = (float)Quotation.Depth.BidVolume1;
                    rows[0].BidTime = DT;
                    rows[0].Ask = Quotation.Depth.AskPrice1;
                    rows[0].AskSize = (float)Quotation.Depth.AskVolume1;
                    rows[0].AskTime = DT;
                }

                if (rows != null)
                {
                    // Flags shared by every row; rows with a trade also get LastSet and
                    // MarketMakerSet.
                    const TSSupport.DataFeeds.E_DOMFlag DOM_flag =
                            TSSupport.DataFeeds.E_DOMFlag.eDOM_RowIdUpdated |
                            TSSupport.DataFeeds.E_DOMFlag.eDOM_BestBid |
                            TSSupport.DataFeeds.E_DOMFlag.eDOM_BestAsk |
                            TSSupport.DataFeeds.E_DOMFlag.eDOM_Wrap |
                            TSSupport.DataFeeds.E_DOMFlag.eDOM_RowWrapWhileUpdating;

                    // Row ids follow the array index, with level one at id 0, and every row
                    // repeats the level-one prices as best bid and best ask.
                    for (int i = 0; i < rows.Length; i++)
                    {
                        rows[i].Id = i;
                        rows[i].BestBid = Quotation.Depth.BidPrice1;
                        rows[i].BestAsk = Quotation.Depth.AskPrice1;

                        // Last-trade data is attached only when both the close price and trade
                        // time columns exist; the commodity name goes into MarketMaker.
                        if (Quotation.Deal._flag.IsExistAll(
                                MdcCSApi.QuotColumnDeal.CLOSE_PRICE_COLUMN |
                                MdcCSApi.QuotColumnDeal.TRADE_TIME_COLUMN))
                        {
                            rows[i].Last = Quotation.Deal.LastPrice;
                            rows[i].LastSize = (float)Quotation.Deal.Volume;
                            rows[i].MarketMaker = Quotation.Commodity;
                            rows[i].Flags = (int)DOM_flag |
                                    (int)TSSupport.DataFeeds.E_DOMFlag.eDOM_LastSet |
                                    (int)TSSupport.DataFeeds.E_DOMFlag.eDOM_MarketMakerSet;
                        }
                        else
                        {
                            rows[i].Flags = (int)DOM_flag;
                        }
                    }

                    return rows;
                }

            }
            catch (System.Exception err)
            {
                Log.Write(err);
            }

            return null;
        }

        /// <summary>
        /// Runs after pleaseDoOne and delivers nothing unless the transaction is Working. It takes
        /// the pending rows under the lock MakeDOMSData uses and clears them, so each snapshot is
        /// sent once; the listener call runs while the lock is held.
        /// </summary>
        protected override void doOne()
        {
            if (State == WorkState.Working)
            {
                lock (this)
                {
                    if (doms != null)
                    {
                        Parameter.pSink.UpdateDOM(Id, doms);
                        doms = null;
                    }
                }
            }
        }
    }
}
