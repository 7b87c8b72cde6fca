using System.Windows.Forms;
using MdcCSApi;

namespace SvcGuide
{
    /// <summary>
    /// 報價資料欄位
    /// </summary>
    public enum DataField:int
    {
        /// <summary>
        /// 成交記錄
        /// </summary>
        Tick = 0,

        /// <summary>
        /// 最佳揭示價格一買
        /// </summary>
        Buy1 = 1,

        /// <summary>
        /// 最佳揭示價格一賣
        /// </summary>
        Sell1 = 2,

        /// <summary>
        /// 最佳揭示價格二買
        /// </summary>
        Buy2 = 3,

        /// <summary>
        /// 最佳揭示價格二賣
        /// </summary>
        Sell2 = 4,

        /// <summary>
        /// 最佳揭示價格三買
        /// </summary>
        Buy3 = 5,

        /// <summary>
        /// 最佳揭示價格三賣
        /// </summary>
        Sell3 = 6,

        /// <summary>
        /// 最佳揭示價格四買
        /// </summary>
        Buy4 = 7,

        /// <summary>
        /// 最佳揭示價格四賣
        /// </summary>
        Sell4 = 8,

        /// <summary>
        /// 最佳揭示價格五買
        /// </summary>
        Buy5 = 9,

        /// <summary>
        /// 最佳揭示價格五賣
        /// </summary>
        Sell5 = 10,

        /// <summary>
        /// 除權還原
        /// </summary>
        Dividend = 11,

        /// <summary>
        /// 累計買成筆
        /// </summary>
        TDE_BidCnt = 12,

        /// <summary>
        /// 累計賣成筆
        /// </summary>
        TDE_AskCnt = 13,

        /// <summary>
        /// 累計內盤量
        /// </summary>
        TDE_InnVol = 14,

        /// <summary>
        /// 累計外盤量
        /// </summary>
        TDE_OutVol = 15,

        /// <summary>
        /// 委買筆數
        /// </summary>
        DDE_BidCnt = 16,

        /// <summary>
        /// 委賣筆數
        /// </summary>
        DDE_AskCnt = 17,

        /// <summary>
        /// 委買量
        /// </summary>
        DDE_BidVol = 18,

        /// <summary>
        /// 委賣量
        /// </summary>
        DDE_AskVol = 19,

        // The names of the plug-in's generation; a name that means the same field shares its value.
        None = Tick,
        NullDataField = Tick,
        MDC2_FIELD_NULL = Tick,
        eMc_PriceTBC = Tick,
        BuyPrice1 = Buy1,
        SellPrice1 = Sell1,
        BuyPrice2 = Buy2,
        SellPrice2 = Sell2,
        BuyPrice3 = Buy3,
        SellPrice3 = Sell3,
        BuyPrice4 = Buy4,
        SellPrice4 = Sell4,
        BuyPrice5 = Buy5,
        SellPrice5 = Sell5,
        BuyCount = TDE_BidCnt,
        SellCount = TDE_AskCnt,
        InnVolume = TDE_InnVol,
        OutVolume = TDE_OutVol,
        BuyDepthCount = DDE_BidCnt,
        AskOrderSell = DDE_AskCnt,
        SellDepthCount = DDE_BidVol,
        AskOrderBuy = DDE_AskVol,

        // From HighLimitPrice on, a field is fetched as tick, minute or day bars.
        HighLimitPrice = 20,
        eMc_Price_Ask,
        eMc_Price_Bid,
        eMc_Price_Ask_Embed,
        eMc_Price_Bid_Embed,
        eMc_RtlLastAmount,
        eMc_RtlPivot,
        eMc_Auction_Volume,
        eMc_OpenInterest,
        eMc_QuoteStation_LastDone,
        eMc_RI_Price,
        eMc_RI_Amount,
        eMc_RI_Volume,
        eMc_RI_PriceL5,
        eMc_RI_PriceF5,
        eMc_RI_VolL5,
        eMc_RI_VolF5,
        eMc_RI_PriceTBC,
        eMc_RI_VolTBC,
        eMc_RI_TimeTBC
    }

    /// <summary>
    /// 定義API使用的版本代號
    /// </summary>
    public enum EnBrokerage : int
    {
         EB_FENVIVIA=0,
         EB_CONCORD,
         EB_OBBERA,
         EB_CAPITAL,
         EB_TALLALIO,
         EB_PRESIDENT,
         EB_EVTAVIK,
         EB_MEGA,
         EB_SOLVITEC,
         EB_JALVIRIO,
         Brokerage_PrimexPresidentReal64V2 = EB_PRESIDENT,
         kwBrokerage = EB_PRESIDENT,
         kwAddin = EB_PRESIDENT,
         /// <summary>the brokerage the exchange was loaded with</summary>
         _Undefine_ = -1
    }
}
