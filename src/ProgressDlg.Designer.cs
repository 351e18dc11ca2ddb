using System.Drawing;
using System.Windows.Forms;

using Imaging.Utility;

namespace Imaging.Utility
{
	/// <summary>
	/// Summary description for ProgressDlg.
	/// </summary>
	public class ProgressDlg : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        public System.Windows.Forms.ProgressBar progBar;
        public System.Windows.Forms.Label ProgressText;

		public ProgressDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
	    private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressDlg));
            this.progBar = new System.Windows.Forms.ProgressBar();
            this.ProgressText = new Label();
            this.SuspendLayout();
            // 
            // progBar
            // 
            this.progBar.Location = new System.Drawing.Point(8, 8);
            this.progBar.Name = "progBar";
            this.progBar.Size = new System.Drawing.Size(352, 36);
            this.progBar.Step = 1;
            this.progBar.TabIndex = 0;
            // 
            // ProgressText
            // 
            this.ProgressText.AutoEllipsis = true;
            this.ProgressText.AutoSize = true;
            this.ProgressText.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.ProgressText.Location = new System.Drawing.Point(12, 47);
            this.ProgressText.Name = "ProgressText";
            this.ProgressText.Size = new System.Drawing.Size(84, 13);
            this.ProgressText.TabIndex = 1;
            this.ProgressText.Text = "File to download";

            ProgressText.Visible = false;
            // 
            // ProgressDlg
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(370, 63);
            this.Controls.Add(this.ProgressText);
            this.Controls.Add(this.progBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Loading file...";
            this.TopMost = false;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
		#endregion
	}
}
