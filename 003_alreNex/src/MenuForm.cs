/*
 * Lists announcement titles in a one-column grid. When a title is clicked, it finds the
 * announcement by that title and raises the matching event. Insert must run before any click,
 * because the click handler searches the list that Insert stores.
 */
using System.Windows.Forms;


using MdcCSApi;


namespace alreNex
{
    public partial class MenuForm : Form
    {
        public MenuForm()
        {
            InitializeComponent();
            TopMost = true;
        }

        public delegate void OnShowLoginAnnounceEvent(AnnounceLogin ann);
        public event OnShowLoginAnnounceEvent OnShowLoginAnnounce;
        public delegate void OnShowCommonAnnounceEvent(AnnounceCommon ann);
        public event OnShowCommonAnnounceEvent OnShowCommonAnnounce;

        private AnnounceLoginList annList;
        public void Insert(AnnounceLoginList list)
        {
            // The list is kept for lookups on click. Rows are appended, not cleared, so a second
            // Insert adds more rows.
            annList = list;
            
            foreach(AnnounceLogin ann in list.AnnounceLogins)
            {
                MenuView.Rows.Add(ann.Title);
            }
            foreach (AnnounceCommon ann in list.AnnounceCommons)
            {
                MenuView.Rows.Add(ann.Title);
            }
        }

        private void MenuView_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // The cell value is the title, which is the only key used to find the item.
            string key = MenuView.Rows[e.RowIndex].Cells[e.ColumnIndex].Value as string;

            // Common items are searched first, so a title shared with a login item opens the
            // common one. Find returns the first match.
            AnnounceCommon searchC = annList.AnnounceCommons.Find(delegate(AnnounceCommon x)
            {
                return x.Title == key;
            });

            if (searchC != null)
            {
                if (OnShowCommonAnnounce != null)
                    OnShowCommonAnnounce(searchC);
                return;
            }

            AnnounceLogin searchL = annList.AnnounceLogins.Find(delegate(AnnounceLogin x)
            {
                return x.Title == key;
            });
            // Nothing is raised when no title matches or when no handler is attached.
            if (searchL != null)
            {
                if (OnShowLoginAnnounce != null)
                    OnShowLoginAnnounce(searchL);
                return;
            }

           
        }
    }
}
