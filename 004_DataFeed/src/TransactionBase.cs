/*
 * Defines the abstract base for a market-data subscription transaction and the abstract base for
 * its parameters, along with static helpers that translate between this feed's enums and MdcCSApi
 * types. A transaction starts in NotWork. WorkStart and WorkStop run the subclass's doStart and
 * doStop while holding a lock on the instance, and each reports success by checking the State the
 * subclass leaves behind. Any exception forces CancelWork. onRepair returns a transaction that has
 * been stuck in WorkRequest for more than 30 seconds to NotWork, so a later WorkStart can try
 * again. pleaseDoOne and onRefresh divide calls to doOne between realtime mode and refresh mode.
 * TryGetMdcInfo resolves the subscribed symbol to an exchange MiddSymbol, converting
 * continuous-month codes where needed. The GetDatetimePriceVolume overloads pull time, price and
 * volume out of depth and quotation records.
 */
using System;
using System.Collections.Generic;
using TSSupport.DataFeeds;
using System.Threading;
using SvcGuide;
using MdcCSApi;
using SymbolCategory = TSSupport.DataFeeds.SymbolCategory;

namespace DataFeed
{
    /// <summary>
    /// Subclasses supply doStart, doStop and doOne and must drive State themselves, because its
    /// setter is protected. WorkStart, WorkStop and onRepair all lock on the instance itself, so
    /// any subclass code that locks on this shares the same monitor.
    /// </summary>
    public abstract class TransactionBase
    {
        /// <summary>
        /// Holds the caller's parameter object. The constructor guarantees it is non-null, and
        /// ToString prints it.
        /// </summary>
        protected Object m_Parameter;
        protected DataFeed.ToConMon.CConSmybol m_ConSmybol = null;

        /// <summary>
        /// Used by onRepair: a WorkRequest older than this many seconds is reset to NotWork.
        /// </summary>
        private const int WorkRequest_Timeout_Second_ = 30; //Second
        /// <summary>
        /// Write through the State property rather than this field, so that entering WorkRequest
        /// also stamps WorkRequestTime_.
        /// </summary>
        private WorkState State_;
        /// <summary>
        /// Local wall-clock time of the last assignment of WorkRequest to State. It is refreshed
        /// even when State was already WorkRequest, which restarts the onRepair timeout.
        /// </summary>
        private DateTime WorkRequestTime_;
        /// <summary>
        /// It is not created in this class. WorkStop disposes it before taking the lock, whatever
        /// the current state, and the null-conditional call lets a transaction that never created a
        /// timer stop normally.
        /// </summary>
        protected System.Threading.Timer ReSubcribeTimer;

        /// <summary>建構。</summary>
        /// <param name="mode"></param>
        /// <param name="parameter"></param>
        protected TransactionBase(DatafeedCenter dfc, int viewId, int id, Symbol symb, TransactionMode mode, object parameter)
        {
            // dfc is dereferenced on the next line, so a null center fails with
            // NullReferenceException rather than ArgumentNullException.
            this.DatafeedCenter = dfc;
            // The view is looked up once here and kept. ToString and ToStringId read View.Id
            // later.
            this.View = dfc.GetView(viewId);
            this.Id = (int)id;
            // symb and parameter are rejected when null. The checks run after DatafeedCenter, View
            // and Id are already assigned, but the object is never returned in that case.
            this.Symbol = symb ?? throw new System.ArgumentNullException("symb");
            this.Mode = mode;
            this.m_Parameter = parameter ?? throw new System.ArgumentNullException("parameter");
            // Starting in NotWork is what allows the first WorkStart to reach doStart.
            this.State = WorkState.NotWork;
        }
        public DatafeedCenter DatafeedCenter { get; private set; }
        /// <summary>取得此交易所屬的子視窗物件。</summary>
        public View View { get; private set; }
        /// <summary>取得系統自動配號的交易 ID。</summary>
        public int Id { get; private set; }
        /// <summary>取得交易模式。
        /// <remarks>此屬性為唯讀，且在 <see cref="TransactionBase"/> 實體化時便已固定。</remarks>
        /// </summary>
        /// <value>交易模式，請參考 <see cref="TransactionMode"/> 列舉型別。</value>
        public TransactionMode Mode { get; private set; }

