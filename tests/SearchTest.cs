/*
 * End-to-end and unit checks of the search: keyword groups from searchstrings.txt, start point
 * filtering, domain limits, link following and error handling. The end-to-end tests run
 * MainClass.Start on the test thread against local HTTP sites and then read the logs in the
 * scratch folder. The unit tests reach private methods through CallPrivate and set Settings fields
 * directly.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using CiteSeeker;
using Xunit;

namespace CiteSeeker.Tests
{
	public class SearchTest
	{
		/// <summary>
		/// Two groups: Smith and Brown with two titles, then doe with one. The double space in the
		/// first title checks that runs of spaces are collapsed, as "Third  Paper" shows in
		/// KeywordGroupsFollowTheAuthorLines.
		/// </summary>
		public const string SearchStrings = "author=Smith + Brown\nFast Rendering of  Curves\nVector Fields in Motion\nauthor=doe\nParallel Sorting Networks\n";

		[Fact]
		public void NewSearchLogsCitingPagesOnBothServers()
		{
			using(LoopbackServer a = new LoopbackServer())
			using(LoopbackServer b = new LoopbackServer())
			{
				a.Add("/", "<html>home</html>");
				a.Add("/index.html", "<html>see J. Smith, Fast rendering of curves, 2001. <a href=\"page2.html\">2</a> <a href=\"" + b.Root + "other.html\">b</a></html>");
				a.Add("/page2.html", "<html>A. Doe: parallel sorting networks. <a href=\"none.html\">n</a> <a href=\"big.html\">b</a></html>");
				// a body is cut at 10,000,000 bytes
				a.Add("/big.html", new string('x', 10000000) + " Smith, fast rendering of curves");
				// none.html names Smith and curves but not the title, so it is fetched yet not
				// logged as a citation.
				a.Add("/none.html", "<html>Smith wrote nothing here about curves.</html>");
				b.Add("/", "<html>home</html>");
				b.Add("/other.html", "<html>Brown. Vector fields in motion.</html>");
				using(Scratch scratch = new Scratch(a.Root + "index.html\n", SearchStrings))
				{
					MainClass.Start();

					string success = scratch.Read("LOGS/success.log");
					Assert.Contains(a.Root + "index.html\t", success);
					Assert.Contains("smith: fast rendering of curves", success);
					Assert.Contains(a.Root + "page2.html\t", success);
					Assert.Contains("doe: parallel sorting networks", success);
					Assert.Contains(b.Root + "other.html\t", success);
					Assert.Contains("brown: vector fields in motion", success);
					Assert.DoesNotContain(a.Root + "none.html\t", success);
					Assert.True(a.WasRequested("/none.html"));
					Assert.True(a.WasRequested("/big.html"));
					// big.html is fetched, but its citation lies past the cut, so it is not
					// logged.
					Assert.DoesNotContain(a.Root + "big.html\t", success);
					string completed = scratch.Read("LOGS/completed.log");
					Assert.Contains(a.Root + "\n", completed);
					Assert.Contains(b.Root + "\n", completed);
					Assert.Contains("The search has been finished.", scratch.Read("LOGS/summary.log"));
					// The 3 are index.html, page2.html and other.html; none.html and big.html are
					// searched without success.
					Assert.Contains("Documents successfully searched:\t3", scratch.Read("LOGS/summary.log"));
					Assert.Equal("The search has been finished.", Settings.form.statusBarPanel1.Text);
					Assert.Contains("Search successful on doe: parallel sorting networks", Settings.form.richTextBox1.Text);
					Assert.True(Settings.form.menuItemNew.Enabled);
				}
			}
		}

		[Fact]
		public void MissingStartPointsShowTheIOErrorAndResetTheMenus()
		{
			using(Scratch scratch = new Scratch("", SearchStrings))
			using(ModalCloser closer = new ModalCloser())
			{
				// With startpoints.txt gone, the test expects one IO Error dialog, a line in
				// errors.log, and the menus back in their finished state.
				File.Delete("INPUTS/startpoints.txt");

				MainClass.Start();

				Assert.StartsWith("IO Error", Assert.Single(closer.Texts));
				Assert.Contains("File INPUTS\\startpoints.txt does not exist or is corrupt.", scratch.Read("LOGS/errors.log"));
				Assert.Equal("The search has been finished.", Settings.form.statusBarPanel1.Text);
				Assert.True(Settings.form.menuItemNew.Enabled);
				Assert.False(Settings.form.menuItemSuspend.Enabled);
			}

			// an error after the search started resets the menus too
			using(LoopbackServer a = new LoopbackServer())
			using(Scratch scratch = new Scratch(a.Root + "index.html\n", SearchStrings))
			{
				// as on a first search, whose debug log this failure leaves unopened
				Settings.debugLog = null;
				// A directory named summary.log cannot be opened as a file, so writing the summary
				// fails and the message lands in emergency.txt.
				Directory.CreateDirectory("LOGS/summary.log");

				MainClass.Start();

				Assert.Contains("In MainClass.Start(): ", scratch.Read("emergency.txt"));
				Assert.True(Settings.form.menuItemNew.Enabled);
				Assert.False(Settings.form.menuItemSuspend.Enabled);
			}
		}

		/// <summary>
		/// Invokes a private static method by reflection and rethrows the exception it raised, so
		/// Assert.Throws sees the real type rather than TargetInvocationException.
		/// </summary>
		private static object CallPrivate(Type type, string method, params object[] arguments)
		{
			try
			{
				return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
			}
			catch(TargetInvocationException exception)
			{
				throw exception.InnerException;
			}
		}

		[Fact]
		public void KeywordGroupsFollowTheAuthorLines()
		{
			// "Early Work" comes before any author line yet joins the first group. "author=" and
			// "author= + " name no author, so "Second Paper" stays with Smith and Brown. Titles
			// and names are lowercased.
			using(Scratch scratch = new Scratch("", "Early Work\nauthor=Smith + Brown\nFirst Paper\nauthor=\nSecond Paper\nauthor= + \nauthor=doe\nThird  Paper\n"))
			{
				CallPrivate(typeof(MainClass), "InitializeKeywords");

				Assert.Equal(2, Settings.keywords.Count);
				AuthorsAndPublications first = (AuthorsAndPublications) Settings.keywords[0];
				Assert.Equal(new object[] { "smith", "brown" }, first.Authors.ToArray());
				Assert.Equal(new object[] { "early work", "first paper", "second paper" }, first.Publications.ToArray());
				AuthorsAndPublications second = (AuthorsAndPublications) Settings.keywords[1];
				Assert.Equal(new object[] { "doe" }, second.Authors.ToArray());
				Assert.Equal(new object[] { "third paper" }, second.Publications.ToArray());

				scratch.Write("INPUTS/searchstrings.txt", "author=smith\n");
				// An author line with no title after it is expected to fail with "File empty.".
				Assert.Equal("File empty.", Assert.Throws<Exception>(() => CallPrivate(typeof(MainClass), "InitializeKeywords")).Message);
			}
		}

		[Fact]
		public void StartPointsSkipCommentsBadUrlsAndDomainsOutside()
		{
			using(Scratch scratch = new Scratch("# a comment\nhttp://a.example.edu/x/start.html#part\n\nnot a url\nftp://b.example.edu/\nhttp://c.example.edu/tool.exe\nhttp://d.example.com/\n", SearchTest.SearchStrings))
			{
				Settings.stayWithinDomains = new string[] { ".edu" };
				// The server collections are static and shared across tests, so they are cleared
				// before and after.
				Server.pendingServersQueue.Clear();
				Server.pendingServersTable.Clear();
				string[] startPoints = IOoperation.GetStrings("INPUTS/startpoints.txt", true);
				// Of the file's 7 lines, GetStrings with true is expected to return 4.
				Assert.Equal(4, startPoints.Length);

				IOoperation.SetStartPoints(startPoints);

				// Only the http URL in .edu that is not an .exe survives; it is keyed by its
				// server root, and its fragment is cut from the queued document.
				Assert.Equal(new object[] { "http://a.example.edu/" }, new ArrayList(Server.pendingServersTable.Keys).ToArray());
				Server server = (Server) Server.pendingServersTable["http://a.example.edu/"];
				Assert.Equal(new object[] { "http://a.example.edu/x/start.html" }, server.PendingDocsQueue.ToArray());
				Server.pendingServersQueue.Clear();
				Server.pendingServersTable.Clear();
			}
		}

		[Fact]
		public void ServersOutsideTheStayWithinDomainsAreNotVisited()
		{
			using(LoopbackServer a = new LoopbackServer())
			using(LoopbackServer b = new LoopbackServer())
			{
				a.Add("/", "<html>home</html>");
				a.Add("/index.html", "<html><a href=\"" + b.Root + "x.html\">b</a>\n<a href=\"in.html\">a</a></html>");
				using(Scratch scratch = new Scratch(a.Root + "index.html\n" + b.Root + "y.html\n", SearchStrings))
				{
					// Using a.Root as a stay-within prefix keeps both b's linked page and b's
					// start point from being requested.
					scratch.Write("INPUTS/staywithindomains.txt", a.Root + "\n");

					MainClass.Start();

					Assert.True(a.WasRequested("/in.html"));
					Assert.Empty(b.Requests);
					Assert.DoesNotContain(b.Root, scratch.Read("LOGS/completed.log"));
				}
			}
		}

		[Fact]
		public void DomainChecksTakeSuffixesAndPrefixes()
		{
			Settings.stayWithinDomains = new string[] { ".edu", "http://www.example.com/pub/" };
			Settings.forbiddenDomains = null;
			Document.CheckWildcardDomains("http://www.cs.example.edu/");
			// ".edu" matches the end of the host, while the full URL entry matches as a prefix of
			// the page's URL.
			Assert.Throws<InvalidReferenceException>(() => Document.CheckWildcardDomains("http://www.example.org/"));
			Document.CheckIfPermittedDomain("http://www.example.com/pub/paper.html");
			Assert.Throws<InvalidReferenceException>(() => Document.CheckIfPermittedDomain("http://www.example.com/other/paper.html"));

			// forbidden domains count only without stay-within domains
			Settings.forbiddenDomains = new string[] { ".example.org", ".example.edu", "http://www.example.net/private/" };
			// cs.example.edu passes although .example.edu is forbidden, because stay-within
			// domains are set.
			Document.CheckWildcardDomains("http://www.cs.example.edu/");
			Settings.stayWithinDomains = null;
			Assert.Throws<InvalidReferenceException>(() => Document.CheckWildcardDomains("http://www.example.org/"));
			Document.CheckWildcardDomains("http://www.example.net/");
			Assert.Throws<InvalidReferenceException>(() => Document.CheckIfPermittedDomain("http://www.example.net/private/a.html"));
			Document.CheckIfPermittedDomain("http://www.example.net/public/a.html");
			// Settings are static, so the test leaves both domain lists null.
			Settings.forbiddenDomains = null;
		}

		[Fact]
		public void ReferencesAreFollowedOnlyWhereTheyMayBe()
		{
			using(LoopbackServer a = new LoopbackServer())
			{
				a.Add("/", "<html>home</html>");
				// one link a line, but for a stylesheet after bleed.html
				a.Add("/dir/sub/index.html", string.Join("\n", new string[] { "<a href=\"rel.html\">", "<a href=\"bleed.html\">b</a> <link rel=\"stylesheet\" href=\"style.css\">", "<a href='/abs.html'>", "<a href=\"../up.html\">",
					"<a href=\"./same.html\">", "<a href=\"mailto:x@y.org\">", "<a href=\"#top\">", "<a href=\"javascript:go()\">",
					"<a href=\"style.css\">", "<a href=\"setup.exe\">", "<a href=\"q.html?x=1#f\">", "<a href=\"a/a/a/deep.html\">" }));
				using(Scratch scratch = new Scratch(a.Root + "dir/sub/index.html\n", SearchStrings))
				{
					MainClass.Start();

					// Links resolve against /dir/sub/: ../ climbs to /dir/, a leading / goes to
					// the root, ./ stays put, and the query and fragment on q.html do not stop it
					// from being fetched.
					foreach(string path in new string[] { "/dir/sub/rel.html", "/dir/sub/bleed.html", "/abs.html", "/dir/up.html", "/dir/sub/same.html", "/dir/sub/q.html" })
						Assert.True(a.WasRequested(path), path);
					foreach(string path in a.Requests)
						Assert.True(path.IndexOfAny(new char[] { '@', '(', '#' }) == -1 && !path.EndsWith(".css") && !path.EndsWith(".exe") && !path.EndsWith("deep.html"), path);
				}
			}
		}
	}
}
