using System;
using MdcCSApi;

namespace SvcGuide
{
    /// <summary>
    /// One subscriber of a symbol's quotations (ConnectGuide.Subscribe); Dispose unsubscribes.
    /// </summary>
    public class SubscribeProxy : IDisposable
    {
        public delegate void ChangeEvent(object sender, Mdcs_Quotation Quotation, QuotationState State);
        public event ChangeEvent Change;

        ConnectGuide guide_;
        internal ConnectSession Session;

        internal SubscribeProxy(ConnectGuide guide, ConnectSession session, MCExchange exch, MiddSymbol symb, CommodityItem item, QuotationType typeFlag)
        {
            guide_ = guide;
            Session = session;
            Exchange = exch;
            Symbol = symb;
            CommodityItem = item;
            TypeFlag = typeFlag;
        }

        public QuotationType TypeFlag { get; private set; }
        public CommodityItem CommodityItem { get; private set; }
        public MCExchange Exchange { get; private set; }
        public MiddSymbol Symbol { get; private set; }

        internal void raiseChange(Mdcs_Quotation Quotation, QuotationState State)
        {
            Change?.Invoke(this, Quotation, State);
        }

        public void Dispose()
        {
            guide_.UnSubscribe(this);
        }
    }

    /// <summary>
    /// One history request (ConnectGuide.Request): its single answer comes as Response, or as Error
    /// when the server reports an error code. Dispose cancels a request still waiting.
    /// </summary>
    public class RequestProxy : IDisposable
    {
        public delegate void ResponseEvent(object sender, RequestArgument Argument, HistoryResponse Response);
        public delegate void ErrorEvent(object sender, RequestArgument Argument, int error_code, string error_message);
        public event ResponseEvent Response;
        public event ErrorEvent Error;

        ConnectGuide guide_;
        internal ConnectSession Session;
        internal RequestArgument Argument;

        internal RequestProxy(ConnectGuide guide, ConnectSession session, RequestArgument argument)
        {
            guide_ = guide;
            Session = session;
            Argument = argument;
        }

        internal void raiseResponse(RequestArgument Argument, HistoryResponse Response)
        {
            this.Response?.Invoke(this, Argument, Response);
        }

        internal void raiseError(RequestArgument Argument, int error_code, string error_message)
        {
            Error?.Invoke(this, Argument, error_code, error_message);
        }

        public void Dispose()
        {
            guide_.cancelRequest(this);
        }
    }
}
