/*
 * Drives a search through the main window's menu items while the search runs on its own thread,
 * using a site whose index links to three citing pages. Each test waits until one page has been
 * requested, clicks a menu item while that page is held, then releases it. It then waits for a
 * status bar text before checking logs, data files and menu states.
 */
using System;
using System.IO;
using System.Threading;
using CiteSeeker;
using Xunit;

namespace CiteSeeker.Tests
{
	/// <summary>
	/// The menu items' own handlers, clicked while the search runs on its own thread.
	/// </summary>
	public class MenuTest
	{
		private static LoopbackServer Site(string held)
		{
			LoopbackServer site = new LoopbackServer();
			site.Add("/", "<html>home</html>");
			site.Add("/index.html", "<html>smith: fast rendering of curves\n<a href=\"p1.html\">1</a>\n<a href=\"p2.html\">2</a>\n<a href=\"p3.html\">3</a></html>");
			for(int i = 1; i <= 3; i++)
				site.Add("/p" + i + ".html", "<html>page " + i + " cites smith, fast rendering of curves</html>");
			// The event starts unset; the tests click their menu item after the held path has been
			// requested and call Set only afterwards.
			site.Holds[held] = new ManualResetEventSlim(false);
			return site;
		}

		private static void WaitForStatus(string status)
		{
			Scratch.WaitFor(() => Settings.form.statusBarPanel1.Text == status);
		}

		[Fact]
		public void PauseHoldsTheSearchAndPauseAgainLetsItFinish()
		{
			using(LoopbackServer site = Site("/p1.html"))
			using(Scratch scratch = new Scratch(site.Root + "index.html\n", SearchTest.SearchStrings))
			{
				Settings.form.Show();
				Settings.form.menuItemNew.PerformClick();
				Scratch.WaitFor(() => site.WasRequested("/p1.html"));
				Settings.form.menuItemPause.PerformClick();
				// Pause toggles its check mark at once on the UI thread, without waiting for the
				// search.
				Assert.True(Settings.form.menuItemPause.Checked);
				site.Holds["/p1.html"].Set();

				WaitForStatus("Search paused.");
				Assert.True(Settings.form.menuItemMemoryUsage.Enabled);
				using(ModalCloser closer = new ModalCloser())
				{
					Settings.form.menuItemMemoryUsage.PerformClick();
					string usage = Assert.Single(closer.Texts);
					// This is the snapshot expected while the search is paused after p1: no
					// servers pending or completed, the current server is the site root, with 0
					// pending and 2 completed documents.
					Assert.Contains("Pending servers:\t0\nCompleted servers:\t0\nCurrent server:\t" + site.Root + "\nPending documents:\t0\nCompleted documents:\t2\n", usage);
				}
				// Sleeping a while and still finding p2 unrequested shows that the pause really
				// holds the search.
				Thread.Sleep(300);
				Assert.False(site.WasRequested("/p2.html"));

				Settings.form.menuItemPause.PerformClick();
				WaitForStatus("The search has been finished.");
				// Finishing disables Memory usage again.
				Assert.False(Settings.form.menuItemMemoryUsage.Enabled);
				Assert.Contains(site.Root + "p3.html\t", scratch.Read("LOGS/success.log"));
			}
		}

		[Fact]
		public void SuspendWritesTheDataAndResumeFinishesTheSearch()
		{
			using(LoopbackServer site = Site("/p2.html"))
			using(Scratch scratch = new Scratch(site.Root + "index.html\n", SearchTest.SearchStrings))
			{
				Settings.form.Show();
				Settings.form.menuItemNew.PerformClick();
				Scratch.WaitFor(() => site.WasRequested("/p2.html"));
				Settings.form.menuItemSuspend.PerformClick();
				site.Holds["/p2.html"].Set();

				WaitForStatus("The search has been suspended.");
				// Suspending is expected to save the current server and both server collections
				// under DATA.
				foreach(string file in new string[] { "currentServer", "pendingServersQueue", "completedServersTable" })
					Assert.True(File.Exists("DATA/" + file + ".dat"), file);
				Assert.False(site.WasRequested("/p3.html"));
				Assert.True(Settings.form.menuItemResume.Enabled);

				Settings.form.menuItemResume.PerformClick();
				WaitForStatus("The search has been finished.");
				string success = scratch.Read("LOGS/success.log");
				foreach(string page in new string[] { "index", "p1", "p2", "p3" })
					Assert.Equal(1, success.Split(new string[] { site.Root + page + ".html\t" }, StringSplitOptions.None).Length - 1);
				Assert.Contains(site.Root + "\n", scratch.Read("LOGS/completed.log"));
			}
		}

		[Fact]
		public void SkipLeavesTheCurrentServerAndSearchesTheNext()
		{
			using(LoopbackServer other = new LoopbackServer())
			using(LoopbackServer site = Site("/p1.html"))
			using(Scratch scratch = new Scratch(other.Root + "b.html\n" + site.Root + "index.html\n", SearchTest.SearchStrings))
			{
				// of servers referenced alike, the one found last is searched first
				other.Add("/b.html", "<html>doe, parallel sorting networks</html>");
				other.Add("/", "<html>home</html>");
				Settings.form.Show();
				Settings.form.menuItemNew.PerformClick();
				Scratch.WaitFor(() => site.WasRequested("/p1.html"));
				Settings.form.menuItemSkipCurrentServer.PerformClick();
				site.Holds["/p1.html"].Set();

				WaitForStatus("The search has been finished.");
				// p2 is never fetched after the skip, yet the other server is still searched;
				// completed.log lists the site with "(skipped)" and the other server normally.
				Assert.False(site.WasRequested("/p2.html"));
				Assert.True(other.WasRequested("/b.html"));
				string completed = scratch.Read("LOGS/completed.log");
				Assert.Contains(site.Root + "\t(skipped)", completed);
				Assert.Contains(other.Root + "\n", completed);
			}
		}
	}
}
