namespace alreNex
{
    partial class AnnounceForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AnnounceForm));
            this.annText = new System.Windows.Forms.LinkLabel();
            this.todayNoShow_checkBox = new System.Windows.Forms.CheckBox();
            this.up_button = new System.Windows.Forms.Button();
            this.down_button = new System.Windows.Forms.Button();
            this.close_button = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // annText
            // 
            this.annText.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.annText.BackColor = System.Drawing.SystemColors.HighlightText;
            this.annText.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.annText.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.annText.ForeColor = System.Drawing.SystemColors.ControlText;
            this.annText.LinkArea = new System.Windows.Forms.LinkArea(0, 0);
            this.annText.Location = new System.Drawing.Point(0, 0);
            this.annText.Name = "annText";
            this.annText.Size = new System.Drawing.Size(660, 393);
            this.annText.TabIndex = 0;
            this.annText.Text = "annText";
            this.annText.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.annText_LinkClicked);
            // 
            // todayNoShow_checkBox
            // 
            this.todayNoShow_checkBox.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.todayNoShow_checkBox.AutoSize = true;
            this.todayNoShow_checkBox.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.todayNoShow_checkBox.Location = new System.Drawing.Point(14, 413);
            this.todayNoShow_checkBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.todayNoShow_checkBox.Name = "todayNoShow_checkBox";
            this.todayNoShow_checkBox.Size = new System.Drawing.Size(124, 24);
            this.todayNoShow_checkBox.TabIndex = 1;
            this.todayNoShow_checkBox.Text = "今日不再顯示";
            this.todayNoShow_checkBox.UseVisualStyleBackColor = true;
            // 
            // up_button
            // 
            this.up_button.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.up_button.Font = new System.Drawing.Font("新細明體", 32.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.up_button.Location = new System.Drawing.Point(408, 397);
            this.up_button.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.up_button.Name = "up_button";
            this.up_button.Size = new System.Drawing.Size(117, 49);
            this.up_button.TabIndex = 2;
            this.up_button.Text = "＜";
            this.up_button.UseVisualStyleBackColor = true;
            this.up_button.Click += new System.EventHandler(this.up_button_Click);
            // 
            // down_button
            // 
            this.down_button.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.down_button.Font = new System.Drawing.Font("新細明體", 32.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.down_button.Location = new System.Drawing.Point(532, 397);
            this.down_button.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.down_button.Name = "down_button";
            this.down_button.Size = new System.Drawing.Size(114, 49);
            this.down_button.TabIndex = 3;
            this.down_button.Text = "＞";
            this.down_button.UseVisualStyleBackColor = true;
            this.down_button.Click += new System.EventHandler(this.down_button_Click);
            // 
            // close_button
            // 
            this.close_button.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.close_button.Font = new System.Drawing.Font("新細明體", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.close_button.Location = new System.Drawing.Point(532, 397);
            this.close_button.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.close_button.Name = "close_button";
            this.close_button.Size = new System.Drawing.Size(114, 49);
            this.close_button.TabIndex = 4;
            this.close_button.Text = "╳";
            this.close_button.UseVisualStyleBackColor = true;
            this.close_button.Click += new System.EventHandler(this.close_button_Click);
            // 
            // AnnounceForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(660, 451);
            this.ControlBox = false;
            this.Controls.Add(this.close_button);
            this.Controls.Add(this.down_button);
            this.Controls.Add(this.up_button);
            this.Controls.Add(this.todayNoShow_checkBox);
            this.Controls.Add(this.annText);
            this.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "AnnounceForm";
            this.Text = "AnnounceForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.LinkLabel annText;
        private System.Windows.Forms.CheckBox todayNoShow_checkBox;
        private System.Windows.Forms.Button up_button;
        private System.Windows.Forms.Button down_button;
        private System.Windows.Forms.Button close_button;
    }
}
