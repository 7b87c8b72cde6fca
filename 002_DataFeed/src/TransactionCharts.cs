/*
 * Turns market-data request replies and live quotation updates for one symbol into packed tick and
 * bar byte blocks and passes them to Parameter.Datafeed.ItsSupplierListener2_OnEvent. doStart
 * picks a path by Parameter.Mode: history mode asks the Guide for data, often split into time
 * pieces that are requested one after another as each reply arrives, while realtime mode makes a
 * short initial request and also subscribes for live quotations. Every source goes through
 * PushTick_ or PushBar_, which fill a tick queue or a bar list and raise chart_changed. The
 * cdt2/cdb2 converters then drain those stores. Monitor locks on this and on chart_datas__bar_
 * guard that shared state across callback and timer threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using kwInterop64;
using MdcCSApi;
using SvcGuide;
using TSSupport.DataFeeds;

namespace DataFeed
{
    /// <summary>
    /// One chart transaction for one symbol and one view, created with TransactionMode.Charts. Its
    /// work runs through the overrides doStart, doStop and doOne and through the request, error and
    /// quotation callbacks. Those callbacks can run on other threads, so the shared stores below
    /// are touched under locks.
    /// </summary>
    public class TransactionCharts : TransactionBase
    {
        #region ctor & prop

        /// <summary>
        /// Sets up the stores that all chart data passes through: a fixed-size tick queue and an
        /// empty bar list. The realtime buffer, the request proxy and the subscription are created
        /// later, by doStart.
        /// </summary>
        public TransactionCharts(DatafeedCenter dfc, int viewId, int id, Symbol symb, ChartsParameter parameter)
            : base(dfc, viewId, id, symb, TransactionMode.Charts, parameter)
        {
            // This count is both the capacity of the tick queue and the chunk size used when
            // history ticks are converted, so the two always match.
            chart_datas__tick_count_ = 20480;
            chart_datas__tick_ = new CycleQueue(chart_datas__tick_count_);
            chart_datas__bar_ = new List<CandlestickData>();
		}

        public ChartsParameter Parameter
        {
            // The cast throws InvalidCastException if m_Parameter holds anything other than a
            // ChartsParameter.
            get { return (ChartsParameter)m_Parameter; }
        }

        /// <summary>
        /// Cursor into DepthHistoryRequestSessions. It starts at 0 as an int default, and each
        /// successful RequestDepthHistory call moves it forward by one.
        /// </summary>
        private int DepthReqIndex { get; set; }
        /// <summary>
        /// Six-hour pieces of a depth history range, built in doStart and requested one by one by
        /// RequestDepthHistory.
        /// </summary>
        private List<RequestSession> DepthHistoryRequestSessions { get; set; }
        /// <summary>
        /// Cursor into HistoryRequestSessions. Each successful RequestHistory call moves it forward
        /// by one, so its value is the index of the next piece to ask for.
        /// </summary>
        private int HistoryReqIndex { get; set; }
        /// <summary>
        /// One-day pieces of a tick history range, built in doStart and requested one by one by
        /// RequestHistory.
        /// </summary>
        private List<RequestSession> HistoryRequestSessions { get; set; }

        #endregion

        #region Override Methods

        /// <summary>
        /// The current request proxy. In history mode each new piece disposes the previous proxy
        /// and replaces it, so at most one request from this transaction is held at a time.
        /// </summary>
        private RequestProxy chart_;
        /// <summary>
        /// The resolved market-data symbol. doStart sets it, DoSubcribe sets it again, and
        /// OnClearBefore replaces it when a continuous contract changes name. Tick processing reads
        /// McCate, IsExtra and IsInOutVol from it.
        /// </summary>
        private MiddSymbol ChartSymb_;
        /// <summary>
        /// Set by PushTick_, PushBar_, CloseBar_ and the realtime reply and error handlers. It is
        /// cleared only in doOne, which then packs and sends whatever is pending.
        /// </summary>
        private bool chart_changed;
        /// <summary>
        /// The data field of the resolved symbol. It chooses the request branch in doStart and
        /// tells GetDatetimePriceVolume how to read depth records.
        /// </summary>
        private DataField field_;
        /// <summary>
        /// The live quotation subscription. DoSubcribe creates it only while it is null, so calling
        /// DoSubcribe again does not subscribe twice.
        /// </summary>
        private SubscribeProxy sub_proxy_;
        /// <summary>
        /// Non-null only between a successful realtime minute or day request and its reply or
        /// error. While it exists, PushTick_ parks live ticks here instead of building bars, so the
        /// history reply is applied first.
        /// </summary>
        private List<TickData> chart_datas_queue_;
        /// <summary>
        /// Both the tick queue capacity and the history tick chunk size. Depth history is flushed
        /// after one less than this many accepted entries.
        /// </summary>
        private int chart_datas__tick_count_;
        /// <summary>
        /// The bars waiting to be sent. The list object is also the lock that every reader and
        /// writer of the list takes.
        /// </summary>
        private List<CandlestickData> chart_datas__bar_;

        /// <summary>
        /// Starts the transaction. History mode resolves the symbol, adjusts the range and sends
        /// one or more requests. Realtime mode schedules the completion timer, may make a short
        /// initial request, then subscribes. Each inner path returns on its own; falling through to
        /// the end sets NotWork.
        /// </summary>
        protected override void doStart()
        {
            try
            {
                if (Symbol != null && Symbol.Exchange != null)
                {
                    // A symbol whose exchange session is not ready is given up at once. No request
                    // is sent and the final state is NotWork.
                    if (!DatafeedCenter.Guide.SessionReady(Symbol.Exchange.Name))
                    {
                        State = WorkState.NotWork;
                        Log.Write(LogFlag.PublicWork, "CANCEL!!!! Can't find Exchange(" + Symbol.Exchange.Name + ")");
                        return;
                    }

                    switch (Parameter.Mode)
                    {
                        case RequestMode.eRM_History:
                            try
                            {
								// Throws if the symbol cannot be resolved. The catch below then
								// reports a state message and cancels the work.
								MiddSymbol chartSymb = TryGetMdcInfo(isLoadDst: true, historyOnly: true, Parameter.Mode);
								ChartSymb_ = chartSymb;
                                field_ = chartSymb.MdcField;
								DateTime start;
								DateTime end;
                                start = Parameter.Start;
                                end = Parameter.Finish;
								// Start and Finish are copied into locals first because
								// AdjustStartFinish changes them by reference, and Parameter must
								// keep the values it was given.
								Symbol.AdjustStartFinish(ref start, ref end);

								Condition cond = chartSymb.MdcCondition;
                                switch (field_)
                                {
                                    case DataField.Tick:
                                    case DataField.TwFutMinute:
                                    case DataField.TwFutDay:
                                    case DataField.USAMinute:
                                    case DataField.USADay:
                                    case DataField.OSAMinute:
                                    case DataField.OSADay:
                                    case DataField.MosaicMinute:
                                    case DataField.MosaicDay:
                                    case DataField.Indicator:
                                        // Tick history for these fields is cut into one-day
                                        // pieces, because 24 * 3600 seconds gives 1440-minute
                                        // steps. Bar history is asked for in one request.
                                        if (Parameter.Resolution == Resolution.eR_TICK)
                                        {
                                            HistoryRequestSessions = SpliteHistoryReqSession(
                                                original: new RequestSession()
                                                {
                                                    MdcExch = chartSymb.MdcExch,
                                                    MdcName = (field_ == DataField.TwFutMinute ? chartSymb.MdcName : chartSymb.MdcNameForHistory),
                                                    DataType = MdcDataType(chartSymb, Parameter.Resolution),
                                                    DockMode = (DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_WithDst : DockMode.DM_WithoutDst),
                                                    Realtime = false,
                                                    Start = start,
                                                    End = end,
                                                    DockValue = 1,
                                                    Condition = (field_ == DataField.TwFutMinute ? Condition.FullDay : cond),
                                                    EventResponse = chart_Response,
                                                    EventError = chart_Error,
                                                }, 24 * 3600);
                                            foreach(var req in HistoryRequestSessions)
											{
												Log.Write(LogFlag.DebugWork, 
                                                    string.Format("RequestSession start:{0:yyyyMMdd HH:mm:ss}," +
                                                    "end:{1:yyyyMMdd HH:mm:ss}",
                                                    req.Start,
                                                    req.End));
											}
                                            // Sends only the first piece. Each later piece is sent
                                            // from chart_Response__History when the reply to the
                                            // piece before it arrives.
                                            RequestHistory();
                                        }
                                        else
                                        {
                                            chart_ = DatafeedCenter.Guide.Request(chartSymb.MdcExch, (field_ == DataField.TwFutMinute ? chartSymb.MdcName : chartSymb.MdcNameForHistory), MdcDataType(chartSymb, Parameter.Resolution),
                                                (DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_WithDst : DockMode.DM_WithoutDst),
                                                false, 
                                                start, 
                                                end, 
                                                1, 
                                                (field_ == DataField.TwFutMinute ? Condition.FullDay : cond), 
                                                chart_Response, 
                                                chart_Error);
                                        }
                                        break;
                                    case DataField.TickDepth:
                                    case DataField.Depth:
                                    case DataField.TickForTWFut2Depth:
                                    case DataField.TickForOSA2Depth:
                                    case DataField.TickForMosaic2Depth:
                                    case DataField.TickForUSA2Depth:
                                    case DataField.OSADepthForHistory:
                                    case DataField.MosaicDepthForHistory:
                                    case DataField.USADepthForHistory:
                                    case DataField.TWFUTDepthForHistory:
                                        switch (Parameter.Resolution)
                                        {
                                            case Resolution.eR_MINUTE:
                                                // Example: with now at 10:30 on a Thursday, a start
                                                // before 10:30 on Monday is raised to 10:30 Monday.
                                                // It is then moved into the session, and for minutes
                                                // its seconds are dropped, so 10:30:27 becomes
                                                // 10:30:00.
                                                if (start < DateTime.Now - new TimeSpan(3, 0, 0, 0)) // 判斷 start 時間是否超過可查詢的 Depth 歷史
                                                {
                                                    start = DateTime.Now - new TimeSpan(3, 0, 0, 0); // set start = minimum datetime to search
                                                    Sessions.StateEnum out_state;
                                                    start = Symbol.AdjustInSession(Parameter.Resolution, start, out out_state); // set start = close Datetime after start
                                                    start = start.AddSeconds(-start.Second);
                                                }
                                                break;
                                            // Day resolution gets the same three-day floor and
                                            // session move, but its seconds are kept. Tick
                                            // resolution has no case here, so its start is used as
                                            // given.
                                            case Resolution.eR_DAY:
                                                if (start < DateTime.Now - new TimeSpan(3, 0, 0, 0)) // 判斷 start 時間是否超過可查詢的 Depth 歷史
                                                {
                                                    start = DateTime.Now - new TimeSpan(3, 0, 0, 0); // set start = minimum datetime to search
                                                    Sessions.StateEnum out_state;
                                                    start = Symbol.AdjustInSession(Parameter.Resolution, start, out out_state); // set start = close Datetime after start
                                                }
                                                break;
                                        }

                                        // A start of DateTime.MinValue, or a range with end at or
                                        // before start, means there is nothing to ask for. The
                                        // transaction is finished at once with a state message and
                                        // State Done.
                                        if (start == DateTime.MinValue || end <= start)
                                        {
                                            Log.Write(LogFlag.PublicWork, string.Format("PASS!!!! History {0}", ToString()));
                                            Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_STATE_MSG, null);
                                            State = WorkState.Done;
            }
                                        else
            {
											// Depth pieces are six hours long. Unlike the branch
											// above, they use ChartSymb_'s own name and condition,
											// the type from toDataTypeFoDepth, and no DST docking.
											DepthHistoryRequestSessions = SpliteHistoryReqSession(
                                                original: new RequestSession()
				{
                                                    MdcExch = ChartSymb_.MdcExch,
                                                    MdcName = ChartSymb_.MdcName,
                                                    DataType = toDataTypeFoDepth(ChartSymb_.MdcField),
                                                    DockMode = DockMode.DM_WithoutDst,
                                                    Realtime = false,
                                                    Start = start,
                                                    End = end,
                                                    DockValue = 1,
                                                    Condition = ChartSymb_.MdcCondition,
                                                    EventResponse = chart_Response,
                                                    EventError = chart_Error,
                                                }, 6 * 3600);
											foreach (var req in DepthHistoryRequestSessions)
											{
												Log.Write(LogFlag.DebugWork,
													string.Format("RequestSession start:{0:yyyyMMdd HH:mm:ss}," +
													"end:{1:yyyyMMdd HH:mm:ss}",
													req.Start,
													req.End));
											}
											// As with RequestHistory, only the first piece goes
											// out here. chart_Response__History asks for the rest
											// one at a time.
											RequestDepthHistory();
					}
					break;
	            }
                            // In the split paths, chart_ is set by the first Request call. If the
                            // split produced no pieces, chart_ stays null and State is left as it
                            // was.
                            if (chart_ != null)
                            {
                                State = WorkState.WorkRequest;
                            }
        }
                            catch (Exception ex)
                            {
                                Log.Write(LogFlag.PublicWork, string.Format("CANCEL!!!! History ERR={0} {1}", ex.Message, ToString()));
                                Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_STATE_MSG, null);
                                // Any failure while preparing history ends the work as CancelWork,
                                // after telling the consumer through a state message.
                                State = WorkState.CancelWork;
                            }
                            // Returning here keeps the final NotWork assignment from overwriting
                            // the state set above.
                            return;
                        case RequestMode.eRM_RealTime:
                            // Called outside the inner try, so an exception from it reaches the
                            // outer catch and the state ends as NotWork.
                            setCompleteWork();
                            try
                            {
                                // Only minute and day resolutions make an initial request. Tick
                                // resolution goes straight to DoSubcribe with no request and no
                                // buffer.
                                switch (Parameter.Resolution)
                                {
                                    case Resolution.eR_MINUTE:
                                    case Resolution.eR_DAY:
                                        MiddSymbol chartSymb = TryGetMdcInfo(isLoadDst: true, historyOnly: true, RequestMode.eRM_RealTime);
                                        ChartSymb_ = chartSymb;
                                        DateTime start = Parameter.Start;
                                        // Example: a minute Start of 09:03 asks for 09:03 to
                                        // 09:08. For day resolution a Start on day D asks for D
                                        // 00:00 up to D+1 00:00.
                                        DateTime end = start.AddMinutes(5);
                                        if (Parameter.Resolution == Resolution.eR_DAY) // range [date, date + 1)
                                        {
                                            start = Parameter.Start.Date;
                                            end = start.AddDays(1);
                                        }
                                        Log.Write(string.Format(
                                            "[TranChart] doStart(realtime) : Request {0}[{1}], time[{2} - {3}]",
                                                                chartSymb.MdcNameForHistory, 
                                                                MdcDataType(chartSymb, this.Parameter.Resolution), 
                                                                start, 
                                                                end));
                                        chart_ = DatafeedCenter.Guide.Request(
                                            chartSymb.MdcExch,
                                            chartSymb.MdcNameForHistory, 
                                            MdcDataType(chartSymb, Parameter.Resolution),
                                            DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_WithDst : DockMode.DM_WithoutDst, 
                                            false, 
                                            start, 
                                            end,
                                            1, 
                                            default(Condition), 
                                            chart_Response, 
                                            chart_Error);
                                        if (chart_ != null)
                                        {
                                            State = WorkState.WorkRequest;
                                            // The buffer exists only when a request is out. From
                                            // now until its reply or error, live ticks from the
                                            // subscription are held here and not merged into bars.
                                            chart_datas_queue_ = new List<TickData>();
                                        }
                                        break;
                                }

                                // The subscription is made even while the initial request is
                                // pending. Its ticks land in chart_datas_queue_ until the reply
                                // arrives.
                                DoSubcribe();
                            }
                            catch (InvalidDataException ex)
                            {
                                State = WorkState.CancelWork;
                                Log.Write(LogFlag.PublicWork, string.Format("CANCEL!!!! Realtime ERR={0} {1}", ex.Message, ToString()));
                                // Matched by exact message text. Any other InvalidDataException
                                // only cancels the work.
                                if (ex.Message == "Request wait timeout")
                                {
                                    //  從Guide沒有收到,也沒有通知時,在TransactionCharts這邊置為Timeout, Work沒有啟動,可能被主控問到Work是Uncompleted
                                    // 這中情況下為了重試,出現TimeOut後每分鐘再重新訂閱一次
                                    // 發生的情況為啟動登入到要預載初始化, 在時間外但不為每日收盤後.
                                    TimerCallback tcb = new TimerCallback(TryDoSubcribe);
                                    // First runs after 60 seconds and then every 60 seconds.
                                    // TryDoSubcribe disposes it once a subscription exists.
                                    ReSubcribeTimer = new System.Threading.Timer(tcb, null, 60000, 60000); 
                                }
                            }
                            catch (Exception ex)
                            {
                                State = WorkState.CancelWork;
                                Log.Write(LogFlag.PublicWork, string.Format("CANCEL!!!! Realtime ERR={0} {1}", ex.Message, ToString()));
                            }
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions that escape the inner handlers are logged, and the state falls
                // through to NotWork.
                Log.Write(ex);
            }
            // Reached when Symbol or its Exchange is null, when the mode is neither history nor
            // realtime, or after an exception above.
            State = WorkState.NotWork;
        }

        /// <summary>
        /// Sends the depth history piece at DepthReqIndex and advances the cursor. Returns true if
        /// a request was sent, and false once the list is used up or was never built. The caller
        /// treats false as "depth history finished".
        /// </summary>
        private bool RequestDepthHistory()
        {
            bool re_value = false;
            if (DepthHistoryRequestSessions!= null && DepthHistoryRequestSessions.Count > DepthReqIndex)
            {
                var req = DepthHistoryRequestSessions[DepthReqIndex];
                Log.Write(LogFlag.DebugWork,
                            string.Format("Request {0} Depth History , start:{1},end:{2}",
                                req.MdcName,
                                req.Start, req.End));
                // The previous piece's proxy is disposed before the next request, so only the
                // newest piece's proxy is kept.
                chart_?.Dispose();
                // Every piece carries its own copy of the request fields. The stored handlers are
                // passed as their Invoke method groups.
                chart_ = DatafeedCenter.Guide.Request(req.MdcExch, req.MdcName, req.DataType,
                                           req.DockMode, req.Realtime, req.Start, req.End, req.DockValue, req.Condition,
                                           req.EventResponse.Invoke,
                                           req.EventError.Invoke);
                DepthReqIndex++;
                re_value = true;
            }
            return re_value;
        }
        /// <summary>
        /// Same cursor pattern as RequestDepthHistory, over HistoryRequestSessions. A false result
        /// is how chart_Response__History knows the last piece has been answered.
        /// </summary>
        private bool RequestHistory()
        {
            bool re_value = false;
            if (HistoryRequestSessions != null && HistoryRequestSessions.Count > HistoryReqIndex)
            {
                var req = HistoryRequestSessions[HistoryReqIndex];
                Log.Write(LogFlag.DebugWork,
                            string.Format("Request {0} History , start:{1},end:{2}",
                                req.MdcName,
                                req.Start, req.End));
                chart_?.Dispose();
                chart_ = DatafeedCenter.Guide.Request(req.MdcExch, req.MdcName, req.DataType,
                                           req.DockMode, req.Realtime, req.Start, req.End, req.DockValue, req.Condition,
                                           req.EventResponse.Invoke,
                                           req.EventError.Invoke);
                HistoryReqIndex++;
                re_value = true;
            }
            return re_value;
        }

        /// <summary>
        /// Cuts [Start, End) into back-to-back pieces of splitRegion seconds, copying every other
        /// field. Example with 86400: day 1 00:00 to day 3 12:00 gives [d1 00:00, d2 00:00), [d2
        /// 00:00, d3 00:00) and [d3 00:00, d3 12:00). End at or before Start gives an empty list.
        /// </summary>
        private List<RequestSession> SpliteHistoryReqSession(RequestSession original, int splitRegion = 6 * 3600)
        {
            DateTime end = original.End;
            DateTime begin = original.Start;
            List<RequestSession> resp = new List<RequestSession>();
            
            // The step is splitRegion / 60 whole minutes, done in integer division. For the 86400
            // and 21600 used here that is 1440 and 360 minutes, the same length as the seconds
            // limit below.
            for (; end > begin; begin = begin.AddMinutes(splitRegion / 60))
            {
                // Each piece is a separate copy, so setting its Start and End does not change the
                // original or the other pieces.
                RequestSession newsession = RequestSession.CopyFrom(original);
                newsession.Start = begin;
                // Only the last piece can be shorter than splitRegion. It ends exactly at the
                // requested end.
                if (((end - begin).TotalSeconds) <= splitRegion)
                {
                    newsession.End = end;
                }
                else
                {
                    newsession.End = begin.AddMinutes(splitRegion / 60);
                    
                }
                resp.Add(newsession);
                
            }
            return resp;
        }

        /// <summary>
        /// Supplies the DataType used for every depth history piece built in doStart.
        /// </summary>
        private MdcCSApi.DataType toDataTypeFoDepth(DataField field)
		{
			DataType resp = DataType.Tick;
            //mdc3以後都改成 Tick
            return resp;
		}

        /// <summary>
        /// Stops the transaction. In history mode it releases the current piece's request. In
        /// realtime mode it also drops the subscription. Both modes end in Done and cancel any
        /// pending completion timer.
        /// </summary>
        protected override void doStop() // override
        {
            if (Symbol != null)
            {
                switch (Parameter.Mode)
                {
                    case RequestMode.eRM_History:
                        // chart_ may be null if no piece was ever requested.
                        chart_?.UnSubcribe();
                        State = WorkState.Done;
                        break;
                    case RequestMode.eRM_RealTime:
                        if (chart_ != null)
                        {
                            try
                            {
                                // Handlers are detached before unsubscribing, so a reply that
                                // arrives after this point does not reach chart_Response.
                                chart_.Response -= chart_Response;
                                chart_.Error -= chart_Error;
                                // Each proxy is released in its own try, so a failure on the
                                // request proxy still lets the subscription be released.
                                chart_.UnSubcribe();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex, "proxy.Dispose()");
                            }
                        }
                        if (sub_proxy_ != null)
                        {
                            try
                            {
                                sub_proxy_.Change -= sub_proxy_Change;
                                sub_proxy_.UnSubcribe();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex, "proxy2.Dispose()");
                            }
                        }
                        State = WorkState.Done;
                        break;
                }
            }
            // The completion timer exists only if setCompleteWork created it, hence the
            // null-conditional.
            tmComplete?.Dispose();
        }

        /// <summary>
        /// Periodic work, run after pleaseDoOne. In realtime mode it packs whatever the pushes left
        /// pending and sends it.
        /// </summary>
        protected override void doOne() // override
        {
            // Takes the same lock as the response, error and quotation handlers, so draining does
            // not interleave with pushes from them.
            Monitor.Enter(this);
            try
            {
                switch (Parameter.Mode)
                {
                    case RequestMode.eRM_RealTime:
                        // The flag is cleared before draining. Anything pushed later sets it again
                        // and is sent on a later run.
                        if (chart_changed)
                        {
                            chart_changed = false;
                            byte[] data = null;
                            switch (Parameter.Resolution)
                            {
                                case Resolution.eR_TICK:
                                    // ** Fenvivia API 傳送Realtime時, 加入後面3個Flag
                                    //  Fenvivia 會判斷 BarStatus 是否為 BarState.eBS_REAL_TIME_DATA (0x0010)
                                    // 如果NativeTick值還有其他的Bit位元 會將它移除，只讀取BarState.eBS_REAL_TIME_DATA位元 容易造成分析錯誤
                                    STick2[] stick2s = cdt2STick2s(Symbol, 
                                        BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_REAL_TIME_DATA | BarStatus.eBS_BAR_TIME_WITH_MKS);
                                    if (stick2s != null)
                                    {
                                        data = BarsPack.Bars2Bytes(stick2s, 0, -1);
                                        stick2s = null;
                                    }
                                    break;
                                case Resolution.eR_MINUTE:
                                    // cdb2SBar2s returns every pending bar but keeps the last
                                    // unfinished one in the list. That bar is therefore sent
                                    // again, updated, on the next run.
                                    SBar2[] sbar2s = cdb2SBar2s(Symbol, BarStatus.eBS_REAL_TIME_DATA);
                                    if (sbar2s != null)
                                    {
                                        data = BarsPack.Bars2Bytes(sbar2s, 0, -1);
                                        sbar2s = null;
                                    }
                                    break;
                                case Resolution.eR_DAY:
                                    SBarEx2[] sbarex2s = cdb2SBarEx2s(Symbol, BarStatus.eBS_REAL_TIME_DATA);
                                    if (sbarex2s != null)
                                    {
                                        data = BarsPack.Bars2Bytes(sbarex2s, 0, -1);
                                        sbarex2s = null;
                                    }
                                    break;
                            }
                            // No bytes means nothing was pending for this resolution. The symbol
                            // refresh below still goes out.
                            if (data != null)
                            {
                                Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_REFRESH_BARS, data);
                                data = null;
                            }
                            // Sent on every run that had chart_changed set, whether or not bars
                            // were sent.
                            Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_REFRESH_SYMBOL, null);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex, ex.Message);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// History mode always reports true. Realtime mode defers to the base implementation.
        /// </summary>
        protected override bool RealtimeWork
        {
            get 
            {
                if (Parameter.Mode == RequestMode.eRM_History)
                {
                    return true; // must realtime mode always receive data !!!
                }
                else
                {
                    return base.RealtimeWork;
                }
            }
        }

        /// <summary>
        /// Schedules a one-shot timer that sends a state message near the estimated end of the
        /// session. A random 300 to 899 second margin is taken off the target time. Ranges that
        /// finish a month or more ahead get no timer.
        /// </summary>
        protected void setCompleteWork() // 估算收盤時間, 收盤後這個 Transation 強制結束
        {
            DateTime utcEnd = Parameter.Finish;
            // 當結束日期超過30天，就不估算Complete時間
            if(utcEnd >= DateTime.Now.AddMonths(1))
            {
                return;
            }
            
            Random random = new Random();
            // Random.Next excludes maxValue, so the delay falls between 300 and 899 seconds.
            int delaySec = random.Next(minValue: 300, maxValue: 900);

            DateTime dtNextSessionOpen = Symbol.Sessions.GetNextOpenTime(Parameter.Finish); // 下一個交易時間, 通常不是當日時段最後一根時間, 先用它做估算
            DateTime utcNow 	= DateTime.UtcNow;
            DateTime dtNow 		= Symbol.ToLocal(utcNow);

			TimeSpan dtComplete;
			// Example: Start at 09:00, a delay of 600 and local now at 08:00 give 08:50 minus
			// 08:00, which is 50 minutes.
			if(Parameter.Start.AddSeconds(-delaySec) > dtNow) // 如果Session 時間還沒過，就用它計算
                dtComplete = (Parameter.Start.AddSeconds(-delaySec) - dtNow);
			else if(dtNextSessionOpen == Parameter.Finish)
			{
				dtComplete = (dtNextSessionOpen - dtNow);
            }
            else if (dtNextSessionOpen.AddSeconds(-delaySec) > dtNow)
            {
                dtComplete = (dtNextSessionOpen.AddSeconds(-delaySec) - dtNow);
            }
            else
            {
                // Fallback once every candidate time has passed: fire delaySec seconds from now.
                dtComplete = new TimeSpan(0, 0, delaySec);
            }
            try
            {
                if (Log.IsLog(LogFlag.PublicWork))
            {
                    // The TW times in the log are computed as UTC plus 8 hours. A failure while
                    // formatting is swallowed so it cannot stop the timer setup.
                    Log.Write(LogFlag.PublicWork, string.Format("[TranChart] Estimate Complete Session... Symbol:{0} at {1:yyyy/M/d HH:mm:ss} (TW: {2:yyyy/M/d HH:mm:ss}), Next Session Open on {3:yyyy/M/d HH:mm:ss} (TW: {4:yyyy/M/d HH:mm:ss})", Symbol.Name, dtNow + dtComplete, Symbol.ToUTC(dtNow + dtComplete).AddHours(8), dtNextSessionOpen, Symbol.ToUTC(dtNextSessionOpen).AddHours(8)));
                }
            }
            catch (Exception){ }

            // 到了預收市時間後, 開始強制關閉 Chart
            System.Threading.TimerCallback tcb = new System.Threading.TimerCallback((object status) =>
            {
                // Runs on a timer thread. It takes the lock on this so the state message does not
                // interleave with doOne or the response handlers.
                try
                {
                    Monitor.Enter(this);
                    try
                    {
                        // sub_proxy_ may be null, for example in tick realtime before a successful
                        // subscribe, so its name is read through ?..
                        Log.Write(LogFlag.PublicWork, string.Format("[TranChart] COMPLETE Id = {0:X}-{1:X}, Symbol = {2}({3})", View.Id, Id, Symbol.Name, sub_proxy_?.Symbol.MdcName));
                        Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_STATE_MSG, null);
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogFlag.PublicWork, string.Format("[TranChart] ItsSupplierListener2_OnEvent fail COMPLETE Id = {0:X}-{1:X}, Symbol = {2}({3}), msg = {4}", View.Id, Id, Symbol.Name, sub_proxy_?.Symbol.MdcName, ex.Message));
                }
            });
            // Creation and rescheduling are done under the lock, so two calls cannot both create a
            // timer.
            Monitor.Enter(this);
            try
            {
                if (tmComplete == null)
                {
                    try
                    {
                        // A period of -1 ms means the timer fires once. The state object passed
                        // here is not read by the callback.
                        tmComplete = new System.Threading.Timer(tcb, true, dtComplete, TimeSpan.FromMilliseconds(-1));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogFlag.PublicWork, string.Format("setCompleteWork fail dtComplete {0}  tmComplete {1}, msg = {2}", dtComplete, tmComplete, ex.Message));
                    }
                }
                else
                {
                    try
                    {
                        // A second call moves the existing timer to the new due time instead of
                        // making another one.
                        tmComplete.Change(dtComplete, TimeSpan.FromMilliseconds(-1));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogFlag.PublicWork, string.Format("setCompleteWork fail dtComplete {0}  tmComplete {1}, msg = {2}", dtComplete, tmComplete, ex.Message));
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Timer callback for the resubscribe retry. An exception is logged and not rethrown, so a
        /// later tick of the timer can try again.
        /// </summary>
        private void TryDoSubcribe(object state) 
        {
            try
            {
                DoSubcribe();
                // The retry timer is disposed only when DoSubcribe subscribed, so a failed
                // attempt is tried again on the next tick of the timer.
                if (ReSubcribeTimer !=null && sub_proxy_ != null)
                ReSubcribeTimer.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write(LogFlag.PublicWork, string.Format("TranCharts TryDoSubcribe Error {0} {1}" ,ex.ToString(), ToString()));
            }

        }
        /// <summary>
        /// Subscribes to live quotations if there is no subscription yet. It resolves the symbol
        /// again and refreshes ChartSymb_ and field_ before subscribing.
        /// </summary>
        private void DoSubcribe()
        {
            if (sub_proxy_ == null)
            {
                MiddSymbol chartSymb = TryGetMdcInfo(isLoadDst: true, historyOnly: true, RequestMode.eRM_RealTime);
                ChartSymb_ = chartSymb;
                field_ = chartSymb.MdcField;
                sub_proxy_ = DatafeedCenter.Guide.Subscribe(chartSymb, MdcField2Type(field_), sub_proxy_Change);
                // A pending realtime request keeps State as WorkRequest. Its reply or error later
                // moves it to Working.
                if ((sub_proxy_ != null) && (State != WorkState.WorkRequest))
                {
                    State = WorkState.Working;
                }
            }
        }

        // Timer
        private System.Threading.Timer tmComplete;


        #endregion

        #region RequestProxy Methods

        /// <summary>
        /// Entry point for request replies. It takes the lock on this and routes by mode. Datas is
        /// cast to List&lt;object&gt; before being handed on.
        /// </summary>
        private void chart_Response(object sender, RequestArgument Argument, HistoryResponse Response)
        {
            Monitor.Enter(this);
            try
            {
                switch (Parameter.Mode)
                {
                    case RequestMode.eRM_RealTime:
                        chart_Response__Realtime(sender, Argument, Response.RespDataType, (List<object>)Response.Datas);
                        break;
                    default:
                        chart_Response__History(sender, Argument, Response.RespDataType, (List<object>)Response.Datas);
                        break;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Handles one history piece reply. It converts the records through the tick queue or bar
        /// list into packed bytes and sends them, then asks for the next piece or reports
        /// completion. The next request goes out even if conversion threw, because the catch only
        /// logs.
        /// </summary>
        private void chart_Response__History(object sender, RequestArgument Argument, ResponseDataType RespDataType, List<object> Datas)
        {
            byte[] data = null;
            try
            {
                // Set on every reply, including empty ones, because the request has been answered.
                State = WorkState.Working;
                if (Datas.Count == 0)
                {
                    Log.Write(LogFlag.PublicWork, string.Format("[TranChart] History Response Count=0 {0}", ToString()));
                }
                else
                {
                    switch (RespDataType)
                    {
                        case ResponseDataType.Tick:
                            int total_index = 0;
                            STick2[] tempSticks = new STick2[Datas.Count];
                            // Ticks are pushed in chunks of chart_datas__tick_count_. Each chunk
                            // is drained with cdt2STick2s before the next one, so the queue never
                            // takes more than its capacity between drains.
                            for (int i = 0; i < Datas.Count; i += chart_datas__tick_count_)
                            {
                                for (int k = i; (k < Datas.Count) && (k < (i + chart_datas__tick_count_)); k++)
                                {
                                    Mdcs_Tick tick = (Mdcs_Tick)Datas[k];
                                    uint volume = (uint)tick.Volume;
                                    // For McCate 4 the amount is used as the volume. For IsExtra
                                    // symbols the volume is forced to 0.
                                    if (ChartSymb_ != null && 4 == ChartSymb_.McCate)
                                        volume = (uint)tick.Amount;
                                    if (ChartSymb_ != null && ChartSymb_.IsExtra)
                                        volume = 0u;
                                    // Skips a tick whose price equals the previous raw record's
                                    // price. The check uses the global index, so it also works
                                    // across chunk boundaries. Example: prices 10, 10, 11 push 10
                                    // and 11.
                                    if (ChartSymb_ != null && ChartSymb_.IsInOutVol && k>0)
                                    {
                                        if (((Mdcs_Tick)Datas[k - 1]).Price == tick.Price)
                                            continue;
                                    }
                                    // Passing realtime false bypasses the live buffer. PushTick_
                                    // still drops ticks outside the session, so the converted
                                    // count can be lower than Datas.Count.
                                    PushTick_(new TickData(tick.DateTime, tick.Price, volume, (uint)tick.Amount, PriceInDepth2BarStatus(tick.PriceInDepth)), false);
                                }
                                STick2[] stick2s = cdt2STick2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA | BarStatus.eBS_BAR_TIME_WITH_MKS);
                                if (stick2s != null)
                                {
                                    stick2s.CopyTo(tempSticks, total_index);
                                    total_index += stick2s.Length;
                                }
                            }
                            // tempSticks was sized for the worst case of Datas.Count entries. Here
                            // it is trimmed to the ticks that were actually converted.
                            Array.Resize(ref tempSticks, total_index);
                            Log.Write(LogFlag.PublicWork, string.Format("[TranChart] History Response 轉換st2s格式 Tick Count={0} {1}", tempSticks.Length, ToString()));
                            data = BarsPack.Bars2Bytes(tempSticks, 0, -1);
                            break;
                        case ResponseDataType.Candlestick:
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Candlestick bar = (Mdcs_Candlestick)Datas[i];
                                if (ChartSymb_ != null && ChartSymb_.IsExtra)
                                {
                                    // Extra symbols report no volume, so every volume bucket of
                                    // the bar is zeroed before merging.
                                    bar.TotalVolume = 0;
                                    bar.UnchangedVolume = 0;
                                    bar.UpVolume = 0;
                                    bar.DownVolume = 0;
                                }
                                PushBar_(new CandlestickData(bar));
                            }
                            // Marking the last bar closed makes the converter below return every
                            // bar and empty the list, so nothing from this piece is carried into
                            // the next one.
                            CloseBar_();
                            switch (Parameter.Resolution)
                            {
                                case Resolution.eR_MINUTE:
                                    SBar2[] sbar2s = cdb2SBar2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);
                                    if (sbar2s == null)
                                    {
                                        Log.Write(LogFlag.PublicWork, string.Format("[TranChart] History Response Bar 轉換sb2s失敗 Count=0 {0}", ToString()));
                                        break;
                                    }
                                    Log.Write(LogFlag.PublicWork, string.Format("[TranChart] History Response Bar 轉換sb2s格式 Count={0} {1}", sbar2s.Length, ToString()));
                                    data = BarsPack.Bars2Bytes(sbar2s, 0, -1);
                                    break;
                                case Resolution.eR_DAY:
                                    SBarEx2[] sbarex2s = cdb2SBarEx2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);
                                    if (sbarex2s == null)
                                    {
                                        Log.Write(LogFlag.PublicWork, string.Format("[TranChart] History Response Bar Count=0 {0}", ToString()));
                                        break;
                                    }
                                    Log.Write(LogFlag.PublicWork, string.Format("History Response Bar Count={0} {1}", sbarex2s.Length, ToString()));
                                    data = BarsPack.Bars2Bytes(sbarex2s, 0, -1);
                                    break;
                            }
                            break;
                        case ResponseDataType.Depth:
                            Log.Write(LogFlag.PublicWork, string.Format("[TranChart] History Response Depth Count={0} {1}", Datas.Count, ToString()));
                            // Counts only records that GetDatetimePriceVolume accepted. The count
                            // drives the intermediate flushes.
                            int totalDepthCount = 0;
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Depth depth = (Mdcs_Depth)Datas[i];
                                DateTime datetime;
                                double price;
                                uint volume;
                                if (GetDatetimePriceVolume(ref depth, field_, out datetime, out price, out volume))
                                {
                                    totalDepthCount++;
                                    PushTick_(new TickData(datetime, price, volume, 0u, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), false);
                                }
                                // Flushes after 20479 accepted entries. That sends the accumulated
                                // data before the tick queue would pass its 20480 capacity.
                                if(totalDepthCount >= (chart_datas__tick_count_ -1))
                                {
                                    SendDepthDataToMC();
                                    totalDepthCount = 0;
                                }
                            }
                            // Sends whatever remains after the last intermediate flush. Empty
                            // stores give no bytes, and nothing is sent.
                            SendDepthDataToMC();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            // Depth data has already been sent by SendDepthDataToMC, so this branch only moves to
            // the next depth piece or finishes.
            if (RespDataType == ResponseDataType.Depth)
            {
                if (RequestDepthHistory())
                {
                    Log.Write(LogFlag.DebugWork, "Continue Request Depth History");
                }
                else
                {
                    Log.Write(LogFlag.DebugWork, "Request Depth History Finish");
                    // After the last piece the consumer gets a state message and the transaction
                    // becomes Done.
                    Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_STATE_MSG, null);
                    State = WorkState.Done;
                }
            }
            else
            {
                // Each piece's data is sent as its reply arrives, before the next piece is asked.
                if (data != null)
                {
                    // Each piece's bytes are sent before the next piece is requested, so the
                    // consumer receives the pieces in range order.
                    Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_REFRESH_BARS, data);
                    data = null;
                }
                // 配合MC儲存的方式，設計成一組 Mdcs_Request 對應儲存一筆
				if(RequestHistory())
				{
                    Log.Write(LogFlag.DebugWork, "Continue Request History");
                }
                else
                {
                    Log.Write(LogFlag.DebugWork, "Request History Finish");
                    Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_STATE_MSG, null);
                    State = WorkState.Done;
                }
            }
        }

        /// <summary>
        /// Packs the current depth-derived data and sends it as a bar refresh. Nothing is sent when
        /// the stores are empty.
        /// </summary>
        private void SendDepthDataToMC()
        {
            byte[] data = CreateDepthFeedData();
            if (data != null)
            {
                Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_REFRESH_BARS, data);
            }          
        }

        /// <summary>
        /// Drains the stores for the current resolution into packed bytes marked as historical.
        /// Minute and day bars are closed first, so the whole list, last bar included, is sent and
        /// cleared. Returns null when nothing was pending.
        /// </summary>
        private byte[] CreateDepthFeedData()
        {
            byte[] data = null;
            switch (Parameter.Resolution)
            {
                case Resolution.eR_TICK:
                    STick2[] stick2s = cdt2STick2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA | BarStatus.eBS_BAR_TIME_WITH_MKS);
                    if (stick2s != null)
                    {
                        data = BarsPack.Bars2Bytes(stick2s, 0, -1);
                    }
                    break;
                case Resolution.eR_MINUTE:
                    CloseBar_();
                    SBar2[] sbar2s = cdb2SBar2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);
                    if (sbar2s != null)
                    {
                        data = BarsPack.Bars2Bytes(sbar2s, 0, -1);
                    }
                    break;
                case Resolution.eR_DAY:
                    CloseBar_();
                    SBarEx2[] sbarex2s = cdb2SBarEx2s(Symbol, BarStatus.eBS_BAR_OPEN | BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);
                    if (sbarex2s != null)
                    {
                        data = BarsPack.Bars2Bytes(sbarex2s, 0, -1);
                    }
                    break;
            }
            return data;
        }


        /// <summary>
        /// Returns true when blFilterRTdata is on, the exchange is "TWSE" or "TAIFEX", and the time
        /// is set and falls between Saturday 07:00 and Monday 05:59. Example: Monday 05:30 is
        /// filtered, and Monday 06:00 is not.
        /// </summary>
        internal bool IsHolidayFilter(string exch, DateTime datetime)
        {
            bool flag = false;
            if (DatafeedCenter.Guide.Params.blFilterRTdata)
            {
                if (exch == "TWSE" || exch == "TAIFEX")
                {
                    // Saturday counts from Hour 7 upward. Monday counts up to Hour 5, which
                    // includes every minute of 05:xx.
                    if (!Equals(datetime, DateTime.MinValue) && (datetime.DayOfWeek == DayOfWeek.Sunday || (datetime.DayOfWeek == DayOfWeek.Saturday && datetime.Hour >= 7) || (datetime.DayOfWeek == DayOfWeek.Monday && datetime.Hour <= 5)))
                    {
                        flag = true;
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Applies the reply to the initial realtime request. It pushes the returned records as
        /// non-live data, then replays the live ticks buffered while waiting, so bars are built in
        /// arrival order.
        /// </summary>
        private void chart_Response__Realtime(object sender, RequestArgument Argument, ResponseDataType RespDataType, List<object> Datas)
        {
            try
            {
                if (Datas.Count > 0)
                {
                    switch (RespDataType)
                    {
                        case ResponseDataType.Tick:
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Tick tick = (Mdcs_Tick)Datas[i];
                                uint volume = (uint)tick.Volume;
                                // Uses the same McCate 4 amount-as-volume rule as the history
                                // path. The IsExtra and IsInOutVol adjustments are not applied
                                // here.
                                if (ChartSymb_ != null && 4 == ChartSymb_.McCate)
                                    volume = (uint)tick.Amount;
                                PushTick_(new TickData(tick.DateTime, tick.Price, volume, (uint)tick.Amount, PriceInDepth2BarStatus(tick.PriceInDepth)), false);
                            }
                            break;
                        case ResponseDataType.Candlestick:
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Candlestick bar = (Mdcs_Candlestick)Datas[i];
                                PushBar_(new CandlestickData(bar));
                            }
                            break;
                        case ResponseDataType.Depth:
                            for (int i = 0; i < Datas.Count; i++)
                            {
                                Mdcs_Depth depth = (Mdcs_Depth)Datas[i];
                                DateTime datetime;
                                double price;
                                uint volume;
                                if (GetDatetimePriceVolume(ref depth, field_, out datetime, out price, out volume))
                                    PushTick_(new TickData(datetime, price, volume, 0u, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), false);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            // Set even when the reply was empty or its processing threw, since the initial request
            // is over.
            State = WorkState.Working;
            if (chart_datas_queue_ != null)
            {
                // The field is nulled before replay so that PushTick_ stops buffering. From now on
                // live ticks go straight into the stores.
                List<TickData> tempDatas = chart_datas_queue_;
                chart_datas_queue_ = null;
                foreach (TickData tick in tempDatas)
                {
                    PushTick_(tick, false);
                }
            }
            chart_changed = true;
            if (chart_changed)
            {
                // Schedules doOne to send the merged data.
                pleaseDoOne();
            }
        }

        /// <summary>
        /// Entry point for request errors. It takes the lock on this and routes by mode, the same
        /// way chart_Response does.
        /// </summary>
        private void chart_Error(object sender, RequestArgument Argument, Int32 error_code, string error_message)
        {
            Monitor.Enter(this);
            try
            {
                switch (Parameter.Mode)
                {
                    case RequestMode.eRM_RealTime:
                        chart_Error__Realtime(sender, Argument, error_code, error_message);
                        break;
                    default:
                        chart_Error__History(sender, Argument, error_code, error_message);
                        break;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        private void chart_Error__History(object sender, RequestArgument Argument, Int32 error_code, string error_message)
        {
            Log.Write(LogFlag.PublicWork, string.Format("CANCEL!!!! History ErrCode={0} ErrMsg={1} {2}", error_code, error_message, ToString()));
            // The consumer gets a state message. State is not changed here, and no further pieces
            // are requested.
            Parameter.Datafeed.ItsSupplierListener2_OnEvent(Id, tagSupplierEvent.eSE_STATE_MSG, null);
        }

        /// <summary>
        /// A failed initial realtime request is not fatal. It ends the buffering exactly as a reply
        /// would, so live data still flows into the chart.
        /// </summary>
        private void chart_Error__Realtime(object sender, RequestArgument Argument, Int32 error_code, string error_message)
        {
            Log.Write(LogFlag.PublicWork, string.Format("PASS INITIAL!!!! Realtime ErrCode={0} ErrMsg={1} {2}", error_code, error_message, ToString()));
            // Same closing steps as in chart_Response__Realtime: state Working, replay of the
            // buffered ticks, then a doOne request.
            State = WorkState.Working;
            if (chart_datas_queue_ != null)
            {
                List<TickData> tempDatas = chart_datas_queue_;
                chart_datas_queue_ = null;
                foreach (TickData tick in tempDatas)
                {
                    PushTick_(tick, false);
                }
            }
            chart_changed = true;
            if (chart_changed)
            {
                pleaseDoOne();
            }
        }
        #endregion

        #region SubcribeProxy Methods

        /// <summary>
        /// The last trading-session state seen from the subscription. It is compared with each
        /// quotation to spot session changes.
        /// </summary>
        private TradeSessionState tsState = TradeSessionState.tsPreopen;
        /// <summary>
        /// The time of the last deal or depth update handled. OnClearBefore resets it to MinValue.
        /// </summary>
        private DateTime lastQuotationTime = DateTime.MinValue;

        /// <summary>
        /// Live quotation callback. Inside this method State means the QuotationState parameter,
        /// which hides the transaction's State property. It watches session changes, then turns
        /// updated deal or depth columns into live ticks for PushTick_.
        /// </summary>
        private void sub_proxy_Change(object sender, Mdcs_Quotation Quotation, QuotationState State)
        {
            // Undefined quotations are ignored completely, including for session tracking.
            if (State == QuotationState.qsUndefined)
                return;
            
            // show log for debug
            if (tsState != Quotation.Basic.TsState)
            {
                // The log shows tsUndefined as tsPreopen. tsState is updated after this block on
                // every change.
                Log.Write(LogFlag.PublicWork, string.Format(
                                          string.Format("Trading state change Commodity= {0}, State= {1}->{2}",
                                                                Quotation.Commodity,
                                                                (tsState == TradeSessionState.tsUndefined ? TradeSessionState.tsPreopen : tsState),
                                                                Quotation.Basic.TsState), new object[0]));
                // Needs the TsState column to be among the updated columns and the new state to be
                // Open or Preholiday. OnClearBefore may then switch the subscription to a new
                // contract.
                if ((State & QuotationState.qsComplete) != QuotationState.qsComplete) // 不是Complete 狀態，才執行Clear
                {
                    switch (Quotation.Basic.TsState)
                    {
                        case TradeSessionState.tsOpen:
                        case TradeSessionState.tsPreholiday:
                            if (Quotation.Basic._flag.IsUpdateSome(QuotColumnBasic.TsState))
                            {
                                Log.Write(LogFlag.PublicWork, string.Format("TranChart Do ClearBefore Commodity={0}", Quotation.Commodity));
                                OnClearBefore();
                            }
                            break;
                    }
                }
                tsState = Quotation.Basic.TsState;
            }
            
            // Live ticks go into the tick queue and the buffered list under the same lock as doOne
            // and the request replies, so none is drained or replayed while being added.
            Monitor.Enter(this);
            try
            {
                // Only quotations with the qsUpdated bit produce ticks.
                if ((State & QuotationState.qsUpdated) == QuotationState.qsUpdated)
                {
                    // A full TsState update to Closed marks the last bar closed instead of pushing
                    // a tick. For tick resolution it only raises chart_changed.
                    if (Quotation.Basic._flag.IsUpdateAll(QuotColumnBasic.TsState) && Quotation.Basic.TsState == TradeSessionState.tsClosed) // 收盤, 最後一筆K棒, 要標記Close狀態
                    {
                        CloseBar_();
                    }
                    else if (((int)sub_proxy_.TypeFlag & 1) == 1)
                    {
                        // TypeFlag bits are tested in the order 1, 2, 4, 8 with else-if, so if
                        // several bits are set only the first one is handled.
                        uint volume = (uint)Quotation.Deal.Volume;
                        if (4 == sub_proxy_.Symbol.McCate)
                            volume = (uint)Quotation.Deal.Amount;

                        // A deal tick is pushed when the last price state changed. For McCate 4 it
                        // is also pushed when the commodity has a "-" after its first character,
                        // or when the total volume is 0.
                        if (Quotation.Deal._flag.IsUpdateSome(QuotColumnDeal.LastPriceState))
                        {
                            PushTick_(new TickData(Quotation.Deal.DateTime, Quotation.Deal.LastPrice, volume, (uint)Quotation.Deal.Amount, PriceInDepth2BarStatus(Quotation.Deal.PriceInDepth)), true);
                        }
                        // 美股沒PriceInDepth, (Bug 債券市場) 用這方式抓逐筆，但會剩最後一筆 LastPrice = 0
                        else if (4 == sub_proxy_.Symbol.McCate && Quotation.Commodity.IndexOf("-") > 0)
                        {
                            PushTick_(new TickData(Quotation.Deal.DateTime, Quotation.Deal.LastPrice, volume, (uint)Quotation.Deal.Amount, PriceInDepth2BarStatus(Quotation.Deal.PriceInDepth)), true);
                        }
                        else if (4 == sub_proxy_.Symbol.McCate && Quotation.Deal.TotalVolume == 0)
                        {
                            PushTick_(new TickData(Quotation.Deal.DateTime, Quotation.Deal.LastPrice, volume, (uint)Quotation.Deal.Amount, PriceInDepth2BarStatus(Quotation.Deal.PriceInDepth)), true);
                        }
                        // Updated for every deal quotation that reaches here, whether or not a
                        // tick was pushed.
                        lastQuotationTime = Quotation.Deal.DateTime;
                    }
                    else if (((int)sub_proxy_.TypeFlag & 2) != 0)
                    {
                        if (Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.BestBid1 | QuotColumnDepth.BestBidVol1 | QuotColumnDepth.BestAsk1 | QuotColumnDepth.BestAskVol1))
                        {
                            DateTime datetime;
                            double price;
                            uint volume;
                            // GetDatetimePriceVolume decides the time, price and volume taken from
                            // the depth columns. A false result skips the tick.
                            if (GetDatetimePriceVolume(ref Quotation, sub_proxy_.Symbol, out datetime, out price, out volume))
                                PushTick_(new TickData(datetime, price, volume, 0u, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), true);
                            lastQuotationTime = Quotation.Depth.DateTime;
                        }
                    }
                    else if (((int)sub_proxy_.TypeFlag & 4) == 4)
                    {
                        // Deal-extra ticks come from the extra deal columns, when the last price
                        // state or the last trade volume changed.
                        if (Quotation.Deal_Extra._flag.IsUpdateSome(QuotColumnDealExtra.LastPriceState | QuotColumnDealExtra.LastTradeVol))
                        {
                            DateTime datetime;
                            double price;
                            uint volume;
                            if (GetDatetimePriceVolume(ref Quotation, sub_proxy_.Symbol, out datetime, out price, out volume))
                                PushTick_(new TickData(datetime, price, volume, 0u, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), true);
                            lastQuotationTime = Quotation.Deal_Extra.DateTime;
                        }
                    }
                    else if (((int)sub_proxy_.TypeFlag & 8) == 8)
                    {
                        // Depth-extra ticks are pushed when the best bid, best ask or open
                        // interest columns changed.
                        if (Quotation.Depth_Extra._flag.IsUpdateSome(QuotColumnDepthExtra.BestBid1 | QuotColumnDepthExtra.BestAsk1 | QuotColumnDepthExtra.OpenInterest))
                        {
                            DateTime datetime;
                            double price;
                            uint volume;
                            if (GetDatetimePriceVolume(ref Quotation, sub_proxy_.Symbol, out datetime, out price, out volume))
                                PushTick_(new TickData(datetime, price, volume, 0u, BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID), true);
                            lastQuotationTime = Quotation.Depth_Extra.DateTime;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
            // Checked after the lock is released. While ticks are buffered chart_changed stays
            // unset, so nothing is scheduled.
            if (chart_changed)
            {
                pleaseDoOne();
            }
        }

        #endregion

        #region Tick & Candlestick Methods

        /// <summary>
        /// Adds one tick. A live tick is parked in the buffer while one exists. Otherwise the tick
        /// is moved into the session, and either queued for tick resolution or merged into the
        /// minute or day bar whose dock time it falls in.
        /// </summary>
        private void PushTick_(TickData tick, bool realtime)
        {
            // Ticks dated on 0001-01-01, the date part of DateTime.MinValue, are dropped.
            if (tick.DateTime.Year == 1 && tick.DateTime.Month == 1 && tick.DateTime.Day == 1)
                return;

            // Ticks from replies and from the buffer replay come in with realtime false, so they
            // are never buffered again.
            if (realtime)
            {
                if (chart_datas_queue_ != null)
                {
                    chart_datas_queue_.Add(tick);
                    return;
                }
            }

            DateTime utcOut = tick.DateTime;
            // The adjusted time is used for tick resolution and bar docking. The SE_NOOPEN state
            // rejects ticks outside any session.
            DateTime utcDT = Symbol.AdjustInSession(Parameter.Resolution, utcOut, out Sessions.StateEnum out_state);
            if (out_state == Sessions.StateEnum.SE_NOOPEN)
            {
                return; // 非盤中時段的Tick, 丟棄不處理
            }

            switch (Parameter.Resolution)
            {
                case Resolution.eR_TICK:
                    // Tick resolution keeps the session-adjusted time in the tick itself before
                    // queueing it.
                    if (utcOut != utcDT)
                    {
                        tick.DateTime = utcDT;
                    }
                    chart_datas__tick_.Enqueue(tick);
                    chart_changed = true;
                    break;
                case Resolution.eR_MINUTE:
                case Resolution.eR_DAY:
                    // Bars are changed under the list lock, which the converters also take.
                    Monitor.Enter(chart_datas__bar_);
                    try
                    {
                        bool newflag = false;
                        // Maps the tick time to the start time of its bar, for example a minute
                        // bar's time, using the same DST mode as the requests.
                        DateTime dtDockDateTime = Symbol.DockDateTime(Parameter.Resolution, DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_WithDst : DockMode.DM_WithoutDst, utcDT);
                        if (chart_datas__bar_.Count == 0)
                        {
                            newflag = true;
                        }
                        else
                        {
                            CandlestickData data = chart_datas__bar_[chart_datas__bar_.Count - 1];
                            // Only the last bar is compared. A tick with any other dock time,
                            // earlier or later, closes it and starts a new bar.
                            if (data.DateTime == dtDockDateTime)
                            {
                                // For day bars on exchanges that FindAfterExch reports, open, high
                                // and low are reset to this tick's price instead of being
                                // extended.
                                if ((Parameter.Resolution == Resolution.eR_DAY) && DatafeedCenter.FindAfterExch(Symbol.Exchange.MCExchange.ExchCode))
                                {
                                    // 只有盤後交易的日統計 要特別處理, 直接給當筆
                                    data.Open = tick.Price;
                                    data.High = tick.Price;
                                    data.Low = tick.Price;
                                }
                                else
                                {
                                    if (tick.Price > data.High) data.High = tick.Price;
                                    if (tick.Price < data.Low) data.Low = tick.Price;
                                }

                                // 統計部分在 MC行情有效, 這邊自己統計
                                double oldClose = data.Close;
                                data.Close = tick.Price;
                                // Up, down and unchanged counts compare the new close with the
                                // previous close. Example: a close of 100 and a tick at 101 with
                                // volume 5 give UpTicks +1 and UpVolume +5.
                                if (data.Close > oldClose)
                                {
                                    data.UpTicks++;
                                    data.UpVolume += tick.Volume;
                                }
                                else if (data.Close < oldClose)
                                {
                                    data.DownTicks++;
                                    data.DownVolume += tick.Volume;
                                }
                                else
                                {
                                    data.UnchangedTicks++;
                                    data.UnchangedVolume += tick.Volume;
                                }
                                // Amount is summed on every merge. cdb2SBar2s uses it as the total
                                // volume for index symbols.
                                data.TotalAmount += tick.Amount;
                            }
                            else
                            {
                                // The finished bar keeps its data and gains the close flag. The
                                // converters use that flag to decide what to clear.
                                data.Status |= BarStatus.eBS_BAR_CLOSE;
                                newflag = true;
                            }
                        }
                        if (newflag)
                        {
                            // A new bar starts as one unchanged tick carrying this tick's volume
                            // and amount, and is marked as the opening bar.
                            CandlestickData data2 = new CandlestickData(dtDockDateTime, tick.Price, tick.Volume, tick.Amount);
                            data2.Status = BarStatus.eBS_BAR_OPEN;
                            chart_datas__bar_.Add(data2);
                        }
                        chart_changed = true;
                    }
                    finally
                    {
                        Monitor.Exit(chart_datas__bar_);
                    }
                    break;
            }
        }

        /// <summary>
        /// Merges one bar into the bar list. Bars outside the session are dropped. A bar with the
        /// same time as the last one is folded into it; any other time closes the last bar and
        /// appends this one.
        /// </summary>
        private void PushBar_(CandlestickData bar)
        {
            DateTime utcIn = bar.DateTime;
            // The same 0001-01-01 rejection as PushTick_.
            if (utcIn.Year == 1 && utcIn.Month == 1 && utcIn.Day == 1)
                return;

            DateTime utcOut = utcIn;
            utcOut = Symbol.AdjustInSession(Parameter.Resolution, utcOut, out Sessions.StateEnum out_state);
            if (out_state == Sessions.StateEnum.SE_NOOPEN)
            {
                return; // 非盤中時段的Tick, 丟棄不處理
            }

            switch (Parameter.Resolution)
            {
                case Resolution.eR_MINUTE:
                case Resolution.eR_DAY:
                    Monitor.Enter(chart_datas__bar_);
					try
					{
						bool newflag = false;
                        // Bar times are docked only when IsTWMinute is set. Otherwise the
                        // session-adjusted time is used as it is.
                        if(DatafeedCenter.Guide.Params.IsTWMinute)
                        {
                            utcOut = Symbol.DockDateTime(Parameter.Resolution, DatafeedCenter.Guide.Params.IsTWMinute ? DockMode.DM_WithDst : DockMode.DM_WithoutDst, utcOut);
                        }


                        if (chart_datas__bar_.Count == 0)
						{
							newflag = true;
						}
						else
						{
							CandlestickData data = chart_datas__bar_[chart_datas__bar_.Count - 1];
							// Merging keeps the extreme high and low, takes the newer close and
							// open interest, and sums the tick and volume buckets and the amount.
							if (data.DateTime == utcOut)
							{
								if (bar.High > data.High) data.High = bar.High;
								if (bar.Low < data.Low) data.Low = bar.Low;
								data.Close = bar.Close;
								data.UpTicks += bar.UpTicks;
								data.UpVolume += bar.UpVolume;
								data.UnchangedTicks += bar.UnchangedTicks;
								data.UnchangedVolume += bar.UnchangedVolume;
								data.DownTicks += bar.DownTicks;
								data.DownVolume += bar.DownVolume;
                                data.TotalAmount += bar.TotalAmount;
                                data.OpenInterest = bar.OpenInterest;
							}
							else
							{
								// The previous bar is marked closed before the incoming bar is
								// appended.
								data.Status |= BarStatus.eBS_BAR_CLOSE;
								newflag = true;
							}
						}
						if (newflag)
						{
							// *** 如果 MC request 第一個時間就是Bar時間的話, 會造成異常
							bar.DateTime = utcOut;
							// The incoming object itself is stored, with its time and status
							// overwritten. Later merges change that same object.
							bar.Status = BarStatus.eBS_BAR_OPEN;
							chart_datas__bar_.Add(bar);
						}
						chart_changed = true;
					}
					finally
					{
						Monitor.Exit(chart_datas__bar_);
					}
                    break;
            }
        }

        /// <summary>
        /// Marks the last bar as closed, so the next conversion emits it and clears the list.
        /// chart_changed is set even when the list is empty.
        /// </summary>
        private void CloseBar_()
        {
            Monitor.Enter(chart_datas__bar_);
            try
            {
                if (chart_datas__bar_.Count > 0)
                {
                    CandlestickData data = chart_datas__bar_[chart_datas__bar_.Count - 1];
                    data.Status |= BarStatus.eBS_BAR_CLOSE;
                }
                chart_changed = true;
            }
            finally
            {
                Monitor.Exit(chart_datas__bar_);
            }
        }

        /// <summary>
        /// On a session opening, checks whether a continuous symbol now resolves to a different
        /// contract name. If so, in realtime mode it moves the subscription to the new contract and
        /// updates ChartSymb_ and field_.
        /// </summary>
        private void OnClearBefore()
        {
            MiddSymbol checkSymbol = TryGetMdcInfo(isLoadDst: true, historyOnly: true, RequestMode.eRM_RealTime);

            Log.Write(LogFlag.DebugWork, string.Format("TranCharts ChartSymb_.MdcName={0} Symb.MdcName={1}", ChartSymb_.MdcName, checkSymbol.MdcName));
            // Only symbols whose resolved condition is Continuous are checked.
            if(MdcCSApi.Condition.Continuous == checkSymbol.MdcCondition)
            {
				if(ChartSymb_.MdcName != checkSymbol.MdcName)
				{
					if (Parameter.Mode == RequestMode.eRM_RealTime)
					{
						if (sub_proxy_ != null)
						{
							Log.Write(LogFlag.PublicWork, string.Format("TranChart Unsubscribe Id = {0:X}, Symbol = {1}({2})", Id, sub_proxy_.Symbol.McName, sub_proxy_.Symbol.MdcName));
							// The old subscription is released and cleared before subscribing
							// again, so the two subscriptions never run side by side.
							DatafeedCenter.Guide.UnSubscribe(sub_proxy_);
							sub_proxy_ = null;
						}
						ChartSymb_ = checkSymbol;
						field_ = checkSymbol.MdcField;
						try
						{
							// If subscribing fails, sub_proxy_ stays null. The failure is logged
							// and not rethrown.
							sub_proxy_ = DatafeedCenter.Guide.Subscribe(checkSymbol, MdcField2Type(field_), sub_proxy_Change);
							Log.Write(LogFlag.PublicWork, string.Format("TranChart Subscribe Id = {0:X}, Symbol = {1}({2})", Id, sub_proxy_.Symbol.McName, sub_proxy_.Symbol.MdcName));
						}
						catch (Exception ex)
						{
							Log.Write(LogFlag.PublicWork, string.Format("TranChart Subscribe Fail Id = {0:X}, Symbol = {1}({2}), msg = {3}", Id, checkSymbol.McName, checkSymbol.MdcName, ex.Message));
                        }
					}
				}
			}
            // Reset on every call, whether or not the contract changed.
            lastQuotationTime = DateTime.MinValue;
        }
        /// <summary>
        /// Fixed-capacity queue of TickData. PushTick_ fills it for tick resolution, and
        /// cdt2STick2s empties it.
        /// </summary>
        private CycleQueue chart_datas__tick_ { get; set; }

        /// <summary>
        /// Dequeues every tick present when called and converts it to STick2, with UTC ticks and
        /// the given status bits ORed with the tick's own PriceInDepth bits. Returns null when the
        /// queue is empty.
        /// </summary>
        private STick2[] cdt2STick2s(Symbol symb, BarStatus Status)
        {
            STick2[] re = null;
            // The count is read once. Ticks queued during the loop stay for the next call.
            int count = chart_datas__tick_.Count;
            if (count > 0)
            {
                re = new STick2[count];
                for (int i = 0; i < count; i++)
                {
                    TickData tick = (TickData)chart_datas__tick_.Dequeue();
                    // Stored times are local to the symbol. The packed form carries them as UTC
                    // ticks.
                    re[i].Ticks = symb.ToUTC(tick.DateTime).Ticks;
                    re[i].Price = tick.Price;
                    re[i].Volume = tick.Volume;
                    re[i].Status = ((int)Status) | ((int)tick.PriceInDepth);
                }
            }
            return re;
        }

        /// <summary>
        /// Formats a packed tick for logging, with its time shown in the symbol's local time.
        /// </summary>
        private string S2LogString(Symbol symb, STick2 stick)
        {
            return string.Format("DT={0} P={1} V={2} S={3}", DateTimeKit.toYMDHmSs(symb.ToLocal(stick.AsDateTime)), stick.Price, stick.Volume, stick.Status);
        }
        /// <summary>
        /// Converts every pending bar to SBar2, ORing the given status bits with each bar's own
        /// status. It then keeps only an unfinished last bar. Returns null when there are no bars.
        /// </summary>
        private SBar2[] cdb2SBar2s(Symbol symb, BarStatus Status)
        {
            Monitor.Enter(chart_datas__bar_);
            try
            {
                SBar2[] re = null;
                if (chart_datas__bar_.Count > 0)
                {
                    re = new SBar2[chart_datas__bar_.Count];
                    int i = 0;
                    foreach (CandlestickData data in chart_datas__bar_)
                    {
                        re[i] = new SBar2();
                        re[i].Ticks = symb.ToUTC(data.DateTime).Ticks;
                        re[i].Open = data.Open;
                        re[i].High = data.High;
                        re[i].Low = data.Low;
                        re[i].Close = data.Close;
                        re[i].UpTicks = data.UpTicks;
                        re[i].UpVolume = data.UpVolume;
                        re[i].UnchangedTicks = data.UnchangedTicks;
                        re[i].UnchangedVolume = data.UnchangedVolume;
                        re[i].DownTicks = data.DownTicks;
                        re[i].DownVolume = data.DownVolume;
                        // The packed totals are calculated by SBar2 itself from the copied up,
                        // unchanged and down fields.
                        re[i].CalcTotalTicks();
                        re[i].CalcTotalVolume();
                        // **有些指數會回傳 AMOUNT(turnover) --> 而 TotalVoluem 是自行 Cal 最後會是0 所以這邊做修正
                        if (this.Symbol.Category == SymbolCategory.eSC_INDEX)
                        {
                            // For index symbols the calculated total volume is replaced by the
                            // accumulated amount.
                            re[i].TotalVolume = data.TotalAmount;
                        }
                        re[i].Status = ((int)Status) | ((int)data.Status);
                        i++;
                    }
                    // If the last bar is closed, the whole list has been sent and is cleared.
                    CandlestickData data2 = chart_datas__bar_[chart_datas__bar_.Count - 1];
                    if ((data2.Status & BarStatus.eBS_BAR_CLOSE) == BarStatus.eBS_BAR_CLOSE)
                    {
                        chart_datas__bar_.Clear();
                    }
                    else
                    {
                        // Otherwise only the last, still open bar is kept. Example: bars A
                        // (closed), B (closed) and C (open) emit A, B and C, and only C remains.
                        chart_datas__bar_.RemoveRange(0, chart_datas__bar_.Count - 1);
                        if ((chart_datas__bar_[0].Status & BarStatus.eBS_BAR_OPEN) == BarStatus.eBS_BAR_OPEN)
                        {
                            // The open flag is removed from the kept bar, so its next emission is
                            // not marked as a new opening bar. The XOR runs only when the bit is
                            // set.
                            chart_datas__bar_[0].Status ^= BarStatus.eBS_BAR_OPEN;
                        }
                    }
                }
                return re;
            }
            finally
            {
                Monitor.Exit(chart_datas__bar_);
            }
        }

        /// <summary>
        /// Formats a packed minute bar for logging, with every price and volume field and the local
        /// time.
        /// </summary>
        private static string S2LogString(Symbol symb, SBar2 sbar)
        {
            return string.Format("T={0} O={1} H={2} L={3} C={4} TV={5} TT={6} UV={7} UT={8} NV={9} NT={10} DV={11} DT={12} S={13}",
            DateTimeKit.toYMDHmSs(symb.ToLocal(sbar.AsDateTime)),
            sbar.Open, sbar.High, sbar.Low, sbar.Close, sbar.TotalVolume, sbar.TotalTicks, sbar.UpVolume, sbar.UpTicks, sbar.UnchangedVolume, sbar.UnchangedTicks, sbar.DownVolume, sbar.DownTicks, sbar.Status);
        }
        /// <summary>
        /// Same conversion and trimming as cdb2SBar2s, into SBarEx2 with open interest. There is no
        /// index amount substitution here.
        /// </summary>
        private SBarEx2[] cdb2SBarEx2s(Symbol symb, BarStatus Status)
        {
            Monitor.Enter(chart_datas__bar_);
            try
            {
                SBarEx2[] re = null;
                if (chart_datas__bar_.Count > 0)
                {
                    re = new SBarEx2[chart_datas__bar_.Count];
                    int i = 0;
                    foreach (CandlestickData data in chart_datas__bar_)
                    {
                        re[i] = new SBarEx2();
                        re[i].Ticks = symb.ToUTC(data.DateTime).Ticks;
                        re[i].Open = data.Open;
                        re[i].High = data.High;
                        re[i].Low = data.Low;
                        re[i].Close = data.Close;
                        re[i].UpTicks = data.UpTicks;
                        re[i].UpVolume = data.UpVolume;
                        re[i].UnchangedTicks = data.UnchangedTicks;
                        re[i].UnchangedVolume = data.UnchangedVolume;
                        re[i].DownTicks = data.DownTicks;
                        re[i].DownVolume = data.DownVolume;
                        re[i].CalcTotalTicks();
                        re[i].CalcTotalVolume();
                        // Open interest is copied as is, not calculated from other fields.
                        re[i].OpenInterest = data.OpenInterest;
                        re[i].Status = ((int)Status) | ((int)data.Status);
                        i++;
                    }
                    CandlestickData data2 = chart_datas__bar_[chart_datas__bar_.Count - 1];
                    if ((data2.Status & BarStatus.eBS_BAR_CLOSE) == BarStatus.eBS_BAR_CLOSE)
                    {
                        chart_datas__bar_.Clear();
                    }
                    else
                    {
                        chart_datas__bar_.RemoveRange(0, chart_datas__bar_.Count - 1);
                        if ((chart_datas__bar_[0].Status & BarStatus.eBS_BAR_OPEN) == BarStatus.eBS_BAR_OPEN)
                        {
                            chart_datas__bar_[0].Status ^= BarStatus.eBS_BAR_OPEN;
                        }
                    }
                }
                return re;
            }
            finally
            {
                Monitor.Exit(chart_datas__bar_);
            }
        }

        /// <summary>
        /// Formats a packed day bar for logging. Unlike the SBar2 overload it includes open
        /// interest.
        /// </summary>
        private static string S2LogString(Symbol symb, SBarEx2 sbar)
        {
            return string.Format("T={0} O={1} H={2} L={3} C={4} TV={5} TT={6} OI={7} UV={8} UT={9} NV={10} NT={11} DV={12} DT={13} S={14}",
            DateTimeKit.toYMDHmSs(symb.ToLocal(sbar.AsDateTime)),
            sbar.Open, sbar.High, sbar.Low, sbar.Close, sbar.TotalVolume, sbar.TotalTicks, sbar.OpenInterest, sbar.UpVolume, sbar.UpTicks, sbar.UnchangedVolume, sbar.UnchangedTicks, sbar.DownVolume, sbar.DownTicks,
            sbar.Status);
        }

        /// <summary>
        /// A single trade or depth-derived price point. It is carried through the live buffer and
        /// the tick queue, or merged into bars.
        /// </summary>
        internal class TickData
        {
            public DateTime DateTime;
            public double Price;
            public uint Volume;
            public uint Amount;
            /// <summary>
            /// Status bits describing where the price sits relative to the quotes. cdt2STick2s ORs
            /// them into the packed status.
            /// </summary>
            public BarStatus PriceInDepth;

            public TickData(DateTime dateTime, double price, uint volume, uint amt, BarStatus priceInDepth)
            {
                DateTime = dateTime;
                Price = price;
                Volume = volume;
                PriceInDepth = priceInDepth;
                Amount = amt;
            }
        }

        /// <summary>
        /// A bar under construction. PushTick_ and PushBar_ change it in place while it is the last
        /// entry of the bar list.
        /// </summary>
        internal class CandlestickData
        {
            public DateTime DateTime;
            public double Open;
            public double High;
            public double Low;
            public double Close;
            public uint UpVolume, DownVolume, UnchangedVolume;
            public uint TotalAmount; // 用於有交易量的Tick中, 如果mc_Deal,Volume = 0, Amount > 0是使用它計算K棒TotalVolume
            public uint UpTicks, DownTicks, UnchangedTicks;
            public float OpenInterest;
            public BarStatus Status;

            /// <summary>
            /// Calculated on every read from the three volume buckets, so it changes whenever a
            /// merge adds volume to any of them.
            /// </summary>
            public uint TotalVolume
            {
                get { return UpVolume + UnchangedVolume + DownVolume; }
            }

            public uint TotalTicks
            {
                get { return UpTicks + UnchangedTicks + DownTicks; }
            }

            /// <summary>
            /// Starts a bar from one tick. All four prices equal the tick price, and the tick
            /// counts as one unchanged tick with its volume.
            /// </summary>
            public CandlestickData(DateTime dateTime, double price, uint volume, uint amt)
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
                // Callers replace this with eBS_BAR_OPEN when the bar is appended.
                Status = BarStatus.eBS_BAR_INSIDE;
            }

            /// <summary>
            /// Copies a market-data bar, casting the volumes, the amount and the open interest to
            /// the narrower field types.
            /// </summary>
            public CandlestickData(Mdcs_Candlestick tick)
            {
                DateTime = tick.DateTime;
                Open = tick.OpenPrice;
                High = tick.HighestPrice;
                Low = tick.LowestPrice;
                Close = tick.ClosePrice;
                UpTicks = tick.UpTicks;
                UpVolume = (uint)tick.UpVolume;
                UnchangedTicks = tick.UnchangedTicks;
                UnchangedVolume = (uint)tick.UnchangedVolume;
                DownTicks = tick.DownTicks;
                DownVolume = (uint)tick.DownVolume;
                TotalAmount = (uint)tick.TotalAmount;
                OpenInterest = (float)tick.OpenInterest;
                Status = BarStatus.eBS_BAR_INSIDE;
            }
        }
        #endregion
    }
}
