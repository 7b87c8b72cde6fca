using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using MdcCSApi;
using SvcGuide;

namespace alreNex
{
    /// <summary>
    /// The tray program's announcements and updates. It owns the guide, which opens the pipe server
    /// and signs in, shows the announcements the guide raises and hands over to the updater. The
    /// guide calls back from native threads, so every form is shown on the owner's UI thread.
    /// </summary>
    public class UpdateCenter
    {
        /// <summary>Seconds counted down before a version warning hands over to the update.</summary>
        private const int UpdateTimeout = 10;

        public delegate void OnExitEvent();
        public delegate void OnTodayNoShowEvent(bool show);
        public delegate void OnLogEvent(string log);
        public event OnExitEvent OnExit;
        public event OnTodayNoShowEvent OnTodayNoShow;
        public event OnLogEvent OnLog;

        private Form owner_;
        private MyGuide guide_;
        // Every announcement received, for the menu: the login list, then the common ones after it.
        private AnnounceLoginList received_ = new AnnounceLoginList() { AnnounceLogins = new List<AnnounceLogin>(), AnnounceCommons = new List<AnnounceCommon>() };
        // The day on which announcements are hidden.
        private DateTime noShowDay_ = DateTime.MinValue;

        /// <param name="mcName">the datafeed name the guide's pipe is named with (may be null)</param>
        public UpdateCenter(Form owner, string mcName)
        {
            owner_ = owner;
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            guide_ = new MyGuide(this, mcName, version);
            guide_.OnLog += new ConnectGuide.OnLogEvent(writeLog);
            // The pipe server and the sessions end with the program. DesForm is never shown, and under
            // Mono a form closed unseen raises Disposed but not FormClosed.
            owner_.Disposed += delegate { guide_.Stop(); };
        }

        private void writeLog(string log)
        {
            lock (this)
            {
                if (OnLog != null)
                    OnLog(log);
            }
        }

        /// <summary>
        /// Starts the guide: it opens its pipe server and signs in. What it raises is marshalled
        /// through the owner's window handle, so the start waits until the owner has one.
        /// </summary>
        public void OpenPipeServer()
        {
            if (owner_.IsHandleCreated)
                guide_.Start(true, false);
            else
                owner_.HandleCreated += startOnHandle;
        }

        private void startOnHandle(object sender, EventArgs e)
        {
            owner_.HandleCreated -= startOnHandle;
            guide_.Start(true, false);
        }

        /// <summary>show == false hides the announcements for the rest of today.</summary>
        public void OnTodayNoShowAnnounce(bool show)
        {
            noShowDay_ = show ? DateTime.MinValue : DateTime.Today;
            if (OnTodayNoShow != null)
                OnTodayNoShow(show);
        }

        public void OpenMenu()
        {
            MenuForm form = new MenuForm();
            form.OnShowLoginAnnounce += delegate(AnnounceLogin ann)
            {
                AnnounceForm f = newAnnounceForm();
                f.SetAnnounce(ann);
                f.Show();
            };
            form.OnShowCommonAnnounce += delegate(AnnounceCommon ann)
            {
                AnnounceForm f = newAnnounceForm();
                f.SetAnnounce(ann);
                f.Show();
            };
            form.Insert(received_);
            form.Show();
        }

        public void CheckUpdate()
        {
            AnnounceLogin warning = received_.AnnounceLogins.Find(x => x.IsWarningVersion);
            if (warning != null)
                showUpdate(warning);
            else
                writeLog("[Update] no version warning received");
        }

        private AnnounceForm newAnnounceForm()
        {
            AnnounceForm form = new AnnounceForm();
            form.OnTodayNoShowAnnounce += new AnnounceForm.OnTodayNoShowAnnounceEvent(OnTodayNoShowAnnounce);
            return form;
        }

        private bool hiddenToday
        {
            get { return noShowDay_ == DateTime.Today; }
        }

