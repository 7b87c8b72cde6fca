/*
 * Wraps one native market-data connection. Start registers the session with Manager.Global, which
 * holds it under its Handle, and the request methods pass that Handle to ApiEntry's mdca_*
 * functions; before Start has made a connection they pass 0 as it stands. Answers come back
 * through one static table of native callbacks. Each callback copies the native structs behind its
 * pointers into managed objects with Read and the To* converters, and Raise finds the session by
 * handle in Manager.Global.Connections and calls its On* method. RequestHistory goes the other
 * way, packing a RequestArgument into fixed-size native fields with Bytes and ToNative.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MdcCSApi
{
    /// <summary>
    /// One connection to the market-data server through the native library. Subclasses receive
    /// the server's callbacks (on the library's threads) through the protected On* methods.
    /// </summary>
    public class MdcSession
    {
        /// <summary>
        /// Both flags are set only here and are handed to Manager.Global.CreateConnection each time
        /// Start has to make a new connection.
        /// </summary>
        private bool auto_reconnect_;
        private bool keep_subscribe_;
        /// <summary>
        /// Every session holds the same static callback table; callbacks reach their session
        /// through the handle lookup in Raise, not through this field.
        /// </summary>
        internal ApiEntry.mdca_listener listener;

        /// <summary>
        /// 0 means no connection: Start creates one only while this is 0, Close does nothing while
        /// it is 0, and Raise routes native callbacks to the session by this number.
        /// </summary>
        public int Handle { get; internal set; }

        /// <summary>
        /// Protected, so only subclasses exist and the On* overrides are the only way to see
        /// callbacks.
        /// </summary>
        protected MdcSession(bool auto_reconnect, bool keep_subscribe)
        {
            auto_reconnect_ = auto_reconnect;
            keep_subscribe_ = keep_subscribe;
            listener = Listener;
        }

        /// <summary>
        /// Signs in; the outcome arrives later through OnConnectionState (LOGINOK or a failure),
        /// then the announcements. Throws NotSupportedException when the native library does not
        /// match this assembly.
        /// </summary>
        public Result Start(string domain, string id, string password, string svcid, string ver)
        {
            Manager.Global.Initial();
            // A session that already has a handle reuses it. Fail is returned only when creating
            // the connection fails, and in that case mdca_connection_start is never called.
            if (Handle == 0 && !Manager.Global.CreateConnection(this, auto_reconnect_, keep_subscribe_))
            {
                return Result.Fail;
            }
            return ApiEntry.mdca_connection_start(Handle, domain, id, password, svcid, ver);
        }

        /// <summary>
        /// Overrides should call this base method, since nothing else here closes the native
        /// connection or removes the session from Manager.Global.
        /// </summary>
        public virtual void Close()
        {
            if (Handle != 0)
            {
                ApiEntry.mdca_connection_close(Handle);
                Manager.Global.FreeConnection(this);
            }
        }

        /// <summary>
        /// Reads the message for the current Handle, which is 0 before any connection exists.
        /// </summary>
        public string LastErrorMessage { get { return ApiEntry.mdca_get_last_errmsg(Handle); } }

        /// <summary>
        /// commodityList: commodities separated by ','.
        /// </summary>
        public Result Subscribe(string exchange, string commodityList, QuotationType typeFlag)
        {
            // typeFlag may combine sections: BASIC_DEAL is Basic 1 | Deal 2 = 3 and asks for both.
            return ApiEntry.mdca_quotation_subscribe(Handle, exchange, commodityList, typeFlag);
        }

        public Result UnSubscribe(string exchange, string commodityList, QuotationType typeFlag)
        {
            return ApiEntry.mdca_quotation_unsubscribe(Handle, exchange, commodityList, typeFlag);
        }

        /// <summary>
        /// The answer comes once, through OnHistoryResponse with the same RequestId.
        /// </summary>
        public Result RequestHistory(RequestArgument argument)
        {
            Mdcs_RequestArgument a = new Mdcs_RequestArgument();
            a.RequestId = argument.RequestId;
            // The widths 16 and 32 must equal the SizeConst of the native fields, because a
            // ByValArray of another length cannot be marshaled. Bytes keeps the last byte zero, so
            // up to 15 and 31 encoded bytes fit.
            a.Exchange = Bytes(argument.Exchange, 16);
            a.Commodity = Bytes(argument.Commodity, 32);
            a.DataType = (int)argument.DataType;
            a.DockMode = (int)argument.DockMode;
            // Stored as 1 or 0; ToArgument turns any nonzero value back into true.
            a.Realtime = argument.Realtime ? 1 : 0;
            // Start and End become yyyymmdd / hhmmssfff integers through ToNative.
            a.Start = ToNative(argument.Start);
            a.End = ToNative(argument.End);
            a.DockValue = argument.DockValue;
            a.Condition = (int)argument.Condition;
            return ApiEntry.mdca_history_request(Handle, a);
        }

        public Result CancelHistory(uint requestId)
        {
            return ApiEntry.mdca_history_unsubscribe(Handle, requestId);
        }

        /// <summary>
        /// Empty commodityRoot/commodity ask for every root of the exchange.
        /// </summary>
        public Result RequestCommodity(uint requestId, string exchange, string commodityRoot, string commodity)
        {
            // requestId comes back unchanged as the first argument of OnCommodityResponse.
            return ApiEntry.mdca_commodity_request(Handle, requestId, exchange, commodityRoot, commodity);
        }

        public Result RequestContinuous(uint requestId, string exchange, string commodity)
        {
            return ApiEntry.mdca_continuous_request(Handle, requestId, exchange, commodity);
        }

        /// <summary>
        /// The contract a continuous code (e.g. TXF1) stands for; null when the server has none.
        /// </summary>
        public string ContinuousCodeGet(string exchange, string commodity)
        {
            return ApiEntry.mdca_contiuous_code_get(Handle, exchange, commodity);
        }

        /// <summary>
        /// These handlers run inside Raise on the native library's threads; an exception thrown
        /// here is written to Trace and not passed on.
        /// </summary>
        protected virtual void OnConnectionState(ConnectionState state, string description) { }
        protected virtual void OnQuotationChange(Mdcs_Quotation Quotation, QuotationState State) { }
        protected virtual void OnHistoryResponse(RequestArgument Argument, HistoryResponse Response) { }
        protected virtual void OnCommodityResponse(uint RequestId, CommodityResponse Response) { }
        protected virtual void OnContinuousResponse(uint RequestId, string Commodity, string Code) { }
        protected virtual void OnAnnounce(AnnounceCommonList list) { }
        protected virtual void OnAnnounceLogin(AnnounceLoginList list) { }

        #region listener: native callbacks to the session of the handle

        /// <summary>
        /// Static readonly, so these delegates stay reachable for as long as the type is loaded,
        /// whatever happens to the sessions.
        /// </summary>
        private static readonly ApiEntry.mdca_listener Listener = new ApiEntry.mdca_listener
        {
            connection_state = (h, state, desc) => Raise(h, s => s.OnConnectionState(state, desc)),
            quotation_change = (h, p, state) =>
            {
                // The quotation is copied into a managed Mdcs_Quotation before Raise, so the
                // handler gets its own object and never touches the native memory behind p.
                Mdcs_Quotation q = ToQuotation(Read<NQuotation>(p, 0));
                Raise(h, s => s.OnQuotationChange(q, state));
            },
            history_response = (h, pa, pr) => Raise(h, s => s.OnHistoryResponse(ToArgument(Read<Mdcs_RequestArgument>(pa, 0)), ToHistory(pr))),
            commodity_response = (h, rid, p) => Raise(h, s => s.OnCommodityResponse(rid, ToCommodity(p))),
            continuous_response = (h, rid, p) =>
            {
                NContinuous c = Read<NContinuous>(p, 0);
                Raise(h, s => s.OnContinuousResponse(rid, Str(c.Commodity), Str(c.Code)));
            },
            announce_login = (h, nLogin, pLogin, nComm, pComm) =>
            {
                AnnounceLoginList list = new AnnounceLoginList();
                list.AnnounceLogins = new List<AnnounceLogin>();
                // nLogin of 0 leaves an empty list; each record's Flag becomes IsWarningVersion.
                for (int i = 0; i < nLogin; i++)
                {
                    NAnnounce a = Read<NAnnounce>(pLogin, i);
                    list.AnnounceLogins.Add(new AnnounceLogin { Title = Str(a.Title), Text = Str(a.Text), IsWarningVersion = a.Flag != 0 });
                }
                // The login callback also carries common announcements, so OnAnnounceLogin
                // receives both lists in one call.
                list.AnnounceCommons = ToCommons(nComm, pComm);
                Raise(h, s => s.OnAnnounceLogin(list));
            },
            announce_common = (h, n, p) =>
            {
                AnnounceCommonList list = new AnnounceCommonList();
                list.AnnounceCommons = ToCommons(n, p);
                Raise(h, s => s.OnAnnounce(list));
            },
        };

        /// <summary>
        /// An exception must not unwind into the native thread that called back.
        /// </summary>
        private static void Raise(int handle, Action<MdcSession> call)
        {
            MdcSession session;
            // The lock covers only the lookup; the handler runs after it is released, so a slow
            // handler does not hold the dictionary.
            lock (Manager.Global.Connections)
            {
                if (!Manager.Global.Connections.TryGetValue(handle, out session))
                {
                    // A handle with no session, such as one already freed, makes the callback a
                    // no-op.
                    return;
                }
            }
            try
            {
                // Any exception, including one from a converter run inside the lambda, is caught
                // here so it does not unwind into the native caller.
                call(session);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[MdcSession] callback: " + ex);
            }
        }

        #endregion

        #region native structs (stubs/mdcapi/mdcapi.c holds the same layouts)

        /// <summary>
        /// Field order, types and SizeConst must match the native layout byte for byte, since Read
        /// copies the struct by its Marshal layout; index 0 of each array feeds BidPrice1 and so on
        /// up to 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NBook
        {
            public Mdcs_Time Time;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public double[] Bid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public double[] Ask;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public long[] BidVolume;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public long[] AskVolume;
        }

        /// <summary>
        /// V: Deal_Extra's ask count, bid count, inner and outer volume, or Depth_Extra's ask count, ask volume,
        /// bid count and bid volume; Open: their values at the open.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NStat
        {
            /// <summary>
            /// ToQuotation maps V and Open in a different order for Deal_Extra and Depth_Extra, as
            /// this struct's summary lists.
            /// </summary>
            public Mdcs_Time Time;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public long[] V;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public long[] Open;
        }

        /// <summary>
        /// Exist/Update: column flags of Basic, Deal, Depth, Deal_Extra and Depth_Extra.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NQuotation
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Exchange;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Commodity;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public long[] Exist;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public long[] Update;
            /// <summary>
            /// TsState and PriceInDepth are cast to their enums without checks, so a value with no
            /// name comes through as an unnamed enum value.
            /// </summary>
            public int TsState;
            public int PriceInDepth;
            public double ReferencePrice;
            public Mdcs_Time DealTime;
            public double Last, Bid, Ask, Open, High, Low, OpenInterest;
            public long Volume, Amount, TotalVolume, TotalAmount, BidVolume, AskVolume;
            /// <summary>
            /// Depth and the two statistics blocks are embedded by value, so their layouts form
            /// part of this struct's size.
            /// </summary>
            public NBook Depth;
            public NStat DealExtra, DepthExtra;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NTick
        {
            /// <summary>
            /// One history tick record; Read steps through the array by Marshal.SizeOf of this
            /// struct.
            /// </summary>
            public Mdcs_Time Time;
            public double Price;
            public long Volume, Amount;
            public int PriceInDepth;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NCandle
        {
            public Mdcs_Time Time;
            public double Open, High, Low, Close;
            /// <summary>
            /// Tick counts are unsigned ints while the volumes are longs, matching the managed
            /// Mdcs_Candlestick fields.
            /// </summary>
            public uint UpTicks, UnchangedTicks, DownTicks;
            public long UpVolume, UnchangedVolume, DownVolume, TotalVolume, TotalAmount;
            public double OpenInterest;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NHistory
        {
            /// <summary>
            /// Datas points to Count records whose type DataType selects: NTick, NCandle or NBook.
            /// </summary>
            public int ErrorCode;
            public int DataType;
            public int Count;
            public IntPtr Datas;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] ErrorMessage;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NRoot
        {
            /// <summary>
            /// Each root carries one price scale, which ToCommodity wraps in a one-element list.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Abbr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Currency;
            public double ContractMultiplier, MinMovement, Numerator;
            public int Denominator;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NCommodity
        {
            /// <summary>
            /// Roots points to Count NRoot records laid out one after another.
            /// </summary>
            public int Count;
            public IntPtr Roots;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NContinuous
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Exchange;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Commodity;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Code;
        }

        /// <summary>
        /// Flag: IsWarningVersion of a login announcement, IsUrgent of a common one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NAnnounce
        {
            /// <summary>
            /// Announcement text is copied up to these fixed widths; Str stops where FixNull leaves
            /// it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] Title;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)] public byte[] Text;
            public int Flag;
        }

        #endregion

        #region native to managed

        private static T Read<T>(IntPtr p, int index)
        {
            // Element index of a native array starts at p + index * size: with an NTick array,
            // index 2 is read at p + 2 * Marshal.SizeOf(NTick).
            return (T)Marshal.PtrToStructure(p + index * Marshal.SizeOf(typeof(T)), typeof(T));
        }

        private static string Str(byte[] b)
        {
            // Str and Bytes both use Encoding.Default, so a name sent with Bytes is decoded with
            // the same code page.
            return Encoding.Default.GetString(ApiEntry.FixNull(b));
        }

        private static byte[] Bytes(string s, int size)
        {
            // The array is always exactly size bytes and starts zeroed; null gives all zeros.
            byte[] b = new byte[size];
            if (s != null)
            {
                byte[] src = Encoding.Default.GetBytes(s);
                // Copying at most size - 1 bytes leaves a trailing zero byte: in 32 bytes, "TXF"
                // fills 3 and a 40-byte string is cut to 31.
                Array.Copy(src, b, Math.Min(src.Length, size - 1));
            }
            return b;
        }

        private static DateTime ToDate(Mdcs_Time t)
        {
            // Time is split by division: 91530250 / 10000000 = 9 hours, / 100000 % 100 = 15
            // minutes, / 1000 % 100 = 30 seconds, % 1000 = 250 ms.
            return ApiEntry.YYYYMMDDtoDate(t.Date) + new TimeSpan(0, t.Time / 10000000, t.Time / 100000 % 100, t.Time / 1000 % 100, t.Time % 1000);
        }

        private static Mdcs_Time ToNative(DateTime d)
        {
            // Inverse of ToDate: 09:15:30.250 gives 9*10000000 + 15*100000 + 30*1000 + 250 =
            // 91530250, and the date is Year*10000 + Month*100 + Day, so month 3 day 7 adds 307.
            return new Mdcs_Time { Date = d.Year * 10000 + d.Month * 100 + d.Day, Time = d.Hour * 10000000 + d.Minute * 100000 + d.Second * 1000 + d.Millisecond };
        }

        private static Mdcs_Quotation ToQuotation(NQuotation n)
        {
            Mdcs_Quotation q = new Mdcs_Quotation();
            q.Exchange = Str(n.Exchange);
            q.Commodity = Str(n.Commodity);
            // Exist and Update index 0 to 4 belong to Basic, Deal, Depth, Deal_Extra and
            // Depth_Extra in that order.
            q.Basic._flag = new QuotFlag<QuotColumnBasic>(n.Exist[0], n.Update[0]);
            q.Basic.TsState = (TradeSessionState)n.TsState;
            q.Basic.ReferencePrice = n.ReferencePrice;
            q.Deal._flag = new QuotFlag<QuotColumnDeal>(n.Exist[1], n.Update[1]);
            q.Deal.DateTime = ToDate(n.DealTime);
            q.Deal.LastPrice = n.Last; q.Deal.BidPrice = n.Bid; q.Deal.AskPrice = n.Ask;
            q.Deal.OpenPrice = n.Open; q.Deal.HighestPrice = n.High; q.Deal.LowestPrice = n.Low;
            q.Deal.OpenInterest = n.OpenInterest;
            q.Deal.Volume = n.Volume; q.Deal.Amount = n.Amount;
            q.Deal.TotalVolume = n.TotalVolume; q.Deal.TotalAmount = n.TotalAmount;
            q.Deal.BidVolume = n.BidVolume; q.Deal.AskVolume = n.AskVolume;
            q.Deal.PriceInDepth = (PriceInDepth)n.PriceInDepth;
            // All five depth levels are copied every time; the Depth flags tell which of them hold
            // values or changed.
            NBook b = n.Depth;
            q.Depth._flag = new QuotFlag<QuotColumnDepth>(n.Exist[2], n.Update[2]);
            q.Depth.DateTime = ToDate(b.Time);
            q.Depth.BidPrice1 = b.Bid[0]; q.Depth.BidPrice2 = b.Bid[1]; q.Depth.BidPrice3 = b.Bid[2]; q.Depth.BidPrice4 = b.Bid[3]; q.Depth.BidPrice5 = b.Bid[4];
            q.Depth.AskPrice1 = b.Ask[0]; q.Depth.AskPrice2 = b.Ask[1]; q.Depth.AskPrice3 = b.Ask[2]; q.Depth.AskPrice4 = b.Ask[3]; q.Depth.AskPrice5 = b.Ask[4];
            q.Depth.BidVolume1 = b.BidVolume[0]; q.Depth.BidVolume2 = b.BidVolume[1]; q.Depth.BidVolume3 = b.BidVolume[2]; q.Depth.BidVolume4 = b.BidVolume[3]; q.Depth.BidVolume5 = b.BidVolume[4];
            q.Depth.AskVolume1 = b.AskVolume[0]; q.Depth.AskVolume2 = b.AskVolume[1]; q.Depth.AskVolume3 = b.AskVolume[2]; q.Depth.AskVolume4 = b.AskVolume[3]; q.Depth.AskVolume5 = b.AskVolume[4];
            NStat x = n.DealExtra;
            q.Deal_Extra._flag = new QuotFlag<QuotColumnDealExtra>(n.Exist[3], n.Update[3]);
            q.Deal_Extra.DateTime = ToDate(x.Time);
            // For Deal_Extra, V holds ask count, bid count, inner volume and outer volume in that
            // order.
            q.Deal_Extra.AskCount = x.V[0]; q.Deal_Extra.BidCount = x.V[1]; q.Deal_Extra.InnVolume = x.V[2]; q.Deal_Extra.OutVolume = x.V[3];
            q.Deal_Extra.OpenAskCount = x.Open[0]; q.Deal_Extra.OpenBidCount = x.Open[1]; q.Deal_Extra.OpenInnVolume = x.Open[2]; q.Deal_Extra.OpenOutVolume = x.Open[3];
            x = n.DepthExtra;
            q.Depth_Extra._flag = new QuotFlag<QuotColumnDepthExtra>(n.Exist[4], n.Update[4]);
            q.Depth_Extra.DateTime = ToDate(x.Time);
            // For Depth_Extra the order is ask count, ask volume, bid count, bid volume, unlike
            // Deal_Extra above.
            q.Depth_Extra.AskCount = x.V[0]; q.Depth_Extra.AskVolume = x.V[1]; q.Depth_Extra.BidCount = x.V[2]; q.Depth_Extra.BidVolume = x.V[3];
            q.Depth_Extra.OpenAskCount = x.Open[0]; q.Depth_Extra.OpenAskVolume = x.Open[1]; q.Depth_Extra.OpenBidCount = x.Open[2]; q.Depth_Extra.OpenBidVolume = x.Open[3];
            return q;
        }

        private static RequestArgument ToArgument(Mdcs_RequestArgument a)
        {
            // Rebuilds the caller's RequestArgument from the native copy echoed back with the
            // response, so the handler can match it by RequestId.
            return new RequestArgument
            {
                RequestId = a.RequestId, Exchange = Str(a.Exchange), Commodity = Str(a.Commodity),
                DataType = (DataType)a.DataType, DockMode = (DockMode)a.DockMode, Realtime = a.Realtime != 0,
                Start = ToDate(a.Start), End = ToDate(a.End), DockValue = a.DockValue, Condition = (Condition)a.Condition,
            };
        }

        private static HistoryResponse ToHistory(IntPtr p)
        {
            NHistory n = Read<NHistory>(p, 0);
            HistoryResponse r = new HistoryResponse();
            r.RespDataType = (ResponseDataType)n.DataType;
            r.ErrorCode = n.ErrorCode;
            r.ErrorMessage = Str(n.ErrorMessage);
            // Count 0 gives an empty list. A RespDataType other than the three handled still loops
            // Count times but adds no records.
            r.Datas = new List<object>(n.Count);
            for (int i = 0; i < n.Count; i++)
            {
                // The same DataType decides the struct type for every record, so Datas never mixes
                // record types.
                switch (r.RespDataType)
                {
                    case ResponseDataType.RDT_Tick:
                        NTick t = Read<NTick>(n.Datas, i);
                        r.Datas.Add(new Mdcs_Tick { DateTime = ToDate(t.Time), Price = t.Price, Volume = t.Volume, Amount = t.Amount, PriceInDepth = (PriceInDepth)t.PriceInDepth });
                        break;
                    case ResponseDataType.RDT_Candlestick:
                        NCandle c = Read<NCandle>(n.Datas, i);
                        r.Datas.Add(new Mdcs_Candlestick
                        {
                            DateTime = ToDate(c.Time), OpenPrice = c.Open, HighestPrice = c.High, LowestPrice = c.Low, ClosePrice = c.Close,
                            UpTicks = c.UpTicks, UnchangedTicks = c.UnchangedTicks, DownTicks = c.DownTicks,
                            UpVolume = c.UpVolume, UnchangedVolume = c.UnchangedVolume, DownVolume = c.DownVolume,
                            TotalVolume = c.TotalVolume, TotalAmount = c.TotalAmount, OpenInterest = c.OpenInterest,
                        });
                        break;
                    case ResponseDataType.RDT_Depth:
                        NBook b = Read<NBook>(n.Datas, i);
                        r.Datas.Add(new Mdcs_Depth
                        {
                            DateTime = ToDate(b.Time),
                            BidPrice1 = b.Bid[0], BidPrice2 = b.Bid[1], BidPrice3 = b.Bid[2], BidPrice4 = b.Bid[3], BidPrice5 = b.Bid[4],
                            AskPrice1 = b.Ask[0], AskPrice2 = b.Ask[1], AskPrice3 = b.Ask[2], AskPrice4 = b.Ask[3], AskPrice5 = b.Ask[4],
                            BidVolume1 = b.BidVolume[0], BidVolume2 = b.BidVolume[1], BidVolume3 = b.BidVolume[2], BidVolume4 = b.BidVolume[3], BidVolume5 = b.BidVolume[4],
                            AskVolume1 = b.AskVolume[0], AskVolume2 = b.AskVolume[1], AskVolume3 = b.AskVolume[2], AskVolume4 = b.AskVolume[3], AskVolume5 = b.AskVolume[4],
                        });
                        break;
                }
            }
            return r;
        }

        private static CommodityResponse ToCommodity(IntPtr p)
        {
            // Count 0 yields an empty CommodityRoots list.
            NCommodity n = Read<NCommodity>(p, 0);
            CommodityResponse r = new CommodityResponse();
            r.CommodityRoots = new List<CommodityRoot>();
            for (int i = 0; i < n.Count; i++)
            {
                NRoot c = Read<NRoot>(n.Roots, i);
                r.CommodityRoots.Add(new CommodityRoot
                {
                    Abbr = Str(c.Abbr), Currency = Str(c.Currency), ContractMultiplier = c.ContractMultiplier,
                    PriceScales = new List<PriceScale> { new PriceScale { MinMovement = c.MinMovement, Numerator = c.Numerator, Denominator = c.Denominator } },
                });
            }
            return r;
        }

        private static List<AnnounceCommon> ToCommons(int count, IntPtr p)
        {
            // Shared by announce_common and announce_login; each Flag becomes IsUrgent.
            List<AnnounceCommon> list = new List<AnnounceCommon>();
            for (int i = 0; i < count; i++)
            {
                NAnnounce a = Read<NAnnounce>(p, i);
                list.Add(new AnnounceCommon { Title = Str(a.Title), Text = Str(a.Text), IsUrgent = a.Flag != 0 });
            }
            return list;
        }

        #endregion
    }

    /// <summary>
    /// Native date and time: Date yyyymmdd (0 = none), Time hhmmssfff.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Mdcs_Time
    {
        public int Date;
        public int Time;
    }

    /// <summary>
    /// Native form of RequestArgument, handed to mdca_history_request and back with the response.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Mdcs_RequestArgument
    {
        /// <summary>
        /// Passed to the native call and echoed back in the response, where ToArgument restores it.
        /// </summary>
        public uint RequestId;
        /// <summary>
        /// Filled by Bytes with exactly 16 and 32 bytes so marshaling accepts the arrays.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Exchange;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Commodity;
        public int DataType;
        public int DockMode;
        public int Realtime;
        public Mdcs_Time Start;
        public Mdcs_Time End;
        /// <summary>
        /// DockValue is passed through unchanged in both directions.
        /// </summary>
        public int DockValue;
        public int Condition;
    }
}
