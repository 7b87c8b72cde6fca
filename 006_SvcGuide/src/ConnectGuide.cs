/*
 * Connects platform clients, reached through a named pipe server, to one or more ConnectSession
 * objects, where each session is signed in to one server group and covers a list of platform
 * exchange codes. Start opens the pipe and builds the sessions. The sessions report back through
 * the internal raise methods, which update the shared dictionaries (subscribed items, pending
 * history requests, pending root requests, roots by MDC exchange) and then call protected virtual
 * hooks. Subscriptions, requests and continuous-code lookups use the first signed-in session whose
 * list holds the exchange, so they return null until that session has reported LOGINOK. Each
 * dictionary is guarded by locking itself, except logons_, which shares the sessions_ lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MdcCSApi;

namespace SvcGuide
{
    /// <summary>
    /// 行情服務的中心：連線設定、商品對照、每組伺服器一條 ConnectSession、報價訂閱、歷史要求與 pipe 服務。
    /// Sessions: "TW" (ArkIP, SerID) and "INTER" (ArkAddress_Inter, SerID_Inter) serve every exchange
    /// of SymbMapping.txt that AfterExchs.txt does not list; "AFTER" (AfterIP, SerID_After) serves the
    /// listed ones. Each is made only when its Params switch (TWConnect, INTERConnect, TWAfterConnect) is on.
    /// </summary>
    public class ConnectGuide
    {
        /// <summary>
        /// One deadline shared by all sign-in waits in Start, not a separate limit for each
        /// session.
        /// </summary>
        const int LogonWaitMs = 30000;

        public delegate void OnLogEvent(string log);
        public event OnLogEvent OnLog;

        /// <summary>
        /// When set, Start reloads the mapping before it connects, and each commodity-root answer
        /// closes the message box for its session.
        /// </summary>
        public bool ReloadCommoditys_;
        protected xShowMessageBox m_MsgBox;
        /// <summary>
        /// These hold the id from the latest pipe accept or disconnect, stored just before the
        /// matching hook runs.
        /// </summary>
        protected int pipeAcceptID;
        protected int pipeDisconID;
        /// <summary>
        /// Cache for ContinuousCodeGet, keyed "mcExch:mcName". For example, exchange X and name
        /// TXF1 give "X:TXF1". Guarded by locking the dictionary itself.
        /// </summary>
        protected Dictionary<string, string> dicContinousMonthCode = new Dictionary<string, string>();

        string version_;
        string pipeName_;
        CPipeServerToGuide pipe_;
        List<ConnectSession> sessions_ = new List<ConnectSession>();
        /// <summary>
        /// The sign-in event of each session. It is set when the start call fails, or when
        /// raiseConnectionState sees a final sign-in result.
        /// </summary>
        Dictionary<ConnectSession, ManualResetEvent> logons_ = new Dictionary<ConnectSession, ManualResetEvent>();
        /// <summary>
        /// One CommodityItem is shared by every proxy of a symbol. The entry is dropped when its
        /// last proxy unsubscribes.
        /// </summary>
        Dictionary<string, CommodityItem> items_ = new Dictionary<string, CommodityItem>();             // MdcExch|MdcName
        /// <summary>
        /// Pending history requests by id. An entry leaves on its first answer, on cancel, or when
        /// the server refuses.
        /// </summary>
        Dictionary<uint, RequestProxy> requests_ = new Dictionary<uint, RequestProxy>();
        Dictionary<uint, string> commodityRequests_ = new Dictionary<uint, string>();                  // RequestId -> MdcExch
        /// <summary>
        /// MDC exchange code, then root abbreviation as produced by MCExchange.MdcRoot.
        /// </summary>
        Dictionary<string, Dictionary<string, CommodityRoot>> roots_ = new Dictionary<string, Dictionary<string, CommodityRoot>>();
        /// <summary>
        /// A single counter supplies ids for both history requests and commodity-root requests.
        /// </summary>
        int lastRequestId_;

        public ConnectGuide(EnBrokerage brok, string datafeedName, string version)
        {
            Brok = brok;
            version_ = version;
            // Joins the enum name and the feed name, so "Feed" becomes "<brokerage>_Feed".
            pipeName_ = brok + "_" + datafeedName;
            m_MsgBox = new xShowMessageBox(datafeedName);
            Params = ConnectionParams.LoadFromStorage(brok);
            SymbolCenter = new SymbolCenter(brok);
            // By default every tick change is accepted.
            DefaultTickValidChangeHandler = (sender, Quotation, State) => true;
        }

        public EnBrokerage Brok { get; private set; }
        public ConnectionParams Params { get; set; }
        public SymbolCenter SymbolCenter { get; private set; }
        public CheckIsValidChange DefaultTickValidChangeHandler { get; private set; }

        #region Start / Stop

        /// <summary>
        /// Opens the pipe server and, with connect, signs in every session not yet made;
        /// waitThread waits (at most 30 s) until each sign-in has ended.
        /// </summary>
        public void Start(bool connect, bool waitThread)
        {
            // Takes the same lock as ReloadSymbols, so two mapping loads never run at once.
            if (ReloadCommoditys_)
                lock (this)
                    SymbolCenter.LoadMapping();

            // The pipe server is built once and kept across Stop and Start, so its handlers are
            // attached only once.
            if (pipe_ == null)
            {
                pipe_ = new CPipeServerToGuide(this, pipeName_);
                pipe_.OnLog += WriteLog;
                pipe_.OnAccept += id => { pipeAcceptID = id; onPipeConnectOK(); };
                pipe_.OnDisconnect += id => { pipeDisconID = id; onPipeDisconnect(); };
            }
            onBeginPipeConnect(pipeName_);
            try
            {
                // A pipe failure is reported through the hook only; the sessions below are still
                // started.
                pipe_.Connect();
            }
            catch (Exception ex)
            {
                onPipeConnectFail(ex.Message);
            }

            if (!connect)
                return;

            List<ManualResetEvent> waits = new List<ManualResetEvent>();
            // Sessions are built only on the first connecting Start after construction or Stop.
            // Later calls return here without waiting.
            lock (sessions_)
            {
                if (sessions_.Count > 0)
                    return;
            }
            // AfterExchs.txt is optional. If it is missing or unreadable, the list stays empty and
            // every exchange goes to the day sessions. Lines are compared as they stand, with no
            // trimming.
            List<string> after = new List<string>();
            try
            {
                foreach (string s in File.ReadAllLines(APILib.GetAppDataPath(Brok) + "AfterExchs.txt"))
                    if (s.Length > 0)
                        after.Add(s);
            }
            catch (Exception)
            {
            }
            // For example, exchanges A, B and C with AfterExchs.txt listing C give day = {A, B}
            // and night = {C}. TW and INTER get the same day list, and readySession picks TW first
            // when both are signed in.
            string[] day = SymbolCenter.McExchanges.Keys.Where(e => !after.Contains(e)).ToArray();
            string[] night = SymbolCenter.McExchanges.Keys.Where(e => after.Contains(e)).ToArray();

            if (Params.TWConnect)
                waits.Add(startSession(new ConnectSession(this, 1, "TW", day), Params.ArkIP, Params.SerID));
            if (Params.INTERConnect)
                waits.Add(startSession(new ConnectSession(this, 2, "INTER", day), Params.ArkAddress_Inter, Params.SerID_Inter));
            if (Params.TWAfterConnect)
                waits.Add(startSession(new ConnectSession(this, 3, "AFTER", night), Params.AfterIP, Params.SerID_After));

            if (waitThread)
            {
                // If the first wait uses 20 s, the later ones share the remaining 10 s. Once the
                // deadline has passed, each remaining event is only polled with a zero timeout.
                DateTime end = DateTime.Now.AddMilliseconds(LogonWaitMs);
                foreach (ManualResetEvent ev in waits)
                    ev.WaitOne(end > DateTime.Now ? end - DateTime.Now : TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Registers the session and its event before ses.Start, so a state callback raised during
        /// Start already finds its event. The event is set here on failure; otherwise
        /// raiseConnectionState sets it later.
        /// </summary>
        private ManualResetEvent startSession(ConnectSession ses, string domain, string svcid)
        {
            ManualResetEvent ev = new ManualResetEvent(false);
            lock (sessions_)
            {
                sessions_.Add(ses);
                logons_[ses] = ev;
            }
            onBeginLogon(ses);
            try
            {
                // A non-OK result or an exception counts as a final sign-in failure. The event is
                // set so that Start is not held until its deadline.
                Result r = ses.Start(domain, Params.Account, Params.Pws, svcid, version_);
                if (r != Result.OK)
                {
                    onLogonFail(r + " " + ses.LastErrorMessage, ses);
                    ev.Set();
                }
            }
            catch (Exception ex)
            {
                onLogonFail(ex.Message, ses);
                ev.Set();
            }
            return ev;
        }

        /// <summary>
        /// Closes the pipe server (its clients' subscriptions end) and every session.
        /// </summary>
        public void Stop()
        {
            if (pipe_ != null)
            {
                pipe_.Disconnect();
                onPipeDisconnect(pipeName_);
            }
            ConnectSession[] sess;
            // The list is emptied under the lock, so readySession finds no session from here on.
            // Close then runs outside the lock, so callbacks that take the sessions_ lock can
            // still proceed.
            lock (sessions_)
            {
                sess = sessions_.ToArray();
                sessions_.Clear();
                logons_.Clear();
            }
            foreach (ConnectSession ses in sess)
                ses.Close();
            // Proxies handed out earlier keep their CommodityItem, but raiseQuotationChange no
            // longer finds it, so they get no more changes.
            lock (items_)
                items_.Clear();
            lock (requests_)
                requests_.Clear();
        }

        /// <summary>
        /// Reads SymbMapping.txt and the symbol files again and asks the signed-in sessions for
        /// the commodity roots again.
        /// </summary>
        public void ReloadSymbols()
        {
            lock (this)
                SymbolCenter.LoadMapping();
            ConnectSession[] sess;
            lock (sessions_)
                sess = sessions_.Where(s => s.State == ConnectionState.LOGINOK).ToArray();
            foreach (ConnectSession ses in sess)
                requestCommodity(ses);
        }

        #endregion

        #region Symbols

        /// <summary>
        /// Sessions are searched in creation order (TW, INTER, AFTER). The result is null when none
        /// is signed in and lists the exchange.
        /// </summary>
        private ConnectSession readySession(string mcExch)
        {
            lock (sessions_)
                return sessions_.FirstOrDefault(s => s.State == ConnectionState.LOGINOK && s.McExchs.Contains(mcExch));
        }

        public bool SessionReady(string mcExch)
        {
            return readySession(mcExch) != null;
        }

        public bool SymbolExist(string mcExch, string mcSymbol)
        {
            return GetSymbolItem(mcExch, mcSymbol) != null;
        }

        /// <summary>
        /// Searches exchanges in dictionary order and returns the first match. If the same name
        /// exists in two exchanges, the result depends on that order.
        /// </summary>
        public MiddSymbol GetSymbolItem(string mcName)
        {
            MiddSymbol symb;
            foreach (MCExchange exch in SymbolCenter.McExchanges.Values)
                if (exch.Symbols.TryGetValue(mcName, out symb))
                    return symb;
            return null;
        }

        public MiddSymbol GetSymbolItem(string mcExch, string mcName)
        {
            MCExchange exch;
            MiddSymbol symb = null;
            if (SymbolCenter.McExchanges.TryGetValue(mcExch, out exch))
                exch.Symbols.TryGetValue(mcName, out symb);
            return symb;
        }

        /// <summary>
        /// The root (tick size, multiplier, currency) the server gave for the symbol's exchange; null
        /// before the answer.
        /// </summary>
        public CommodityRoot GetSymboolRoot(MiddSymbol symb)
        {
            MCExchange exch;
            Dictionary<string, CommodityRoot> roots;
            CommodityRoot root = null;
            // The platform exchange supplies the mapping that turns MdcName into a root. The roots
            // themselves are looked up under the symbol's MdcExch.
            if (SymbolCenter.McExchanges.TryGetValue(symb.McExch, out exch))
                lock (roots_)
                    if (roots_.TryGetValue(symb.MdcExch, out roots))
                        roots.TryGetValue(exch.MdcRoot(symb.MdcName), out root);
            return root;
        }

        /// <summary>
        /// The platform name of the contract a continuous name (TXF1, TXF1_B1 ...) stands for. Null when
        /// the exchange has no signed-in session or a name does not map; the server's "" or
        /// "Request wait timeout" is returned as it is. Answers are cached until a connection fails;
        /// flag asks the server again.
        /// </summary>
        public string ContinuousCodeGet(string mcExch, string mcName, bool flag)
        {
            MCExchange exch;
            // Steps: split the field suffix and map the name to its MDC root form, ask the server
            // for the current contract, map the answer back to a platform name, then rejoin the
            // field via SymbolCenter.FieldCommodityCode. For example, TXF1_B1 puts _B1 into field
            // and maps TXF1.
            ConnectSession ses = readySession(mcExch);
            if (ses == null || !SymbolCenter.McExchanges.TryGetValue(mcExch, out exch))
                return null;

            string key = mcExch + ":" + mcName;
            string code;
            // With flag true the cache is skipped on read, but the fresh answer is still stored
            // below.
            lock (dicContinousMonthCode)
                if (!flag && dicContinousMonthCode.TryGetValue(key, out code))
                    return code;

            DataField field;
            string mdcName = exch.McName2Mdc(mcName, out field);
            if (string.IsNullOrEmpty(mdcName))
                return null;
            string mdcCode = ses.ContinuousCodeGet(exch.MdcExchCode, mdcName);
            // Empty and timeout answers are not cached, so the next call asks the server again.
            if (string.IsNullOrEmpty(mdcCode) || mdcCode == "Request wait timeout")
                return mdcCode;
            code = exch.MdcName2Mc(mdcCode);
            if (code == null)
                return null;
            code = SymbolCenter.FieldCommodityCode(field, code);
            lock (dicContinousMonthCode)
                dicContinousMonthCode[key] = code;
            return code;
        }

        #endregion

        #region Subscribe / Request

        public virtual SubscribeProxy Subscribe(string McExch, string McName, QuotationType TypeFlag, SubscribeProxy.ChangeEvent eventChange)
        {
            MiddSymbol symb = GetSymbolItem(McExch, McName);
            if (symb == null)
                return null;
            return Subscribe(symb, TypeFlag, eventChange);
        }

        /// <summary>
        /// Null when the exchange has no signed-in session or the server refuses. The server is asked
        /// when the type adds flags the symbol's subscribers don't hold; they share its CommodityItem.
        /// </summary>
        public SubscribeProxy Subscribe(MiddSymbol symb, QuotationType TypeFlag, SubscribeProxy.ChangeEvent eventChange)
        {
            MCExchange exch;
            ConnectSession ses = readySession(symb.McExch);
            if (ses == null || !SymbolCenter.McExchanges.TryGetValue(symb.McExch, out exch))
                return null;

            SubscribeProxy proxy;
            QuotationType asked = QuotationType.None;
            lock (items_)
            {
                CommodityItem item;
                string key = symb.MdcExch + "|" + symb.MdcName;
                if (!items_.TryGetValue(key, out item))
                {
                    item = new CommodityItem();
                    items_.Add(key, item);
                }
                // The union of flags already held, taken before the new proxy joins.
                item.Proxys.ForEach(p => asked |= p.TypeFlag);
                // The proxy is listed before the server is asked, so a quote arriving right after
                // the server call already reaches it.
                proxy = new SubscribeProxy(this, ses, exch, symb, item, TypeFlag);
                if (eventChange != null)
                    proxy.Change += eventChange;
                item.Proxys.Add(proxy);
            }
            // For example, if existing proxies hold A and the new type is A|B, then B is new and
            // the server is asked with the full A|B. A new type of just A sends nothing.
            if ((TypeFlag & ~asked) != 0)
            {
                Result r = ses.Subscribe(symb.MdcExch, symb.MdcName, TypeFlag);
                if (r != Result.OK)
                {
                    WriteLog(string.Format("[Guide] Subscribe {0} {1} {2} fail: {3} {4}", symb.MdcExch, symb.MdcName, TypeFlag, r, ses.LastErrorMessage));
                    // Takes the proxy back out. Since its flags hold bits no other proxy has,
                    // UnSubscribe also sends an unsubscribe for those bits.
                    UnSubscribe(proxy);
                    return null;
                }
            }
            return proxy;
        }

        /// <summary>
        /// The server is told to drop the flags no remaining subscriber of the symbol holds; a second
        /// call is ignored.
        /// </summary>
        public void UnSubscribe(SubscribeProxy proxy)
        {
            if (proxy == null)
                return;
            QuotationType kept = QuotationType.None;
            lock (items_)
            {
                CommodityItem item = proxy.CommodityItem;
                // Remove returns false for a proxy already removed, which is what makes a repeated
                // call a no-op.
                if (!item.Proxys.Remove(proxy))
                    return;
                item.Proxys.ForEach(p => kept |= p.TypeFlag);
                string key = proxy.Symbol.MdcExch + "|" + proxy.Symbol.MdcName;
                CommodityItem cur;
                // The entry is dropped only if it is still this item, because Stop may have
                // cleared the map and a later Subscribe may have stored a new item under the key.
                if (item.Proxys.Count == 0 && items_.TryGetValue(key, out cur) && cur == item)
                    items_.Remove(key);
            }
            // For example, remaining proxies holding A and a leaving proxy holding A|B send an
            // unsubscribe for B only.
            if ((proxy.TypeFlag & ~kept) != 0)
                proxy.Session.UnSubscribe(proxy.Symbol.MdcExch, proxy.Symbol.MdcName, proxy.TypeFlag & ~kept);
        }

        /// <summary>
        /// Null when the exchange has no signed-in session or the server refuses the request.
        /// </summary>
        public RequestProxy Request(string mdcExch, string mdcName, DataType dataType, DockMode dockMode, bool realtime, DateTime start, DateTime end,
            int dockValue, Condition condition, RequestProxy.ResponseEvent eventResponse, RequestProxy.ErrorEvent eventError)
        {
            MCExchange exch;
            ConnectSession ses = null;
            // The session is found through the MDC exchange's platform code, since sessions list
            // platform exchange codes.
            if (SymbolCenter.MdcExchanges.TryGetValue(mdcExch, out exch))
                ses = readySession(exch.ExchCode);
            if (ses == null)
            {
                WriteLog(string.Format("[Guide] Request {0} {1}: no session", mdcExch, mdcName));
                return null;
            }

            RequestArgument arg = new RequestArgument();
            arg.RequestId = nextRequestId();
            arg.Exchange = mdcExch;
            arg.Commodity = mdcName;
            arg.DataType = dataType;
            arg.DockMode = dockMode;
            arg.Realtime = realtime;
            arg.Start = start;
            arg.End = end;
            arg.DockValue = dockValue;
            arg.Condition = condition;

            RequestProxy proxy = new RequestProxy(this, ses, arg);
            proxy.Response += eventResponse;
            proxy.Error += eventError;
            // Registered before the request is sent, so an early answer finds its proxy. It is
            // removed again if the server refuses.
            lock (requests_)
                requests_.Add(arg.RequestId, proxy);
            Result r = ses.RequestHistory(arg);
            if (r != Result.OK)
            {
                lock (requests_)
                    requests_.Remove(arg.RequestId);
                WriteLog(string.Format("[Guide] Request {0} {1} fail: {2} {3}", mdcExch, mdcName, r, ses.LastErrorMessage));
                return null;
            }
            return proxy;
        }

        /// <summary>
        /// CancelHistory is sent only while the request is still pending. After an answer, or a
        /// second cancel, Remove returns false and nothing is sent.
        /// </summary>
        internal void cancelRequest(RequestProxy proxy)
        {
            bool waiting;
            lock (requests_)
                waiting = requests_.Remove(proxy.Argument.RequestId);
            if (waiting)
                proxy.Session.CancelHistory(proxy.Argument.RequestId);
        }

        private uint nextRequestId()
        {
            // The first id is 1. The int counter is reinterpreted as uint, so ids continue past
            // int.MaxValue.
            return (uint)Interlocked.Increment(ref lastRequestId_);
        }

        /// <summary>
        /// Sends one root request per exchange of the session, with empty commodity arguments. The
        /// id is stored so the answer can be filed under the MDC exchange; exchanges unknown to
        /// SymbolCenter are skipped.
        /// </summary>
        private void requestCommodity(ConnectSession ses)
        {
            MCExchange exch;
            foreach (string mcExch in ses.McExchs)
            {
                if (!SymbolCenter.McExchanges.TryGetValue(mcExch, out exch))
                    continue;
                uint id = nextRequestId();
                lock (commodityRequests_)
                    commodityRequests_[id] = exch.MdcExchCode;
                ses.RequestCommodity(id, exch.MdcExchCode, "", "");
            }
        }

        #endregion

        #region from ConnectSession

        public void WriteLog(string log)
        {
            OnLog?.Invoke(log);
        }

        internal void raiseConnectionState(ConnectSession session, ConnectionState state, string description)
        {
            // Order: pipe clients, then the general hook, then the state-specific hook. A
            // successful sign-in also starts the root requests.
            pipe_?.SendConnectionStatus(session, state, description);
            onConnectionState(session, state, description);
            switch (state)
            {
                case ConnectionState.LOGINOK:
                    onLogonOK(session);
                    requestCommodity(session);
                    break;
                case ConnectionState.LoginFail:
                case ConnectionState.UserHaveLogin:
                    onLogonFail(description, session);
                    break;
                case ConnectionState.ConnectTimeout:
                case ConnectionState.ConnectError:
                case ConnectionState.SocketException:
                case ConnectionState.ConnectClose:
                case ConnectionState.Disconnected:
                    onConnectionFail(state, description, session);
                    break;
                // Non-final states return here and leave the sign-in event unset, so Start keeps
                // waiting.
                default:
                    return;
            }
            ManualResetEvent ev;
            lock (sessions_)
                logons_.TryGetValue(session, out ev);
            // A later final state sets the already-set event again, which has no further effect.
            ev?.Set();
        }

        internal void raiseQuotationChange(Mdcs_Quotation Quotation, QuotationState State)
        {
            onQuotationChange(Quotation, State);
            CommodityItem item;
            lock (items_)
                items_.TryGetValue(Quotation.Exchange + "|" + Quotation.Commodity, out item);
            item?.raiseChange(Quotation, State);
        }

        internal void raiseHistoryResponse(RequestArgument Argument, HistoryResponse Response)
        {
            onHistoryResponse(Argument, Response);
            RequestProxy proxy;
            lock (requests_)
                if (requests_.TryGetValue(Argument.RequestId, out proxy))
                    requests_.Remove(Argument.RequestId);
            if (proxy == null)
                return;
            // A non-zero ErrorCode raises the Error event instead of Response.
            if (Response.ErrorCode != 0)
                proxy.raiseError(Argument, Response.ErrorCode, Response.ErrorMessage);
            else
                proxy.raiseResponse(Argument, Response);
        }

        internal void raiseCommodityResponse(ConnectSession session, uint RequestId, CommodityResponse Response)
        {
            string mdcExch;
            lock (commodityRequests_)
                if (commodityRequests_.TryGetValue(RequestId, out mdcExch))
                    commodityRequests_.Remove(RequestId);
            // An unknown id leaves the roots unchanged. Each answered exchange points at the
            // session's whole CommodityRoots dictionary.
            if (mdcExch != null)
                lock (roots_)
                    roots_[mdcExch] = session.CommodityRoots;
            // 重新載入商品時 onBeginLogon 所開的訊息視窗
            if (ReloadCommoditys_)
                m_MsgBox.Close(session);
        }

        internal void raiseAnnounce(AnnounceCommonList list)
        {
            onAnnounce(list);
        }

        internal void raiseAnnounceLogin(AnnounceLoginList list)
        {
            onAnnounceLogin(list);
        }

        #endregion

        #region hooks

        /// <summary>
        /// Overridable hooks whose base versions do nothing. The named onPipeDisconnect comes from
        /// Stop; the one without arguments comes from the pipe's disconnect event.
        /// </summary>
        protected virtual void onBeginLogon(ConnectSession ses) { }
        protected virtual void onLogonOK(ConnectSession ses) { }
        protected virtual void onLogonFail(string message, ConnectSession ses) { }
        protected virtual void onBeginPipeConnect(string pipeName) { }
        protected virtual void onPipeDisconnect(string pipeName) { }
        protected virtual void onPipeConnectOK() { }
        protected virtual void onPipeConnectFail(string message) { }
        protected virtual void onPipeDisconnect() { }
        protected virtual void onConnectionState(ConnectSession session, ConnectionState state, string description) { }
        protected virtual void onQuotationChange(Mdcs_Quotation Quotation, QuotationState State) { }
        protected virtual void onHistoryResponse(RequestArgument Argument, HistoryResponse Response) { }
        protected virtual void onConnectionFail(ConnectionState state, string description, ConnectSession sess) { }
        protected virtual void onAnnounce(AnnounceCommonList list) { }
        protected virtual void onAnnounceLogin(AnnounceLoginList list) { }

        #endregion
    }
}
