/*
 * Hosts the program as a hidden window with a tray icon. The constructor takes the first
 * command-line argument, builds the tray menu and a FindDelay log, then creates an UpdateCenter.
 * It subscribes to the UpdateCenter's exit, no-show and log events and opens its pipe server. Tray
 * menu items call into the UpdateCenter, and its events come back to close the form, tick the
 * no-show item or write the log. SetVisibleCore keeps the form from appearing when the message
 * loop starts, while still giving it a window handle.
 */
using System;
using System.Windows.Forms;

using MdcCSApi;
using DataFeed;


namespace alreNex
{
    public partial class DesForm : Form
    {
        private UpdateCenter updater;
        /// <summary>
        /// Stays null when no arguments are given; it is passed unchanged to UpdateCenter.
        /// </summary>
        private string mcName;

        /// <summary>
        /// A ticked item means announcements are hidden for today. Both its own click handler and
        /// UpdateCenter's OnTodayNoShow set it.
        /// </summary>
        public MenuItem item2;
        private NotifyIcon nicon_;
        private FindDelay m_Announce_Log;              //write log file
        private string m_AnnounceLogName;             //the log file name

        public DesForm(string[] args)
        {
            if (args.Length >= 1)
                mcName = args[0];

            InitializeComponent();

            initialNotifyIcon();

            //==================Initial Log Tool==================
            if (m_Announce_Log == null)
            {
                m_AnnounceLogName = "Announce(alreNex).log";
                m_Announce_Log = new FindDelay(FindDelay.SetDataFeedLogPath());
            }
        
            // Handlers are attached before OpenPipeServer, so events raised once the server is
            // running already reach this form.
            updater = new UpdateCenter(this, mcName);
            updater.OnExit += new UpdateCenter.OnExitEvent(Updater_OnExit);
            updater.OnTodayNoShow += new UpdateCenter.OnTodayNoShowEvent(Updater_OnTodayNoShow);
            updater.OnLog += new UpdateCenter.OnLogEvent(alreNex_OnLog);
            updater.OpenPipeServer();
        }

        void alreNex_OnLog(string log)
        {
            m_Announce_Log.WriteNow(log, m_AnnounceLogName);
        }

        private void Updater_OnTodayNoShow(bool show)
        {
            if (item2 != null)
            {
                // The value is inverted: show true unticks the item, and show false ticks it.
                item2.Checked = !show;
            }
        }

        private void Updater_OnExit()
        {
            doClose();
        }

        private delegate void doCloseCallback();//Invoke 到 UI Thread 來關閉程式
        /// <summary>
        /// UpdateCenter may raise OnExit off the UI thread. Invoke re-enters doClose on the form's
        /// thread, where Close runs, and closing the main form ends Application.Run.
        /// </summary>
        private void doClose()
        {
            if (this.InvokeRequired)
            {
                doCloseCallback callback = doClose;
                if(this != null)
                    this.Invoke(callback);
            }
            else
                this.Close();
        }

        protected void initialNotifyIcon()
        {
            nicon_ = new NotifyIcon();
            nicon_.BalloonTipText = "MultiCharts DorriVex";
            nicon_.Text = "MultiCharts DorriVex";

            // The icon file must be in the startup folder, or the Icon constructor throws and the
            // form is not built.
            nicon_.Icon = new System.Drawing.Icon(Application.StartupPath + "\\fenvivia1.ico");
            nicon_.Click += delegate(object sender, EventArgs e)
            {
            };

            ContextMenu nctmenu = new ContextMenu();
            MenuItem item1 = new MenuItem();
            item1.Index = 1;
            item1.Text = "結束(S&)";
            item1.Click += delegate(object Sender, EventArgs e)
            {
                doClose();
            };

            item2 = new MenuItem();
            item2.Index = 2;
            item2.Text = "今日不再顯示公告(S&)";
            item2.Click += delegate(object Sender, EventArgs e)
            {
                // Toggles the tick first, then tells the updater whether to show announcements: a
                // ticked item sends false.
                item2.Checked = !item2.Checked;
                updater.OnTodayNoShowAnnounce(!item2.Checked);
            };

            MenuItem item3 = new MenuItem();
            item3.Index = 3;
            item3.Text = "查看公告(S&)";
            item3.Click += delegate(object Sender, EventArgs e)
            {             
                updater.OpenMenu();
            };
            MenuItem item4 = new MenuItem();
            item4.Index = 4;
            item4.Text = "檢查更新(S&)";
            item4.Click += delegate(object Sender, EventArgs e)
            {
                updater.CheckUpdate();
            };

            // Items are added in this order, so the menu reads check update, view announcements,
            // no-show for today, exit.
            nctmenu.MenuItems.Add(item4);
            nctmenu.MenuItems.Add(item3);
            nctmenu.MenuItems.Add(item2);
            nctmenu.MenuItems.Add(item1);
           

            nicon_.ContextMenu = nctmenu;
            // Disposes the tray icon together with the form, so it does not stay in the
            // notification area.
            this.Disposed += delegate(object Sender, EventArgs e) { nicon_.Dispose(); };
            closeToIcon();
        }

        private void close_button_Click(object sender, EventArgs e)
        {
            closeToIcon();
        }

        protected void closeToIcon()
        {
            // Only the taskbar entry and the tray icon change here; the form's own visibility is
            // left as it is.
            this.ShowInTaskbar = false;
            nicon_.Visible = true;
        }

        protected override void SetVisibleCore(bool value)
        {
            // On the first show, before a handle exists, the form stays hidden but gets a handle,
            // which doClose's InvokeRequired and Invoke rely on. Later calls pass value through
            // unchanged.
            if (!IsHandleCreated)
            {
                value = false;
                CreateHandle();
            }
            base.SetVisibleCore(value);
        }
    }

}