        /// <summary>Urgent announcements cannot be hidden: each is shown on its own.</summary>
        private void showUrgent(List<AnnounceCommon> list)
        {
            foreach (AnnounceCommon ann in list.Where(x => x.IsUrgent))
            {
                AnnounceForm form = newAnnounceForm();
                form.SetUrgentAnnounce(ann);
                form.Show();
            }
        }

        private void showLogin(AnnounceLoginList list)
        {
            received_.AnnounceLogins = new List<AnnounceLogin>(list.AnnounceLogins);
            received_.AnnounceCommons = new List<AnnounceCommon>(list.AnnounceCommons);
            showUrgent(list.AnnounceCommons);
            if (hiddenToday)
                return;

            int count = list.AnnounceLogins.Count(x => !x.IsWarningVersion) + list.AnnounceCommons.Count(x => !x.IsUrgent);
            if (count > 0)
            {
                AnnounceForm form = newAnnounceForm();
                form.SetAnnounce(list, count);
                form.Show();
            }
            AnnounceLogin warning = list.AnnounceLogins.Find(x => x.IsWarningVersion);
            if (warning != null)
                showUpdate(warning);
        }

        private void showCommon(AnnounceCommonList list)
        {
            received_.AnnounceCommons.AddRange(list.AnnounceCommons);
            showUrgent(list.AnnounceCommons);

            int count = list.AnnounceCommons.Count(x => !x.IsUrgent);
            if (count > 0 && !hiddenToday)
            {
                AnnounceForm form = newAnnounceForm();
                form.SetAnnounce(list, count);
                form.Show();
            }
        }

        private void showUpdate(AnnounceLogin warning)
        {
            ForceUpdateForm form = new ForceUpdateForm();
            form.OnTodayNoShowAnnounce += new ForceUpdateForm.OnTodayNoShowAnnounceEvent(OnTodayNoShowAnnounce);
            form.DoUpdate = delegate { doUpdate(warning); };
            form.SetAnnounce(warning, UpdateTimeout);
            form.Show();
        }

        /// <summary>
        /// Hands over to the updater that the version warning names (the first *.exe in its text,
        /// beside the program) and ends the program.
        /// </summary>
        private void doUpdate(AnnounceLogin warning)
        {
            Match m = Regex.Match(warning.Text, @"[\w.-]+\.exe");
            string updater = System.IO.Path.Combine(Application.StartupPath, m.Value);
            writeLog("[Update] " + updater);
            try
            {
                if (m.Success)
                    Process.Start(updater);
            }
            catch (Exception ex)
            {
                writeLog("[Update] " + ex.Message);
            }
            if (OnExit != null)
                OnExit();
        }

        /// <summary>The guide of the tray program's brokerage; its announcement hooks go to the UI thread.</summary>
        private class MyGuide : ConnectGuide
        {
            private UpdateCenter center_;

            public MyGuide(UpdateCenter center, string datafeedName, string version) :
                base(EnBrokerage.kwBrokerage, datafeedName, version)
            {
                center_ = center;
            }

            protected override void onBeginPipeConnect(string pipeName)
            {
                WriteLog("[Pipe] open " + pipeName);
            }

            protected override void onLogonOK(ConnectSession ses)
            {
                WriteLog(string.Format("[Connect] Logon OK Id:{0}[{1}]", ses.ID, ses.Name));
            }

            protected override void onLogonFail(string message, ConnectSession ses)
            {
                WriteLog("[Connect] Logon fail " + message);
            }

            protected override void onAnnounceLogin(AnnounceLoginList list)
            {
                center_.owner_.BeginInvoke(new Action<AnnounceLoginList>(center_.showLogin), list);
            }

            protected override void onAnnounce(AnnounceCommonList list)
            {
                center_.owner_.BeginInvoke(new Action<AnnounceCommonList>(center_.showCommon), list);
            }
        }
    }
}
