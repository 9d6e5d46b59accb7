/*
 * Defines a modal dialog that shows the assembly's major and minor version and a link label whose
 * text is opened when clicked; the main window opens it from its Help menu.
 */
namespace IXRANEX.EventBrowser
{
	public partial class About : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label version;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public About()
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
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void About_Load(object sender, System.EventArgs e)
		{
			version.Text = this.GetType().Assembly.GetName().Version.ToString(2);
		}

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// The label's own text is handed to the shell as the target, so changing the displayed
			// text changes what gets opened.
			System.Diagnostics.Process.Start(linkLabel1.Text);
		}
	}
}
