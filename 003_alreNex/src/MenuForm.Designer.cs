namespace alreNex
{
    partial class MenuForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MenuForm));
            this.MenuView = new System.Windows.Forms.DataGridView();
            this.Menu = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.MenuView)).BeginInit();
            this.SuspendLayout();
            // 
            // MenuView
            // 
            this.MenuView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.MenuView.ColumnHeadersVisible = false;
            this.MenuView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Menu});
            this.MenuView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MenuView.Location = new System.Drawing.Point(0, 0);
            this.MenuView.Margin = new System.Windows.Forms.Padding(5, 5, 5, 5);
            this.MenuView.Name = "MenuView";
            this.MenuView.ReadOnly = true;
            this.MenuView.RowHeadersVisible = false;
            this.MenuView.RowTemplate.Height = 24;
            this.MenuView.RowTemplate.ReadOnly = true;
            this.MenuView.Size = new System.Drawing.Size(415, 415);
            this.MenuView.TabIndex = 0;
            this.MenuView.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.MenuView_CellContentClick);
            // 
            // Menu
            // 
            this.Menu.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Menu.HeaderText = "Menu";
            this.Menu.Name = "Menu";
            this.Menu.ReadOnly = true;
            // 
            // MenuForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(415, 415);
            this.Controls.Add(this.MenuView);
            this.Font = new System.Drawing.Font("微軟正黑體", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(5, 5, 5, 5);
            this.Name = "MenuForm";
            this.Text = "Menu";
            ((System.ComponentModel.ISupportInitialize)(this.MenuView)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView MenuView;
        private new System.Windows.Forms.DataGridViewTextBoxColumn Menu;
    }
}
