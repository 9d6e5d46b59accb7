namespace IXRANEX.EventBrowser
{
	partial class About
	{
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Text = "About";
		}
		#endregion
	}
}
