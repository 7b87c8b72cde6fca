using System;

namespace MdcCSApi
{
    /// <summary>
    /// Result of every mdca_* call; anything but OK is a failure.
    /// </summary>
    public enum Result : int
    {
        OK = 0,
        Fail = 1,
        InvalidHandle = 2,
    }

    /// <summary>
    /// Sections of a subscription. One bit per quotation section: Basic 1, Deal 2, Depth 4,
    /// Deal_Extra 8, Depth_Extra 16; the other names are sets of them that mean the same thing.
    /// </summary>
    [Flags]
    public enum QuotationType : int
    {
        None = 0,
        Basic = 1,
        Deal = 2,
        Depth = 4,
        QBDeal = 8,                         // Deal_Extra section
        QBDepth = 16,                       // Depth_Extra section
        BASIC_DEAL = Basic | Deal,
        BASIC_DEPTH = Basic | Depth,
        BASIC_DEPTH_EXTRA = Basic | QBDepth,
        DEAL_AND_DEPTH = Basic | QBDeal,    // 成交與委託的統計 (Deal_Extra)
        QuotationType_Total = Basic | Deal | Depth,
        QuotationType_Depth = BASIC_DEPTH,
        QuotationType_DealExtra = DEAL_AND_DEPTH,
        QuotationType_DepthExtra = BASIC_DEPTH_EXTRA,
        QUOT_TYPE_BID_ASK = QuotationType_Total,
        A_QUOT_TYPE_TICK = BASIC_DEAL,
        A_QUOT_TYPE_DDE = BASIC_DEPTH,
        A_QUOT_TYPE_TDE = DEAL_AND_DEPTH,
        A_QUOT_TYPE_BA = BASIC_DEPTH_EXTRA,
        QUOT_TYPE_TAIFEX_TICK = 0x20,
        QUOT_TYPE_2NDFLOOR_TICK = 0x40,
    }

    public enum ConnectionState : int
    {
        Connected = 2,
        LOGINOK = 3,
        LoginFail = 4,
        UserHaveLogin = 5,
        ConnectTimeout = 6,
        ConnectError = 7,
        SocketException = 8,
        ConnectClose = 9,
        Disconnected = 10,
        ChangeProfile = 11,
    }

    /// <summary>
    /// Kind of a quotation callback: the snapshot sent after a subscription (INIT) or a change.
    /// </summary>
    [Flags]
    public enum QuotationState : int
    {
        QS_INIT = 1,
        STATE_CALLBACK_INIT = QS_INIT,
        QS_UPDATE = 2,
        A_QS_OK_TRADE = QS_UPDATE,
        QS_PING = 4,
        A_QS_TIMEOUT = 8,
    }

    public enum TradeSessionState : int
    {
        TS_Unknown = 0,
        A_TSS_INIT = TS_Unknown,
        TS_PreOpen = 1,
        A_TSS_PREOPEN = TS_PreOpen,
        TRADE_SESSION_NORMAL = 2,           // 交易中
        TS_PreClose = 3,
        TS_PreClosed = 4,
        TS_Closed = 5,
        A_TSS_CLOSED = TS_Closed,
        A_TSS_AFTER_TRADING = 6,
        TRADE_SESSION_UNNORMAL = 7,
        HasCancel = 8,
    }

    /// <summary>
    /// Option categories, numbered as the platform's categories that MiddSymbol.McCate carries.
    /// </summary>
    public enum SymbolCategory : int
    {
        SC_OPContract = 3,
        SC_Option = 5,
        SC_Option_FUT = 6,
        SC_FXOption = 7,
    }

    public enum DataType : int
    {
        eMdcDataTypeTick = 1,
        eMdcDataTypeMinKBar = 2,
        eMdcDataTypeDayKBar = 3,
        eMdcDataTypeQuot = 4,
        DT_Depth = 5,
    }

    /// <summary>
    /// Where a minute bar is stamped: End puts a trade at 09:15:00 in the bar of 09:16, EndStrict
    /// in the bar of 09:15. Taiwan charts use End, US charts EndStrict.
    /// </summary>
    public enum DockMode : int
    {
        End = 0,
        EndStrict = 1,
        DM_TW = End,
        DM_US = EndStrict,
    }

    public enum Condition : int
    {
        Conditin_Default = 0,
        Conditin_No = 0,
        Condition_CurWeek = 1,
        RTN_ContractMonth_1_Period = 2,
        UseVirtual = 3,
    }

    public enum PriceInDepth : int
    {
        PriceInDepth_NoData = 0,
        PriceInDepth_Bid = 1,
        PriceInDepth_Ask = 2,
        PriceInDepth_Between = 3,
        PriceInDepth_AboveAsk = 4,
        PriceInDepth_BelowBid = 5,
    }

    public enum ResponseDataType : int
    {
        RDT_Tick = 1,
        RDT_Candlestick = 2,
        RDT_Depth = 3,
    }

    [Flags]
    public enum QuotColumnBasic : long
    {
        STATE_COLUMN = 1,
        eTradeStatus = STATE_COLUMN,
        LAST_CLOSED_VALUE = 2,              // ReferencePrice (昨收)
    }