        /// <summary>取得欲訂閱的商品物件。</summary>
        public Symbol Symbol { get; private set; }
        /// <summary>取得此訂閱交易的運作狀態。</summary>
        public WorkState State
        {
            get
            {
                return this.State_;
            }
            protected set
            {
                // Stamping the time here, rather than in each subclass, keeps the onRepair timeout
                // correct for every path that enters WorkRequest.
                if (value == WorkState.WorkRequest)
                {
                    this.WorkRequestTime_ = DateTime.Now;
                }
                this.State_ = value;
            }
        }
        /// <summary>開始運轉此交易。
        /// <para>此方法會逼迫此交易往下一個 <see cref="State"/> 運行。</para></summary>
        /// <returns>若沒有任何異常狀態，而且交易已經不會再從 <see cref="WorkState.NotWork"/> 狀態繼續往下運轉時，則傳回 true。</returns>
        /// <seealso cref="WorkStop"/>
        public Boolean WorkStart()
        {
            // Only a transaction in NotWork is started; in any other state the call returns false
            // without doing anything. For example, if doStart sets State to WorkRequest, the
            // method returns true. If doStart returns without changing State, it returns false,
            // and a later call will run doStart again.
            try
            {
                // The lock keeps two threads from both seeing NotWork and both calling doStart.
                lock (this)
                {
                    switch (this.State)
                    {
                        case WorkState.NotWork:
                            this.doStart();
                            return this.State != WorkState.NotWork;
                    }
                }
            }
            catch (Exception ex)
            {
                // This runs after the lock has been released. From CancelWork, WorkStart does
                // nothing until something sets the state back to NotWork.
                this.State = WorkState.CancelWork;
                Log.Write(ex);
            }
            return false;
        }
        /// <summary>
        /// 暫時取消此交易。
        /// <para>此方法會逼迫此交易往下一個 <see cref="State"/> 運行。</para>
        /// <para>本方法之所以設計為一個非 Virtual 的實作，乃是不給一般開發者在重寫此方法時，耍小聰明忘了去呼叫 base 的這個方法。</para></summary>
        /// <returns>若沒有任何異常狀態，而且交易已經不會再從除非重新進行 <see cref="WorkStart"/> 動作時，傳回 true。</returns>
        /// <remarks><para>本方法之所以設計為一個非 Virtual 的實作，乃是不給一般開發者在重寫此方法時，耍小聰明忘了去呼叫 base.WorkStop()。</para></remarks>
        /// <seealso cref="WorkStart"/>
        public Boolean WorkStop()
        {
            // The timer is disposed even when the state check below makes this call a no-op, so
            // calling stop always cancels a pending resubscribe.
            ReSubcribeTimer?.Dispose();
            try
            {
                lock (this)
                {
                    switch (this.State)
                    {
                        // Only WorkRequest and Working are stopped. NotWork, Done and CancelWork
                        // fall through and return false.
                        case WorkState.WorkRequest:
                        case WorkState.Working:
                            this.doStop();
                            // Returns true only if doStop leaves the transaction in Done. Any
                            // other resulting state returns false, but the call still happened.
                            return this.State == WorkState.Done;
                    }
                }
            }
            catch (Exception ex)
            {
                this.State = WorkState.CancelWork;
                Log.Write(ex);
            }
            return false;
        }

        /// <summary>
        /// WorkStart reports success only if this changes State away from NotWork; a thrown
        /// exception becomes CancelWork.
        /// </summary>
        protected abstract void doStart();
        /// <summary>
        /// WorkStop reports success only if this leaves State at Done.
        /// </summary>
        protected abstract void doStop();
        /// <summary>
        /// Invoked through pleaseDoOne in realtime mode or through onRefresh in refresh mode, never
        /// by both for the same RealtimeWork value.
        /// </summary>
        protected abstract void doOne();

        protected string m_SymbolName = string.Empty;

        /// <summary>
        /// A Refresh parameter of zero means realtime. The value is read on every call, so changing
        /// the parameter at runtime switches the dispatch mode on the next call. Subclasses may
        /// override this to force either mode.
        /// </summary>
        protected virtual Boolean RealtimeWork
        {
            get
            {
                return this.DatafeedCenter.Guide.Params.Refresh == 0;
            }
        }

        /// <summary>確認在即時或更新駔型態下，是否處於可使用的狀態。</summary>
        protected void pleaseDoOne()
        {
            // In refresh mode the request is simply dropped; doOne then runs only when the center
            // calls onRefresh.
            if (this.RealtimeWork)
            {
                this.doOne();
            }
        }
        /// <summary>
        /// Does the reverse of pleaseDoOne: doOne runs only when RealtimeWork is false, so realtime
        /// transactions ignore periodic refresh ticks.
        /// </summary>
        internal void onRefresh()
        {
            if (!this.RealtimeWork)
            {
                this.doOne();
            }
        }

        /// <summary>
        /// Recovers requests that never completed. For example, with a request stamped at 10:00:00,
        /// a call at 10:00:31 gives 31 &gt; 30 and resets the state to NotWork. A call at exactly
        /// 10:00:30 does not reset it. Every other state is left unchanged. The check uses
        /// DateTime.Now, so a change to the system clock shifts the measured wait.
        /// </summary>
        protected internal virtual void onRepair()
        {
            lock (this)
            {
                switch (this.State)
                {
                    case WorkState.WorkRequest:
                        if ((DateTime.Now - this.WorkRequestTime_).TotalSeconds > WorkRequest_Timeout_Second_)
                        {
                            // Returning to NotWork lets the next WorkStart call doStart again;
                            // nothing here resends the request by itself.
                            this.State = WorkState.NotWork;
                        }
                        break;
                    case WorkState.NotWork:
                        break;
                }
            }
        }

