/*
 * Runs a named-pipe server that proxy clients use to subscribe to and unsubscribe from quotes on
 * ConnectGuide, and sends price lines and status messages back to them. Text requests arrive in
 * OnReceive and DoProxyJob splits them on '|'. It then routes each one to ProxySubscribe,
 * ProxyUnsubscribe or ProxyQuestion. CProxySymbolList keeps a reference count for each pipe and
 * "exch:symbol" key, so the guide is subscribed once per pipe and symbol and released when that
 * count reaches zero or the pipe disconnects. Each accepted subscription gets a CRecvWork whose
 * OnChange writes "T|..." lines straight to the pipe, and after a close-of-session change it
 * unsubscribes and resubscribes through the owning server. Connection-state messages are broadcast
 * to every pipe and cached, so a client that connects later receives them in OnConnect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Threading;
using System.IO;
using MdcCSApi;
using DataFeed;

namespace SvcGuide
{
    

    internal static class DictrionaryExtension
    {
        /// <summary>
        /// 強制新增，如果原本沒有則不刪除錯誤
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="k"></param>
        /// <param name="v"></param>
        public static void AddNoChk<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey k, TValue v)
        {
            TValue v2;
            // Replaces any existing value: when the key is present it is removed before Add, so
            // Add cannot throw a duplicate-key exception. For example, {A:1} followed by
            // AddNoChk(A, 2) leaves {A:2}.
            if (d.TryGetValue(k, out v2))
            {
                d.Remove(k);
            }
            d.Add(k, v);
        }
    }
    /// <summary>
    /// Server端建立Pipe溝通(收/發)，給SGTGuideCore.exe(代理Proxy使用)
    /// 因為Server.exe為x86，代理端為x64可以unmanged code 因此另外建立Proxy使用。
    /// </summary>
    public class CPipeServerToGuide
    {
        #region property
        private ConnectGuide m_Guide;
        private CServerPipeHost m_PipeServer;
        private string m_strPipeName;
        /// <summary>
        /// Subscription bookkeeping per pipe, shared by the receive callbacks, the subscribe worker
        /// threads and the disconnect handler.
        /// </summary>
        private CProxySymbolList m_ProxySymbolList;
        public FindDelay m_Pipe_Log;
        public string m_pipeLogName;
        /// <summary>
        /// Holds the latest status message for each session name. SendConnectionStatus writes it
        /// and OnConnect replays it to each newly connected pipe. Every access locks on this
        /// dictionary itself.
        /// </summary>
        private Dictionary<string, string> dictConnectionStat;
        #endregion

        #region Coustructor
        /// <summary>
        /// 建構
        /// </summary>
        /// <param name="Name"></param>
        public CPipeServerToGuide(ConnectGuide Guide, string strName)
        {
            m_Guide = Guide;
            m_strPipeName = strName;
            m_ProxySymbolList = new CProxySymbolList();
            this.dictConnectionStat = new Dictionary<string, string>();
        }
        #endregion

        #region Pipe Operation
        /// <summary>
        /// 建Pipe通道
        /// </summary>
        public void Connect()
        {
            // The host is created and its four callbacks are wired only on the first call. Later
            // calls reuse it and only wait for another client, so handlers are never attached
            // twice.
            if (m_PipeServer == null)
            {
                m_PipeServer = new CServerPipeHost(m_strPipeName);
                m_PipeServer.OnConnect += new CServerPipeHost.OnConnectEvent(OnConnect);
                m_PipeServer.OnDisconnect += new CServerPipeHost.OnDisconnectEvent(OnDiconnect);
                m_PipeServer.OnReceive2 += new CServerPipeHost.OnReceiveEvent2(OnReceive);
                m_PipeServer.OnConnectFail += new CServerPipeHost.OnConnectFailEvent(OnConnectFail);
            }
            m_PipeServer.WaitConnect();
        }
        /// <summary>
        /// 開啟Pipe Log
        /// </summary>
        /// <param name="log"></param>
        public void PipeHost_OnLog(string log)
        {
            if (OnLog != null)
            {
                OnLog.Invoke(log);
            }
        }
        private void OnConnectFail(string msg)
        {
            this.OnLog?.Invoke($"[Pipe] ConnectFail msg = {msg}");
        }
        /// <summary>
        /// 斷開Pipe通道
        /// </summary>
        public void Disconnect()
        {
            // This only closes the connections and keeps the host object, so a later Connect calls
            // WaitConnect on the same instance.
            if (m_PipeServer != null)
            {
                m_PipeServer.DisconnectAll();
            }
        }
        #endregion

        #region Callback OnConnect,OnDisconnect,OnReceive
        public delegate void OnConnectEvent(int id);
        public event OnConnectEvent OnAccept;

        /// <summary>
        /// Pipe listen單元觸發連上事件
        /// </summary>
        /// <param name="id"></param>
        /// <param name="pipe"></param>
        public void OnConnect(int iID, NamedPipeServerStream pipe)
        {
            try
            {
                // Exceptions from the accept handler are logged and do not stop the status replay
                // below.
                OnAccept(iID);
            }
            catch (Exception ex)
            {
                if (OnLog != null) OnLog("[Pipe] OnConnect() e: " + ex.ToString());
            }

            // Sends every cached connection-status message to the new pipe only. A client that
            // connects after a state change therefore still learns the current state of each
            // session.
            lock (dictConnectionStat)
            {
                foreach (var item in dictConnectionStat)
                {
                    m_PipeServer?.Send(pipe, Encoding.Default.GetBytes(item.Value));
                }
            }

        }
        public delegate void OnDisconnectEvent(int id);
        public event OnDisconnectEvent OnDisconnect;

        /// <summary>
        /// Pipe listen單元觸發斷線事件
        /// </summary>
        /// <param name="id"></param>
        /// <param name="pipe"></param>
        public void OnDiconnect(int iID, NamedPipeServerStream Pipe)
        {
            OnLog(string.Format("[pipe] CPipeServerToGuide.OnDiconnect() In"));
            try
            {
                OnDisconnect(iID);
                // 取出此Pipe下訂閱的Symbol
                Dictionary<string, TProxyData> dProxyData = m_ProxySymbolList.TryGet(Pipe);
                if (dProxyData == null)
                {
                    //pipe斷線時本來就不存在訂閱，並非錯誤
                    return;
                }

                foreach (KeyValuePair<string, TProxyData> kv in dProxyData)
                {
                    // Makes one guide unsubscribe per symbol, however many times this pipe
                    // subscribed it. Entries still being subscribed have no Proxy yet and are
                    // skipped; their worker thread later sees insert return false and unsubscribes
                    // on its own.
                    if (kv.Value.iCount > 0 && kv.Value.Proxy != null)
                    {
                        if (OnLog != null) { OnLog($"[Pipe] Do diconnect work id:{iID} exch:{kv.Value.Proxy.Exchange.ExchCode}, symbol:{kv.Value.Proxy.Symbol.McName}"); }
                        m_Guide.UnSubscribe(kv.Value.Proxy);
                    }
                }

                // Drops every entry for this pipe at once, whatever the counts.
                m_ProxySymbolList.Remove(Pipe);
            }
            catch (Exception ex)
            {
                if (OnLog != null) OnLog("[Pipe] OnDiconnect() e: " + ex.ToString());
            }
        }
        /// <summary>
        /// Pipe listen單元觸發收包事件
        /// </summary>
        /// <param name="szBuff"></param>
        /// <param name="iLength"></param>
        public void OnReceive(NamedPipeServerStream Pipe, byte[] szBuff, int iLength)
        {
            try
            {
                // The payload is decoded as ASCII. Any exception thrown further down, including
                // one from a short request, ends in the catch below and is only logged.
                string s = Encoding.ASCII.GetString(szBuff, 0, iLength);
                DoProxyJob(Pipe, s);
            }
            catch (Exception ex)
            {
                if (OnLog != null) OnLog("[Pipe] OnReceive() e: " + ex.ToString());
            }
        }
        #endregion

        
        #region OnLog

        /// <summary>
        /// Log callback
        /// </summary>
        /// <param name="msg"></param>
        public delegate void OnLogEvent(string log);
        public event OnLogEvent OnLog;
        public event OnLogEvent OnMyLog;
        #endregion

        #region ProxySymbol
        /// <summary>
        /// 執行代理spg_guide的訂閱需求
        /// </summary>
        /// <param name="Pipe"></param>
        /// <param name="strSub"></param>
        private void DoProxyJob(NamedPipeServerStream Pipe, string strSub)
        {
            if (OnLog != null) OnLog("[Pipe] DoProxyJob: " + strSub);
            // A request such as "S|<exch>|<symbol>|<flag>" gives sPram[0] = "S" plus three
            // arguments. S and U need at least four fields and Q needs at least two; otherwise
            // indexing throws and OnReceive logs it.
            string[] sPram = strSub.Split(new char[] { '|' });
            switch (sPram[0])
            {
                case "S": ProxySubscribe(Pipe, null, sPram[1], sPram[2], sPram[3]); break;
                case "U": ProxyUnsubscribe(Pipe, sPram[1], sPram[2], sPram[3]); break;
                case "Q": ProxyQuestion(Pipe, sPram); break;
                default:
                    if (OnLog != null) OnLog("[Pipe] DoProxyJob() No Informat msg: " + strSub);
                    break;
            }
        }

        /// <summary>
        //發送訂閱請求目前僅當交易所交易記錄檔恢復後發送。
        //S|||C|通知client可以重新訂閱|$
        /// </summary>
        public void CanResubscribe()
        {
            try
            {
                // Broadcasts to all connected pipes with status C in the fourth field; the
                // subscribe replies use X, E, T and S in that position.
                this.m_PipeServer.SendAll(Encoding.Default.GetBytes("S|||C|通知client可以重新訂閱|$"));
                this.OnLog?.Invoke("[Pipe] CanResubscribe() S|||C|通知client可以重新訂閱");
            }
            catch (Exception ex)
            {
                if (OnLog != null) OnLog(ex.ToString());
            }
        }
        

        public void SendConnectionStatus(ConnectSession session, ConnectionState state ,string description)
        {
            // Example: a session named A with description ok gives "A|<state text>|ok", where the
            // state part comes from the value's ToString.
            var message = $"{session.Name}|{state}|{description}";
            try
            {
                this.m_PipeServer?.SendAll(Encoding.Default.GetBytes(message));
            }
            catch (Exception ex)
            {
                if (OnLog != null) OnLog(ex.ToString());
            }

            // The message is cached even if the broadcast failed, so the next pipe to connect
            // still gets it. A later message for the same session overwrites the earlier one.
            lock (this.dictConnectionStat)
            {
                if (this.dictConnectionStat.ContainsKey(session.Name))
                {
                    this.dictConnectionStat[session.Name] = message;
                }
                else
                {
                    this.dictConnectionStat.Add(session.Name, message);
                }
            }
        }

        /// <summary>
        /// The write runs on a thread-pool thread, so the caller returns before the bytes are sent.
        /// A disconnected pipe or a failed write is only logged together with LogMsg and is never
        /// reported to the caller.
        /// </summary>
        private void PipeSend(NamedPipeServerStream Pipe, string PipeText, string LogMsg)
        {
            //將send訊息放至thread pool
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    if (Pipe.IsConnected)
                    {
                        // The text is encoded with Encoding.Default, so the bytes of the non-ASCII
                        // reply texts depend on what that encoding is on the host.
                        Pipe.Write(Encoding.Default.GetBytes(PipeText), 0, Encoding.Default.GetBytes(PipeText).Length);
                    }
                    else
                    {
                        if (OnLog != null) { OnLog($"Pipe Connection is {Pipe.IsConnected} ,msg={LogMsg}"); }
                    }
                }
                catch (Exception ex) { if (OnLog != null) { OnLog($"[Pipe] msg={LogMsg} ,e={ex}"); } }
            });
            
        }


        /// <summary>
        /// RecvWork is null for a fresh request coming from DoProxyJob. It is non-null when
        /// OnClearBefore resubscribes with its existing worker.
        /// </summary>
        private void ProxySubscribe(NamedPipeServerStream Pipe, CRecvWork RecvWork, string strMcExch, string strMcSymbol, string strTypeFlg)
        {
            // Rejections are checked in this order: session not ready (X), unsupported field type
            // (E), four-digit numeric exchange (E), unknown symbol (E). Each sends
            // "S|exch|symbol|code|text|$" and leaves the subscription list untouched.
            if (!m_Guide.SessionReady(strMcExch))
            {
                string strRet = "尚未連上server，待連線後重新訂閱";
                string strMsgRet = "S|" + strMcExch + "|" + strMcSymbol + "|X|尚未連上server，待連線後重新訂閱|$";
                if (OnLog != null) { OnLog("[Pipe] ProxySubscribe() Session is not ready: " + strMcExch + ", " + strMcSymbol + ", " + strTypeFlg + " msg=" + strRet); }
                PipeSend(Pipe, strMsgRet, strRet);
                return;
            }

            if (OnLog != null) OnLog("[Pipe] ProxySubscribe: " + strMcExch + ", " + strMcSymbol + ", " + strTypeFlg);

            string strTemp = strMcSymbol;
            DataField field;
            // McName2Field takes the symbol by ref. The client's original text is restored, so the
            // checks, keys and replies below use exactly what the client sent.
            SymbolCenter.McName2Field(ref strMcSymbol, out field);
            strMcSymbol = strTemp;//減少干擾

            // 檢查欄位正確性
            QuotationType TypeFlg = MdcField2Type(field);
            // Fields that map to DDE, TDE or BA are refused. TICK and the unmapped value -1 pass.
            if (TypeFlg == QuotationType.A_QUOT_TYPE_BA
                || TypeFlg == QuotationType.A_QUOT_TYPE_DDE
                || TypeFlg == QuotationType.A_QUOT_TYPE_TDE)     // 不支援欄位
            {
                string strRet = "訂閱失敗，不支援此類別訂閱";
                string strMsgRet = "S|" + strMcExch + "|" + strMcSymbol + "|E|訂閱失敗，不支援此類別訂閱|$";
                if (OnLog != null)
                {
                    OnLog(string.Format("[Pipe] ProxySubscribe() Cannot subscribe: {0}, {1}, {2}, msg= {3}",
                        strMcExch, strMcSymbol, TypeFlg, strRet));
                }
                PipeSend(Pipe, strMsgRet, strRet);
                return;
            }

            #region "Chk Session is day or night"
            // Example: an exchange code "1234" is four characters and numeric, so it is refused;
            // "123" or "12AB" pass this check.
            bool isNumeric = int.TryParse(strMcExch, out int result);
            if (strMcExch.Length == 4 & isNumeric)//夜盤不讓訂閱
            {
                string strRet = "訂閱失敗，不支援盤後類別訂閱";
                string strMsgRet = "S|" + strMcExch + "|" + strMcSymbol + "|E|訂閱失敗，不支援盤後類別訂閱|$";
                if (OnLog != null)
                {
                    OnLog(string.Format("[Pipe] ProxySubscribe() Cannot subscribe: {0}, {1}, {2}, msg= {3}",
                        strMcExch, strMcSymbol, TypeFlg, strRet));
                }
                PipeSend(Pipe, strMsgRet, strRet);
                return;
            }
            #endregion

            // 檢查商品合法性
            if (!m_Guide.SymbolExist(strMcExch, strMcSymbol))
            {
                string strRet = "訂閱失敗，此商品不存在，請更新行情商品表";
                string strMsgRet = "S|" + strMcExch + "|" + strMcSymbol + "|E|訂閱失敗，此商品不存在，請更新行情商品表|$";
                if (OnLog != null)
                {
                    OnLog(string.Format("[Pipe] ProxySubscribe() Cannot subscribe: {0}, {1}, {2}, msg= {3}",
                        strMcExch, strMcSymbol, TypeFlg, strRet));
                }
                PipeSend(Pipe, strMsgRet, strRet);
                return;
            }

            // 註冊代理訂閱，計算訂閱參考數
            TProxyData Data = m_ProxySymbolList.Add(Pipe, strMcExch, strMcSymbol);

            // 檢查訂閱中
            if (Data.Subcribing)
            {
                m_ProxySymbolList.Remove(Pipe, strMcExch, strMcSymbol);     // 少一個訂閱
                if (OnLog != null)
                    OnLog("[Pipe] ProxySubscribe, The symbol is Subcribing: "
                        + strMcExch + ", " + strMcSymbol + ", " + strTypeFlg);
                return;
            }

            // 檢查是否已訂閱
            if (Data.iCount != 1)       // Count > 1
            {
                if (OnLog != null)
                    OnLog("[Pipe] ProxySubscribe, The symbol subscribed already: "
                        + strMcExch + ", " + strMcSymbol + ", " + strTypeFlg);
                return;
            }

            // new處理OnChange的物件recvWork
            if (RecvWork == null)
            {
                try
                {
                    // The worker writes to this pipe directly and uses the guide's default change
                    // check as its OnChangeValidCheck handler.
                    RecvWork = new CRecvWork(Pipe, strMcExch, strMcSymbol, this, strTypeFlg, m_Guide.DefaultTickValidChangeHandler);
                }
                catch (OutOfMemoryException ex) { this.OnLog?.Invoke($"{ex}"); return; }
            }
            GC.KeepAlive(RecvWork); //以防被回收，但實際是addtag非counter，改為Keeplive

            RecvWork.OnLog -= new CRecvWork.OnLogEvent(RecvWork_OnLog);    // 重新訂閱沿用同一RecvWork，不重複掛上
            RecvWork.OnLog += new CRecvWork.OnLogEvent(RecvWork_OnLog);

            // 訂閱
            m_ProxySymbolList.SetSubcribing(Pipe, strMcExch + ":" + strMcSymbol, true);      // 記錄訂閱中
            // Each request gets its own thread. The static lock serializes subscription work
            // across every instance, and each holder may block for about ten seconds while it
            // waits for a first quote.
            Thread oSentThread = new Thread(new ThreadStart
            (
                    delegate ()
                {
                    lock (ProxySubscribeLock)
                    {
                        SubscribeProxy proxy = null;
                        try
                        {
                            proxy = m_Guide.Subscribe(strMcExch, strMcSymbol, TypeFlg, new SubscribeProxy.ChangeEvent(RecvWork.OnChange));
                            if (proxy != null)
                            {
                                //有無報價
                                int iCount = 0;
                                // Polls once a second for the first quotation. After 10 empty
                                // polls, about 10 s, the attempt is treated as timed out.
                                while (proxy.CommodityItem.LastQuotation == null && iCount < 10)
                                {
                                    Thread.Sleep(1000);
                                    iCount++;
                                }
                                if (iCount >= 10)// 無此商品的報價檔，表示連線逾時
                                {
                                    m_Guide.UnSubscribe(proxy);
                                    string strRet = "訂閱逾時，請重新訂閱";
                                    string strMsgRet = "S|" + strMcExch + "|" + strMcSymbol + "|T|訂閱失敗，訂閱逾時(timeout)，請重新訂閱|$";
                                    if (OnLog != null)
                                        OnLog(string.Format("[Pipe] ProxySubscribe: Subscribe timeout: {0}, {1}, {2} Quotation={3}, msg= {4}",
                                        strMcExch, strMcSymbol, strTypeFlg, proxy.CommodityItem.LastQuotation, strRet));
                                    m_ProxySymbolList.Remove(Pipe, strMcExch, strMcSymbol);
                                    PipeSend(Pipe, strMsgRet, strRet);
                                }
                                else    // 訂閱成功
                                {
                                    // Data is the struct copy returned by Add. The proxy is set on
                                    // this copy, and insert writes the whole copy back, including
                                    // its count and Subcribing value.
                                    Data.Proxy = proxy;
                                    if (!m_ProxySymbolList.insert(Pipe, strMcExch, strMcSymbol, Data))  // proxy變數是Call主機訂閱後才回傳
                                    {
                                        m_Guide.UnSubscribe(proxy);     // 等待中Pipe已斷線或已退訂
                                        return;
                                    }

                                    string strRet = "訂閱成功";
                                    string strMsgRet = "S|" + strMcExch + "|" + strMcSymbol + "|S||$";
                                    if (OnLog != null) { OnLog("[Pipe] ProxySubscribe: Subscribe OK: " + strMcExch + ", " + strMcSymbol + ", " + strTypeFlg + "  msg= " + strRet); }
                                    // 不能在這行回Pipe Client，要交給受訂閱者的Pipe Listen單元發送
                                    // 否則送到一半時，換寫入要求打斷發送
                                    PipeSend(Pipe, strMsgRet, strRet);

                                    // 因spg_guide在訂閱後會主動先拿第一筆給Client
                                    // 但是因為Pipe Server端只接受多次Client發Vol:0(最初拿的檔是稍早先交易的檔)
                                    // 所以只傳第一次Vol:0，其餘Str相同但Vol非0的資料
                                    // 因此收到的Callback查詢與上次不符故要自己先送svc_guide收到的先讓其過
                                    var mdc = Data.Proxy.CommodityItem.LastQuotation;
                                    // The last quotation is marked INIT and pushed through
                                    // OnChange so the client gets the current price at once.
                                    // OnChange returns before its session-state tracking for INIT,
                                    // so this push cannot trigger a resubscribe.
                                    mdc.Basic.TsState = TradeSessionState.A_TSS_INIT;
                                    RecvWork.OnChange(proxy, mdc, QuotationState.A_QS_OK_TRADE);
                                }
                            }
                            else    // 訂閱取消
                            {
                                // Subscribe returned null, so the count is taken back and a T
                                // reply tells the client to try again.
                                m_ProxySymbolList.Remove(Pipe, strMcExch, strMcSymbol);     // 少一個訂閱
                                string strRet = "訂閱失敗，請重新訂閱";
                                string strMsgRet = "S|" + strMcExch + "|" + strMcSymbol + "|T|訂閱失敗，請重新訂閱|$";
                                if (OnLog != null)
                                    OnLog("[Pipe] ProxySubscribe() Subscription failed: " + strMcExch + ", " + strMcSymbol
                                        + ", " + strTypeFlg + ", msg= " + strRet);
                                PipeSend(Pipe, strMsgRet, strRet);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception undoes both the guide subscription and the count, then
                            // sends an E reply with the message. It then feeds RecvWork a new INIT
                            // quotation with state A_QS_TIMEOUT and a null sender, which skips the
                            // validity check.
                            if (proxy != null) { m_Guide.UnSubscribe(proxy); }
                            m_ProxySymbolList.Remove(Pipe, strMcExch, strMcSymbol);     // 少一個訂閱
                            string strRet = "訂閱失敗，ex:" + ex.Message;
                            string strMsgRet = "S|" + strMcExch + "|" + strMcSymbol + "|E|訂閱失敗，" + ex.Message + "|$";
                            if (OnLog != null)
                                OnLog("[Pipe] ProxySubscribe() Cannot subscribe: " + strMcExch + ", " + strMcSymbol
                                    + ", " + strTypeFlg + ", msg= " + strRet);
                            PipeSend(Pipe, strMsgRet, strRet);
                            Mdcs_Quotation Quotation = new Mdcs_Quotation();
                            Quotation.Basic.TsState = TradeSessionState.A_TSS_INIT;
                            Quotation.Exchange = strMcExch;
                            Quotation.Commodity = strMcSymbol;
                            RecvWork.OnChange(null, Quotation, QuotationState.A_QS_TIMEOUT);
                        }
                        // Clears the flag only if the entry still exists; after a Remove that
                        // deleted it, this does nothing. The early return after a failed insert
                        // skips this line, since the entry is already gone then.
                        m_ProxySymbolList.SetSubcribing(Pipe, strMcExch + ":" + strMcSymbol, false);      // 訂閱完成
                    }
                }
            ));
            oSentThread.Start();
        }

        private void RecvWork_OnLog(string log)
        {
            if (OnLog != null)
                OnLog(log);
        }

        public void RecvWork_OnMyLog(string log)
        {
            OnMyLog(log);
        }

        /// <summary>
        /// 退訂代理
        /// </summary>
        /// <param name="Pipe"></param>
        /// <param name="strMcExch"></param>
        /// <param name="strMcSymbol"></param>
        /// <param name="strTypeFlg"></param>
        private void ProxyUnsubscribe(NamedPipeServerStream Pipe, string strMcExch, string strMcSymbol, string strTypeFlg)
        {
            if (OnLog != null) OnLog("[Pipe] ProxyUnsubscribe() Unsubscribe: " + strMcExch + ", " + strMcSymbol + ", " + strTypeFlg);
            // Remove lowers the count and returns the updated copy; the guide is released only
            // when this pipe's count reaches 0 and a proxy was stored. Example: two S then one U
            // leaves count 1 and makes no call, and a second U reaches 0 and unsubscribes. An
            // unknown pipe or key returns a copy with no proxy, so nothing is released.
            TProxyData Data = m_ProxySymbolList.Remove(Pipe, strMcExch, strMcSymbol);
            if (Data.iCount == 0 && Data.Proxy != null)
            {
                m_Guide.UnSubscribe(Data.Proxy);
            }
        }

        /// <summary>
        /// 發問中
        /// </summary>
        /// <param name="Pipe"></param>
        /// <param name="param"></param>
        private void ProxyQuestion(NamedPipeServerStream pipe, string[] param)
        {
            if (OnLog != null) OnLog("[Pipe] ProxyQuestion: " + param[1]);

            // Only the ConnectParam question is answered; any other question is logged and
            // otherwise ignored.
            if (param[1] == "ConnectParam")
            {
                proxyRepsonConnectParam(pipe);
            }
        }

        private void proxyRepsonConnectParam(NamedPipeServerStream pipe)
        {
            var p = ConnectionParams.LoadFromStorage(m_Guide.Brok);                        // get cfg from spg_broker.ini
            string strPipeRet = "R|" + p.ToString();//IP(Primary),Port(Primary),HB(Primary),Username,Password,IP(Secondary),Port(Secondary),HB(Secondary),KickAOnly(Secondary)
            // The reply is "R|" followed by the parameters' ToString text. It is ASCII-encoded and
            // sent directly through the host, not queued through PipeSend.
            m_PipeServer.Send(pipe, Encoding.ASCII.GetBytes(strPipeRet));
        }
        #endregion

        #region Transform datafield frame MDCS to MDC frame
        /// <summary>
        /// datafield type轉換，萬用DataField(歷史行/Broker)轉台灣市場MdcField(SG歷史行情DDE等)
        /// 版本2：使用台灣市場類型枚舉
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        private MdcCSApi.QuotationType MdcField2Type(DataField field)
        {

            // Example: DataField.Buy3 maps to DDE and ProxySubscribe refuses it, while
            // DataField.Tick maps to TICK and is accepted. Any field not listed returns -1 cast to
            // QuotationType, which is not one of the refused types.
            switch (field)
            {
                case DataField.Buy1:
                case DataField.Sell1:
                case DataField.Buy2:
                case DataField.Sell2:
                case DataField.Buy3:
                case DataField.Sell3:
                case DataField.Buy4:
                case DataField.Sell4:
                case DataField.Buy5:
                case DataField.Sell5: return QuotationType.A_QUOT_TYPE_DDE;

                case DataField.Tick:
                case DataField.Dividend: return QuotationType.A_QUOT_TYPE_TICK;

                case DataField.TDE_BidCnt:
                case DataField.TDE_AskCnt:
                case DataField.TDE_InnVol:
                case DataField.TDE_OutVol: return QuotationType.A_QUOT_TYPE_TDE;

                case DataField.DDE_BidCnt:
                case DataField.DDE_AskCnt:
                case DataField.DDE_BidVol:
                case DataField.DDE_AskVol: return QuotationType.A_QUOT_TYPE_BA;

                // DDE長度16 B Ask均價 C Bid均價 Bb BidAskSN
                // TDE長度8 B 最後內盤量 C 最後外盤量 Bb 成交明細序號
                // BA長度2 B 方向 Bb BidAskSN
                default: return (QuotationType)(-1);
            }
        }
        #endregion 

        /// <summary>
        /// Static, so one lock is shared by every CPipeServerToGuide instance and all of their
        /// subscribe threads.
        /// </summary>
        private static readonly object ProxySubscribeLock = new object();

        #region "RecvWork"

        /// <summary>
        /// 客戶端訂閱的類別，封包傳輸方式和內容，及是否須發送資料方法
        /// </summary>
        public class CRecvWork
        {
            /// <summary>
            /// Server端的Pipe
            /// </summary>
            private NamedPipeServerStream m_Pipe;
            /// <summary>
            /// Wraps the server pipe. OnChange writes byte arrays through it, and
            /// BinaryWriter.Write(byte[]) emits them without a length prefix.
            /// </summary>
            private BinaryWriter m_Writer;
            private string mcSymbol = null;
            private string mcExch = null;
            private CPipeServerToGuide m_ServerPipeMgr;          // PipeServer工作管理
            private string m_strTypeFlg;
            /// <summary>
            /// The last session state OnChange saw. A change to CLOSED or AFTER_TRADING that also
            /// carries a new last-close value triggers OnClearBefore.
            /// </summary>
            private TradeSessionState tsState = TradeSessionState.A_TSS_PREOPEN;

            /// <summary>
            /// checkIsValidhandler may be null, in which case OnChange applies no extra check to
            /// proxy callbacks.
            /// </summary>
            public CRecvWork(NamedPipeServerStream Pipe, string exch, string symbol, CPipeServerToGuide serverPipeMgr, string strTypeFlg, CheckIsValidChange checkIsValidhandler =null)
            {
                m_Pipe = Pipe;
                m_Writer = new BinaryWriter(Pipe);
                mcSymbol = symbol;
                mcExch = exch;                  // 交易所
                m_ServerPipeMgr = serverPipeMgr;          // PipeServer工作管理
                m_strTypeFlg = strTypeFlg;
                OnChangeValidCheck = checkIsValidhandler;
            }

            public delegate void OnLogEvent(string log);
            public event OnLogEvent OnLog;

            #region OnChangeValidCheck EventHandler

            /// <summary>
            /// 在套用eventArg(csharp傳遞data使用)類別處理資料前，運用eventArg(csharp傳遞data使用)檢查是穖有效用兩段簡檢查確認使用
            /// </summary>
            public event CheckIsValidChange OnChangeValidCheck;

            #endregion

            /// <summary>
            /// 封包回傳
            /// </summary>
            /// <param name="szBuff"></param>
            public void OnChange(object sender, Mdcs_Quotation Quotation, QuotationState State)
            {
                try
                {
                    // Outside CLOSED and AFTER_TRADING, quotations whose deal time falls on 1–6
                    // January of year 1 are dropped. For example, a default DateTime (0001-01-01)
                    // is filtered, but 0001-01-07 is not.
                    if (Quotation.Basic.TsState != MdcCSApi.TradeSessionState.A_TSS_CLOSED
                        && Quotation.Basic.TsState != MdcCSApi.TradeSessionState.A_TSS_AFTER_TRADING) //非交易時段時，實質F4歷史盤會收到0001的日期所以過濾。
                    {
                        if (Quotation.Deal.DateTime.Year == 1)
                        {
                            if (Quotation.Deal.DateTime.Month == 1)
                            {
                                if (Quotation.Deal.DateTime.Day < 7)
                                {
                                    return;
                                }
                            }
                        }
                    }

                    // A null sender skips the validity check. A non-null sender of any other type
                    // is logged and dropped.
                    if(sender!=null)
                    if (sender is SubscribeProxy)
                    {
                        if (OnChangeValidCheck != null)
                        {
                            if (!OnChangeValidCheck((SubscribeProxy)sender, Quotation, State))
                                return;
                        }
                    }
                    else
                    {
                        if (OnLog != null)
                            OnLog("OnChange:sender不為Null，但是卻不是SubscribeProxy!");
                        return;
                    }

                    byte[] Buff = null;

                    // Only quotations flagged with a new last price produce output, as
                    // "T|exch|symbol|last|bid|ask|yyyyMMddHHmmss|$". Other quotations send nothing
                    // but still reach the session-state tracking below.
                    if (Quotation.Deal._flag.IsUpdateSome(QuotColumnDeal.LAST_PRICE))
                    {
                        //DDE不需要
                        string strTmp = String.Format("T|{0}|{1}|{2}|{3}|{4}|{5}|$",
                                        this.mcExch, this.mcSymbol, Quotation.Deal.LastPrice, Quotation.Deal.BidPrice,
                                        Quotation.Deal.AskPrice, Quotation.Deal.DateTime.ToString("yyyyMMddHHmmss"));
                        Buff = Encoding.Default.GetBytes(strTmp);
                    }
                    // Written synchronously on the calling thread, unlike the PipeSend replies,
                    // which are queued.
                    if (m_Pipe.IsConnected)
                    {
                        if (Buff != null)
                        {
                            m_Writer.Write(Buff);
                        }
                    }
                    // INIT quotations, such as the ones ProxySubscribe injects, never update
                    // tsState.
                    if (Quotation.Basic.TsState == TradeSessionState.A_TSS_INIT)
                        return;
                    if (Quotation.Basic.TsState != tsState)
                    {
                        OnLog?.Invoke(string.Format(
                        String.Format("[Pipe] Trading state change Commodity= {0}, State= {1}->{2}",
                        this.mcSymbol, tsState == MdcCSApi.TradeSessionState.A_TSS_INIT ? MdcCSApi.TradeSessionState.A_TSS_PREOPEN : tsState, Quotation.Basic.TsState)));

                        if (Quotation.Basic.TsState == TradeSessionState.A_TSS_CLOSED || Quotation.Basic.TsState == TradeSessionState.A_TSS_AFTER_TRADING)     // 收盤後會收到零成交，避免出現歸零昨收
                        {
                            // (昨收)先前會出現0進行斷關連並異動昨收欄位，重設昨收避免誤判
                            // a_client在昨收>0才發圖，所以要重新訂閱更新昨收
                            if (Quotation.Basic._flag.IsUpdateSome(QuotColumnBasic.LAST_CLOSED_VALUE))
                            {
                                OnLog?.Invoke("[Pipe] Do ClearBefore Commodity=" + this.mcSymbol);
                                // Goes back through the owner. If this pipe's count was 1, the
                                // guide proxy is released and a fresh subscription thread starts
                                // with this same worker.
                                OnClearBefore();   // 交易時段改變後重新訂閱商品
                            }
                        }
                        tsState = Quotation.Basic.TsState;
                    }
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke(string.Format("[Pipe] Send message error Commodity={0} Pipe.IsConnected={1}, {2}, {3}",
                        Quotation.Commodity, m_Pipe.IsConnected, ex.Message, ex.ToString()));
                }
            }

            /// <summary>
            /// The structure and returns the serialized byte [].
            /// </summary>
            /// <param name="anything"></param>
            /// <returns></returns>
            public static byte[] RawSerializeEx(object anything)
            {
                // The array is exactly Marshal.SizeOf bytes of the object's unmanaged layout. The
                // object must be marshalable, such as a struct with sequential or explicit layout,
                // or SizeOf throws.
                int rawsize = Marshal.SizeOf(anything);

                byte[] rawdatas = new byte[rawsize];

                unsafe
                {
                    // fixed pins the array so StructureToPtr can copy into its memory, which needs
                    // at least one element because &rawdatas[0] is taken.
                    fixed (byte* bPoint = &rawdatas[0])
                    {
                        IntPtr buffer = new IntPtr(bPoint);
                        Marshal.StructureToPtr(anything, buffer, true);
                    }
                }

                return rawdatas;
            }

            /// <summary>
            /// 交易時段改變後重新送同商品訂閱
            /// </summary>
            private void OnClearBefore()
            {
                // Order matters: the unsubscribe lowers this pipe's count first, so the subscribe
                // that follows sees iCount 1 and creates a new guide subscription instead of
                // returning as already subscribed.
                m_ServerPipeMgr.ProxyUnsubscribe(m_Pipe, mcExch, mcSymbol, m_strTypeFlg);
                m_ServerPipeMgr.ProxySubscribe(m_Pipe, this, mcExch, mcSymbol, m_strTypeFlg);
            }

        }
        #endregion

        #region ProxySymbolList
        /// <summary>
        /// Proxy商品訂閱資料
        /// </summary>
        public struct TProxyData
        {
            private bool mSubcribing;            // 訂閱中變數，訂閱得到資料變成false
            private int miCount;                 // 訂閱次數=多少pipe訂單該商品

            /// <summary>
            /// Proxy訂閱商品data
            /// </summary>
            /// <param name="Count"></param>
            /// <param name="Pxy"></param>
            public TProxyData(int Count = 0, SubscribeProxy Pxy = null) : this()
            {
                // this() zeroes every field first, which a struct constructor needs before it may
                // call the property setters.
                iCount = Count;
                Proxy = Pxy;         // 代理訂閱Guide
                Subcribing = false;
            }

            public bool Subcribing
            {
                get { return mSubcribing; }
                set { mSubcribing = value; }
            }

            public int iCount
            {
                get { return miCount; }
                set { miCount = value; }
            }

            /// <summary>
            /// 報價proxy
            /// </summary>
            public SubscribeProxy Proxy;
        }

        /// <summary>
        /// 所有Pipe訂閱商品data
        /// </summary>
        public class CProxySymbolList
        {
            /// <summary>
            /// Maps each pipe to ("exch:symbol" → TProxyData). Every method locks on the list
            /// object itself. Because TProxyData is a struct, each change is made on a copy and
            /// then written back into the inner dictionary.
            /// </summary>
            Dictionary<NamedPipeServerStream, Dictionary<string, TProxyData>> m_dProxySymbols;
            /// <summary>
            /// Proxy訂閱商品
            /// </summary>
            public CProxySymbolList()
            {
                m_dProxySymbols = new Dictionary<NamedPipeServerStream, Dictionary<string, TProxyData>>();
            }

            /// <summary>
            /// 訂閱計數+1
            /// </summary>
            /// <param name="Pipe"></param>
            /// <param name="strExch"></param>
            /// <param name="strSymbol"></param>
            /// <returns>以訂閱者自身為單位，訂閱三次商品，計數3次</returns>
            public TProxyData Add(NamedPipeServerStream Pipe, string strExch, string strSymbol)
            {
                // The key format must match the "exch:symbol" string ProxySubscribe passes to
                // SetSubcribing, or that call finds nothing.
                string strKey = string.Format("{0}:{1}", strExch, strSymbol);
                lock (this)
                {
                    Dictionary<string, TProxyData> dProxy;
                    if (!m_dProxySymbols.TryGetValue(Pipe, out dProxy))     // 不存在Pipe資訊
                    {
                        dProxy = new Dictionary<string, TProxyData>();
                        // For a new pipe the key is seeded with count 0, so the lookup below finds
                        // it and the increment gives 1.
                        dProxy.Add(strKey, new TProxyData(0));              // 初始newＰipe資訊
                        m_dProxySymbols.Add(Pipe, dProxy);                  // 在sproxysymbol插入
                    }

                    TProxyData Data;
                    if (!dProxy.TryGetValue(strKey, out Data))             // 檢查sproxysymbol是否存在此商品 沒有的話訂閱次數為1(會先回傳)
                    {
                        Data = new TProxyData(0);
                        dProxy.Add(strKey, Data);
                    }
                    // Increments the local copy and stores it back. The value returned is a
                    // snapshot, so later changes are not reflected in it.
                    Data.iCount++;              // 檢查sproxysymbol存有商品>=1的話訂閱次數+1
                    dProxy[strKey] = Data;
                    return Data;
                }
            }

            /// <summary>
            /// 設定訂閱狀態完成
            /// </summary>
            /// <param name="Pipe"></param>
            /// <param name="strKey"></param>
            /// <param name="Subcribing"></param>
            public void SetSubcribing(NamedPipeServerStream Pipe, string strKey, bool Subcribing)
            {
                lock (this)
                {
                    // If the pipe or key is unknown, nothing happens.
                    if (m_dProxySymbols.ContainsKey(Pipe))
                    {
                        Dictionary<string, TProxyData> dProxy = m_dProxySymbols[Pipe];
                        if (dProxy.ContainsKey(strKey))
                        {
                            TProxyData Data = dProxy[strKey];
                            Data.Subcribing = Subcribing;
                            dProxy[strKey] = Data;
                        }
                    }
                }
            }

            /// <summary>
            /// 重設訂閱Proxy到proxy data
            /// </summary>
            /// <param name="Pipe">訂閱者</param>
            /// <param name="strExch">市場</param>
            /// <param name="strSymbol">商品名</param>
            /// <param name="InData">實際訂閱回傳</param>
            /// <returns>false：訂閱等待中Pipe已斷線或已退訂此商品，不再加回</returns>
            public bool insert(NamedPipeServerStream Pipe, string strExch, string strSymbol, TProxyData InData)
            {
                string strKey = string.Format("{0}:{1}", strExch, strSymbol);
                lock (this)
                {
                    Dictionary<string, TProxyData> dProxy;
                    // Returns false when the pipe disconnected or the client unsubscribed while
                    // the guide call was still pending.
                    if (!m_dProxySymbols.TryGetValue(Pipe, out dProxy) || !dProxy.ContainsKey(strKey))     // 不存在Pipe資訊或商品
                    {
                        return false;
                    }

                    // Replaces the whole entry, so count, Subcribing and Proxy all come from
                    // InData.
                    dProxy[strKey] = InData;
                    return true;
                }
            }

            /// <summary>
            /// 取得Pipe訂閱商品(複本，可在鎖外列舉)
            /// </summary>
            /// <param name="Pipe"></param>
            /// <returns></returns>
            public Dictionary<string, TProxyData> TryGet(NamedPipeServerStream Pipe)
            {
                lock (this)
                {
                    Dictionary<string, TProxyData> dProxy;
                    m_dProxySymbols.TryGetValue(Pipe, out dProxy);
                    // Returns a new inner dictionary with the struct values copied into it, so
                    // later changes to the list do not show up in it; the Proxy references are
                    // shared.
                    return dProxy == null ? null : new Dictionary<string, TProxyData>(dProxy);
                }
            }

            // 全部Remove，無論Count多少
            public void Remove(NamedPipeServerStream Pipe)
            {
                lock (this)
                {
                    Dictionary<string, TProxyData> dProxy;
                    if (m_dProxySymbols.TryGetValue(Pipe, out dProxy))
                    {
                        dProxy.Clear();
                        m_dProxySymbols.Remove(Pipe);
                    }
                }
            }

            /// <summary>
            /// Remove Pipe User from Proxy Guide
            /// </summary>
            /// <param name="Pipe" ></param>
            /// <param name="strExch"></param>
            /// <param name="strSymbol"></param>
            /// <returns></returns>
            public TProxyData Remove(NamedPipeServerStream Pipe, string strExch, string strSymbol)
            {
                lock (this)
                {
                    // 找不到傳回none
                    TProxyData Data = new TProxyData(1);                            // 最多訂閱為1次
                    string strKey = string.Format("{0}:{1}", strExch, strSymbol);   // 轉Socket文字

                    Dictionary<string, TProxyData> dProxy;
                    if (!m_dProxySymbols.TryGetValue(Pipe, out dProxy))     // 不存在Pipe資訊
                    {
                        return Data;
                    }
                    // For an unknown key, TryGetValue leaves Data as default(TProxyData): count 0,
                    // no proxy, Subcribing false.
                    if (!dProxy.TryGetValue(strKey, out Data))             // 不存在指定商品
                    {
                        return Data;
                    }
                    // 退訂理應存在
                    Data.iCount--;          // 訂閱商品者-1
                    // Example: count 2 becomes 1 and is stored back; count 1 becomes 0, the key is
                    // removed, and the pipe itself is removed once it has no keys left.
                    if (0 >= Data.iCount)   // 訂閱者-1 <= 0
                    {
                        dProxy.Remove(strKey);      // 直接移除訂閱商品
                        if (dProxy.Count == 0)
                        {
                            m_dProxySymbols.Remove(Pipe);   //dProxy.Count如果是0，移除Pipe訂閱者
                        }
                    }
                    else                      // 訂閱者-1 > 0 (除非實質上發生嚴重錯誤否則-1就為0)
                        dProxy[strKey] = Data; //未達退訂條件的訂閱商品更新訂閱數
                    return Data;
                }
            }
        }
        #endregion
    }
}
