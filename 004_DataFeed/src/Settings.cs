using System;
using System.Windows.Forms;

using SvcGuide;

namespace DataFeed
{
    /// <summary>
    /// Properties dialog: edits a copy of the connection parameters. OK leaves the edited copy in
    /// Params; Cancel leaves Params as given. The caller saves Params for its brokerage.
    /// </summary>
    public partial class Settings : Form
    {
        public Settings(ConnectionParams p, EnBrokerage brok)
        {
            InitializeComponent();
            Params = p;

            account_textBox.Text = p.Account;
            pws_textBox.Text = p.Pws;
            refresh_numericUpDown.Value = p.Refresh;
            arkIP_textBox.Text = p.ArkIP;
            arkInter_textBox.Text = p.ArkAddress_Inter;
            afterIP_textBox.Text = p.AfterIP;
            twMinute_checkBox.Checked = p.IsTWMinute;
            findLimit_checkBox.Checked = p.FindLimit;
            twConnect_checkBox.Checked = p.TWConnect;
            interConnect_checkBox.Checked = p.INTERConnect;
            afterConnect_checkBox.Checked = p.TWAfterConnect;
            filterRT_checkBox.Checked = p.blFilterRTdata;
        }

        public ConnectionParams Params { get; private set; }

        private void ok_button_Click(object sender, EventArgs e)
        {
            // The server ids are not edited here: they are kept from the given parameters.
            Params = new ConnectionParams(account_textBox.Text, pws_textBox.Text, (Int16)refresh_numericUpDown.Value,
                twMinute_checkBox.Checked, findLimit_checkBox.Checked,
                arkIP_textBox.Text, arkInter_textBox.Text, afterIP_textBox.Text,
                twConnect_checkBox.Checked, interConnect_checkBox.Checked, afterConnect_checkBox.Checked,
                Params.SerID, Params.SerID_Inter, Params.SerID_After, filterRT_checkBox.Checked);
            DialogResult = DialogResult.OK;
        }
    }
}
