/*
 * Shows the entries of one event source in one Windows event log on one machine, named on the
 * command line as machine/log/source. UpdateView rereads the whole log each time it runs: when the
 * window's visibility changes, on refresh, and whenever a type filter is toggled. The three toggle
 * toolbar buttons hold the filter state, and the View menu checks are kept as mirrors of their
 * Pushed values. Each list item carries its EventLogEntry in Tag, which UpdateEntryDetails reads
 * to fill the detail panel. Save and Copy work only on what the list currently shows.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace IXRANEX.EventBrowser
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ToolBar toolBar1;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.ToolBarButton buttonRefresh;
		private System.Windows.Forms.ToolBarButton toolBarButton2;
		private System.Windows.Forms.ToolBarButton buttonInformations;
		private System.Windows.Forms.ToolBarButton buttonWarnings;
		private System.Windows.Forms.ToolBarButton buttonErrors;
		private System.Windows.Forms.StatusBar status;
		private System.Windows.Forms.ListView view;
		private System.Windows.Forms.ColumnHeader timeHeader;
		private System.Windows.Forms.ColumnHeader messageHeader;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ImageList icons;
		private System.Windows.Forms.ToolBarButton buttonSave;
		private System.Windows.Forms.ToolBarButton toolBarButton1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.MenuItem commandSave;
		private System.Windows.Forms.MenuItem commandExit;
		private System.Windows.Forms.MenuItem commandInformations;
		private System.Windows.Forms.MenuItem commandWarnings;
		private System.Windows.Forms.MenuItem commandErrors;
		private System.Windows.Forms.MenuItem commandRefresh;
		private System.Windows.Forms.MenuItem commandAbout;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem commandCopy;
		private System.Windows.Forms.ToolBarButton buttonCopy;
		private System.Windows.Forms.SaveFileDialog saveDialog;
		private System.Windows.Forms.TextBox message;
		private System.Windows.Forms.Panel messagePanel;
		private System.Windows.Forms.Splitter splitter;
		public string LogName
		{
			get
			{
				return logName;
			}
			set
			{
				logName = value;
			}
		}
		public string MachineName
		{
			get
			{
				return machineName;
			}
			set
			{
				machineName = value;
			}
		}
		public string EventSource
		{
			get
			{
				return eventSource;
			}
			set
			{
				eventSource = value;
			}
		}
		/// <summary>
		/// These defaults name the Application log on the local machine, but Main sets all three
		/// values before the form is run.
		/// </summary>
		private string logName = "Application";
		private string machineName = ".";
		private string eventSource = string.Empty;
		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}


		/// <summary>
		/// Rebuilds the list from scratch, so any selection is lost; the wait cursor is restored
		/// only at the end.
		/// </summary>
		private void UpdateView()
		{
			Cursor.Current = Cursors.WaitCursor;

			EventLog log = new EventLog(logName, machineName);	

			view.BeginUpdate();
			view.Items.Clear();

			int entriesCount = 0;
			int filteredCount = 0;
			// Walks from the highest index down, so later-written entries appear at the top of the
			// list.
			for(int i = log.Entries.Count-1; i >= 0; i--)
			{
				EventLogEntry entry = log.Entries[i];
				// The source must match exactly; entries from other sources are neither counted
				// nor shown.
				if(entry.Source == eventSource)
				{
					entriesCount++;
					// Entry types other than these three are still counted in entriesCount but
					// never pass the filter.
					if ((entry.EntryType == EventLogEntryType.Information && buttonInformations.Pushed ||
						entry.EntryType == EventLogEntryType.Warning && buttonWarnings.Pushed ||
						entry.EntryType == EventLogEntryType.Error && buttonErrors.Pushed))
					{
						filteredCount++;
						ListViewItem item = new ListViewItem(
							new string[] {entry.TimeGenerated.ToString(), entry.Message.Split('\n')[0]});
						item.Tag = entry;
						switch(entry.EntryType)
						{
							case EventLogEntryType.Information:
								// These indexes are the icons list positions also used by the
								// three filter buttons.
								item.ImageIndex = 0;
								break;
							case EventLogEntryType.Warning:
								item.ImageIndex = 1;
								break;
							case EventLogEntryType.Error:
								item.ImageIndex = 2;
								break;
						}
						view.Items.Add(item);
					}
				}
			}
		
			// With 3 of 10 entries shown this reads "3 log entries of 10"; with nothing filtered
			// out and one entry it reads "1 log entry".
			if(entriesCount != filteredCount)
			{
				status.Text = string.Format("{0} log entr{1} of {2}", 
					filteredCount, 
					(filteredCount == 1 ? "y" : "ies"),
					entriesCount);
			}
			else
			{
				status.Text = string.Format("{0} log entr{1}", 
					filteredCount, 
					(filteredCount == 1 ? "y" : "ies"));
			}
			// -2 is the list view's autosize value, applied after the items are loaded.
			timeHeader.Width = -2;
			messageHeader.Width = -2;
			view.EndUpdate();
			this.Text = string.Format("{0} messages in {1} on {2} - Log Browser",
				eventSource, log.LogDisplayName, (log.MachineName == "." ? "My Computer" : log.MachineName));
			log.Close();
			// The rebuilt list has no selection, so this hides the detail panel and disables both
			// copy commands.
			UpdateEntryDetails();
			Cursor.Current = Cursors.Default;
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.status = new System.Windows.Forms.StatusBar();
			this.toolBar1 = new System.Windows.Forms.ToolBar();
			this.buttonSave = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton1 = new System.Windows.Forms.ToolBarButton();
			this.buttonCopy = new System.Windows.Forms.ToolBarButton();
			this.buttonRefresh = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton2 = new System.Windows.Forms.ToolBarButton();
			this.buttonInformations = new System.Windows.Forms.ToolBarButton();
			this.buttonWarnings = new System.Windows.Forms.ToolBarButton();
			this.buttonErrors = new System.Windows.Forms.ToolBarButton();
			this.icons = new System.Windows.Forms.ImageList(this.components);
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.commandSave = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.commandExit = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.commandCopy = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.commandInformations = new System.Windows.Forms.MenuItem();
			this.commandWarnings = new System.Windows.Forms.MenuItem();
			this.commandErrors = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.commandRefresh = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.commandAbout = new System.Windows.Forms.MenuItem();
			this.view = new System.Windows.Forms.ListView();
			this.timeHeader = new System.Windows.Forms.ColumnHeader();
			this.messageHeader = new System.Windows.Forms.ColumnHeader();
			this.saveDialog = new System.Windows.Forms.SaveFileDialog();
			this.messagePanel = new System.Windows.Forms.Panel();
			this.splitter = new System.Windows.Forms.Splitter();
			this.message = new System.Windows.Forms.TextBox();
			this.messagePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// status
			// 
			this.status.Location = new System.Drawing.Point(0, 272);
			this.status.Name = "status";
			this.status.Size = new System.Drawing.Size(456, 22);
			this.status.TabIndex = 0;
			// 
			// toolBar1
			// 
			this.toolBar1.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						this.buttonSave,
																						this.toolBarButton1,
																						this.buttonCopy,
																						this.buttonRefresh,
																						this.toolBarButton2,
																						this.buttonInformations,
																						this.buttonWarnings,
																						this.buttonErrors});
			this.toolBar1.DropDownArrows = true;
			this.toolBar1.ImageList = this.icons;
			this.toolBar1.Name = "toolBar1";
			this.toolBar1.ShowToolTips = true;
			this.toolBar1.Size = new System.Drawing.Size(456, 25);
			this.toolBar1.TabIndex = 1;
			this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			// 
			// buttonSave
			// 
			this.buttonSave.ImageIndex = 3;
			this.buttonSave.Tag = "Save";
			this.buttonSave.ToolTipText = "Save";
			// 
			// toolBarButton1
			// 
			this.toolBarButton1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// buttonCopy
			// 
			this.buttonCopy.Enabled = false;
			this.buttonCopy.ImageIndex = 5;
			this.buttonCopy.Tag = "Copy";
			this.buttonCopy.ToolTipText = "Copy";
			// 
			// buttonRefresh
			// 
			this.buttonRefresh.ImageIndex = 4;
			this.buttonRefresh.Tag = "Refresh";
			this.buttonRefresh.ToolTipText = "Refresh";
			// 
			// toolBarButton2
			// 
			this.toolBarButton2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// buttonInformations
			// 
			this.buttonInformations.ImageIndex = 0;
			this.buttonInformations.Pushed = true;
			this.buttonInformations.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
			this.buttonInformations.Tag = "Informations";
			this.buttonInformations.ToolTipText = "Informations";
			// 
			// buttonWarnings
			// 
			this.buttonWarnings.ImageIndex = 1;
			this.buttonWarnings.Pushed = true;
			this.buttonWarnings.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
			this.buttonWarnings.Tag = "Warnings";
			this.buttonWarnings.ToolTipText = "Warnings";
			// 
			// buttonErrors
			// 
			this.buttonErrors.ImageIndex = 2;
			this.buttonErrors.Pushed = true;
			this.buttonErrors.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
			this.buttonErrors.Tag = "Errors";
			this.buttonErrors.ToolTipText = "Errors";
			// 
			// icons
			// 
			this.icons.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.icons.ImageSize = new System.Drawing.Size(16, 16);
			this.icons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("icons.ImageStream")));
			this.icons.TransparentColor = System.Drawing.Color.Fuchsia;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1,
																					  this.menuItem2,
																					  this.menuItem5,
																					  this.menuItem11});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.commandSave,
																					  this.menuItem3,
																					  this.commandExit});
			this.menuItem1.Text = "&File";
			// 
			// commandSave
			// 
			this.commandSave.Index = 0;
			this.commandSave.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.commandSave.Text = "&Save...";
			this.commandSave.Click += new System.EventHandler(this.commandSave_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "-";
			// 
			// commandExit
			// 
			this.commandExit.Index = 2;
			this.commandExit.Shortcut = System.Windows.Forms.Shortcut.AltF4;
			this.commandExit.Text = "E&xit";
			this.commandExit.Click += new System.EventHandler(this.commandExit_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.commandCopy});
			this.menuItem2.Text = "&Edit";
			// 
			// commandCopy
			// 
			this.commandCopy.Enabled = false;
			this.commandCopy.Index = 0;
			this.commandCopy.Shortcut = System.Windows.Forms.Shortcut.CtrlC;
			this.commandCopy.Text = "&Copy";
			this.commandCopy.Click += new System.EventHandler(this.commandCopy_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 2;
			this.menuItem5.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.commandInformations,
																					  this.commandWarnings,
																					  this.commandErrors,
																					  this.menuItem9,
																					  this.commandRefresh});
			this.menuItem5.Text = "&View";
			// 
			// commandInformations
			// 
			this.commandInformations.Checked = true;
			this.commandInformations.Index = 0;
			this.commandInformations.Text = "&Informations";
			this.commandInformations.Click += new System.EventHandler(this.commandInformations_Click);
			// 
			// commandWarnings
			// 
			this.commandWarnings.Checked = true;
			this.commandWarnings.Index = 1;
			this.commandWarnings.Text = "&Warnings";
			this.commandWarnings.Click += new System.EventHandler(this.commandWarnings_Click);
			// 
			// commandErrors
			// 
			this.commandErrors.Checked = true;
			this.commandErrors.Index = 2;
			this.commandErrors.Text = "&Errors";
			this.commandErrors.Click += new System.EventHandler(this.commandErrors_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Index = 3;
			this.menuItem9.Text = "-";
			// 
			// commandRefresh
			// 
			this.commandRefresh.Index = 4;
			this.commandRefresh.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.commandRefresh.Text = "&Refresh";
			this.commandRefresh.Click += new System.EventHandler(this.commandRefresh_Click);
			// 
			// menuItem11
			// 
			this.menuItem11.Index = 3;
			this.menuItem11.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.commandAbout});
			this.menuItem11.Text = "&Help";
			// 
			// commandAbout
			// 
			this.commandAbout.Index = 0;
			this.commandAbout.Text = "&About Log Browser...";
			this.commandAbout.Click += new System.EventHandler(this.commandAbout_Click);
			// 
			// view
			// 
			this.view.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																				   this.timeHeader,
																				   this.messageHeader});
			this.view.Dock = System.Windows.Forms.DockStyle.Fill;
			this.view.FullRowSelect = true;
			this.view.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.view.HideSelection = false;
			this.view.Location = new System.Drawing.Point(0, 25);
			this.view.MultiSelect = false;
			this.view.Name = "view";
			this.view.Size = new System.Drawing.Size(456, 100);
			this.view.SmallImageList = this.icons;
			this.view.TabIndex = 2;
			this.view.View = System.Windows.Forms.View.Details;
			this.view.SelectedIndexChanged += new System.EventHandler(this.view_SelectedIndexChanged);
			// 
			// timeHeader
			// 
			this.timeHeader.Text = "Time";
			// 
			// messageHeader
			// 
			this.messageHeader.Text = "Message";
			this.messageHeader.Width = 228;
			// 
			// saveDialog
			// 
			this.saveDialog.DefaultExt = "log";
			this.saveDialog.FileName = "doc1";
			this.saveDialog.Filter = "Log Files (*.log)|*.log|All Files (*.*)|*.*";
			this.saveDialog.Title = "Save Log As";
			// 
			// messagePanel
			// 
			this.messagePanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																					   this.message});
			this.messagePanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.messagePanel.DockPadding.All = 10;
			this.messagePanel.Location = new System.Drawing.Point(0, 128);
			this.messagePanel.Name = "messagePanel";
			this.messagePanel.Size = new System.Drawing.Size(456, 144);
			this.messagePanel.TabIndex = 4;
			this.messagePanel.Visible = false;
			// 
			// splitter
			// 
			this.splitter.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.splitter.Location = new System.Drawing.Point(0, 125);
			this.splitter.Name = "splitter";
			this.splitter.Size = new System.Drawing.Size(456, 3);
			this.splitter.TabIndex = 5;
			this.splitter.TabStop = false;
			// 
			// message
			// 
			this.message.Dock = System.Windows.Forms.DockStyle.Fill;
			this.message.Location = new System.Drawing.Point(10, 10);
			this.message.Multiline = true;
			this.message.Name = "message";
			this.message.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.message.Size = new System.Drawing.Size(436, 124);
			this.message.TabIndex = 0;
			this.message.Text = "message";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(456, 294);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.view,
																		  this.splitter,
																		  this.messagePanel,
																		  this.toolBar1,
																		  this.status});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "Log Browser";
			this.VisibleChanged += new System.EventHandler(this.MainForm_VisibleChanged);
			this.messagePanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Index 0 is the program itself. An argument such as "./Application/MySource" gives
			// machine ".", log "Application" and source "MySource". Extra segments are ignored.
			// With no argument, or fewer than three segments, Main returns without showing a
			// window.
			string[] cmds = Environment.GetCommandLineArgs();
			if(cmds.Length > 1)
			{
				string arg = cmds[1];
				string[] targs = arg.Split('/');
				if(targs.Length >= 3)
				{
					MainForm form = new MainForm();
					form.MachineName = targs[0];
					form.LogName = targs[1];
					form.EventSource = targs[2];
					Application.Run(form);
				}
			}
		}

		/// <summary>
		/// Dispatches on the Tag strings set in InitializeComponent. For the toggle buttons, it
		/// copies the button's Pushed state onto the matching menu check before reloading.
		/// </summary>
		private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			switch((string)e.Button.Tag)
			{
				case "Save":
					SaveUI();
					break;
				case "Copy":
					Copy();
					break;
				case "Informations":
					commandInformations.Checked = buttonInformations.Pushed;
					UpdateView();
					break;
				case "Warnings":
					commandWarnings.Checked = buttonWarnings.Pushed;
					UpdateView();
					break;
				case "Errors":
					commandErrors.Checked = buttonErrors.Pushed;
					UpdateView();
					break;
				case "Refresh":
					UpdateView();
					break;
			}
		}

		/// <summary>
		/// The button is flipped first because UpdateView filters on Pushed; the menu check then
		/// follows it.
		/// </summary>
		private void commandInformations_Click(object sender, System.EventArgs e)
		{
			buttonInformations.Pushed = !buttonInformations.Pushed;
			commandInformations.Checked = buttonInformations.Pushed;
			UpdateView();
		}

		private void commandWarnings_Click(object sender, System.EventArgs e)
		{
			buttonWarnings.Pushed = !buttonWarnings.Pushed;
			commandWarnings.Checked = buttonWarnings.Pushed;
			UpdateView();
		}

		private void commandErrors_Click(object sender, System.EventArgs e)
		{
			buttonErrors.Pushed = !buttonErrors.Pushed;
			commandErrors.Checked = buttonErrors.Pushed;
			UpdateView();
		}

		private void commandRefresh_Click(object sender, System.EventArgs e)
		{
			UpdateView();
		}

		private void commandExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// MultiSelect is off, so at most one item is selected. Its full message is split on '\n'
		/// into the text box lines.
		/// </summary>
		private void UpdateEntryDetails()
		{
			buttonCopy.Enabled = view.SelectedItems.Count > 0;
			commandCopy.Enabled = view.SelectedItems.Count > 0;
			if(view.SelectedItems.Count > 0)
			{
				EventLogEntry entry = view.SelectedItems[0].Tag as EventLogEntry;
				message.Lines = entry.Message.Split('\n');
				messagePanel.Visible = true;
			}
			else
			{
				messagePanel.Visible = false;
			}	
		}

		private void view_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			UpdateEntryDetails();
		}

		private void commandSave_Click(object sender, System.EventArgs e)
		{
			SaveUI();
		}

		private void SaveUI()
		{
			// Proposes the source name as the file name, so "MySource" becomes "MySource.log".
			saveDialog.FileName =
			System.IO.Path.ChangeExtension(eventSource, ".log");
			if(saveDialog.ShowDialog(this) == DialogResult.OK)
			{
				Save(saveDialog.FileName);
			}
		}

		/// <summary>
		/// Writes only the rows currently in the list, so the type filters and first-line
		/// truncation carry into the file. Each row is "time&lt;TAB&gt;first message line", and any
		/// existing file is overwritten.
		/// </summary>
		private void Save(string fileName)
		{
			Cursor.Current = Cursors.WaitCursor;
			StreamWriter writer = new System.IO.StreamWriter(fileName, false);
			foreach(ListViewItem item in view.Items)
			{
				writer.WriteLine("{0}\t{1}",
				item.SubItems[0].Text,
				item.SubItems[1].Text);
			}
			writer.Close();
			Cursor.Current = Cursors.Default;
		}

		private void commandCopy_Click(object sender, System.EventArgs e)
		{
			Copy();
		}

		private void Copy()
		{
			// Copies the list's message column, which holds only the first line. The true argument
			// keeps the text on the clipboard after the application exits.
			System.Windows.Forms.Clipboard.SetDataObject(view.SelectedItems[0].SubItems[1].Text, true);
		}

		private void commandAbout_Click(object sender, System.EventArgs e)
		{
			new About().ShowDialog(this);
		}

		private void MainForm_VisibleChanged(object sender, System.EventArgs e)
		{
			// This is what loads the list when the form is first shown; it also reloads on every
			// later visibility change.
			UpdateView();
		}
	}
}
