using System;

namespace MdcCSApi
{
    /// <summary>
    /// 商品基本資料: trading session state and reference price (昨收).
    /// </summary>
    public struct Mdcs_Quot_Basic
    {
        public QuotFlag<QuotColumnBasic> _flag;
        public TradeSessionState TsState;
        public double ReferencePrice;
    }

    /// <summary>
    /// 成交: the last trade and the day's totals. Volume/Amount belong to the last trade.
    /// </summary>
    public struct Mdcs_Quot_Deal
    {
        public QuotFlag<QuotColumnDeal> _flag;
        public DateTime DateTime;
        public double LastPrice;
        public double BidPrice;
        public double AskPrice;
        public double OpenPrice;
        public double HighestPrice;
        public double LowestPrice;
        public double OpenInterest;
        public long Volume;
        public long Amount;
        public long TotalVolume;
        public long TotalAmount;
        public long BidVolume;
        public long AskVolume;
        public PriceInDepth PriceInDepth;
    }

    /// <summary>
    /// 五檔委買委賣.
    /// </summary>
    public struct Mdcs_Quot_Depth
    {
        public QuotFlag<QuotColumnDepth> _flag;
        public DateTime DateTime;
        public double BidPrice1, BidPrice2, BidPrice3, BidPrice4, BidPrice5;
        public double AskPrice1, AskPrice2, AskPrice3, AskPrice4, AskPrice5;
        public long BidVolume1, BidVolume2, BidVolume3, BidVolume4, BidVolume5;
        public long AskVolume1, AskVolume2, AskVolume3, AskVolume4, AskVolume5;
    }

    /// <summary>
    /// 成交統計: trade counts and inner/outer volume, with their values at the open.
    /// </summary>
    public struct Mdcs_Quot_DealExtra
    {
        public QuotFlag<QuotColumnDealExtra> _flag;
        public DateTime DateTime;
        public long AskCount, BidCount, InnVolume, OutVolume;
        public long OpenAskCount, OpenBidCount, OpenInnVolume, OpenOutVolume;
    }

    /// <summary>
    /// 委託統計: order counts and volumes, with their values at the open.
    /// </summary>
    public struct Mdcs_Quot_DepthExtra
    {
        public QuotFlag<QuotColumnDepthExtra> _flag;
        public DateTime DateTime;
        public long AskCount, AskVolume, BidCount, BidVolume;
        public long OpenAskCount, OpenAskVolume, OpenBidCount, OpenBidVolume;
    }

    /// <summary>
    /// One quotation callback of a subscribed commodity.
    /// </summary>
    public class Mdcs_Quotation
    {
        public string Exchange;
        public string Commodity;
        public Mdcs_Quot_Basic Basic;
        public Mdcs_Quot_Deal Deal;
        public Mdcs_Quot_Depth Depth;
        public Mdcs_Quot_DealExtra Deal_Extra;
        public Mdcs_Quot_DepthExtra Depth_Extra;
    }

    /// <summary>
    /// History record of DataType.DT_Depth / eMdcDataTypeQuot (ResponseDataType.RDT_Depth).
    /// </summary>
    public struct Mdcs_Depth
    {
        public DateTime DateTime;
        public double BidPrice1, BidPrice2, BidPrice3, BidPrice4, BidPrice5;
        public double AskPrice1, AskPrice2, AskPrice3, AskPrice4, AskPrice5;
        public long BidVolume1, BidVolume2, BidVolume3, BidVolume4, BidVolume5;
        public long AskVolume1, AskVolume2, AskVolume3, AskVolume4, AskVolume5;
    }

    /// <summary>
    /// History record of DataType.eMdcDataTypeTick (ResponseDataType.RDT_Tick).
    /// </summary>
    public struct Mdcs_Tick
    {
        public DateTime DateTime;
        public double Price;
        public long Volume;
        public long Amount;
        public PriceInDepth PriceInDepth;
    }

    /// <summary>
    /// History bar of eMdcDataTypeMinKBar / eMdcDataTypeDayKBar (ResponseDataType.RDT_Candlestick).
    /// Up/Unchanged/Down count the trades above, at and below the trade before them.
    /// </summary>
    public struct Mdcs_Candlestick
    {
        public DateTime DateTime;
        public double OpenPrice;
        public double HighestPrice;
        public double LowestPrice;
        public double ClosePrice;
        public uint UpTicks;
        public uint UnchangedTicks;
        public uint DownTicks;
        public long UpVolume;
        public long UnchangedVolume;
        public long DownVolume;
        public long TotalVolume;
        public long TotalAmount;
        public double OpenInterest;
    }
}