        /// <summary>
        /// A null symbol, a symbol with no field, or a field ordered at or after HighLimitPrice in
        /// the enum selects a bar or tick type from the resolution. Any other field always selects
        /// quotation data, whatever r is.
        /// </summary>
        public static MdcCSApi.DataType MdcDataType(SvcGuide.MiddSymbol symb, TSSupport.DataFeeds.Resolution r)
        {
            if (symb == null || symb.MdcField == SvcGuide.DataField.NullDataField || symb.MdcField >= SvcGuide.DataField.HighLimitPrice)
            {
                switch (r)
                {
                    case TSSupport.DataFeeds.Resolution.eR_TICK:
                        return MdcCSApi.DataType.eMdcDataTypeTick;
                    case TSSupport.DataFeeds.Resolution.eR_MINUTE:
                        return MdcCSApi.DataType.eMdcDataTypeMinKBar;
                    case TSSupport.DataFeeds.Resolution.eR_DAY:
                        return MdcCSApi.DataType.eMdcDataTypeDayKBar;
                }
            }
            else
            {
                return MdcCSApi.DataType.eMdcDataTypeQuot;
            }
            // Reached only in the resolution branch, when r is not tick, minute or day; such
            // resolutions are requested as ticks.
            return MdcCSApi.DataType.eMdcDataTypeTick;
        }

        /// <summary>
        /// Groups single fields into the quotation block that carries them. The five bid and ask
        /// price levels map to Depth; no field and HighLimitPrice map to Total; the buy and sell
        /// counts and the inner and outer volumes map to DealExtra; the depth counts and ask-order
        /// fields map to DepthExtra.
        /// </summary>
        public static MdcCSApi.QuotationType MdcField2Type(SvcGuide.DataField field)
        {
            switch (field)
            {
                case SvcGuide.DataField.BuyPrice1:
                case SvcGuide.DataField.SellPrice1:
                case SvcGuide.DataField.BuyPrice2:
                case SvcGuide.DataField.SellPrice2:
                case SvcGuide.DataField.BuyPrice3:
                case SvcGuide.DataField.SellPrice3:
                case SvcGuide.DataField.BuyPrice4:
                case SvcGuide.DataField.SellPrice4:
                case SvcGuide.DataField.BuyPrice5:
                case SvcGuide.DataField.SellPrice5:
                    return MdcCSApi.QuotationType.QuotationType_Depth;
                case SvcGuide.DataField.NullDataField:
                case SvcGuide.DataField.HighLimitPrice:
                    return MdcCSApi.QuotationType.QuotationType_Total;
                case SvcGuide.DataField.BuyCount:
                case SvcGuide.DataField.SellCount:
                case SvcGuide.DataField.InnVolume:
                case SvcGuide.DataField.OutVolume:                    
                    return MdcCSApi.QuotationType.QuotationType_DealExtra;
                case SvcGuide.DataField.BuyDepthCount:
                case SvcGuide.DataField.SellDepthCount:
                case SvcGuide.DataField.AskOrderBuy:
                case SvcGuide.DataField.AskOrderSell:
                    return MdcCSApi.QuotationType.QuotationType_DepthExtra;
                default:
                    // Any other field yields the value -1 cast to QuotationType, so callers must
                    // test for it rather than rely on a named member.
                    return (QuotationType)(-1);
            }
        }

        /// <summary>
        /// NoData and any unlisted value are reported as a trade between ask and bid, so this
        /// method never fails.
        /// </summary>
        public static TSSupport.DataFeeds.BarStatus PriceInDepth2BarStatus(PriceInDepth PriceInDepth)
        {
            switch (PriceInDepth)
            {
                case PriceInDepth.PriceInDepth_Bid:
                    return BarStatus.eBS_BAR_TRADE_BID;
                case PriceInDepth.PriceInDepth_AboveAsk:
                    return BarStatus.eBS_BAR_TRADE_ABOVE_ASK;
                case PriceInDepth.PriceInDepth_Between:
                    return BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID;
                case PriceInDepth.PriceInDepth_BelowBid:
                    return BarStatus.eBS_BAR_TRADE_BELOW_BID;
                case PriceInDepth.PriceInDepth_Ask:
                    return BarStatus.eBS_BAR_TRADE_ASK;
                case PriceInDepth.PriceInDepth_NoData:
                default:
                    return BarStatus.eBS_BAR_TRADE_BETWEEN_ASK_BID;
            }
        }

