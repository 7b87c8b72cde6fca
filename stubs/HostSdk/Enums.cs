// Stands in for the trading platform's data-feed SDK (the platform is a host program that cannot be had):
// the enums of namespace TSSupport.DataFeeds, with the members the plug-in uses. Values are this stand-in's own,
// except where the plug-in's code fixes them (StatusLineFields: the bit of each status-line column).
using System;

namespace TSSupport.DataFeeds
{
    public enum RequestMode
    {
        eRM_History = 0,
        eRM_RealTime = 1
    }

    public enum Resolution
    {
        eR_TICK = 0,
        eR_MINUTE = 1,
        eR_HOUR = 2,
        eR_DAY = 3
    }

    public enum Field
    {
        eF_TRADE = 0
    }

    /// <summary>Symbol categories; the plug-in's symbol files carry these numbers (4 = index).</summary>
    public enum SymbolCategory
    {
        eSC_STOCK = 1,
        eSC_FUTURE = 2,
        eSC_STOCKOPTION = 3,
        eSC_INDEX = 4,
        eSC_INDEXOPTION = 5,
        eSC_FUTUREOPTION = 6
    }

    public enum RequestResult
    {
        eRR_NONE = 0,
        eRR_COMPLETE = 1
    }

    public enum ConnectionStatus
    {
        eCS_DISCONNECTED = 0,
        eCS_CONNECTED = 1
    }

    public enum PriceScaleCodes
    {
        BASECODE_A, BASECODE_B, BASECODE_C, BASECODE_D, BASECODE_E, BASECODE_F, BASECODE_G, BASECODE_H, BASECODE_I,
        BASECODE_J, BASECODE_K, BASECODE_L, BASECODE_M, BASECODE_N, BASECODE_O, BASECODE_P, BASECODE_Q, BASECODE_R,
        BASECODE_S, BASECODE_T, BASECODE_U, BASECODE_V, BASECODE_W, BASECODE_X, BASECODE_Y, BASECODE_Z, BASECODE_a
    }

    [Flags]
    public enum BarStatus
    {
        eBS_BAR_INSIDE = 0,
        eBS_BAR_OPEN = 0x01,
        eBS_BAR_CLOSE = 0x02,
        eBS_REAL_TIME_DATA = 0x04,
        eBS_HISTORICAL_DATA = 0x08,
        eBS_BAR_TIME_WITH_MKS = 0x10,
        eBS_BAR_TRADE_BID = 0x100,
        eBS_BAR_TRADE_ASK = 0x200,
        eBS_BAR_TRADE_ABOVE_ASK = 0x400,
        eBS_BAR_TRADE_BELOW_BID = 0x800,
        eBS_BAR_TRADE_BETWEEN_ASK_BID = 0x1000
    }

    /// <summary>Status-line columns: the bits the plug-in writes in row 0 of its status-line answer.</summary>
    [Flags]
    public enum StatusLineFields
    {
        None = 0,
        TS_STATUS_LINE_DATE = 1,
        TS_STATUS_LINE_TIME = 2,
        TS_STATUS_LINE_OPEN = 4,
        TS_STATUS_LINE_HIGH = 8,
        TS_STATUS_LINE_LOW = 16,
        TS_STATUS_LINE_CLOSE = 32,
        TS_STATUS_LINE_TOTAL_VOLUME = 64,
        TS_STATUS_LINE_ASK = 128,
        TS_STATUS_LINE_BID = 256,
        TS_STATUS_LINE_PREV = 512,
        TS_STATUS_LINE_OPEN_INTEREST = 1024,
        TS_STATUS_LINE_LAST = 2048,
        TS_STATUS_LINE_ASK_SIZE = 4096,
        TS_STATUS_LINE_BID_SIZE = 8192,
        TS_STATUS_LINE_CHANGE = 65536,
        TS_STATUS_LINE_PERCENT_CHANGE = 131072,
        TS_STATUS_LINE_LAST_SIZE = 262144,
        TS_STATUS_LINE_TIMESTAMP = 524288
    }

    [Flags]
    public enum E_DOMFlag
    {
        eDOM_RowIdUpdated = 0x01,
        eDOM_BestBid = 0x02,
        eDOM_BestAsk = 0x04,
        eDOM_Wrap = 0x08,
        eDOM_RowWrapWhileUpdating = 0x10,
        eDOM_LastSet = 0x20,
        eDOM_MarketMakerSet = 0x40
    }

    public enum tagSupplierEvent
    {
        eSE_Complete = 0,
        eSE_ChartAppend = 1,
        eSE_ChartChange = 2
    }

    public enum tagSupplierProperties
    {
        spShowsAutoSymbolNameReplace = 0
    }
}
