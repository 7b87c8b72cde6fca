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
        DDE_AskVol = 19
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
         EB_JALVIRIO
    }
}
