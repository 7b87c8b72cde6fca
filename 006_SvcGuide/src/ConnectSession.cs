/*
 * Wraps an MdcSession so each base-class callback (connection state, quotations, history,
 * commodities, announcements) is passed on to a ConnectGuide, while the session keeps its own
 * connection state and commodity lookup. When a Connected state arrives, a background thread waits
 * up to 20 seconds on manuaLogin; a login result or connection failure signals it through
 * stopWait, and if no signal comes, the session reports Disconnected itself. loginState and
 * manuaLogin are shared by the callback thread and that timeout thread. Close clears the guide
 * before closing the base session, so later callbacks are no longer forwarded.
 */
using MdcCSApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SvcGuide
{
    public class ConnectSession : MdcSession
    {
        enum LoginState
        {
            Logining,
            Finish,
        }
        /// <summary>
        /// Set to null by Close; every forwarder checks it before calling the guide.
        /// </summary>
        ConnectGuide guide_;
        public CommodityResponse CommodityInfo = null;       
        /// <summary>
        /// Rebuilt from scratch on each commodity response and keyed by the root's Abbr.
        /// </summary>
        public Dictionary<string, CommodityRoot> CommodityRoots;

        LoginState loginState = LoginState.Finish;
        /// <summary>
        /// Reset when a login wait starts, so a state that ended an earlier wait doesn't end this one.
        /// </summary>
        ManualResetEvent manuaLogin = new ManualResetEvent(false);
        internal ConnectSession(ConnectGuide guide, int id, string name, string[] mcExchs) :
            base(true, true)
        {
            guide_ = guide;           
            this.ID = id;
            this.McExchs = mcExchs;
            this.Name = name;
        }

        public string Name { get; }
        public int ID { get; private set; }//連線ID
        public ConnectionState State { get; private set; }//連線狀態
        public string[] McExchs { get; private set; }
        public string McExchToString
        {
            get
            {
                string data = "";
                // Shows at most five entries; from the sixth on, "..." is appended once. For
                // example, seven entries give "a, b, c, d, e..." with no separator before the
                // dots. An empty array gives "".
                for (int i = 0; i < McExchs.Count(); i++)
                {
                    if (i > 4)
                    {
                        data += "...";
                        break;
                    }
                    if (data != "")
                    {
                        data += ", ";
                    }
                    data += McExchs[i];
                }
                return data;
            }
        }
        protected override void OnConnectionState(ConnectionState state, string description)
        {
            // ChangeProfile leaves State as it was, but the guide still receives it below.
            State = state == ConnectionState.ChangeProfile ? State : state;

            if (guide_ != null)
            {
                guide_.raiseConnectionState(this, state, description);
            }

            switch (state)
            {
                // Connected begins the login timeout; each state listed after it ends that wait,
                // whether login succeeded or failed.
                case ConnectionState.Connected:
                    waitLogin();
                    break;
                case ConnectionState.LOGINOK:
                case ConnectionState.LoginFail:
                case ConnectionState.UserHaveLogin:
                case ConnectionState.ConnectTimeout:
                case ConnectionState.ConnectError:
                case ConnectionState.SocketException:
                case ConnectionState.ConnectClose:
                    stopWait();
                    break;
            }
        }

        private void waitLogin()
        {
            if (loginState != LoginState.Logining)
            {
                // Set before the thread starts so a second Connected while a wait is running starts
                // no second timeout thread.
                loginState = LoginState.Logining;//防止連續不同時間點上來登入
                manuaLogin.Reset();
                Thread td = new Thread(new ThreadStart(() =>
                {
                    //逾時則通知外圍元件
                    if (manuaLogin.WaitOne(20000, false) == false)
                    {
                        loginState = LoginState.Finish;
                        OnConnectionState(ConnectionState.Disconnected, "驗證逾時");
                        return;
                    }
                    loginState = LoginState.Finish;
                }));
                td.Start();
            }
        }

        /// <summary>
        /// 結束登入等待
        /// </summary>
        private void stopWait()
        {
            // A result that arrives while no wait is running is ignored, so the event stays
            // unsignaled until the next wait resets it anyway.
            if (loginState == LoginState.Logining)
            {
                manuaLogin.Set();//結束登入等待
                loginState = LoginState.Finish;//登入結束
            }
        }

        protected override void OnQuotationChange(Mdcs_Quotation Quotation, QuotationState State)
        {
            if (guide_ != null)
            {
                guide_.raiseQuotationChange(Quotation, State);
            }
        }

        protected override void OnHistoryResponse(RequestArgument Argument, HistoryResponse Response)
        {
            if (guide_ != null)
            {
                guide_.raiseHistoryResponse(Argument, Response);
            }
        }

        protected override void OnCommodityResponse(uint RequestId, CommodityResponse Response)
        {
            CommodityInfo = Response;
            CommodityRoots = new Dictionary<string, CommodityRoot>();
            foreach(var cr in Response.CommodityRoots)
            {
                // When the same Abbr appears more than once, the first root is kept and later ones
                // are logged and skipped.
                string key = cr.Abbr;
                if (CommodityRoots.ContainsKey(key))
                {
                    guide_?.WriteLog("[ConnectSession] CommodityRoots發現重複的商品代碼:" + key +
                        "|Old=[" + CommodityRoots[key] + "]New=[" + cr + "]");
                    continue;
                }
                CommodityRoots.Add(key, cr);
            }

            // The guide is notified only after CommodityRoots is fully built, so handlers see the
            // new lookup.
            if (guide_ != null)
            {
                guide_.raiseCommodityResponse(this, RequestId, Response);
            }
        }

        protected override void OnAnnounce(AnnounceCommonList list)
        {
            if (guide_ != null)
            {
                guide_.raiseAnnounce(list);
            }
        }

        protected override void OnAnnounceLogin(AnnounceLoginList list)
        {
            if (guide_ != null)
            {
                guide_.raiseAnnounceLogin(list);
            }
        }

        public override void Close()
        {
            // Cleared first so callbacks raised while the base closes are not forwarded; any
            // exception from base.Close is discarded.
            guide_ = null;
            try
            {
                base.Close();
            }
            catch { }
        }
    }
}
