using System;
using System.Collections.Generic;

namespace MdcCSApi
{
    /// <summary>
    /// One history request: DataType over Start..End; minute bars are DockValue minutes wide and
    /// stamped by DockMode.
    /// </summary>
    public class RequestArgument
    {
        public uint RequestId;
        public string Exchange;
        public string Commodity;
        public DataType DataType;
        public DockMode DockMode;
        public bool Realtime;
        public DateTime Start;
        public DateTime End;
        public int DockValue;
        public Condition Condition;
    }

    /// <summary>
    /// Every record of one history request: Mdcs_Tick, Mdcs_Candlestick or Mdcs_Depth boxed, by
    /// RespDataType. ErrorCode != 0 means the request failed and Datas is empty.
    /// </summary>
    public class HistoryResponse
    {
        public ResponseDataType RespDataType;
        public List<object> Datas;
        public int ErrorCode;
        public string ErrorMessage;
    }

    /// <summary>
    /// Tick size: MinMovement * Numerator / Denominator.
    /// </summary>
    public class PriceScale
    {
        public double MinMovement;
        public double Numerator;
        public int Denominator;
    }

    /// <summary>
    /// 商品根: the contract family (e.g. TXF) and its trading terms.
    /// </summary>
    public class CommodityRoot
    {
        public string Abbr;
        public List<PriceScale> PriceScales;
        public double ContractMultiplier;
        public string Currency;

        public override string ToString()
        {
            return string.Format("{0} x{1} {2}", Abbr, ContractMultiplier, Currency);
        }
    }

    public class CommodityResponse
    {
        public List<CommodityRoot> CommodityRoots;
    }

    public class AnnounceCommon
    {
        public string Title;
        public string Text;
        public bool IsUrgent;
    }

    /// <summary>
    /// Announcement given at sign-in; IsWarningVersion marks the notice that the client version
    /// must be updated.
    /// </summary>
    public class AnnounceLogin
    {
        public string Title;
        public string Text;
        public bool IsWarningVersion;
    }

    public class AnnounceCommonList
    {
        public List<AnnounceCommon> AnnounceCommons;
    }

    /// <summary>
    /// Sent once after sign-in: the login announcements and the common ones posted at that time.
    /// </summary>
    public class AnnounceLoginList
    {
        public List<AnnounceLogin> AnnounceLogins;
        public List<AnnounceCommon> AnnounceCommons;
    }
}
