namespace alreNex
{
    partial class ForceUpdateForm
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
            this.nowUpdate_button = new System.Windows.Forms.Button();
            this.noUpdate_button = new System.Windows.Forms.Button();
            this.annText = new System.Windows.Forms.LinkLabel();
            this.todayNoShow_checkBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // nowUpdate_button
            // 
            this.nowUpdate_button.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.nowUpdate_button.Font = new System.Drawing.Font("微軟正黑體", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.nowUpdate_button.Location = new System.Drawing.Point(408, 397);
            this.nowUpdate_button.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.nowUpdate_button.Name = "nowUpdate_button";
            this.nowUpdate_button.Size = new System.Drawing.Size(117, 49);
            this.nowUpdate_button.TabIndex = 1;
            this.nowUpdate_button.Text = "立即更新";
            this.nowUpdate_button.UseVisualStyleBackColor = true;
            this.nowUpdate_button.Click += new System.EventHandler(this.nowUpdate_button_Click);
            // 
            // noUpdate_button
            // 
            this.noUpdate_button.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.noUpdate_button.Font = new System.Drawing.Font("微軟正黑體", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.noUpdate_button.Location = new System.Drawing.Point(532, 397);
            this.noUpdate_button.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.noUpdate_button.Name = "noUpdate_button";
            this.noUpdate_button.Size = new System.Drawing.Size(117, 49);
            this.noUpdate_button.TabIndex = 2;
            this.noUpdate_button.Text = "稍後更新";
            this.noUpdate_button.UseVisualStyleBackColor = true;
            this.noUpdate_button.Click += new System.EventHandler(this.noUpdate_button_Click);
            // 
            // annText
            // 
            this.annText.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.annText.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.annText.Dock = System.Windows.Forms.DockStyle.Top;
            this.annText.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.annText.LinkArea = new System.Windows.Forms.LinkArea(0, 0);
            this.annText.Location = new System.Drawing.Point(0, 0);
            this.annText.Name = "annText";
            this.annText.Size = new System.Drawing.Size(660, 393);
            this.annText.TabIndex = 3;
            this.annText.Text = "linkLabel1";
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
            this.todayNoShow_checkBox.TabIndex = 4;
            this.todayNoShow_checkBox.Text = "今日不再顯示";
            this.todayNoShow_checkBox.UseVisualStyleBackColor = true;
            // 
            // ForceUpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(660, 451);
            this.ControlBox = false;
            this.Controls.Add(this.todayNoShow_checkBox);
            this.Controls.Add(this.annText);
            this.Controls.Add(this.noUpdate_button);
            this.Controls.Add(this.nowUpdate_button);
            this.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "ForceUpdateForm";
            this.Text = "ForceUpdateForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button nowUpdate_button;
        private System.Windows.Forms.Button noUpdate_button;
        private System.Windows.Forms.LinkLabel annText;
        private System.Windows.Forms.CheckBox todayNoShow_checkBox;
    }
}
