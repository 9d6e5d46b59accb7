/*
 * Drives the log browser's main window against real event log entries. Each test writes three
 * entries under a fresh source and opens MainForm limited to that source. It then checks the list,
 * status bar and title by reading the form's private fields through reflection, and the second
 * test also calls the private Save and checks the file it writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using IXRANEX.EventBrowser;
using Xunit;

namespace Obretix.Tests
{
	/// <summary>
	/// The log browser's window as its Main builds it; it needs a display (xvfb-run under CI).
	/// </summary>
	public class BrowserTests
	{
		static BrowserTests()
		{
			// Runs once, before any test in the class writes to EventLog.
			LocalEventLog.Use();
		}

		static object Field(MainForm form, string name)
		{
			return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		static MainForm ShowForm(string source)
		{
			MainForm form = new MainForm();
			form.MachineName = ".";
			form.LogName = "Application";
			form.EventSource = source;
			form.Show();
			return form;
		}

		static string WriteEntries()
		{
			// A random eight-hex-digit suffix keeps each test's source unique, so entries from
			// other runs do not enter its counts.
			string source = "Browser" + Guid.NewGuid().ToString("N").Substring(0, 8);
			EventLog.WriteEntry(source, "Information line\nand more", EventLogEntryType.Information);
			EventLog.WriteEntry(source, "Warning line", EventLogEntryType.Warning);
			EventLog.WriteEntry(source, "Error line", EventLogEntryType.Error);
			return source;
		}

		[Fact]
		public void ListsTheSourcesEntriesNewestFirstAndFiltersThem()
		{
			string source = WriteEntries();
			MainForm form = ShowForm(source);
			ListView view = (ListView)Field(form, "view");
			StatusBar status = (StatusBar)Field(form, "status");

			// Newest comes first: the error written last is row 0 and the information entry is row
			// 2, shown only up to its line break.
			Assert.Equal(source + " messages in Application on My Computer - Log Browser", form.Text);
			Assert.Equal("3 log entries", status.Text);
			Assert.Equal("Error line", view.Items[0].SubItems[1].Text);
			Assert.Equal("Information line", view.Items[2].SubItems[1].Text);

			// a toolbar toggle, as the toolbar raises it once it has flipped the button
			ToolBarButton informations = (ToolBarButton)Field(form, "buttonInformations");
			informations.Pushed = false;
			// Invokes the toolbar's protected OnButtonClick so the form's handler runs as for a
			// real click. Hiding information entries leaves 2 of 3 and unchecks the matching menu
			// item.
			typeof(ToolBar).GetMethod("OnButtonClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field(form, "toolBar1"), new object[] { new ToolBarButtonClickEventArgs(informations) });
			Assert.Equal("2 log entries of 3", status.Text);
			Assert.False(((MenuItem)Field(form, "commandInformations")).Checked);

			MenuItem warnings = (MenuItem)Field(form, "commandWarnings");
			// The menu path toggles as well: warnings go hidden, the toolbar button follows, and
			// only the error is left.
			warnings.PerformClick();
			Assert.Equal("1 log entry of 3", status.Text);
			Assert.False(warnings.Checked);
			Assert.False(((ToolBarButton)Field(form, "buttonWarnings")).Pushed);
			Assert.Equal("Error line", view.Items[0].SubItems[1].Text);

			// A new entry shows only after Refresh, which keeps both filters in force, giving 2 of
			// 4.
			EventLog.WriteEntry(source, "Later error", EventLogEntryType.Error);
			((MenuItem)Field(form, "commandRefresh")).PerformClick();
			Assert.Equal("2 log entries of 4", status.Text);
			form.Close();
		}

		[Fact]
		public void SaveWritesTheTimeAndFirstLineOfEachListedRow()
		{
			string source = WriteEntries();
			MainForm form = ShowForm(source);
			((MenuItem)Field(form, "commandWarnings")).PerformClick();
			ListView view = (ListView)Field(form, "view");
			string file = Path.GetTempFileName();

			// With warnings hidden, Save writes the two listed rows, each as the time, a tab and
			// the message's first line.
			typeof(MainForm).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { file });
			form.Close();

			string[] lines = File.ReadAllLines(file);
			File.Delete(file);
			Assert.Equal(2, lines.Length);
			Assert.Equal(view.Items[0].SubItems[0].Text + "\tError line", lines[0]);
			Assert.EndsWith("\tInformation line", lines[1]);
		}
	}
}
