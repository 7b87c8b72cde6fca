/*
 * Keeps the latest quotation and state for one commodity, and passes each new quotation to the
 * subscriber proxies whose type flags match the updated parts. TQuotPipeData packs the exchange
 * and commodity codes into fixed 32-character arrays next to the Basic, Deal and Depth parts, for
 * a marshalled fixed layout, and ToMdcs_Quotation turns it back into a quotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MdcCSApi;

namespace SvcGuide
{
    public class CommodityItem
    {
        /// <summary>
        /// Proxy list of subscribers.
        /// </summary>
        public List<SubscribeProxy> Proxys;

        /// <summary>
        /// Private.
        /// </summary>
        internal CommodityItem()
        {
            Proxys = new List<SubscribeProxy>();
            // Until the first raiseChange, LastQuotation and LastState keep their default values,
            // so callers should test ExistLast first.
            ExistLast = false;
        }

        /// <summary>
        /// has last notified quotation ?
        /// </summary>
        public bool ExistLast { get; internal set; }

        /// <summary>
        /// get last notified quotation
        /// </summary>
        public Mdcs_Quotation LastQuotation { get; private set; }

        /// <summary>
        /// get last notified state
        /// </summary>
        public QuotationState LastState { get; private set; }
        
        /// <summary>
        /// Private
        /// </summary>
        internal void raiseChange(Mdcs_Quotation Quotation,QuotationState State)
        {
            // The last values are stored before any proxy is notified, so a read of LastQuotation
            // inside a proxy callback already sees this quotation.
            LastQuotation = Quotation;
            LastState = State;
            ExistLast = true;

            // Looping over a copy means that if a callback adds or removes a proxy, the list is
            // not changed during enumeration, which would throw.
            foreach (SubscribeProxy k in Proxys.ToArray())
            {
                if (checkSubType(k.TypeFlag, Quotation))
                {
                    k.raiseChange(Quotation, State);
                }
            }
        }

        /// <summary>
        /// Updated basic data, or a cancelled session without a basic update, passes for every
        /// proxy. Otherwise the first subscribed part whose Exist and Update flags are both nonzero
        /// makes the result true.
        /// </summary>
        internal bool checkSubType(QuotationType type, Mdcs_Quotation quote)
        {
            if (quote.Basic._flag.Exist != 0 && quote.Basic._flag.Update != 0)
            {
                return true;
            }
            if (quote.Basic._flag.Update == 0 && quote.Basic.TsState == TradeSessionState.HasCancel)
            {
                return true;
            }
            if (((type & QuotationType.BASIC_DEAL) == QuotationType.BASIC_DEAL) && (quote.Deal._flag.Exist != 0 && quote.Deal._flag.Update != 0))
            {
                return true; 
            }
            // Here any shared bit is enough, while the other part checks need every bit of their
            // mask set.
            if ((type & QuotationType.BASIC_DEPTH) != 0 && (quote.Depth._flag.Exist != 0 && quote.Depth._flag.Update != 0))
            {
                return true; 
            }
            if (((type & QuotationType.BASIC_DEPTH_EXTRA) == QuotationType.BASIC_DEPTH_EXTRA) && (quote.Depth_Extra._flag.Exist != 0 && quote.Depth_Extra._flag.Update != 0))
            {
                return true; 
            }
            if (((type & QuotationType.DEAL_AND_DEPTH) == QuotationType.DEAL_AND_DEPTH) && (quote.Deal_Extra._flag.Exist != 0 && quote.Deal_Extra._flag.Update != 0))
            {
                return true; 
            }
            return false;
        }
    }

    public struct TQuotPipeData
    {
        public char HeadCode;
        /// <summary>
        /// The array must hold exactly 32 elements for the marshalled layout, which the constructor
        /// allocates.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 32)]
        public char[] szExch;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public char[] szCmdy;
        public Mdcs_Quot_Basic Basic;
        public Mdcs_Quot_Deal Deal;
        public Mdcs_Quot_Depth Depth;

        internal unsafe TQuotPipeData(Mdcs_Quotation Quot,string mcExch,string mcSymbol)
        {
            HeadCode = 'T';
            szExch = new char[32];
            szCmdy = new char[32];
            // At most 31 of the string's characters are copied. The rest of the zeroed array stays
            // zero and ends the code on reading.
            fixed (char* pc = szExch)
            {
                // A null exchange or symbol throws here.
                Marshal.Copy(mcExch.ToCharArray(),0,new IntPtr(pc),Math.Min(mcExch.Length, 31));
            }
            fixed (char* pc = szCmdy)
            {
                Marshal.Copy(mcSymbol.ToCharArray(), 0, new IntPtr(pc), Math.Min(mcSymbol.Length, 31));
            }
            // Only these three parts are carried, so the quotation's extra deal and depth parts
            // are lost on the way through.
            Basic = Quot.Basic;
            Deal = Quot.Deal;
            Depth = Quot.Depth;
        }

        public unsafe Mdcs_Quotation ToMdcs_Quotation()
        {
            Mdcs_Quotation Quot = new Mdcs_Quotation();
            fixed (char* pc = szExch)
            {
                // The string ends at the first zero character, so "ABC" stored in indices 0 to 2
                // comes back as "ABC".
                Quot.Exchange = new string(pc);
            }
            fixed (char* pc = szCmdy)
            {
                Quot.Commodity = new string(pc);
            }
            Quot.Basic = Basic;
            Quot.Deal = Deal;
            Quot.Depth = Depth;
            return Quot;
        }
    }
}
