namespace talveno.outlook
{
    partial class ucBanners
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlBanners = new System.Windows.Forms.FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // pnlBanners
            // 
            this.pnlBanners.AutoScroll = true;
            this.pnlBanners.BackColor = System.Drawing.Color.White;
            this.pnlBanners.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBanners.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.pnlBanners.Location = new System.Drawing.Point(0, 0);
            this.pnlBanners.Margin = new System.Windows.Forms.Padding(2);
            this.pnlBanners.Name = "pnlBanners";
            this.pnlBanners.Size = new System.Drawing.Size(225, 797);
            this.pnlBanners.TabIndex = 0;
            this.pnlBanners.WrapContents = false;
            // 
            // ucBanners
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.pnlBanners);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "ucBanners";
            this.Size = new System.Drawing.Size(225, 797);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel pnlBanners;
    }
}
