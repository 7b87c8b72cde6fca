/*
 * Drives one chart transaction for a symbol and hands packed tick or bar buffers to the datafeed
 * listener. In history mode doStart issues one request, or for the RI fields a chain of depth
 * requests cut into six-hour windows, and chart_Response__History converts the reply before
 * sending ChartAppend and then Complete. In real-time mode it schedules a Complete timer, requests
 * a short initial window, subscribes to live quotations, and buffers live ticks in
 * chart_datas_queue_ until the initial response or error arrives, then replays them. Ticks either
 * go into a cycle queue (tick resolution) or are merged into candlestick bars (minute and day).
 * Each change sets chart_changed and calls pleaseDoOne, and doOne drains the pending data into
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TSSupport.DataFeeds;
using MdcCSApi;
using System.Xml.Serialization;
using SvcGuide;
using kwPresident64ProxyInterop;
using UniAPI = TSSupport.DataFeeds;
using SymbolCategory = TSSupport.DataFeeds.SymbolCategory;
using SubscribeDataType = MdcCSApi.QuotationType;

namespace DataFeed
{
    /// <summary>
    /// Extends TransactionBase in TransactionMode.Charts; chart_Response, chart_Error, doOne and
    /// sub_proxy_Change each take lock(this), so the tick queue, the buffered list and
    /// chart_changed are touched by one thread at a time on those paths.
    /// </summary>
    public class TransactionCharts : TransactionBase
    {
        /// <summary>
        /// One tick on its way into PushTick_, built from history ticks, depth items or live deals;
        /// it is replayed later when live data is buffered behind the initial request.
        /// </summary>
        internal class TickData
        {
            public DateTime DateTime;
            public Double Price;
            /// <summary>
            /// For McCate 4 symbols the callers put the amount here instead of the traded volume,
            /// and the IsExtra history path stores zero.
            /// </summary>
            public UInt32 Volume;
            /// <summary>
            /// Kept apart from Volume so minute and day bars can add it to TotalAmount, which index
            /// symbols later show as their volume.
            /// </summary>
            public UInt32 Amount;
            /// <summary>
            /// A BarStatus flag that cdt2STick2s ORs into each STick2 status. Depth-derived ticks
            /// always carry eBS_BAR_TRADE_BETWEEN_ASK_BID.
            /// </summary>
            public BarStatus PriceInDepth;

            public TickData(DateTime dateTime, Double price, UInt32 volume, UInt32 amt, BarStatus priceInDepth)
            {
                DateTime = dateTime;
                Price = price;
                Volume = volume;
                PriceInDepth = priceInDepth;
                Amount = amt;
            }
        }

        /// <summary>
        /// A mutable minute or day bar. Volume and tick counts are split into up, down and
        /// unchanged buckets by comparing each new price with the previous close.
        /// </summary>
        internal class CandlestickData
        {
            public DateTime DateTime;
            public Double Open;
            public Double High;
            public Double Low;
            public Double Close;
            public UInt32 UpVolume;
            public UInt32 DownVolume;
            public UInt32 UnchangedVolume;
            public UInt32 TotalAmount;
            public UInt32 UpTicks;
            public UInt32 DownTicks;
            public UInt32 UnchangedTicks;
            public float OpenInterest;
            public BarStatus Status;

            /// <summary>
            /// Starts a bar from its first tick. With no earlier close to compare against, the tick
            /// counts as unchanged: price 100 and volume 5 give O=H=L=C=100, UnchangedTicks=1 and
            /// UnchangedVolume=5, so TotalTicks is 1 and TotalVolume is 5.
            /// </summary>
            public CandlestickData(DateTime dateTime, Double price, UInt32 volume, UInt32 amt)
            {
                DateTime = dateTime;
                Open = price;
                High = price;
                Low = price;
                Close = price;
                UpTicks = 0;
                UpVolume = 0;
                UnchangedTicks = 1;
                UnchangedVolume = volume;
                TotalAmount = amt;
                DownTicks = 0;
                DownVolume = 0;
                OpenInterest = 0;

                // PushTick_ replaces this with eBS_BAR_OPEN through its object initializer, so a
                // bar built there never keeps eBS_BAR_INSIDE.
                Status = BarStatus.eBS_BAR_INSIDE;
            }

            /// <summary>
            /// Copies a server candlestick as it is. Volumes, amount and open interest are narrowed
            /// by cast to UInt32 and float. PushBar_ later sets the status to eBS_BAR_OPEN if the
            /// bar starts a new entry.
            /// </summary>
            public CandlestickData(Mdcs_Candlestick tick)
            {
                DateTime = tick.DateTime;
                Open = tick.OpenPrice;
                High = tick.HighestPrice;
                Low = tick.LowestPrice;
                Close = tick.ClosePrice;
                UpTicks = tick.UpTicks;
                UpVolume = (UInt32)tick.UpVolume;
                UnchangedTicks = tick.UnchangedTicks;
                UnchangedVolume = (UInt32)tick.UnchangedVolume;
                DownTicks = tick.DownTicks;
                DownVolume = (UInt32)tick.DownVolume;
                TotalAmount = (UInt32)tick.TotalAmount;
                OpenInterest = (float)tick.OpenInterest;

                Status = BarStatus.eBS_BAR_INSIDE;
            }

            /// <summary>
            /// Sums the three buckets in UInt32 arithmetic. cdb2SBar2s and cdb2SBarEx2s use the
            /// CalcTotal methods of the output structs instead of these properties.
            /// </summary>
            public UInt32 TotalVolume { get { return UpVolume + UnchangedVolume + DownVolume; } }
            public UInt32 TotalTicks { get { return UpTicks + UnchangedTicks + DownTicks; } }
        }

        /// <summary>
        /// A one-shot timer that sends Complete. setCompleteWork creates it once and reschedules it
        /// afterwards, and doStop disposes it.
        /// </summary>
        Timer tmComplete;
        /// <summary>
        /// The current history or initial request. RequestDepthHistory disposes and replaces it for
        /// each depth window, and doStop clears it before disposing it in real-time mode.
        /// </summary>
        RequestProxy chart_;
        /// <summary>
        /// Resolved symbol info. McCate, IsExtra and IsInOutVol shape history tick volumes, and its
        /// exchange, name and condition are reused for every depth window.
        /// </summary>
        MiddSymbol ChartSymb_;
        /// <summary>
        /// Set by PushTick_, PushBar_, CloseBar_ and the real-time response and error handlers.
        /// doOne sends data only while it is true and resets it afterwards.
        /// </summary>
        bool chart_changed;
        /// <summary>
        /// MdcField of the resolved symbol. It picks the history request branch and tells
        /// GetDatetimePriceVolume which value to read from a depth item.
        /// </summary>
        DataField field_;
        /// <summary>
        /// The live subscription, null until DoSubcribe or OnClearBefore succeeds. Its TypeFlag
        /// selects the branch in sub_proxy_Change.
        /// </summary>
        SubscribeProxy sub_proxy_;

        /// <summary>
        /// The value 204800 serves twice: as the cycle queue's capacity and as the chunk size that
        /// history tick and depth handling drain at.
        /// </summary>
        public TransactionCharts(DatafeedCenter dfc, int viewId, int id, Symbol symb, ChartsParameter parameter) :
            base(dfc, viewId, id, symb, TransactionMode.Charts, parameter)
        {
            // 同時設定接收 History 資料時，每次收到的資料量。當 History 資料量大時，先分段處理必要的部分。
            chart_datas__tick_count_ = 102400 * 2;
            chart_datas__tick_ = new CycleQueue(chart_datas__tick_count_);
            chart_datas__bar_ = new List<CandlestickData>();
        }

        /// <summary>
        /// Hides the base Parameter with a cast of m_Parameter to ChartsParameter. The cast throws
        /// InvalidCastException if m_Parameter holds another type.
        /// </summary>
        public new ChartsParameter Parameter { get { return (ChartsParameter)m_Parameter; } }

        /// <summary>
        /// The last trading-session state seen. sub_proxy_Change compares each quotation with it to
        /// log and react to session transitions.
        /// </summary>
        TradeSessionState tsState = TradeSessionState.TS_Closed;
        /// <summary>
        /// Set to the time of each accepted deal or depth update, and reset to MinValue by
        /// OnClearBefore.
        /// </summary>
        DateTime lastQuotationTime = DateTime.MinValue;

        /// <summary>
        /// Index of the next depth window to request. It starts at 0 and only ever increases.
        /// </summary>
        int DepthReqIndex { get; set; }
        /// <summary>
        /// The depth windows built by SpliteHistoryReqSession, consumed in order by
        /// RequestDepthHistory.
        /// </summary>
        List<RequestSession> RequestSessions { get; set; }

        /// <summary>
        /// Every path that issues work returns from inside the switch. A null symbol or exchange,
        /// any mode other than history or real-time, or an exception caught by the outer try falls
        /// through to the final State = NotWork.
        /// </summary>
        override protected void doStart()
        {
            try
            {
                if (this.Symbol != null && this.Symbol.Exchange != null)
                {
                    // A session that is not ready is logged and leaves the work NotWork, with no
                    // request or subscription.
                    if (!this.DatafeedCenter.Guide.SessionReady(this.Symbol.Exchange.Name))
                    {
                        State = WorkState.NotWork;
                        Log.Write(LogFlag.PublicWork, "CANCEL!!!! Can't find Exchange(" + this.Symbol.Exchange.Name + ")");
                        return;
                    }

                    switch (Parameter.Mode)
                    {
                        case UniAPI.RequestMode.eRM_History:
                            try
                            {
                                // Resolves the exchange, names, field and condition used for the
                                // history request. An exception here is caught below and still
                                // reports Complete.
                                MiddSymbol MdcSymb = TryGetMdcInfo(true, true, UniAPI.RequestMode.eRM_History);

                                ChartSymb_ = MdcSymb;

                                field_ = MdcSymb.MdcField;

                                DateTime start = Parameter.Start;
                                DateTime finish = Parameter.Finish;

                                // May move both ends by ref, so the adjusted range is what every
                                // branch below requests.
                                this.Symbol.AdjustStartFinish(ref start, ref finish);

                                Condition mdcCondition = MdcSymb.MdcCondition;

                                // Price-like fields request by MdcNameForHistory with the symbol's
                                // own condition. QuoteStation last-done requests by MdcName with
                                // the default condition. RI fields go through the depth-window
                                // chain. Any other field issues no request here.
                                switch (field_)
                                {
                                    case DataField.eMc_PriceTBC:
                                    case DataField.eMc_Price_Ask:
                                    case DataField.eMc_Price_Bid:
                                    case DataField.eMc_Price_Ask_Embed:
                                    case DataField.eMc_Price_Bid_Embed:
                                    case DataField.eMc_RtlLastAmount:
                                    case DataField.eMc_RtlPivot:
                                    case DataField.eMc_Auction_Volume:
                                    case DataField.eMc_OpenInterest:
                                        // IsTWMinute chooses the docking mode for the bars. The
                                        // same choice is made again in PushTick_ and PushBar_ so
                                        // live bars align with history bars.
                                        chart_ = this.DatafeedCenter.Guide.Request(MdcSymb.MdcExch, MdcSymb.MdcNameForHistory, MdcDataType(MdcSymb, Parameter.Resolution),
                                            DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_TW : DockMode.DM_US,
                                            false, start, finish, 1, mdcCondition, chart_Response, chart_Error);
                                        break;

                                    case DataField.eMc_QuoteStation_LastDone:
                                        chart_ = this.DatafeedCenter.Guide.Request(MdcSymb.MdcExch, MdcSymb.MdcName, MdcDataType(MdcSymb, Parameter.Resolution),
                                            DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_TW : DockMode.DM_US,
                                            false, start, finish, 1, Condition.Conditin_Default, chart_Response, chart_Error);
                                        break;

                                    case DataField.eMc_RI_Price:
                                    case DataField.eMc_RI_Amount:
                                    case DataField.eMc_RI_Volume:
                                    case DataField.eMc_RI_PriceL5:
                                    case DataField.eMc_RI_PriceF5:
                                    case DataField.eMc_RI_VolL5:
                                    case DataField.eMc_RI_VolF5:
                                    case DataField.eMc_RI_PriceTBC:
                                    case DataField.eMc_RI_VolTBC:
                                    case DataField.eMc_RI_TimeTBC:
                                        // Only minute and day resolutions are clamped. A
                                        // tick-resolution RI request keeps the caller's start.
                                        switch (Parameter.Resolution)
                                        {
                                            case UniAPI.Resolution.eR_MINUTE:
                                                // 開始時間早於三天前時，改由三天前開始要求。
                                                if (start < DateTime.Now - new TimeSpan(3, 0, 0, 0))
                                                {
                                                    start = DateTime.Now - new TimeSpan(3, 0, 0, 0);
                                                    start = Symbol.AdjustInSession(Parameter.Resolution, start, out _);
                                                    // Drops the seconds after the session adjustment, so
                                                    // an adjusted start of 09:15:42 becomes 09:15:00.
                                                    start = start.AddSeconds(-start.Second);
                                                }
                                                break;
                                            // Same three-day clamp for day bars, without trimming
                                            // seconds.
                                            case UniAPI.Resolution.eR_DAY:
                                                if (start < DateTime.Now - new TimeSpan(3, 0, 0, 0))
                                                {
                                                    start = DateTime.Now - new TimeSpan(3, 0, 0, 0);
                                                    start = Symbol.AdjustInSession(Parameter.Resolution, start, out _);
                                                }
                                                break;
                                        }

                                        // Nothing to request: a MinValue start or an empty range
                                        // completes at once. State becomes Done and the check
                                        // below leaves it alone unless chart_ is already set.
                                        if (start == DateTime.MinValue || finish <= start)
                                        {
                                            Log.Write(LogFlag.PublicWork, String.Format("PASS!!!! History {0}", ToString()));
                                            Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_Complete, null);
                                            State = WorkState.Done;
                                        }
                                        else
                                        {
                                            // A span of 14.5 hours yields three windows of 6h, 6h
                                            // and 2.5h, each logged before the first is requested.
                                            RequestSessions = SpliteHistoryReqSession(start, finish);

                                            foreach (var v in RequestSessions)
                                            {
                                                Log.Write(LogFlag.DebugWork, $@"RequestSession start:{v.Start:yyyyMMdd HH:mm:ss},end:{v.End:yyyyMMdd HH:mm:ss}");
                                            }

                                            // Requests only the first window.
                                            // chart_Response__History asks for each following one
                                            // until RequestDepthHistory returns false.
                                            RequestDepthHistory();
                                        }
                                        break;
                                }

                                // For the RI branch chart_ was set inside RequestDepthHistory, so
                                // a depth chain also marks the work WorkRequest.
                                if (chart_ != null)
                                    State = WorkState.WorkRequest;
                            }
                            catch (Exception ex)
                            {
                                Log.Write(LogFlag.PublicWork, String.Format("CANCEL!!!! History ERR={0} {1}", ex.Message, ToString()));

                                Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_Complete, null);
                                State = WorkState.CancelWork;
                            }
                            // Returning here skips the final NotWork assignment, whatever state
                            // the branch set.
                            return;

                        case UniAPI.RequestMode.eRM_RealTime:
                            // 歷史資料不管成功與否，都請求訂閱。
                            setCompleteWork();

                            // Only minute and day resolutions make an initial request. Tick
                            // resolution goes straight to DoSubcribe with no buffering queue, so
                            // its live ticks are pushed directly.
                            try
                            {
                                switch (Parameter.Resolution)
                                {
                                    case UniAPI.Resolution.eR_MINUTE:
                                    case UniAPI.Resolution.eR_DAY:
                                        MiddSymbol MdcSymb = TryGetMdcInfo(true, true, UniAPI.RequestMode.eRM_RealTime);

                                        ChartSymb_ = MdcSymb;

                                        DateTime start = Parameter.Start;
                                        // The initial window is five minutes from Start for minute
                                        // bars. For day bars it is replaced just below by the
                                        // whole calendar day containing Start.
                                        DateTime finish = start.AddMinutes(5);

                                        if (Parameter.Resolution == UniAPI.Resolution.eR_DAY)
                                        {
                                            start = Parameter.Start.Date;
                                            finish = start.AddDays(1);
                                        }

                                        Log.Write(string.Format("[TranChart] doStart(realtime) : Request {0}[{1}], time[{2} - {3}]",
                                            MdcSymb.MdcNameForHistory, MdcDataType(MdcSymb, Parameter.Resolution), start, finish));

                                        // Uses Condition_No, unlike the history path, which passes
                                        // the symbol's condition.
                                        chart_ = this.DatafeedCenter.Guide.Request(MdcSymb.MdcExch, MdcSymb.MdcNameForHistory, MdcDataType(MdcSymb, Parameter.Resolution),
                                            DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_TW : DockMode.DM_US,
                                            false, start, finish, 1, Condition.Conditin_No, chart_Response, chart_Error);

                                        // 初始資料回來之前，先暫存即時資料。
                                        if (chart_ != null)
                                        {
                                            // Creating the queue switches PushTick_ into buffering
                                            // mode for live ticks. Only the response or error
                                            // handler for this request turns it off.
                                            State = WorkState.WorkRequest;
                                            chart_datas_queue_ = new List<TickData>();
                                        }
                                        break;
                                }

                                // Subscribes for every resolution, and after the initial request
                                // so that the queue already exists when the first live ticks
                                // arrive.
                                DoSubcribe();
                            }
                            catch (InvalidDataException ex)
                            {
                                // A request timeout also starts a retry timer below. Any other
                                // InvalidDataException only cancels the work.
                                State = WorkState.CancelWork;

                                Log.Write(LogFlag.PublicWork, String.Format("CANCEL!!!! Realtime ERR={0} {1}", ex.Message, ToString()));

                                if (ex.Message == "Request wait timeout")
                                {
                                    TimerCallback tck = new TimerCallback(TryDoSubcribe);
                                    // Retries subscription every 60 seconds, first after 60
                                    // seconds. TryDoSubcribe disposes this timer once sub_proxy_
                                    // is set.
                                    ReSubcribeTimer = new Timer(tck, null, 60000, 60000);
                                }
                            }
                            catch (Exception ex)
                            {
                                State = WorkState.CancelWork;

                                Log.Write(LogFlag.PublicWork, String.Format("CANCEL!!!! Realtime ERR={0} {1}", ex.Message, ToString()));
                            }
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // Reached only when no branch returned.
            State = WorkState.NotWork;
        }

        /// <summary>
        /// Issues the request for RequestSessions[DepthReqIndex] and advances the index. It returns
        /// false, without touching chart_, once every window has been requested or no windows
        /// exist. The previous proxy is disposed before it is replaced. The mode is always DM_US
        /// and the data type always DT_Depth.
        /// </summary>
        private bool RequestDepthHistory()
        {
            bool isSuccess = false;

            if (RequestSessions != null && RequestSessions.Count > DepthReqIndex)
            {
                Log.Write(LogFlag.DebugWork, $@"Request {ChartSymb_.MdcName} Depth History , start:{RequestSessions[DepthReqIndex].Start},end:{RequestSessions[DepthReqIndex].End}");

                chart_?.Dispose();

                chart_ = this.DatafeedCenter.Guide.Request(ChartSymb_.MdcExch, ChartSymb_.MdcName, toDataTypeFoDepth(ChartSymb_.MdcField),
                                                           DockMode.DM_US, false, RequestSessions[DepthReqIndex].Start, RequestSessions[DepthReqIndex].End,
                                                           1, ChartSymb_.MdcCondition, chart_Response, chart_Error);


                DepthReqIndex++;

                isSuccess = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// Cuts [start, end) into consecutive windows of at most six hours. From 00:00 to 14:30
        /// this gives 00:00–06:00, 06:00–12:00 and 12:00–14:30. A span of exactly six hours gives
        /// one window, and end &lt;= start gives an empty list.
        /// </summary>
        private List<RequestSession> SpliteHistoryReqSession(DateTime start, DateTime end)
        {
            // DEPTH 歷史資料每段最多要求 6 小時
            int secondsToAdd = 60 * 60 * 6;

            var reqSessions = new List<RequestSession>();

            while (end > start)
            {
                if ((end - start).TotalSeconds <= secondsToAdd)
                {
                    reqSessions.Add(new RequestSession
                    {
                        Start = start,
                        End = end
                    });
                }
                else
                {
                    reqSessions.Add(new RequestSession
                    {
                        Start = start,
                        End = start.AddMinutes(secondsToAdd / 60)
                    });
                }

                // secondsToAdd / 60 is 360 minutes, the same six-hour step as the window length.
                start = start.AddMinutes(secondsToAdd / 60);
            }

            return reqSessions;
        }

        /// <summary>
        /// Returns DT_Depth whatever field is passed.
        /// </summary>
        private DataType toDataTypeFoDepth(DataField field)
        {
            return DataType.DT_Depth;
        }

        /// <summary>
        /// History mode disposes the request without detaching its handlers. Real-time mode clears
        /// each field before detaching and disposing, and logs Dispose exceptions without
        /// rethrowing them. The Complete timer is disposed in every case, even when Symbol is null.
        /// </summary>
        override protected void doStop()
        {
            if (this.Symbol != null)
                switch (Parameter.Mode)
                {
                    case UniAPI.RequestMode.eRM_History:
                        chart_?.Dispose();
                        State = WorkState.Done;
                        break;

                    case UniAPI.RequestMode.eRM_RealTime:
                        RequestProxy proxy = chart_;
                        chart_ = null;
                        if (proxy != null)
                        {
                            try
                            {
                                proxy.Response -= chart_Response;
                                proxy.Error -= chart_Error;
                                proxy.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex, "proxy.Dispose()");
                            }
                        }

                        SubscribeProxy proxy2 = sub_proxy_;
                        sub_proxy_ = null;
                        if (proxy2 != null)
                        {
                            try
                            {
                                proxy2.Change -= sub_proxy_Change;
                                proxy2.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex, "proxy2.Dispose()");
                            }
                        }

                        State = WorkState.Done;
                        break;
                }

            tmComplete?.Dispose();
        }

        /// <summary>
        /// Runs only in real-time mode and only while chart_changed is set. Pending ticks or bars
        /// are converted and sent as ChartAppend, then ChartChange is sent even if nothing was
        /// appended, and the flag is cleared. It holds lock(this), the same lock the response
        /// handlers and sub_proxy_Change take, so conversion never overlaps a push.
        /// </summary>
        override protected void doOne()
        {
            lock (this)
                try
                {
                    switch (Parameter.Mode)
                    {
                        case UniAPI.RequestMode.eRM_RealTime:
                            if (chart_changed == true)
                            {
                                byte[] bars = null;
                                switch (Parameter.Resolution)
                                {
                                    case UniAPI.Resolution.eR_TICK:
                                        // Live ticks are each flagged as both opening and closing
                                        // a bar, plus real-time and millisecond-time flags, ORed
                                        // with each tick's PriceInDepth.
                                        STick2[] ticks2s = cdt2STick2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_REAL_TIME_DATA | BarStatus.eBS_BAR_TIME_WITH_MKS);
                                        if (ticks2s != null)
                                        {
                                            bars = BarsPack.Bars2Bytes(ticks2s);
                                            ticks2s = null;
                                        }
                                        break;

                                    case UniAPI.Resolution.eR_MINUTE:
                                        // Only the real-time flag is passed here. Each bar's own
                                        // OPEN and CLOSE bits come from CandlestickData.Status
                                        // inside the conversion.
                                        SBar2[] bars2s = cdb2SBar2s(Symbol, BarStatus.eBS_REAL_TIME_DATA);
                                        if (bars2s != null)
                                        {
                                            bars = BarsPack.Bars2Bytes(bars2s);
                                            bars2s = null;
                                        }
                                        break;

                                    case UniAPI.Resolution.eR_DAY:
                                        SBarEx2[] bars2sEx2 = cdb2SBarEx2s(Symbol, BarStatus.eBS_REAL_TIME_DATA);
                                        if (bars2sEx2 != null)
                                        {
                                            bars = BarsPack.Bars2Bytes(bars2sEx2);
                                            bars2sEx2 = null;
                                        }
                                        break;
                                }

                                if (bars != null)
                                {
                                    Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_ChartAppend, bars);
                                    bars = null;
                                }

                                Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_ChartChange, null);

                                // Cleared after sending, so pushes made under the same lock are
                                // never lost between the check and the reset.
                                chart_changed = false;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex, ex.Message);
                }
        }

        /// <summary>
        /// History mode always reports true. Real-time mode defers to the base rule.
        /// </summary>
        override protected bool RealtimeWork
        {
            get
            {
                if (Parameter.Mode == UniAPI.RequestMode.eRM_History)
                    return true;

                return base.RealtimeWork;
            }
        }

        /// <summary>
        /// Schedules the one-shot Complete timer. It does nothing when Finish is a month or more
        /// ahead of now. A random sec in [300, 899] is drawn. If Start is more than sec ahead of
        /// the symbol's local now, the timer fires sec before Start. Otherwise it fires at the next
        /// open when that equals Finish, at sec before the next open when that is still in the
        /// future, or else after sec seconds.
        /// </summary>
        protected void setCompleteWork()
        {
            // Parameter.Finish 在一個月後以上時，不設定結束。
            DateTime dtEnd = Parameter.Finish;
            // This first value of dtNow is used only for the one-month test. It is replaced by
            // Start below.
            DateTime dtNow = DateTime.Now;
            if (dtEnd >= dtNow.AddMonths(1))
                return;

            // 用隨機取 300 秒 ~ 900 秒後斷訂閱，使得訂閱人數錯開，避免伺服器將送不出資料。
            Random rnd = new Random();
            // Random.Next excludes the upper bound, so sec runs from 300 to 899 seconds.
            int sec = rnd.Next(300, 900);

            // 取得下一次開盤時間。
            DateTime dtNext = this.Symbol.Sessions.GetNextOpenTime(Parameter.Finish);

            // 各商品的現在時間
            DateTime currentUTC = DateTime.UtcNow;
            // The comparisons below treat Start and the next open time as times in this same
            // symbol-local clock.
            DateTime currentLoc = this.Symbol.ToLocal(currentUTC);  // 商品當地時間
            TimeSpan dt;
            dtNow = Parameter.Start;

            // With sec = 600, local now 10:00, Start 09:00 and next open 13:30 (not equal to
            // Finish), this test fails. 13:20 is after 10:00, so dt comes out as 3h20m.
            if (dtNow > currentLoc.AddSeconds(sec))
            {
                dtNow = Parameter.Start;
                dt = dtNow.AddSeconds(-sec) - currentLoc;
            }
            else
            {
                // When the next open equals Finish, the delay runs to that moment with no random
                // offset. It can be negative if that moment is already past, and a negative
                // dueTime other than -1 ms makes the Timer calls below throw, which their catch
                // logs.
                if (dtNext == Parameter.Finish)
                    dt = dtNext - currentLoc;
                else
                {
                    if (dtNext.AddSeconds(-sec) > currentLoc)
                        dt = dtNext.AddSeconds(-sec) - currentLoc;
                    else
                        dt = new TimeSpan(0, 0, sec);
                }
            }

            try
            {
                if (Log.IsLog(LogFlag.PublicWork))
                {
                    // The TW value is the UTC time shifted by eight hours. Formatting errors are
                    // swallowed so that logging cannot stop the timer from being set.
                    Log.Write(LogFlag.PublicWork,
                        String.Format("[TranChart] Estimate Complete Session... Symbol:{0} at {1:yyyy/M/d HH:mm:ss} (TW: {2:yyyy/M/d HH:mm:ss}), " +
                                      "Next Session Open on {3:yyyy/M/d HH:mm:ss} (TW: {4:yyyy/M/d HH:mm:ss})",
                                    this.Symbol.Name, currentLoc + dt, this.Symbol.ToUTC(currentLoc + dt).AddHours(8), dtNext, this.Symbol.ToUTC(dtNext).AddHours(8)));
                }
            }
            catch (Exception) { }


            // Sends Complete under lock(this), so it never interleaves with a push or with doOne.
            // The state argument is not read.
            TimerCallback tck = new TimerCallback(delegate (object status)
            {
                try
                {
                    lock (this)
                    {
                        Log.Write(LogFlag.PublicWork,
                            String.Format("[TranChart] COMPLETE Id = {0:X}-{1:X}, Symbol = {2}({3})",
                            View.Id, this.Id, this.Symbol.Name, ((SubscribeProxy)sub_proxy_)?.Symbol.MdcName));

                        Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_Complete, null);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogFlag.PublicWork,
                    String.Format("[TranChart] ItsSupplierListener2_OnEvent fail COMPLETE Id = {0:X}-{1:X}, Symbol = {2}({3}), msg = {4}",
                    View.Id, this.Id, this.Symbol.Name, ((SubscribeProxy)sub_proxy_)?.Symbol.MdcName, ex.Message));
                }
            });
            // Creates the timer on first use and only reschedules it afterwards. A period of -1 ms
            // makes it fire once.
            lock (this)
            {
                if (tmComplete == null)
                {
                    try
                    {
                        tmComplete = new Timer(tck, true, dt, TimeSpan.FromMilliseconds(-1));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogFlag.PublicWork, String.Format("setCompleteWork fail dtComplete {0}  tmComplete {1}, msg = {2}", dt, tmComplete, ex.Message));
                    }
                }
                else
                {
                    try
                    {
                        tmComplete.Change(dt, TimeSpan.FromMilliseconds(-1));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogFlag.PublicWork, String.Format("setCompleteWork fail dtComplete {0}  tmComplete {1}, msg = {2}", dt, tmComplete, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Timer callback for the subscription retry. It stops its own timer only after a
        /// subscription exists. Errors are logged and the timer keeps running.
        /// </summary>
        private void TryDoSubcribe(object state)
        {
            try
            {
                DoSubcribe();
                if (sub_proxy_ != null)
                    ReSubcribeTimer?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write(LogFlag.PublicWork, $@"TranCharts TryDoSubcribe Error {ex.ToString()} {ToString()}");
            }
        }

        /// <summary>
        /// Does nothing once subscribed. After subscribing, WorkRequest is kept while an initial
        /// request is outstanding, so State turns Working only when no request is pending.
        /// </summary>
        private void DoSubcribe()
        {
            if (sub_proxy_ == null)
            {
                MiddSymbol MdcSymb = TryGetMdcInfo(true, true, UniAPI.RequestMode.eRM_RealTime);

                ChartSymb_ = MdcSymb;

                field_ = MdcSymb.MdcField;

                sub_proxy_ = this.DatafeedCenter.Guide.Subscribe(MdcSymb, MdcField2Type(field_), sub_proxy_Change);

                if (sub_proxy_ != null && State != WorkState.WorkRequest)
                    State = WorkState.Working;
            }
        }

        /// <summary>
        /// Routes by mode under lock(this). Datas is cast to List&lt;object&gt;, so any other
        /// collection type throws here.
        /// </summary>
        private void chart_Response(object sender, RequestArgument Argument, HistoryResponse Response)
        {
            lock (this)
                if (Parameter.Mode == UniAPI.RequestMode.eRM_RealTime)
                    chart_Response__Realtime(sender, Argument, Response.RespDataType, (List<object>)Response.Datas);
                else
                    chart_Response__History(sender, Argument, Response.RespDataType, (List<object>)Response.Datas);
        }

        /// <summary>
        /// Converts one history reply and always finishes by reporting. A depth reply either asks
        /// for the next window or completes, and any other reply sends its packed buffer (if any)
        /// then Complete. Exceptions in the conversion are logged and do not stop that final step.
        /// An empty depth reply still moves on to the next window.
        /// </summary>
        private void chart_Response__History(object sender, RequestArgument Argument, ResponseDataType RespDataType, List<object> Datas)
        {
            byte[] bars;
            bars = null;
            try
            {
                State = WorkState.Working;

                if (Datas.Count == 0)
                {
                    Log.Write(LogFlag.PublicWork, String.Format("[TranChart] History Response Count=0 {0}", ToString()));
                }
                else
                    switch (RespDataType)
                    {
                        // Ticks are pushed in chunks of chart_datas__tick_count_, and the queue is
                        // drained into stick2s after each chunk, so it never fills with more than
                        // one chunk from this reply.
                        case ResponseDataType.RDT_Tick:
                            int z = 0;
                            STick2[] stick2s = new STick2[Datas.Count];
                            for (int i = 0; i < Datas.Count; i += chart_datas__tick_count_)
                            {
                                for (int j = i; j < Datas.Count && j < i + chart_datas__tick_count_; j++)
                                {
                                    Mdcs_Tick tick = (Mdcs_Tick)Datas[j];
                                    uint vol = (uint)tick.Volume;
                                    // For McCate 4 the amount is charted as volume.
                                    if (null != ChartSymb_ && 4 == ChartSymb_.McCate)
                                        vol = (uint)tick.Amount;

                                    // IsExtra symbols chart with zero volume. This overrides the
                                    // amount substitution above.
                                    if (null != ChartSymb_ && ChartSymb_.IsExtra)
                                        vol = 0;

                                    // Drops a tick whose price equals that of the previous raw
                                    // item in Datas, even across chunk boundaries or when that
                                    // item was itself dropped. Prices 10, 10, 11 keep the first 10
                                    // and the 11.
                                    if (null != ChartSymb_ && ChartSymb_.IsInOutVol)
                                    {
                                        if ((j > 0) && ((Mdcs_Tick)Datas[j - 1]).Price == tick.Price)
                                            continue;
                                    }
                                    PushTick_(new TickData(tick.DateTime, tick.Price, vol, (uint)tick.Amount, PriceInDepth2BarStatus(tick.PriceInDepth)), false);
                                }

                                STick2[] ticks2s = cdt2STick2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA | BarStatus.eBS_BAR_TIME_WITH_MKS);
                                if (ticks2s != null)
                                {
                                    ticks2s.CopyTo(stick2s, z);
                                    z += ticks2s.Length;
                                }
                            }
                            // Ticks dropped here or by PushTick_ leave the array shorter than
                            // Datas, so it is trimmed to the z entries actually copied.
                            Array.Resize(ref stick2s, z);

                            Log.Write(LogFlag.PublicWork, String.Format("[TranChart] History Response 轉換st2s格式 Tick Count={0} {1}", stick2s.Length, ToString()));

                            bars = BarsPack.Bars2Bytes(stick2s);
                            break;

                        // Server bars are merged through PushBar_. CloseBar_ then marks the last
                        // one closed, so the conversion below empties the bar list.
                        case ResponseDataType.RDT_Candlestick:
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Candlestick candle = (Mdcs_Candlestick)Datas[i];

                                // Zeroes the volumes on the server object before it is copied,
                                // matching the zero volume used for IsExtra ticks.
                                if (null != ChartSymb_ && ChartSymb_.IsExtra)
                                {
                                    candle.TotalVolume = 0;
                                    candle.UnchangedVolume = 0;
                                    candle.UpVolume = 0;
                                    candle.DownVolume = 0;
                                }

                                PushBar_(new CandlestickData(candle));
                            }
                            CloseBar_();

                            // Tick resolution has no branch here, so a candlestick reply at tick
                            // resolution sends no bars, only Complete.
                            switch (Parameter.Resolution)
                            {
                                case UniAPI.Resolution.eR_MINUTE:
                                    SBar2[] bars2s = cdb2SBar2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);
                                    if (bars2s == null)
                                    {
                                        Log.Write(LogFlag.PublicWork, String.Format("[TranChart] History Response Bar 轉換sb2s失敗 Count=0 {0}", ToString()));
                                    }
                                    else
                                    {
                                        Log.Write(LogFlag.PublicWork, String.Format("[TranChart] History Response Bar 轉換sb2s格式 Count={0} {1}", bars2s.Length, ToString()));
                                        bars = BarsPack.Bars2Bytes(bars2s);
                                    }
                                    break;

                                case UniAPI.Resolution.eR_DAY:
                                    SBarEx2[] barsEx2s = cdb2SBarEx2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);
                                    if (barsEx2s == null)
                                        Log.Write(LogFlag.PublicWork, String.Format("[TranChart] History Response Bar Count=0 {0}", ToString()));
                                    else
                                    {
                                        Log.Write(LogFlag.PublicWork, String.Format("History Response Bar Count={0} {1}", barsEx2s.Length, ToString()));
                                        bars = BarsPack.Bars2Bytes(barsEx2s);
                                    }
                                    break;
                            }
                            break;

                        // Depth items are turned into ticks and flushed as ChartAppend every
                        // chart_datas__tick_count_ - 1 accepted items, then once more at the end.
                        // Items that GetDatetimePriceVolume rejects do not count toward a flush.
                        case ResponseDataType.RDT_Depth:

                            Log.Write(LogFlag.PublicWork, String.Format("[TranChart] History Response Depth Count={0} {1}", Datas.Count, ToString()));

                            int count = 0;
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                var depth = (Mdcs_Depth)Datas[i];

                                if (GetDatetimePriceVolume(ref depth, field_, out DateTime dt, out var p, out var v))
                                {
                                    count++;

                                    PushTick_(new TickData(dt, p, v, 0, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), false);
                                }
                                // Runs after every item. Because the counter only grows on
                                // accepted items, a run of rejected items cannot trigger a flush.
                                if (count >= chart_datas__tick_count_ - 1)
                                {
                                    SendDepthDataToMC();
                                    count = 0;
                                }
                            }
                            SendDepthDataToMC();
                            break;
                    }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // Reached even after a conversion exception, so the depth chain keeps going and the
            // listener still gets Complete.
            if (RespDataType == ResponseDataType.RDT_Depth)
            {
                if (RequestDepthHistory())
                {
                    Log.Write(LogFlag.DebugWork, $@"Continue Request Depth History");
                }
                else
                {
                    Log.Write(LogFlag.DebugWork, $@"Request Depth History Finish");

                    Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_Complete, null);
                    State = WorkState.Done;
                }
            }
            else
            {
                if (bars != null)
                {
                    Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_ChartAppend, bars);
                    bars = null;
                }

                Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_Complete, null);
                State = WorkState.Done;
            }
        }

        /// <summary>
        /// Sends nothing when the conversion finds no pending data.
        /// </summary>
        private void SendDepthDataToMC()
        {
            var depthMcsBuff = CreateDepthFeedData();
            if (depthMcsBuff != null)
            {
                Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_ChartAppend, depthMcsBuff);
            }
        }

        /// <summary>
        /// Converts whatever ticks or bars are pending, using historical flags. For minute and day
        /// it first closes the last bar so the list is emptied. A later depth item in the same
        /// minute then starts a new bar instead of extending the one just sent. Any other
        /// resolution returns null.
        /// </summary>
        private byte[] CreateDepthFeedData()
        {
            byte[] result = null;

            switch (Parameter.Resolution)
            {
                case UniAPI.Resolution.eR_TICK:
                    STick2[] ticks2s = cdt2STick2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA | BarStatus.eBS_BAR_TIME_WITH_MKS);

                    if (ticks2s != null)
                        result = BarsPack.Bars2Bytes(ticks2s);

                    break;

                case UniAPI.Resolution.eR_MINUTE:
                    CloseBar_();

                    SBar2[] bars2s = cdb2SBar2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);

                    if (bars2s != null)
                        result = BarsPack.Bars2Bytes(bars2s);
                    break;

                case UniAPI.Resolution.eR_DAY:
                    CloseBar_();

                    SBarEx2[] barsEx2s = cdb2SBarEx2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);

                    if (barsEx2s != null)
                        result = BarsPack.Bars2Bytes(barsEx2s);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns true only when filtering is on, the exchange is TWSE or TAIFEX, and the time is
        /// not MinValue and falls in the weekend gap. &amp;&amp; binds tighter than ||, so the gap
        /// is all of Sunday, Saturday from 07:00 and Monday up to 05:59. Saturday 06:59 is kept and
        /// 07:00 is filtered.
        /// </summary>
        internal bool IsHolidayFilter(string exch, DateTime datetime)
        {
            bool is_filter = false;

            if (DatafeedCenter.Guide.Params.blFilterRTdata)
            {
                if (exch == "TWSE" || exch == "TAIFEX")
                {
                    if (!datetime.Equals(DateTime.MinValue))
                    {
                        if (datetime.DayOfWeek == DayOfWeek.Sunday ||
                            datetime.DayOfWeek == DayOfWeek.Saturday && datetime.Hour >= 7 ||
                            datetime.DayOfWeek == DayOfWeek.Monday && datetime.Hour <= 5)
                        {

                            is_filter = true;
                        }
                    }
                }
            }

            return is_filter;
        }

        /// <summary>
        /// Handles the initial request's reply. The data is pushed with realtime false, so it
        /// bypasses the buffer even while buffering is on. Depth items are pushed without chunking.
        /// </summary>
        private void chart_Response__Realtime(object sender, RequestArgument Argument, ResponseDataType RespDataType, List<object> Datas)
        {
            try
            {
                if (Datas.Count > 0)
                    switch (RespDataType)
                    {
                        case ResponseDataType.RDT_Tick:
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Tick tick = (Mdcs_Tick)Datas[i];
                                uint vol = (uint)tick.Volume;
                                if (null != ChartSymb_ && 4 == ChartSymb_.McCate)
                                    vol = (uint)tick.Amount;
                                PushTick_(new TickData(tick.DateTime, tick.Price, vol, (uint)tick.Amount, PriceInDepth2BarStatus(tick.PriceInDepth)), false);
                            }
                            break;

                        case ResponseDataType.RDT_Candlestick:
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Candlestick candle = (Mdcs_Candlestick)Datas[i];
                                PushBar_(new CandlestickData(candle));
                            }
                            break;

                        case ResponseDataType.RDT_Depth:
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Depth depth = (Mdcs_Depth)Datas[i];

                                if (GetDatetimePriceVolume(ref depth, field_, out var dt, out var p, out var v))
                                    PushTick_(new TickData(dt, p, v, 0, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), false);
                            }
                            break;
                    }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // 代表請求成功。
            State = WorkState.Working;

            // 檢查暫存佇列有沒有資料，有就補上。
            if (chart_datas_queue_ != null)
            {
                // 紀錄要丟給圖表Show 的 Tick 補償資料。
                List<TickData> datas = chart_datas_queue_;

                // 停用暫存
                chart_datas_queue_ = null;

                // 開始寫入歷史補償資料
                foreach (TickData td in datas)
                    PushTick_(td, false);
            }

            // Set unconditionally so doOne runs even when the reply was empty but replayed ticks
            // exist, or when nothing changed at all.
            chart_changed = true;

            if (chart_changed == true)
                pleaseDoOne();
        }

        /// <summary>
        /// Routes errors by mode under the same lock as responses.
        /// </summary>
        private void chart_Error(object sender, RequestArgument Argument, int error_code, string error_message)
        {
            lock (this)
                if (Parameter.Mode == UniAPI.RequestMode.eRM_RealTime)
                    chart_Error__Realtime(sender, Argument, error_code, error_message);
                else
                    chart_Error__History(sender, Argument, error_code, error_message);
        }

        /// <summary>
        /// Reports Complete without changing State or requesting more depth windows, so an error
        /// ends a depth chain at the failed window.
        /// </summary>
        private void chart_Error__History(object sender, RequestArgument Argument, int error_code, string error_message)
        {
            Log.Write(LogFlag.PublicWork, String.Format("CANCEL!!!! History ErrCode={0} ErrMsg={1} {2}", error_code, error_message, ToString()));

            Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_Complete, null);
        }

        /// <summary>
        /// Handled like an empty reply: buffered live ticks are replayed and the subscription
        /// carries on, so the chart still gets real-time data.
        /// </summary>
        private void chart_Error__Realtime(object sender, RequestArgument Argument, int error_code, string error_message)
        {
            Log.Write(LogFlag.PublicWork,
                String.Format("PASS INITIAL!!!! Realtime ErrCode={0} ErrMsg={1} {2}",
                error_code, error_message, ToString()));

            // 請求失敗，仍視為請求成功，以進行即時資料訂閱。
            State = WorkState.Working;

            if (chart_datas_queue_ != null)
            {
                // 紀錄要丟給圖表Show 的 Tick 補償資料。
                List<TickData> datas = chart_datas_queue_;

                // 停用暫存
                chart_datas_queue_ = null;

                // 開始寫入歷史補償資料
                foreach (TickData td in datas)
                    PushTick_(td, false);
            }

            chart_changed = true;

            if (chart_changed == true)
                pleaseDoOne();
        }

        /// <summary>
        /// Inside this method State is the QuotationState parameter, which hides the State
        /// property. Session changes are checked outside the lock. ClearBefore runs only on a
        /// non-initial update that moves into PreClosed or PreClose with the trade-status column
        /// updated. Deal, depth and extra updates are then pushed as live ticks under lock(this).
        /// </summary>
        private void sub_proxy_Change(object sender, Mdcs_Quotation Quotation, QuotationState State)
        {
            if (State == QuotationState.QS_PING)
                return;

            // 商品有交易時段的變化
            if (tsState != Quotation.Basic.TsState)
            {
                // An unknown previous state is logged as Closed.
                Log.Write(LogFlag.PublicWork, $@"Trading state change Commodity= {Quotation.Commodity}, State= {(tsState == TradeSessionState.TS_Unknown ? TradeSessionState.TS_Closed : tsState)}->{Quotation.Basic.TsState}");
                
                if ((State & QuotationState.QS_INIT) != QuotationState.QS_INIT)
                {
                    if (Quotation.Basic.TsState == TradeSessionState.TS_PreClosed ||
                        Quotation.Basic.TsState == TradeSessionState.TS_PreClose)
                    {
                        if (Quotation.Basic._flag.IsUpdateSome(QuotColumnBasic.eTradeStatus))
                        {
                            Log.Write(LogFlag.PublicWork, $@"TranChart Do ClearBefore Commodity={ Quotation.Commodity}");

                            OnClearBefore();
                        }
                    }
                }

                // 修改狀態
                tsState = Quotation.Basic.TsState;
            }

            // Live ticks go into the tick queue and the buffered list under the same lock as
            // doOne and the initial response, so none is drained or replayed while being added.
            lock (this)
            {
                // Only updates push data. Init-only quotations just record the session state
                // above.
                if ((State & QuotationState.QS_UPDATE) == QuotationState.QS_UPDATE)
                {
                    // When every trade-status column arrives with PreOpen, the last bar is closed
                    // so the next tick starts a fresh bar. That update pushes no tick.
                    if (Quotation.Basic._flag.IsUpdateAll(QuotColumnBasic.eTradeStatus) &&
                        Quotation.Basic.TsState == TradeSessionState.TS_PreOpen)
                        CloseBar_();
                    else if ((sub_proxy_.TypeFlag & SubscribeDataType.Deal) == SubscribeDataType.Deal)
                    {
                        // Deal branch: a tick is pushed only when the average price column was
                        // updated, or for McCate 4 commodities that contain a dash after their
                        // first character, or for McCate 4 with zero total volume. Otherwise only
                        // lastQuotationTime moves.
                        UInt32 vol = (UInt32)Quotation.Deal.Volume;
                        if (4 == sub_proxy_.Symbol.McCate)
                            vol = (UInt32)Quotation.Deal.Amount;
                        TickData td = new TickData(Quotation.Deal.DateTime, Quotation.Deal.LastPrice, vol, (UInt32)Quotation.Deal.Amount, PriceInDepth2BarStatus(Quotation.Deal.PriceInDepth));

                        if (Quotation.Deal._flag.IsUpdateSome(QuotColumnDeal.eAvgPrice))
                        {
                            PushTick_(td, true);
                        }
                        else if (4 == sub_proxy_.Symbol.McCate && Quotation.Commodity.IndexOf("-") > 0)
                        {
                            PushTick_(td, true);
                        }
                        else if (4 == sub_proxy_.Symbol.McCate && Quotation.Deal.TotalVolume == 0)
                        {
                            PushTick_(td, true);
                        }
                        lastQuotationTime = Quotation.Deal.DateTime;
                    }
                    else if ((sub_proxy_.TypeFlag & SubscribeDataType.Depth) != SubscribeDataType.None)
                    {
                        // Depth is tested with != None, so any depth bit selects this branch. The
                        // other branches need every bit of their flag.
                        if (Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.eDateTimeDepth | QuotColumnDepth.Price |
                            QuotColumnDepth.eVolume | QuotColumnDepth.eDateTimeNetChange |
                            QuotColumnDepth.eNetChange | QuotColumnDepth.ePctChg |
                            QuotColumnDepth.eUpTick | QuotColumnDepth.eDownTick | QuotColumnDepth.eUnchangedTick |
                            QuotColumnDepth.eTotalTick | QuotColumnDepth.eTotalVolume | QuotColumnDepth.eTotalAmount |
                            QuotColumnDepth.eOpenInterest))
                        {
                            if (GetDatetimePriceVolume(ref Quotation, sub_proxy_.Symbol, out var dt, out var p, out var v))
                                PushTick_(new TickData(dt, p, v, 0, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), true);
                            lastQuotationTime = Quotation.Depth.DateTime;
                        }
                    }
                    else if ((sub_proxy_.TypeFlag & SubscribeDataType.QBDeal) == SubscribeDataType.QBDeal)
                    {
                        if (Quotation.Deal_Extra._flag.IsUpdateSome(QuotColumnDealExtra.Price | QuotColumnDealExtra.Volume))
                        {
                            if (GetDatetimePriceVolume(ref Quotation, sub_proxy_.Symbol, out var dt, out var p, out var v))
                                PushTick_(new TickData(dt, p, v, 0, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), true);
                            lastQuotationTime = Quotation.Deal_Extra.DateTime;
                        }
                    }
                    else if ((sub_proxy_.TypeFlag & SubscribeDataType.QBDepth) == SubscribeDataType.QBDepth)
                    {
                        if (Quotation.Depth_Extra._flag.IsUpdateSome(QuotColumnDepthExtra.Price | QuotColumnDepthExtra.Volume))
                        {
                            if (GetDatetimePriceVolume(ref Quotation, sub_proxy_.Symbol, out var dt, out var p, out var v))
                                PushTick_(new TickData(dt, p, v, 0, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), true);
                            lastQuotationTime = Quotation.Depth_Extra.DateTime;
                        }
                    }
                }
            }

            // Called outside the lock so that doOne can take it.
            if (chart_changed == true)
                pleaseDoOne();
        }

        /// <summary>
        /// Drops ticks dated 1 January of year 1. Live ticks are buffered while an initial request
        /// is pending. Otherwise the time is adjusted into the session, and ticks outside any
        /// session are dropped. Tick resolution queues the tick. Minute and day update or open the
        /// docked bar. Hour and any other resolution push nothing.
        /// </summary>
        private void PushTick_(TickData tick, bool realtime)
        {
            if (tick.DateTime.Year == 1 && tick.DateTime.Month == 1 && tick.DateTime.Day == 1)
            {
                return;
            }

            // 如果是即時資料，等到歷史資料回來再一併更新。
            if (realtime == true && chart_datas_queue_ != null)
                chart_datas_queue_.Add(tick);
            else
            {
                DateTime dt = tick.DateTime;

                // dt2 is the session-adjusted time. At tick resolution it replaces the tick's
                // time, and bars dock from it.
                var dt2 = Symbol.AdjustInSession(Parameter.Resolution, dt, out var state);
                if (state == Sessions.StateEnum.SE_NOOPEN)
                    return;

                switch (Parameter.Resolution)
                {
                    default:
                        return;

                    case UniAPI.Resolution.eR_TICK:
                        if (dt != dt2)
                            tick.DateTime = dt2;

                        chart_datas__tick_.Enqueue(tick);
                        chart_changed = true;
                        break;

                    case UniAPI.Resolution.eR_MINUTE:
                    case UniAPI.Resolution.eR_DAY:
                        lock (chart_datas__bar_)
                        {
                            bool new_one = false;

                            // The bar key is the docked start time, so every tick inside the same
                            // minute or day maps to one bar.
                            DateTime bar_dt = Symbol.DockDateTime(Parameter.Resolution, DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_TW : DockMode.DM_US, dt2);
                            if (chart_datas__bar_.Count == 0)
                                new_one = true;
                            else
                            {
                                CandlestickData bar = chart_datas__bar_[chart_datas__bar_.Count - 1];

                                if (bar.DateTime == bar_dt)
                                {
                                    // For day bars on exchanges matched by FindAfterExch, Open,
                                    // High and Low are reset to each new tick's price instead of
                                    // growing a range.
                                    if (Parameter.Resolution == UniAPI.Resolution.eR_DAY && DatafeedCenter.FindAfterExch(Symbol.Exchange.MCExchange.ExchCode))
                                    {
                                        bar.Open = tick.Price;
                                        bar.High = tick.Price;
                                        bar.Low = tick.Price;
                                    }
                                    else
                                    {
                                        if (tick.Price > bar.High) bar.High = tick.Price;
                                        if (tick.Price < bar.Low) bar.Low = tick.Price;
                                    }

                                    // Direction is measured against the previous close. With close
                                    // 100, a tick at 101 with volume 3 adds one up tick and 3 up
                                    // volume and sets Close to 101.
                                    double p = bar.Close;
                                    bar.Close = tick.Price;
                                    if (bar.Close > p)
                                    {
                                        bar.UpTicks++;
                                        bar.UpVolume += tick.Volume;
                                    }
                                    else if (bar.Close < p)
                                    {
                                        bar.DownTicks++;
                                        bar.DownVolume += tick.Volume;
                                    }
                                    else
                                    {
                                        bar.UnchangedTicks++;
                                        bar.UnchangedVolume += tick.Volume;
                                    }
                                    bar.TotalAmount += tick.Amount;
                                }
                                else
                                {
                                    // A tick for a new time closes the last bar before the new bar
                                    // is appended with OPEN status.
                                    bar.Status |= BarStatus.eBS_BAR_CLOSE;
                                    new_one = true;
                                }
                            }

                            if (new_one)
                            {
                                chart_datas__bar_.Add(new CandlestickData(bar_dt, tick.Price, tick.Volume, tick.Amount) { Status = BarStatus.eBS_BAR_OPEN });
                            }

                            chart_changed = true;
                        }
                        break;
                    case UniAPI.Resolution.eR_HOUR:
                        break;
                }
            }
        }

        /// <summary>
        /// Merges a server bar into the list. Ticks are added together, High and Low are widened,
        /// and Close and OpenInterest are replaced, while Open stays from the first bar. A bar with
        /// a new time closes the previous one and the passed object itself is appended. Bars dated
        /// day one or outside any session are dropped, as are resolutions other than minute and
        /// day.
        /// </summary>
        private void PushBar_(CandlestickData bar)
        {
            DateTime dt = bar.DateTime;
            if (dt.Year == 1 && dt.Month == 1 && dt.Day == 1)
            {
                return;
            }

            DateTime dt2 = Symbol.AdjustInSession(Parameter.Resolution, dt, out var state);
            if (state == Sessions.StateEnum.SE_NOOPEN)
                return;

            switch (Parameter.Resolution)
            {
                case UniAPI.Resolution.eR_MINUTE:
                case UniAPI.Resolution.eR_DAY:
                    lock (chart_datas__bar_)
                    {
                        bool new_one = false;

                        // Docking happens only when IsTWMinute is set, so the ternary always picks
                        // DM_TW. In US mode dt2 stays the session-adjusted time.
                        if (DatafeedCenter.Guide.Params.IsTWMinute)
                            dt2 = Symbol.DockDateTime(Parameter.Resolution, DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_TW : DockMode.DM_US, dt2);
                        if (chart_datas__bar_.Count == 0)
                            new_one = true;
                        else
                        {
                            CandlestickData bar2 = chart_datas__bar_[chart_datas__bar_.Count - 1];

                            if (bar2.DateTime == dt2)
                            {
                                if (bar.High > bar2.High)
                                    bar2.High = bar.High;

                                if (bar.Low < bar2.Low)
                                    bar2.Low = bar.Low;

                                bar2.Close = bar.Close;
                                bar2.UpTicks += bar.UpTicks;
                                bar2.UpVolume += bar.UpVolume;
                                bar2.UnchangedTicks += bar.UnchangedTicks;
                                bar2.UnchangedVolume += bar.UnchangedVolume;
                                bar2.DownTicks += bar.DownTicks;
                                bar2.DownVolume += bar.DownVolume;
                                bar2.TotalAmount += bar.TotalAmount;
                                bar2.OpenInterest = bar.OpenInterest;
                            }
                            else
                            {
                                bar2.Status |= BarStatus.eBS_BAR_CLOSE;
                                new_one = true;
                            }
                        }

                        if (new_one)
                        {
                            bar.DateTime = dt2;
                            bar.Status = BarStatus.eBS_BAR_OPEN;
                            chart_datas__bar_.Add(bar);
                        }

                        chart_changed = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Marks the last bar closed, which makes the next conversion empty the list. chart_changed
        /// is set even when there is no bar.
        /// </summary>
        private void CloseBar_()
        {
            lock (chart_datas__bar_)
            {
                if (chart_datas__bar_.Count > 0)
                    chart_datas__bar_[chart_datas__bar_.Count - 1].Status |= BarStatus.eBS_BAR_CLOSE;

                chart_changed = true;
            }
        }

        /// <summary>
        /// Re-resolves the symbol. For a rolling contract condition in real-time mode, it moves the
        /// subscription when the resolved contract name has changed. A failed subscribe is logged
        /// and leaves sub_proxy_ null. lastQuotationTime is reset on every call.
        /// </summary>
        private void OnClearBefore()
        {
            MiddSymbol MdcSymb = TryGetMdcInfo(true, true, UniAPI.RequestMode.eRM_RealTime);
            Log.Write(LogFlag.DebugWork, $@"TranCharts ChartSymb_.MdcName={ChartSymb_.MdcName} Symb.MdcName={MdcSymb.MdcName}");            

            if (MdcSymb.MdcCondition == Condition.RTN_ContractMonth_1_Period &&
                ChartSymb_.MdcName != MdcSymb.MdcName &&
                Parameter.Mode == UniAPI.RequestMode.eRM_RealTime)
            {
                if (sub_proxy_ != null)
                {
                    Log.Write(LogFlag.PublicWork,
                        String.Format("TranChart Unsubscribe Id = {0:X}, Symbol = {1}({2})",
                        Id, ((SubscribeProxy)sub_proxy_).Symbol.McName, ((SubscribeProxy)sub_proxy_).Symbol.MdcName));

                    DatafeedCenter.Guide.UnSubscribe(sub_proxy_);
                    sub_proxy_ = null;
                }

                ChartSymb_ = MdcSymb;

                field_ = MdcSymb.MdcField;

                try
                {
                    sub_proxy_ = this.DatafeedCenter.Guide.Subscribe(MdcSymb, MdcField2Type(field_), sub_proxy_Change);

                    Log.Write(LogFlag.PublicWork,
                        String.Format("TranChart Subscribe Id = {0:X}, Symbol = {1}({2})",
                        Id, ((SubscribeProxy)sub_proxy_).Symbol.McName, ((SubscribeProxy)sub_proxy_).Symbol.MdcName));
                }
                catch (Exception ex)
                {
                    Log.Write(LogFlag.PublicWork,
                        String.Format("TranChart Subscribe Fail Id = {0:X}, Symbol = {1}({2}), msg = {3}",
                        Id, MdcSymb.McName, MdcSymb.MdcName, ex.Message));
                }
            }

            lastQuotationTime = DateTime.MinValue;
        }

        #region MDC transaction data
        /// <summary>
        /// Holds TickData boxed as object, which is why cdt2STick2s casts on Dequeue. It is created
        /// in the constructor with capacity chart_datas__tick_count_.
        /// </summary>
        private CycleQueue chart_datas__tick_ { get; set; }

        /// <summary>
        /// 格式轉換 TickData 資料轉成 STick2 的格式。
        /// </summary>
        private STick2[] cdt2STick2s(Symbol symb, BarStatus Status)
        {
            // Returns null when the queue is empty, which callers take as nothing to send.
            STick2[] sticks = null;

            // Drains exactly the count read at entry, converting local times to UTC ticks. There
            // is no lock here: both callers already hold lock(this).
            int count = chart_datas__tick_.Count;
            if (count > 0)
            {
                sticks = new STick2[count];
                for (int i = 0; i < count; i++)
                {
                    TickData tick = (TickData)chart_datas__tick_.Dequeue();
                    sticks[i].Ticks = symb.ToUTC(tick.DateTime).Ticks;
                    sticks[i].Price = tick.Price;
                    sticks[i].Volume = tick.Volume;
                    sticks[i].Status = (int)Status | (int)tick.PriceInDepth;
                }
            }

            return sticks;
        }

        /// <summary>
        /// Formats a tick for logs with its time converted back to symbol-local.
        /// </summary>
        private string S2LogString(Symbol symb, STick2 stick)
        {
            return String.Format("DT={0} P={1} V={2} S={3}",
                DateTimeKit.toYMDHmSs(symb.ToLocal(stick.AsDateTime)),
                stick.Price, stick.Volume, stick.Status);
        }

        /// <summary>
        /// Non-null only between a real-time initial request and its response or error. While set,
        /// PushTick_ adds live ticks here instead of charting them.
        /// </summary>
        private List<TickData> chart_datas_queue_;
        /// <summary>
        /// Both the capacity of chart_datas__tick_ and the history chunk size.
        /// </summary>
        private int chart_datas__tick_count_;
        /// <summary>
        /// Bars waiting to be sent, locked on itself by every push and conversion. After a
        /// conversion it holds either nothing or only the still-open last bar.
        /// </summary>
        private List<CandlestickData> chart_datas__bar_;

        /// <summary>
        /// 格式轉換 CandlestickData Bar 資料轉成 SBar2 的格式。
        /// </summary>
        private SBar2[] cdb2SBar2s(Symbol symb, BarStatus Status)
        {
            lock (chart_datas__bar_)
            {
                SBar2[] bars2s = null;

                if (chart_datas__bar_.Count > 0)
                {
                    bars2s = new SBar2[chart_datas__bar_.Count];

                    int i = 0;
                    foreach (CandlestickData bar in chart_datas__bar_)
                    {
                        bars2s[i] = new SBar2();
                        bars2s[i].Ticks = symb.ToUTC(bar.DateTime).Ticks;
                        bars2s[i].Open = bar.Open;
                        bars2s[i].High = bar.High;
                        bars2s[i].Low = bar.Low;
                        bars2s[i].Close = bar.Close;
                        bars2s[i].UpTicks = bar.UpTicks;
                        bars2s[i].UpVolume = bar.UpVolume;
                        bars2s[i].UnchangedTicks = bar.UnchangedTicks;
                        bars2s[i].UnchangedVolume = bar.UnchangedVolume;
                        bars2s[i].DownTicks = bar.DownTicks;
                        bars2s[i].DownVolume = bar.DownVolume;
                        bars2s[i].CalcTotalTicks();
                        bars2s[i].CalcTotalVolume();

                        // 指數類成交量欄位放 Amount
                        if (Symbol.Category == SymbolCategory.eSC_INDEX)
                            bars2s[i].TotalVolume = bar.TotalAmount;
                        // The caller's flags are ORed with the bar's own OPEN and CLOSE bits.
                        bars2s[i].Status = (int)Status | (int)bar.Status;

                        ++i;
                    }

                    // Inspects the last bar to decide whether the whole list can be dropped or
                    // that bar must be kept for further ticks.
                    CandlestickData b = chart_datas__bar_[chart_datas__bar_.Count - 1];
                    if ((b.Status & BarStatus.eBS_BAR_CLOSE) == BarStatus.eBS_BAR_CLOSE)
                        chart_datas__bar_.Clear();
                    else
                    {
                        chart_datas__bar_.RemoveRange(0, chart_datas__bar_.Count - 1);
                        if ((chart_datas__bar_[0].Status & BarStatus.eBS_BAR_OPEN) == BarStatus.eBS_BAR_OPEN)
                            chart_datas__bar_[0].Status ^= BarStatus.eBS_BAR_OPEN;
                    }
                }

                return bars2s;
            }
        }

        /// <summary>
        /// Formats an SBar2 for logs with its time converted back to symbol-local.
        /// </summary>
        private static string S2LogString(Symbol symb, SBar2 sbar)
        {
            return String.Format("T={0} O={1} H={2} L={3} C={4} TV={5} TT={6} UV={7} UT={8} NV={9} NT={10} DV={11} DT={12} S={13}",
                DateTimeKit.toYMDHmSs(symb.ToLocal(sbar.AsDateTime)),
                sbar.Open, sbar.High, sbar.Low, sbar.Close, sbar.TotalVolume, sbar.TotalTicks,
                sbar.UpVolume, sbar.UpTicks, sbar.UnchangedVolume, sbar.UnchangedTicks,
                sbar.DownVolume, sbar.DownTicks, sbar.Status);
        }

        /// <summary>
        /// 格式轉換 CandlestickData Bar 資料轉成 SBarEx2 的格式。
        /// </summary>
        private SBarEx2[] cdb2SBarEx2s(Symbol symb, BarStatus Status)
        {
            lock (chart_datas__bar_)
            {
                SBarEx2[] bars2s = null;

                if (chart_datas__bar_.Count > 0)
                {
                    bars2s = new SBarEx2[chart_datas__bar_.Count];

                    int i = 0;
                    foreach (CandlestickData bar in chart_datas__bar_)
                    {
                        bars2s[i] = new SBarEx2();
                        bars2s[i].Ticks = symb.ToUTC(bar.DateTime).Ticks;
                        bars2s[i].Open = bar.Open;
                        bars2s[i].High = bar.High;
                        bars2s[i].Low = bar.Low;
                        bars2s[i].Close = bar.Close;
                        bars2s[i].UpTicks = bar.UpTicks;
                        bars2s[i].UpVolume = bar.UpVolume;
                        bars2s[i].UnchangedTicks = bar.UnchangedTicks;
                        bars2s[i].UnchangedVolume = bar.UnchangedVolume;
                        bars2s[i].DownTicks = bar.DownTicks;
                        bars2s[i].DownVolume = bar.DownVolume;
                        bars2s[i].CalcTotalTicks();
                        bars2s[i].CalcTotalVolume();
                        bars2s[i].OpenInterest = bar.OpenInterest;
                        bars2s[i].Status = (int)Status | (int)bar.Status;

                        ++i;
                    }

                    CandlestickData b = chart_datas__bar_[chart_datas__bar_.Count - 1];
                    if ((b.Status & BarStatus.eBS_BAR_CLOSE) == BarStatus.eBS_BAR_CLOSE)
                        chart_datas__bar_.Clear();
                    else
                    {
                        chart_datas__bar_.RemoveRange(0, chart_datas__bar_.Count - 1);
                        if ((chart_datas__bar_[0].Status & BarStatus.eBS_BAR_OPEN) == BarStatus.eBS_BAR_OPEN)
                            chart_datas__bar_[0].Status ^= BarStatus.eBS_BAR_OPEN;
                    }
                }

                return bars2s;
            }
        }

        /// <summary>
        /// Formats an SBarEx2 for logs, including open interest.
        /// </summary>
        private static string S2LogString(Symbol symb, SBarEx2 sbar)
        {
            return String.Format("T={0} O={1} H={2} L={3} C={4} TV={5} TT={6} OI={7} UV={8} UT={9} NV={10} NT={11} DV={12} DT={13} S={14}",
                DateTimeKit.toYMDHmSs(symb.ToLocal(sbar.AsDateTime)),
                sbar.Open, sbar.High, sbar.Low, sbar.Close, sbar.TotalVolume, sbar.TotalTicks, sbar.OpenInterest,
                sbar.UpVolume, sbar.UpTicks, sbar.UnchangedVolume, sbar.UnchangedTicks,
                sbar.DownVolume, sbar.DownTicks, sbar.Status);
        }
        #endregion

    }
}
