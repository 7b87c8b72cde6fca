namespace DataFeed
{
    partial class Settings
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.account_textBox = new System.Windows.Forms.TextBox();
            this.pws_textBox = new System.Windows.Forms.TextBox();
            this.refresh_numericUpDown = new System.Windows.Forms.NumericUpDown();
            this.arkIP_textBox = new System.Windows.Forms.TextBox();
            this.arkInter_textBox = new System.Windows.Forms.TextBox();
            this.afterIP_textBox = new System.Windows.Forms.TextBox();
            this.twMinute_checkBox = new System.Windows.Forms.CheckBox();
            this.findLimit_checkBox = new System.Windows.Forms.CheckBox();
            this.twConnect_checkBox = new System.Windows.Forms.CheckBox();
            this.interConnect_checkBox = new System.Windows.Forms.CheckBox();
            this.afterConnect_checkBox = new System.Windows.Forms.CheckBox();
            this.filterRT_checkBox = new System.Windows.Forms.CheckBox();
            this.ok_button = new System.Windows.Forms.Button();
            this.cancel_button = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.refresh_numericUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // labels and boxes: account, password, refresh period, server addresses
            // 
            System.Windows.Forms.Control[] edits = { this.account_textBox, this.pws_textBox, this.refresh_numericUpDown,
                this.arkIP_textBox, this.arkInter_textBox, this.afterIP_textBox };
            string[] names = { "account_textBox", "pws_textBox", "refresh_numericUpDown", "arkIP_textBox", "arkInter_textBox", "afterIP_textBox" };
            string[] texts = { "帳號", "密碼", "更新週期", "伺服器IP", "雙網卡伺服器IP", "盤後伺服器IP" };
            for (int i = 0; i < edits.Length; i++)
            {
                System.Windows.Forms.Label label = new System.Windows.Forms.Label();
                label.AutoSize = true;
                label.Location = new System.Drawing.Point(12, 15 + i * 27);
                label.Text = texts[i];
                this.Controls.Add(label);
                edits[i].Location = new System.Drawing.Point(110, 12 + i * 27);
                edits[i].Name = names[i];
                edits[i].Size = new System.Drawing.Size(260, 22);
                edits[i].TabIndex = i;
                this.Controls.Add(edits[i]);
            }
            this.pws_textBox.PasswordChar = '*';
            this.refresh_numericUpDown.Maximum = short.MaxValue;
            // 
            // check boxes
            // 
            System.Windows.Forms.CheckBox[] checks = { this.twMinute_checkBox, this.findLimit_checkBox, this.twConnect_checkBox,
                this.interConnect_checkBox, this.afterConnect_checkBox, this.filterRT_checkBox };
            names = new string[] { "twMinute_checkBox", "findLimit_checkBox", "twConnect_checkBox", "interConnect_checkBox", "afterConnect_checkBox", "filterRT_checkBox" };
            texts = new string[] { "使用台灣時間", "找最大與最小值", "台灣連線", "大陸連線", "盤後連線", "過濾即時資料" };
            for (int i = 0; i < checks.Length; i++)
            {
                checks[i].AutoSize = true;
                checks[i].Location = new System.Drawing.Point(12 + (i % 3) * 125, 180 + (i / 3) * 27);
                checks[i].Name = names[i];
                checks[i].TabIndex = 6 + i;
                checks[i].Text = texts[i];
                checks[i].UseVisualStyleBackColor = true;
                this.Controls.Add(checks[i]);
            }
            // 
            // ok_button
            // 
            this.ok_button.Location = new System.Drawing.Point(214, 245);
            this.ok_button.Name = "ok_button";
            this.ok_button.Size = new System.Drawing.Size(75, 23);
            this.ok_button.TabIndex = 12;
            this.ok_button.Text = "確定";
            this.ok_button.UseVisualStyleBackColor = true;
            this.ok_button.Click += new System.EventHandler(this.ok_button_Click);
            // 
            // cancel_button
            // 
            this.cancel_button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel_button.Location = new System.Drawing.Point(295, 245);
            this.cancel_button.Name = "cancel_button";
            this.cancel_button.Size = new System.Drawing.Size(75, 23);
            this.cancel_button.TabIndex = 13;
            this.cancel_button.Text = "取消";
            this.cancel_button.UseVisualStyleBackColor = true;
            // 
            // Settings
            // 
            this.AcceptButton = this.ok_button;
            this.CancelButton = this.cancel_button;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 280);
            this.Controls.Add(this.ok_button);
            this.Controls.Add(this.cancel_button);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "連線設定";
            ((System.ComponentModel.ISupportInitialize)(this.refresh_numericUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox account_textBox;
        private System.Windows.Forms.TextBox pws_textBox;
        private System.Windows.Forms.NumericUpDown refresh_numericUpDown;
        private System.Windows.Forms.TextBox arkIP_textBox;
        private System.Windows.Forms.TextBox arkInter_textBox;
        private System.Windows.Forms.TextBox afterIP_textBox;
        private System.Windows.Forms.CheckBox twMinute_checkBox;
        private System.Windows.Forms.CheckBox findLimit_checkBox;
        private System.Windows.Forms.CheckBox twConnect_checkBox;
        private System.Windows.Forms.CheckBox interConnect_checkBox;
        private System.Windows.Forms.CheckBox afterConnect_checkBox;
        private System.Windows.Forms.CheckBox filterRT_checkBox;
        private System.Windows.Forms.Button ok_button;
        private System.Windows.Forms.Button cancel_button;
    }
}
