/*
 * Shows announcements one page at a time in a topmost window. Each SetAnnounce overload, and
 * SetUrgentAnnounce, resets idx to 0, fills annList with title and text pairs, then calls
 * showAnnounce. showAnnounce sets the caption, the button row and the body, and annTextToUrl then
 * turns URLs in the body into clickable links. The arrow buttons move idx and redraw the page.
 * Closing with the checkbox ticked raises OnTodayNoShowAnnounce(false) before the window closes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using MdcCSApi;

namespace alreNex
{
    public partial class AnnounceForm : Form
    {
        public AnnounceForm()
        {
            InitializeComponent();
            // Set after InitializeComponent, this keeps the window above windows that are not
            // topmost.
            TopMost = true;
        }

        /// <summary>
        /// One page: Title goes into the window caption and Text into the link label body.
        /// </summary>
        public class ShowAnnList
        {
            public ShowAnnList() { }
            public ShowAnnList(string title, string txt)
            {
                Title = title;
                Text = txt;
            }
            public string Title;
            public string Text;
        }

        private ShowAnnList[] annList;
        /// <summary>
        /// Zero-based index of the page on screen. Every setter resets it to 0, and only the arrow
        /// buttons change it after that.
        /// </summary>
        private int idx;

        public delegate void OnTodayNoShowAnnounceEvent(bool Show);
        /// <summary>
        /// Raised only with false, and only when the form is closed with the checkbox ticked.
        /// </summary>
        public event OnTodayNoShowAnnounceEvent OnTodayNoShowAnnounce;

        public void SetUrgentAnnounce(AnnounceCommon ann)
        {
            idx = 0;
            annList = new ShowAnnList[1];
            // Replace turns each literal backslash-n pair in the text into a real line break.
            annList[0] = new ShowAnnList(ann.Title, ann.Text.Replace("\\n", "\n"));
            // Urgent announcements hide the checkbox, so closing one of them cannot raise
            // OnTodayNoShowAnnounce.
            todayNoShow_checkBox.Visible = false;
            showAnnounce();
        }

        public void SetAnnounce(AnnounceCommon ann)
        {
            idx = 0;
            annList = new ShowAnnList[1];
            annList[0] = new ShowAnnList(ann.Title, ann.Text.Replace("\\n", "\n"));
            // Leaves the checkbox visibility as an earlier call set it.
            showAnnounce();
        }
        /// <summary>
        /// count must be at least the number of non-urgent items, since the array is sized by it; the
        /// array is then cut to the items kept.
        /// </summary>
        public void SetAnnounce(AnnounceCommonList list, int count)
        {
            idx = 0;
            annList = new ShowAnnList[count];

            int j = 0;
            int id = 0;
            while (j < list.AnnounceCommons.Count())
            {
                // Urgent items are skipped: id-- followed by id++ reuses the same slot. For
                // example, [normal A, urgent B, normal C] with count 3 puts A at 0 and C at 1, id
                // ends at 2, and the array is cut to 2.
                if (!list.AnnounceCommons[j].IsUrgent)
                    annList[id] = new ShowAnnList(
                        list.AnnounceCommons[j].Title,
                        list.AnnounceCommons[j].Text.Replace("\\n", "\n"));
                else
                    id--;
                j++;
                id++;
            }
            // Drops the unused trailing slots, so Length equals the number of pages shown.
            Array.Resize(ref annList, id);
            todayNoShow_checkBox.Visible = true;
            showAnnounce();
        }

        public void SetAnnounce(AnnounceLogin ann)
        {
            idx = 0;
            annList = new ShowAnnList[1];
            annList[0] = new ShowAnnList(ann.Title, ann.Text.Replace("\\n","\n"));
            showAnnounce();
        }

        /// <summary>
        /// Login items come first, then common items, in one array sized by count and cut to the items
        /// kept. Warning-version logins and urgent commons are left out.
        /// </summary>
        public void SetAnnounce(AnnounceLoginList list, int count)
        {
            idx = 0;
            annList = new ShowAnnList[count];

            int j = 0;
            int id = 0;
            while (j < list.AnnounceLogins.Count())
            {
                if (!list.AnnounceLogins[j].IsWarningVersion)
                    annList[id] = new ShowAnnList(
                        list.AnnounceLogins[j].Title,
                        list.AnnounceLogins[j].Text.Replace("\\n", "\n"));
                else
                    id--;
                j++;
                id++;
            }
            // j restarts for the second list while id carries on, so common items follow the login
            // items.
            j = 0;
            while (j < list.AnnounceCommons.Count())
            {
                if (!list.AnnounceCommons[j].IsUrgent)
                    annList[id] = new ShowAnnList(
                        list.AnnounceCommons[j].Title,
                        list.AnnounceCommons[j].Text.Replace("\\n", "\n"));
                else
                    id--;
                j++;
                id++;
            }
            Array.Resize(ref annList, id);
            showAnnounce();
        }

        private void showAnnounce()
        {
            // With no pages there is nothing to show, and the caption, body and buttons keep their
            // previous state.
            if (annList.Length == 0)
                return;
            if (idx == 0)
                up_button.Visible = false;
            else
                up_button.Visible = true;

            // close_button sits at the same spot as down_button, so on the last page it takes
            // down_button's place. With a single page, up and down both stay hidden and only close
            // shows.
            if (idx == annList.Count() - 1)
            {
                down_button.Visible = false;
                close_button.Visible = true;
            }
            else
            {
                down_button.Visible = true;
                close_button.Visible = false;
            }
            // Example: page idx 1 of 3 with the title News gives the caption "News (2/3)".
            this.Text = string.Format("{0} ({1}/{2})", annList[idx].Title, idx + 1, annList.Length);
            annText.Text = annList[idx].Text;

            // Runs after the body is set, because links are built from annText.Text and the old
            // links are cleared first.
            annTextToUrl();
        }
        private void annTextToUrl()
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
                
                // The URL itself becomes the link data that annText_LinkClicked opens.
                annText.Links.Add(mStartIndex + serchBeginIndex, mString.Length, mString);
                serchBeginIndex += mStartIndex + mString.Length;
            }
        }

        private void annText_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Marks the clicked link as visited, then hands its URL to Process.Start. If starting
            // fails, a message box is shown instead.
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

        private void up_button_Click(object sender, EventArgs e)
        {
            // The page is redrawn only when idx actually moves; on the first page a message box is
            // shown instead.
            if (idx > 0)
            {
                idx--;
                showAnnounce();
            }
            else
                MessageBox.Show("已經是第一頁");
        }

        private void down_button_Click(object sender, EventArgs e)
        {
            if (idx < annList.Count() - 1)
            {
                idx++;
                showAnnounce();
            }
            else
                MessageBox.Show("已經是最後一頁");
        }

        private void close_button_Click(object sender, EventArgs e)
        {
            // The event fires only when the box is ticked; if it is unticked, the form just
            // closes.
            if (todayNoShow_checkBox.Checked == true)
            {
                OnTodayNoShowAnnounce(false);
            }
            this.Close();        
        }
    }
}
