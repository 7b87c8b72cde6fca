using System;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using MdcCSApi;
using System.Threading;

using System.Diagnostics;

namespace alreNex
{
    public partial class ForceUpdateForm : Form
    {
        public ForceUpdateForm()
        {
            InitializeComponent();
            TopMost = true;
        }

        private int sec;
        private Thread thTimeOutToSelect;
        public delegate void OnDoUpdateEvent();
        public OnDoUpdateEvent DoUpdate;

        
        public delegate void OnTodayNoShowAnnounceEvent(bool Show);
        public event OnTodayNoShowAnnounceEvent OnTodayNoShowAnnounce;
       

        /// <summary>
        /// Runs on its own thread; the title, the update and the close go to the form's thread. The
        /// title is read once so the suffix does not pile up. It counts sec down to 0 inclusive: a
        /// timeout of 3 shows 3, 2, 1, 0, then updates after about four seconds.
        /// </summary>
        private void onTimeOutToSelect()
        {
            string title = this.Text;
            while (sec >= 0)
            {           
                this.BeginInvoke(new Action<string>(t => this.Text = t), string.Format("{0} ({1}秒後自動更新)", title, sec));
                Thread.Sleep(1000);
                sec--;
            }
            this.BeginInvoke(new MethodInvoker(delegate
            {
                // A click that came first has already updated or declined and closed the form.
                if (IsDisposed)
                    return;
                if (DoUpdate != null)
                    DoUpdate();
                this.Close();
            }));
        }

        public void SetAnnounce(AnnounceLogin announce,int timeout)
        {
            this.Text = announce.Title;
            annText.Text = announce.Text.Replace("\\n", "\n");
            TextToUrl();
            sec = timeout;

            // A negative timeout means no countdown, and then the user may hide the notice for the
            // day. With a countdown, the checkbox is hidden.
            if(timeout >= 0)
            {
                todayNoShow_checkBox.Visible = false;
                // The countdown reaches the form through its handle, which Show would make too late.
                CreateHandle();
                thTimeOutToSelect = new Thread(onTimeOutToSelect);
                // A countdown still running does not keep the program alive after it exits.
                thTimeOutToSelect.IsBackground = true;
                thTimeOutToSelect.Start();
            }
            else
                todayNoShow_checkBox.Visible = true;
        }


        private void TextToUrl()
        {
            annText.Links.Clear();

            string target = annText.Text;
            int serchBeginIndex = 0;
            while (true)
            {
                Match m1 = Regex.Match(target.Substring(serchBeginIndex, target.Length - serchBeginIndex), @"http(s)?://([\w-]+\.)+[\w-]+(/[\w- ./?%&=]*)?");
                if (m1 == Match.Empty)
                    break;
                int mStartIndex = m1.Index;
                string mString = m1.Value;

                annText.Links.Add(mStartIndex + serchBeginIndex, mString.Length, mString);
                serchBeginIndex += mStartIndex + mString.Length;
            }
        }


        private void annText_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            annText.Links[annText.Links.IndexOf(e.Link)].Visited = true;
            string LinkData = (string)e.Link.LinkData;
            if (LinkData != null)
            {
                try
                {
                    System.Diagnostics.Process.Start(LinkData);
                }
                catch (Exception)
                {
                    MessageBox.Show("The url is fail, plass check it");
                    return;
                }    
            }
        }

        private void nowUpdate_button_Click(object sender, EventArgs e)
        {
            // The countdown is stopped and joined before DoUpdate, so it cannot also call DoUpdate
            // or close the form.
            if (thTimeOutToSelect != null && thTimeOutToSelect.IsAlive)
            {              
                thTimeOutToSelect.Abort();             
                thTimeOutToSelect.Join();
            }
            if (DoUpdate != null)
                DoUpdate();

            if(todayNoShow_checkBox.Checked == true)
            {
                // false means "do not show" for the rest of the day.
                OnTodayNoShowAnnounce(false);
            }
            this.Close();
        }

        private void noUpdate_button_Click(object sender, EventArgs e)
        {
            if (thTimeOutToSelect != null && thTimeOutToSelect.IsAlive)
            {              
                thTimeOutToSelect.Abort();
                thTimeOutToSelect.Join();
            }

            if (todayNoShow_checkBox.Checked == true)
            {
                OnTodayNoShowAnnounce(false);
            }

            this.Close();
        }  
    }
}
