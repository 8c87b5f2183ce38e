/*
 * Checks two things: matches in the index beyond maxGoogleResults are not fetched, and the keyword
 * list combines phrases, OR alternatives and required terms.
 */
using System;
using System.Collections;
using CiteSeeker;
using Xunit;

namespace CiteSeeker.Tests
{
	/// <summary>
	/// Google start points, answered by the stand-in from google.txt in the working folder.
	/// </summary>
	public class GoogleTest
	{
		[Fact]
		public void MatchingPagesUpToTheLimitBecomeStartPoints()
		{
			using(LoopbackServer site = new LoopbackServer())
			using(Scratch scratch = new Scratch(site.Root + "start.html\n", SearchTest.SearchStrings))
			{
				site.Add("/", "<html>home</html>");
				site.Add("/start.html", "<html>start</html>");
				for(int i = 1; i <= 4; i++)
					site.Add("/g" + i + ".html", "<html>J. Smith: Fast Rendering of Curves</html>");
				string all = "\tComputer Graphics and visualization for parallel processing";
				scratch.Write("google.txt", site.Root + "g1.html" + all + "\n" + site.Root + "g2.html\tcomputer graphics, visualization\n"
					+ site.Root + "g3.html" + all + "\n" + site.Root + "g4.html" + all + "\n");
				Settings.isGoogleEnabled = true;
				// The test expects g1, g3 and g4 to match and g2 not to; with a limit of 2, only
				// the first two matches in file order, g1 and g3, are fetched.
				Settings.maxGoogleResults = 2;

				MainClass.Start();

				Assert.True(site.WasRequested("/start.html"));
				Assert.True(site.WasRequested("/g1.html"));
				Assert.False(site.WasRequested("/g2.html"));
				Assert.True(site.WasRequested("/g3.html"));
				Assert.False(site.WasRequested("/g4.html"));
				Assert.Contains(site.Root + "g3.html\t", scratch.Read("LOGS/success.log"));
			}
		}

		[Fact]
		public void QueryTakesPhrasesAndAlternatives()
		{
			using(Scratch scratch = new Scratch("", ""))
			{
				Settings.googleKeywords = new ArrayList(new string[] { "computer graphics OR", "visualization", "rendering" });
				scratch.Write("google.txt", "http://a.example/\tcomputer graphics and RENDERING\nhttp://b.example/\tvisualization, rendering\n"
					+ "http://c.example/\tcomputer rendering graphics\nhttp://d.example/\tcomputer graphics\n");

				// The expected list implies that the first keyword is one phrase joined by OR to
				// the next. Page a lacks visualization but has the phrase and RENDERING, c has
				// both words but not side by side, and d lacks rendering.
				Assert.Equal(new string[] { "http://a.example/", "http://b.example/" }, IOoperation.SearchWithGoogle());
			}
		}
	}
}