        /// <summary>
        /// Looks at the part of the name before the first underscore and checks whether it ends in
        /// '1' or '2'. For example, "ABC1_X" gives "ABC1", so true; "ABC" gives false. An empty
        /// name, or one that starts with '_', leaves an empty first part, and indexing its last
        /// character throws IndexOutOfRangeException.
        /// </summary>
        private bool chkContiFut(string symbol)
        {
            string[] symbols = symbol.Split('_');
            if (symbols[0][symbols[0].Length - 1] == '1' || symbols[0][symbols[0].Length - 1] == '2')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the text for the C001 error. It lists the loaded exchange keys each preceded by a
        /// space, for example " A B" for keys A and B, or a fixed message when no exchanges are
        /// loaded.
        /// </summary>
        private string ExchList()
        {
            string str = "";
            if (this.DatafeedCenter.Guide.SymbolCenter.McExchanges.Count == 0)
            {
                str = "SymbolCentrt.McExchanges.Count = 0";
            }
            else
            {
                foreach (KeyValuePair<string, MCExchange> kvp in this.DatafeedCenter.Guide.SymbolCenter.McExchanges)
                {
                    str = str + " " + kvp.Key;
                }
            }
            return str;
        }
        /// <summary>
        /// Called by TryGetMdcInfo only after a symbol lookup misses; the same table is then
        /// searched again.
        /// </summary>
        private void ReLoadSymbolFile(MCExchange exch)
        {
            exch.LoadSymbolFile(SvcGuide.EnBrokerage._Undefine_);
        }

        /// <summary>
        /// Falls back on the exchange's own name translation when the symbol file has no entry. An
        /// empty or null translated name means the exchange cannot map the name, and null is
        /// returned. Otherwise a MiddSymbol is built from the transaction's exchange name and
        /// description, the translated code, name and field, and the given condition. The remaining
        /// constructor arguments are fixed literals.
        /// </summary>
        private MiddSymbol TryCreateBeforeSymbol(MCExchange exch, string SymbName, MdcCSApi.Condition MdcCond)
        {
            MiddSymbol symbol = null;
            string McName;
            string McCode;
            SvcGuide.DataField MdcField;
            McName = exch.McName2Mdc(SymbName, out McCode, out MdcField);
            if (!string.IsNullOrEmpty(McName))
            {
                symbol = new SvcGuide.MiddSymbol(this.Symbol.Exchange.Name, SymbName, this.Symbol.Description, McCode, -1, exch.MdcExchCode, McName, MdcField, 0, MdcCond, "NTD", 0d, "P");
            }
            return symbol;
        }

        /// <summary>
        /// Returns null only when Symbol or its Exchange is null; every other failure throws. C001
        /// means the exchange is not loaded. C003 or InvalidDataException means the
        /// continuous-month conversion failed. C002 means no symbol could be found or built. The
        /// iMode argument decides whether a converted continuous future is looked up by its
        /// converted name (realtime) or by its original name.
        /// </summary>
        protected MiddSymbol TryGetMdcInfo(bool throwQcMarket = true, bool throwQcName = true, TSSupport.DataFeeds.RequestMode iMode = TSSupport.DataFeeds.RequestMode.eRM_RealTime)
        {
            if (this.Symbol == null || this.Symbol.Exchange == null)
            {
                return null;
            }
            MCExchange exch;
            if (!this.DatafeedCenter.Guide.SymbolCenter.McExchanges.TryGetValue(this.Symbol.Exchange.Name, out exch))
            {
                // Lists the exchanges that are loaded, so a misspelled or unloaded exchange name
                // can be spotted in the message.
                throw new Exception(String.Format("[C001]不支援 {0} 交易所的行情[{1}]", this.Symbol.Exchange.Name, ExchList()));
            }
            // Saves the original name so that Symbol.Name can be restored after the realtime
            // branch rewrites it temporarily.
            string ktSymbolName = this.Symbol.Name;
            string symbolName = this.Symbol.Name;
            // Zero unless the continuous conversion changes the name, in which case it becomes
            // Condition_CurWeek. It is written onto the returned symbol in either case.
            MdcCSApi.Condition MdcCond = 0;

            // Conversion applies to futures whose code ends in 1 or 2 before any underscore, and
            // to every index, future and stock option, whatever its name.
            if ((this.chkContiFut(this.Symbol.Name) && this.Symbol.Category == TSSupport.DataFeeds.SymbolCategory.eSC_FUTURE) ||
                (this.Symbol.Category == TSSupport.DataFeeds.SymbolCategory.eSC_INDEXOPTION ||
                this.Symbol.Category == TSSupport.DataFeeds.SymbolCategory.eSC_FUTUREOPTION ||
                this.Symbol.Category == TSSupport.DataFeeds.SymbolCategory.eSC_STOCKOPTION))
            {
                symbolName = DatafeedCenter.Guide.ContinuousCodeGet(this.Symbol.Exchange.Name, this.Symbol.Name, false);

                // A null result is logged and thrown as C003. The literal timeout text and an
                // empty string come back as results rather than exceptions, so they are turned
                // into InvalidDataException here.
                if (symbolName == null)
                {
                    Log.Write(LogFlag.PublicWork, String.Format("[C003]無法轉換 {0} 連續月商品代碼", this.Symbol.Name));
                    throw new Exception(String.Format("[C003]無法轉換 {0} 連續月商品代碼", this.Symbol.Name));
                }
                else if (symbolName == "Request wait timeout")
                    throw new System.IO.InvalidDataException(symbolName);
                else if (symbolName == "")
                    throw new System.IO.InvalidDataException("ContinuousCodeGet NULL");

                // An unchanged name keeps condition zero and skips the rename. A changed name
                // marks the request as current-week. In realtime mode it also puts the converted
                // name into Symbol.Name, where the step below picks it up for non-option symbols.
                if (this.Symbol.Name != symbolName)
                {
                    MdcCond = MdcCSApi.Condition.Condition_CurWeek;
                    if (TSSupport.DataFeeds.RequestMode.eRM_RealTime == iMode)
                    {
                        Log.Write(LogFlag.PublicWork, "[Continuous change] Sybmol " + this.Symbol.Name + " => " + symbolName);
                        this.Symbol.Name = symbolName;
                    }
                }
            }
            // For non-option symbols this rereads Symbol.Name. Tracing a future named "ABC1" that
            // converts to "X": in realtime Symbol.Name is "X", so the lookup uses "X". In other
            // modes Symbol.Name is still "ABC1", so the lookup uses "ABC1" with condition CurWeek.
            // Options keep the converted name in every mode.
            if (this.Symbol.Category != SymbolCategory.eSC_INDEXOPTION &&
                this.Symbol.Category != SymbolCategory.eSC_FUTUREOPTION &&
                this.Symbol.Category != SymbolCategory.eSC_STOCKOPTION)
            {
                symbolName = this.Symbol.Name;
            }
            // Restores the caller-visible name. No statement between the rename and this point can
            // throw, so Symbol.Name holds its original value again when the method returns or
            // throws later.
            if (ktSymbolName != this.Symbol.Name)
            {
                this.Symbol.Name = ktSymbolName;
            }
            MiddSymbol symbol;
            // The lookup has three stages: the loaded table, the table again after reloading the
            // symbol file, and finally a symbol built from the exchange's name translation.
            if (!exch.Symbols.TryGetValue(symbolName, out symbol))
            {
                this.ReLoadSymbolFile(exch);
                if (!exch.Symbols.TryGetValue(symbolName, out symbol))
                {
                    symbol = this.TryCreateBeforeSymbol(exch, symbolName, MdcCond);
                }
            }
            if (symbol == null)
            {
                Log.Write(LogFlag.PublicWork, String.Format("[C002]無法轉換 {0} 商品代碼，請嘗試重新載入商品清單", symbolName));
                throw new Exception(String.Format("[C002]無法轉換 {0} 商品代碼，請嘗試重新載入商品清單", symbolName));
            }
            // This writes to the object held in the exchange's symbol table when the symbol was
            // found there, so later lookups of the same entry see the condition from this call.
            symbol.MdcCondition = MdcCond;
            // When the lookup name differs from the subscribed name, the symbol is relabelled with
            // the subscribed name. For example, a lookup by "X" for subscribed "ABC1" sets McName
            // and McDesc to "ABC1".
            if (symbolName != this.Symbol.Name)
            {
                symbol.McName = this.Symbol.Name;
                symbol.McDesc = this.Symbol.Name;
            }
            return symbol;
        }
        /// <summary>
        /// Reads one bid or ask level from a depth record without checking any presence or update
        /// flags, so every supported field returns true. The volume is cast to uint. Any other
        /// field yields DateTime.MinValue, 0, 0 and false.
        /// </summary>
        public static bool GetDatetimePriceVolume(ref MdcCSApi.Mdcs_Depth Depth, DataField field, out System.DateTime outDateTime, out double outPrice, out uint outVolume)
        {
            switch (field)
            {
                case SvcGuide.DataField.BuyPrice1:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.BidPrice1;
                    outVolume = (uint)Depth.BidVolume1;
                    return true;
                case SvcGuide.DataField.SellPrice1:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.AskPrice1;
                    outVolume = (uint)Depth.AskVolume1;
                    return true;
                case SvcGuide.DataField.BuyPrice2:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.BidPrice2;
                    outVolume = (uint)Depth.BidVolume2;
                    return true;
                case SvcGuide.DataField.SellPrice2:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.AskPrice2;
                    outVolume = (uint)Depth.AskVolume2;
                    return true;
                case SvcGuide.DataField.BuyPrice3:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.BidPrice3;
                    outVolume = (uint)Depth.BidVolume3;
                    return true;
                case SvcGuide.DataField.SellPrice3:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.AskPrice3;
                    outVolume = (uint)Depth.AskVolume3;
                    return true;
                case SvcGuide.DataField.BuyPrice4:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.BidPrice4;
                    outVolume = (uint)Depth.BidVolume4;
                    return true;
                case SvcGuide.DataField.SellPrice4:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.AskPrice4;
                    outVolume = (uint)Depth.AskVolume4;
                    return true;
                case SvcGuide.DataField.BuyPrice5:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.BidPrice5;
                    outVolume = (uint)Depth.BidVolume5;
                    return true;
                case SvcGuide.DataField.SellPrice5:
                    outDateTime = Depth.DateTime;
                    outPrice = Depth.AskPrice5;
                    outVolume = (uint)Depth.AskVolume5;
                    return true;
                default:
                    outDateTime = DateTime.MinValue;
                    outPrice = 0;
                    outVolume = 0;
                    return false;
            }
        }
        /// <summary>
        /// Reads the value for the symbol's field from the matching block of a quotation. Each case
        /// first requires the block's presence flags and otherwise returns false with MinValue, 0
        /// and 0. For count and volume-extra fields the value comes back in outPrice and outVolume
        /// stays 0.
        /// </summary>
        public static bool GetDatetimePriceVolume(ref MdcCSApi.Mdcs_Quotation Quotation, SvcGuide.MiddSymbol symbol, out System.DateTime outDateTime, out double outPrice, out uint outVolume)
        {
            outDateTime = DateTime.MinValue;
            outPrice = 0;
            outVolume = 0;
            switch (symbol.MdcField)
            {
                case SvcGuide.DataField.NullDataField:  //.Last:
                case SvcGuide.DataField.HighLimitPrice:
                    // Both the time and the last price must be present. A record carrying only
                    // other deal columns returns false.
                    if (!Quotation.Deal._flag.IsExistAll(QuotColumnDeal.Quot_ColumnDeal_DateTime | QuotColumnDeal.Quot_ColumnDeal_LastPrice))
                        return false;
                    outDateTime = Quotation.Deal.DateTime;
                    outPrice = Quotation.Deal.LastPrice;
                    // Stocks report the deal amount as volume; every other category reports the
                    // deal volume.
                    if (SymbolCategory.eSC_STOCK == (TSSupport.DataFeeds.SymbolCategory)symbol.McCate)
                    {
                        outVolume = (uint)Quotation.Deal.Amount;
                    }
                    else
                    {
                        outVolume = (uint)Quotation.Deal.Volume;
                    }
                    return true;
                case DataField.BuyPrice1:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    // In addition to presence, the level's own price must be flagged as updated in
                    // this record, so records that only change other levels are skipped.
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_BidPrice1))
                        return false;//otherwise cause duplicate  
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice1;
                    outVolume = (uint)Quotation.Depth.BidVolume1;
                    return true;
                case DataField.SellPrice1:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_AskPrice1))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice1;
                    outVolume = (uint)Quotation.Depth.AskVolume1;
                    return true;
                case DataField.BuyPrice2:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_BidPrice2))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice2;
                    outVolume = (uint)Quotation.Depth.BidVolume2;
                    return true;
                case DataField.SellPrice2:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_AskPrice2))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice2;
                    outVolume = (uint)Quotation.Depth.AskVolume2;
                    return true;
                case DataField.BuyPrice3:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_BidPrice3))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice3;
                    outVolume = (uint)Quotation.Depth.BidVolume3;
                    return true;
                case DataField.SellPrice3:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_AskPrice3))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice3;
                    outVolume = (uint)Quotation.Depth.AskVolume3;
                    return true;
                case DataField.BuyPrice4:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_BidPrice4))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice4;
                    outVolume = (uint)Quotation.Depth.BidVolume4;
                    return true;
                case DataField.SellPrice4:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_AskPrice4))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice4;
                    outVolume = (uint)Quotation.Depth.AskVolume4;
                    return true;
                case DataField.BuyPrice5:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_BidPrice5))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice5;
                    outVolume = (uint)Quotation.Depth.BidVolume5;
                    return true;
                case DataField.SellPrice5:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    if (!Quotation.Depth._flag.IsUpdateSome(QuotColumnDepth.Quot_ColumnDepth_AskPrice5))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice5;
                    outVolume = (uint)Quotation.Depth.AskVolume5;
                    return true;
                // The buy and sell counts require only the symbol and time flags, with no update
                // check, so every such record returns true. The inner and outer volumes below also
                // require their own update flag.
                case DataField.BuyCount:
                    if (!Quotation.Deal_Extra._flag.IsExistAll(QuotColumnDealExtra.Quot_ColumnDealExtra_Symbol | QuotColumnDealExtra.Quot_ColumnDealExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Deal_Extra.DateTime;
                    outPrice = (double)Quotation.Deal_Extra.AskCount;
                    return true;
                case DataField.SellCount:
                    if (!Quotation.Deal_Extra._flag.IsExistAll(QuotColumnDealExtra.Quot_ColumnDealExtra_Symbol | QuotColumnDealExtra.Quot_ColumnDealExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Deal_Extra.DateTime;
                    outPrice = (double)Quotation.Deal_Extra.BidCount;
                    return true;
                case DataField.InnVolume:
                    if (!Quotation.Deal_Extra._flag.IsExistAll(QuotColumnDealExtra.Quot_ColumnDealExtra_Symbol | QuotColumnDealExtra.Quot_ColumnDealExtra_DateTime))
                        return false;
                    if (!Quotation.Deal_Extra._flag.IsUpdateSome(QuotColumnDealExtra.Quot_ColumnDealExtra_InnVolume))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Deal_Extra.DateTime;
                    outPrice = (double)Quotation.Deal_Extra.InnVolume;
                    return true;
                case DataField.OutVolume:
                    if (!Quotation.Deal_Extra._flag.IsExistAll(QuotColumnDealExtra.Quot_ColumnDealExtra_Symbol | QuotColumnDealExtra.Quot_ColumnDealExtra_DateTime))
                        return false;
                    if (!Quotation.Deal_Extra._flag.IsUpdateSome(QuotColumnDealExtra.Quot_ColumnDealExtra_OutVolume))
                        return false;//otherwise cause duplicate
                    outDateTime = Quotation.Deal_Extra.DateTime;
                    outPrice = (double)Quotation.Deal_Extra.OutVolume;
                    return true;
                // The depth-extra fields require only the symbol and time flags and have no update
                // check.
                case DataField.AskOrderSell:
                    if (!Quotation.Depth_Extra._flag.IsExistAll(QuotColumnDepthExtra.Quot_ColumnDepthExtra_Symbol | QuotColumnDepthExtra.Quot_ColumnDepthExtra_DateTime)) return false;
                    outDateTime = Quotation.Depth_Extra.DateTime;
                    outPrice =(double)Quotation.Depth_Extra.AskCount;
                    return true;
                case DataField.AskOrderBuy:
                    if (!Quotation.Depth_Extra._flag.IsExistAll(QuotColumnDepthExtra.Quot_ColumnDepthExtra_Symbol | QuotColumnDepthExtra.Quot_ColumnDepthExtra_DateTime)) return false;
                    outDateTime = Quotation.Depth_Extra.DateTime;
                    outPrice = (double)Quotation.Depth_Extra.AskVolume;
                    return true;
                case DataField.BuyDepthCount:
                    if (!Quotation.Depth_Extra._flag.IsExistAll(QuotColumnDepthExtra.Quot_ColumnDepthExtra_Symbol | QuotColumnDepthExtra.Quot_ColumnDepthExtra_DateTime)) return false;
                    outDateTime = Quotation.Depth_Extra.DateTime;
                    outPrice = (double)Quotation.Depth_Extra.BidCount;
                    return true;
                case DataField.SellDepthCount:
                    if (!Quotation.Depth_Extra._flag.IsExistAll(QuotColumnDepthExtra.Quot_ColumnDepthExtra_Symbol | QuotColumnDepthExtra.Quot_ColumnDepthExtra_DateTime)) return false;
                    outDateTime = Quotation.Depth_Extra.DateTime;
                    outPrice =(double)Quotation.Depth_Extra.BidVolume;
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Same field mapping as the overload above, plus an opening value: the deal open price for
        /// the last-price fields and the matching Open counterpart for each extra field. It stays 0
        /// for depth levels. Unlike the other overload, depth levels and inner and outer volumes
        /// have no update-flag check, so every record with the required presence flags returns
        /// true.
        /// </summary>
        public static bool GetDatetimePriceVolume(ref MdcCSApi.Mdcs_Quotation Quotation, SvcGuide.MiddSymbol symbol, out System.DateTime outDateTime, out double outPrice, out uint outVolume, out double outOpenPrice)
        {
            outDateTime = DateTime.MinValue;
            outPrice = 0;
            outVolume = 0;
            outOpenPrice = 0;
            switch (symbol.MdcField)
            {
                case SvcGuide.DataField.NullDataField:  //.Last:
                case SvcGuide.DataField.HighLimitPrice:
                    if (!Quotation.Deal._flag.IsExistAll(QuotColumnDeal.Quot_ColumnDeal_DateTime | QuotColumnDeal.Quot_ColumnDeal_LastPrice))
                        return false;
                    outDateTime = Quotation.Deal.DateTime;
                    outPrice = Quotation.Deal.LastPrice;
                    // Read without its own presence flag; only the time and last price are checked
                    // above.
                    outOpenPrice = Quotation.Deal.OpenPrice;
                    if (SymbolCategory.eSC_STOCK == (TSSupport.DataFeeds.SymbolCategory)symbol.McCate)
                    {
                        outVolume = (uint)Quotation.Deal.Amount;
                    }
                    else
                    {
                        outVolume = (uint)Quotation.Deal.Volume;
                    }
                    return true;
                case DataField.BuyPrice1:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice1;
                    outVolume = (uint)Quotation.Depth.BidVolume1;
                    return true;
                case DataField.SellPrice1:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice1;
                    outVolume = (uint)Quotation.Depth.AskVolume1;
                    return true;
                case DataField.BuyPrice2:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice2;
                    outVolume = (uint)Quotation.Depth.BidVolume2;
                    return true;
                case DataField.SellPrice2:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice2;
                    outVolume = (uint)Quotation.Depth.AskVolume2;
                    return true;
                case DataField.BuyPrice3:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice3;
                    outVolume = (uint)Quotation.Depth.BidVolume3;
                    return true;
                case DataField.SellPrice3:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice3;
                    outVolume = (uint)Quotation.Depth.AskVolume3;
                    return true;
                case DataField.BuyPrice4:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice4;
                    outVolume = (uint)Quotation.Depth.BidVolume4;
                    return true;
                case DataField.SellPrice4:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice4;
                    outVolume = (uint)Quotation.Depth.AskVolume4;
                    return true;
                case DataField.BuyPrice5:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.BidPrice5;
                    outVolume = (uint)Quotation.Depth.BidVolume5;
                    return true;
                case DataField.SellPrice5:
                    if (!Quotation.Depth._flag.IsExistAll(QuotColumnDepth.Quot_ColumnDepth_Symbol | QuotColumnDepth.Quot_ColumnDepth_DateTime))
                        return false;
                    outDateTime = Quotation.Depth.DateTime;
                    outPrice = Quotation.Depth.AskPrice5;
                    outVolume = (uint)Quotation.Depth.AskVolume5;
                    return true;
                case DataField.BuyCount:
                    if (!Quotation.Deal_Extra._flag.IsExistAll(QuotColumnDealExtra.Quot_ColumnDealExtra_Symbol | QuotColumnDealExtra.Quot_ColumnDealExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Deal_Extra.DateTime;
                    outPrice = Quotation.Deal_Extra.AskCount;
                    outOpenPrice = Quotation.Deal_Extra.OpenAskCount;
                    return true;
                case DataField.SellCount:
                    if (!Quotation.Deal_Extra._flag.IsExistAll(QuotColumnDealExtra.Quot_ColumnDealExtra_Symbol | QuotColumnDealExtra.Quot_ColumnDealExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Deal_Extra.DateTime;
                    outPrice = Quotation.Deal_Extra.BidCount;
                    outOpenPrice = Quotation.Deal_Extra.OpenBidCount;
                    return true;
                case DataField.InnVolume:
                    if (!Quotation.Deal_Extra._flag.IsExistAll(QuotColumnDealExtra.Quot_ColumnDealExtra_Symbol | QuotColumnDealExtra.Quot_ColumnDealExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Deal_Extra.DateTime;
                    outPrice = Quotation.Deal_Extra.InnVolume;
                    outOpenPrice = Quotation.Deal_Extra.OpenInnVolume;
                    return true;
                case DataField.OutVolume:
                    if (!Quotation.Deal_Extra._flag.IsExistAll(QuotColumnDealExtra.Quot_ColumnDealExtra_Symbol | QuotColumnDealExtra.Quot_ColumnDealExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Deal_Extra.DateTime;
                    outPrice = Quotation.Deal_Extra.OutVolume;
                    outOpenPrice = Quotation.Deal_Extra.OpenOutVolume;
                    return true;
                case DataField.AskOrderSell:
                    if (!Quotation.Depth_Extra._flag.IsExistAll(QuotColumnDepthExtra.Quot_ColumnDepthExtra_Symbol | QuotColumnDepthExtra.Quot_ColumnDepthExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Depth_Extra.DateTime;
                    outPrice = Quotation.Depth_Extra.AskCount;
                    outOpenPrice = Quotation.Depth_Extra.OpenAskCount;
                    return true;
                case DataField.AskOrderBuy:
                    if (!Quotation.Depth_Extra._flag.IsExistAll(QuotColumnDepthExtra.Quot_ColumnDepthExtra_Symbol | QuotColumnDepthExtra.Quot_ColumnDepthExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Depth_Extra.DateTime;
                    outPrice = Quotation.Depth_Extra.AskVolume; 
                    outOpenPrice = Quotation.Depth_Extra.OpenAskVolume;
                    return true;
                case DataField.BuyDepthCount:
                    if (!Quotation.Depth_Extra._flag.IsExistAll(QuotColumnDepthExtra.Quot_ColumnDepthExtra_Symbol | QuotColumnDepthExtra.Quot_ColumnDepthExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Depth_Extra.DateTime;
                    outPrice = Quotation.Depth_Extra.BidCount;
                    outOpenPrice = Quotation.Depth_Extra.OpenBidCount;
                    return true;
                case DataField.SellDepthCount:
                    if (!Quotation.Depth_Extra._flag.IsExistAll(QuotColumnDepthExtra.Quot_ColumnDepthExtra_Symbol | QuotColumnDepthExtra.Quot_ColumnDepthExtra_DateTime))
                        return false;
                    outDateTime = Quotation.Depth_Extra.DateTime;
                    outPrice = Quotation.Depth_Extra.BidVolume;
                    outOpenPrice = Quotation.Depth_Extra.OpenBidVolume;
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>傳回表示目前 <see cref="TransactionBase"/> 物件的字串。</summary>
        /// <returns>表示目前 <see cref="TransactionBase"/> 的字串。</returns>
        public override string ToString()
        {
            // Both ids are printed in hexadecimal. For example, view 10 and transaction 255 give
            // "Id=A-FF". The mode is formatted through Log.str_enum, and the parameter through its
            // own ToString.
            return string.Format("Id={0:X}-{1:X} Symb=[{2}] Mode={3} Parameter=[{4}]", this.View.Id, this.Id, this.Symbol, Log.str_enum(this.Mode), this.m_Parameter);
        }

        /// <summary>
        /// Same hexadecimal id pair as at the start of ToString, without the symbol, mode and
        /// parameter.
        /// </summary>
        public string ToStringId()
        {
            return string.Format("{0:X}-{1:X}", this.View.Id, this.Id);
        }

    }



    /// <summary>
    /// Holds the request settings shared by transaction parameters. All four values are set once by
    /// the constructor and cannot be changed afterwards, because the setters are private.
    /// </summary>
    public abstract class ParameterBase
    {
        /// <summary>
        /// No argument is validated, so a null datafeed is stored as given.
        /// </summary>
        protected ParameterBase(TelveTo datafeed, int resolutionSize, Resolution resolution, Field field)
        {
            this.Datafeed = datafeed;
            this.ResolutionSize = resolutionSize;
            this.Resolution = resolution;
            this.Field = field;
        }

        public TelveTo Datafeed
        {
            get;
            private set;
        }

        public int ResolutionSize
        {
            get;
            private set;
        }

        public Resolution Resolution
        {
            get;
            private set;
        }

        public Field Field
        {
            get;
            private set;
        }
        /// <summary>傳回表示目前 <see cref="ParameterBase"/> 物件的字串。
        /// 
        /// <para>Demo:輸出 Resolution=eR_MINUTE ResolutionSize=3 Field=About</para></summary>
        /// <returns>表示目前 <see cref="ParameterBase"/> 的字串。</returns>
        public override string ToString()
        {
            // Enum values go through Log.str_enum, while the size prints as a plain integer.
            return string.Format("Resolution={0} ResolutionSize={1} Field={2}", Log.str_enum(this.Resolution), this.ResolutionSize, Log.str_enum(this.Field));
        }
    }
}
