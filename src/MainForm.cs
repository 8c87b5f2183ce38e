/*
 * Builds the main window and turns its menu clicks into changes of shared Settings flags or into
 * dialogs. New and Resume each run MainClass.Start on a fresh background thread and tell it which
 * kind of search through Settings.isResumedSearch. Suspend, Pause and Skip only set flags in
 * Settings and never touch that thread. Text from the search thread reaches the log box through
 * AppendText, which moves the append onto the control's own thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace CiteSeeker
{
	/// <summary>
	/// The main window: the log lines, the status bar and the menus that drive the search.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// Read-only, so the user cannot edit the log; lines arrive through AppendText.
		/// </summary>
		public RichTextBox richTextBox1;
		public StatusBar statusBar1;
		public StatusBarPanel statusBarPanel1;
		public MainMenu mainMenu1;
		public MenuItem menuItemSearch;
		public MenuItem menuItemNew;
		public MenuItem menuItemResume;
		public MenuItem menuItemSuspend;
		public MenuItem menuItemPause;
		public MenuItem menuItemSkipCurrentServer;
		public MenuItem menuItemQuit;
		public MenuItem menuItemTools;
		public MenuItem menuItemSettings;
		public MenuItem menuItemMemoryUsage;
		public MenuItem menuItemHelp;
		public MenuItem menuItemAbout;

		public MainForm()
		{
			richTextBox1 = new RichTextBox();
			richTextBox1.Dock = DockStyle.Fill;
			richTextBox1.ReadOnly = true;

			statusBarPanel1 = new StatusBarPanel();
			statusBarPanel1.AutoSize = StatusBarPanelAutoSize.Spring;
			statusBar1 = new StatusBar();
			statusBar1.ShowPanels = true;
			statusBar1.Panels.Add(statusBarPanel1);

			// the starting states are those MainClass.Finalize leaves
			menuItemNew = new MenuItem("&New", new EventHandler(menuItemNew_Click));
			menuItemResume = new MenuItem("&Resume", new EventHandler(menuItemResume_Click));
			menuItemSuspend = new MenuItem("&Suspend", new EventHandler(menuItemSuspend_Click));
			menuItemSuspend.Enabled = false;
			menuItemPause = new MenuItem("&Pause", new EventHandler(menuItemPause_Click));
			menuItemPause.Enabled = false;
			menuItemSkipCurrentServer = new MenuItem("S&kip current server", new EventHandler(menuItemSkipCurrentServer_Click));
			menuItemSkipCurrentServer.Enabled = false;
			menuItemQuit = new MenuItem("&Quit", new EventHandler(menuItemQuit_Click));
			menuItemSearch = new MenuItem("&Search", new MenuItem[] {menuItemNew, menuItemResume, menuItemSuspend, menuItemPause, menuItemSkipCurrentServer, new MenuItem("-"), menuItemQuit});

			menuItemSettings = new MenuItem("S&ettings...", new EventHandler(menuItemSettings_Click));
			menuItemMemoryUsage = new MenuItem("&Memory usage...", new EventHandler(menuItemMemoryUsage_Click));
			// Memory usage starts disabled, and MenuTest expects it to be enabled only while a
			// search is paused.
			menuItemMemoryUsage.Enabled = false;
			menuItemTools = new MenuItem("&Tools", new MenuItem[] {menuItemSettings, menuItemMemoryUsage});

			menuItemAbout = new MenuItem("&About...", new EventHandler(menuItemAbout_Click));
			menuItemHelp = new MenuItem("&Help", new MenuItem[] {menuItemAbout});

			mainMenu1 = new MainMenu(new MenuItem[] {menuItemSearch, menuItemTools, menuItemHelp});

			Text = "CiteSeeker";
			ClientSize = new System.Drawing.Size(640, 480);
			Menu = mainMenu1;
			Controls.Add(richTextBox1);
			Controls.Add(statusBar1);
		}

		/// <summary>
		/// Appends to richTextBox1 on its own thread, since the search runs on another.
		/// </summary>
		public void AppendText(string text)
		{
			if(richTextBox1.InvokeRequired)
			{
				// BeginInvoke queues the append on the UI thread and returns at once, so the
				// search thread never waits for the window to redraw.
				richTextBox1.BeginInvoke(new MethodInvoker(delegate { richTextBox1.AppendText(text); }));
			}
			else
			{
				richTextBox1.AppendText(text);
			}
		}

		private void StartSearch(bool isResumedSearch)
		{
			// MainClass.Start takes no arguments, as ThreadStart requires, so the new-or-resume
			// choice travels through this static field, which is set before the thread starts.
			Settings.isResumedSearch = isResumedSearch;
			Thread searchThread = new Thread(new ThreadStart(MainClass.Start));
			// A background thread does not keep the process alive, so closing the main window ends
			// the program even while a search runs.
			searchThread.IsBackground = true;
			searchThread.Start();
		}

		private void menuItemNew_Click(object sender, EventArgs e)
		{
			StartSearch(false);
		}

		private void menuItemResume_Click(object sender, EventArgs e)
		{
			StartSearch(true);
		}

		private void menuItemSuspend_Click(object sender, EventArgs e)
		{
			// Clearing isPaused along with isRunning, and unchecking Pause, keeps the flag and the
			// check mark in agreement after a suspend.
			Settings.isRunning = false;
			Settings.isPaused = false;
			menuItemPause.Checked = false;
		}

		private void menuItemPause_Click(object sender, EventArgs e)
		{
			// Each click flips the flag, and the check mark copies it, so the two stay equal.
			Settings.isPaused = !Settings.isPaused;
			menuItemPause.Checked = Settings.isPaused;
		}

		private void menuItemSkipCurrentServer_Click(object sender, EventArgs e)
		{
			Settings.isCurrentServerSkipped = true;
		}

		private void menuItemSettings_Click(object sender, EventArgs e)
		{
			// Each click builds a new dialog, so it shows the values at the moment it opens;
			// ShowDialog blocks this handler until the dialog closes.
			Settings.settingsForm = new SettingsForm();
			Settings.settingsForm.ShowDialog(this);
		}

		private void menuItemMemoryUsage_Click(object sender, EventArgs e)
		{
			Settings.memoryUsageForm = new MemoryUsageForm();
			Settings.memoryUsageForm.ShowDialog(this);
		}

		private void menuItemAbout_Click(object sender, EventArgs e)
		{
			Settings.aboutForm = new AboutForm();
			Settings.aboutForm.ShowDialog(this);
		}

		private void menuItemQuit_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