    [Flags]
    public enum QuotColumnDeal : long
    {
        Quot_ColumnDeal_DateTime = 1,
        TRADE_TIME_COLUMN = Quot_ColumnDeal_DateTime,
        Quot_ColumnDeal_LastPrice = 2,
        LAST_PRICE = Quot_ColumnDeal_LastPrice,
        CLOSE_PRICE_COLUMN = Quot_ColumnDeal_LastPrice,
        BidPrice = 4,
        AskPrice = 8,
        OpenPrice = 0x10,
        HighestPrice = 0x20,
        LowestPrice = 0x40,
        Volume = 0x80,
        Amount = 0x100,
        TotalVolume = 0x200,
        TotalAmount = 0x400,
        BidVolume = 0x800,
        AskVolume = 0x1000,
        eAvgPrice = 0x2000,                 // the day's average price, changed by every trade
        OPEN_INTEREST_COLUMN = 0x4000,
        PriceInDepth = 0x8000,
    }

    /// <summary>
    /// P{n}_BUY/SELL are the bid/ask levels (price with volume) of the Depth section.
    /// </summary>
    [Flags]
    public enum QuotColumnDepth : long
    {
        Quot_ColumnDepth_Symbol = 1,
        Quot_ColumnDepth_DateTime = 2,
        eDateTimeDepth = Quot_ColumnDepth_DateTime,
        P1_BUY_COLUMN = 1L << 2, P1_SELL_COLUMN = 1L << 3,
        P2_BUY_COLUMN = 1L << 4, P2_SELL_COLUMN = 1L << 5,
        P3_BUY_COLUMN = 1L << 6, P3_SELL_COLUMN = 1L << 7,
        P4_BUY_COLUMN = 1L << 8, P4_SELL_COLUMN = 1L << 9,
        P5_BUY_COLUMN = 1L << 10, P5_SELL_COLUMN = 1L << 11,
        P6_BUY_COLUMN = 1L << 12, P6_SELL_COLUMN = 1L << 13,
        P7_BUY_COLUMN = 1L << 14, P7_SELL_COLUMN = 1L << 15,
        P8_BUY_COLUMN = 1L << 16, P8_SELL_COLUMN = 1L << 17,
        P9_BUY_COLUMN = 1L << 18, P9_SELL_COLUMN = 1L << 19,
        P10_BUY_COLUMN = 1L << 20, P10_SELL_COLUMN = 1L << 21,
        Quot_ColumnDepth_BidPrice1 = P1_BUY_COLUMN, Quot_ColumnDepth_AskPrice1 = P1_SELL_COLUMN,
        Quot_ColumnDepth_BidPrice2 = P2_BUY_COLUMN, Quot_ColumnDepth_AskPrice2 = P2_SELL_COLUMN,
        Quot_ColumnDepth_BidPrice3 = P3_BUY_COLUMN, Quot_ColumnDepth_AskPrice3 = P3_SELL_COLUMN,
        Quot_ColumnDepth_BidPrice4 = P4_BUY_COLUMN, Quot_ColumnDepth_AskPrice4 = P4_SELL_COLUMN,
        Quot_ColumnDepth_BidPrice5 = P5_BUY_COLUMN, Quot_ColumnDepth_AskPrice5 = P5_SELL_COLUMN,
        Price = 1L << 22,
        eVolume = 1L << 23,
        eDateTimeNetChange = 1L << 24,
        eNetChange = 1L << 25,
        ePctChg = 1L << 26,
        eUpTick = 1L << 27,
        eDownTick = 1L << 28,
        eUnchangedTick = 1L << 29,
        eTotalTick = 1L << 30,
        eTotalVolume = 1L << 31,
        eTotalAmount = 1L << 32,
        eOpenInterest = 1L << 33,
    }

    [Flags]
    public enum QuotColumnDealExtra : long
    {
        Quot_ColumnDealExtra_Symbol = 1,
        Quot_ColumnDealExtra_DateTime = 2,
        Quot_ColumnDealExtra_InnVolume = 4,
        Quot_ColumnDealExtra_OutVolume = 8,
        Price = 0x10,
        Volume = 0x20,
    }

    [Flags]
    public enum QuotColumnDepthExtra : long
    {
        Quot_ColumnDepthExtra_Symbol = 1,
        Quot_ColumnDepthExtra_DateTime = 2,
        Price = 4,
        Volume = 8,
    }

    /// <summary>
    /// Column flags of one quotation section: Exist = columns that hold a value, Update = columns
    /// changed by this callback.
    /// </summary>
    public struct QuotFlag<TColumn> where TColumn : struct
    {
        public TColumn Exist;
        public TColumn Update;

        internal QuotFlag(long exist, long update)
        {
            Exist = (TColumn)Enum.ToObject(typeof(TColumn), exist);
            Update = (TColumn)Enum.ToObject(typeof(TColumn), update);
        }

        public bool IsUpdateSome(TColumn columns) { return (L(Update) & L(columns)) != 0; }
        public bool IsUpdateAll(TColumn columns) { return (L(Update) & L(columns)) == L(columns); }
        public bool IsExistSome(TColumn columns) { return (L(Exist) & L(columns)) != 0; }
        public bool IsExistAll(TColumn columns) { return (L(Exist) & L(columns)) == L(columns); }

        private static long L(TColumn c) { return Convert.ToInt64(c); }
    }
}
