/*
 * Runs whole searches over a local loopback server that serves generated documents: HTML, PDF,
 * PostScript, zip, tgz and gz. Documents are built with the external ps2pdf, tar and gzip
 * programs, which must be runnable by name. Search links the document from a start page, writes
 * the start-point file, runs MainClass.Start and returns success.log. Each test then asserts on
 * the document URL and the matched entry in that log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using CiteSeeker;
using Xunit;

namespace CiteSeeker.Tests
{
	/// <summary>
	/// Documents that go through the helper tools of stubs/, copied into the working folder as the
	/// build lays them out.
	/// </summary>
	public class ToolsTest
	{
		/// <summary>
		/// Every generated PostScript or PDF page prints this text, and the asserts expect it to
		/// match the "smith: fast rendering of curves" entry.
		/// </summary>
		private const string Citation = "J. Smith, Fast Rendering of Curves, 2001.";

		/// <summary>
		/// Starts the program without the shell and blocks until it exits, so the output file
		/// exists before the caller goes on; a nonzero exit code fails the test.
		/// </summary>
		private static void Run(string program, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo(program, arguments);
			start.UseShellExecute = false;
			Process process = Process.Start(start);
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
		}

		/// <summary>
		/// Writes a one-page PostScript file that shows Citation in 12-point Times-Roman at (72,
		/// 700); it returns the name so that calls can be nested.
		/// </summary>
		private static string MakePs(string name)
		{
			File.WriteAllText(name, "%!PS\n/Times-Roman findfont 12 scalefont setfont 72 700 moveto (" + Citation + ") show showpage\n");
			return name;
		}

		/// <summary>
		/// ps2pdf reads name + ".ps" and writes name; MakePdf("made.pdf") leaves both made.pdf.ps
		/// and made.pdf.
		/// </summary>
		private static string MakePdf(string name)
		{
			Run("ps2pdf", MakePs(name + ".ps") + " " + name);
			return name;
		}

		/// <summary>
		/// Serves file at path, linked from the start page, runs a search and returns
		/// LOGS/success.log with the server's address cut to "/".
		/// </summary>
		private static string Search(Scratch scratch, string path, string file)
		{
			using(LoopbackServer site = new LoopbackServer())
			{
				site.Add("/", "<html>home</html>");
				site.Add("/index.html", "<html><a href=\"" + path + "\">document</a></html>");
				// The document is stored as raw bytes under its served path, so binary PDF and
				// archive content keeps every byte, and the served name can differ from the local
				// file name.
				site.Pages["/" + path] = File.ReadAllBytes(file);
				scratch.Write("INPUTS/startpoints.txt", site.Root + "index.html\n");

				MainClass.Start();

				// Ghostscript error text in the log box means a conversion failed, even when a
				// search line is logged.
				Assert.DoesNotContain("GHOSTSCRIPT ERROR", Settings.form.richTextBox1.Text);
				Assert.True(site.WasRequested("/"));
				// Root ends in "/" because "index.html" is appended to it directly; cutting it to
				// "/" keeps the asserts free of the server's port.
				return scratch.Read("LOGS/success.log").Replace(site.Root, "/");
			}
		}

		[Fact]
		public void FuzzyMatchingLogsTheSimilarity()
		{
			using(Scratch scratch = new Scratch("", SearchTest.SearchStrings))
			{
				// "Rendring" differs from the entry by one letter; it scores 0.9583, which clears
				// the 0.75 limit, while the Brown text is not logged at all.
				Settings.fuzzyLimit = 0.75;
				scratch.Write("page.html", "<html>see J. Smith, Fast Rendring of Curves, 2001, and K. Brown: Vector Fiends.\nA. Doe: parallel sorting networks and more</html>");
				string success = Search(scratch, "page.html", "page.html");
				Assert.Contains("/page.html\t", success);
				Assert.Contains("smith: fast rendering of curves\t0.9583\tfast rendring of curves,", success);
				Assert.DoesNotContain("brown: vector fields in motion", success);
				// a perfect match leaves the tool's output file unwritten
				Assert.Contains("doe: parallel sorting networks\t1\tparallel sorting networks", success);
			}
		}

		[Fact]
		public void PdfTextIsSearched()
		{
			using(Scratch scratch = new Scratch("", SearchTest.SearchStrings))
			{
				Assert.Contains("/paper.pdf\t", Search(scratch, "paper.pdf", MakePdf("made.pdf")));
				Assert.Contains("smith: fast rendering of curves", scratch.Read("LOGS/success.log"));
			}
		}

		[Fact]
		public void PostScriptTextIsSearched()
		{
			using(Scratch scratch = new Scratch("", SearchTest.SearchStrings))
			{
				Assert.Contains("/paper.ps\t", Search(scratch, "paper.ps", MakePs("made.ps")));
			}
		}

		[Fact]
		public void ZipEntriesAreSearched()
		{
			using(Scratch scratch = new Scratch("", SearchTest.SearchStrings))
			{
				using(ZipArchive zip = ZipFile.Open("made.zip", ZipArchiveMode.Create))
				{
					// The entry sits in a mixed-case subfolder, and the log shows it lower-cased
					// after the archive URL.
					zip.CreateEntryFromFile(MakePdf("made.pdf"), "Docs/LongReportName.pdf");
					using(StreamWriter writer = new StreamWriter(zip.CreateEntry("notes.html").Open()))
						writer.Write("<html>A. Doe: parallel sorting networks</html>");
					zip.CreateEntry("setup.exe");
				}
				string success = Search(scratch, "archive.zip", "made.zip");
				Assert.Contains("/archive.zip/docs/longreportname.pdf\t", success);
				// Besides the PDF entry line, a line for the bare archive URL must appear as well.
				Assert.Contains("/archive.zip\t", success);
				Assert.Contains("doe: parallel sorting networks", success);
			}
		}

		[Fact]
		public void TgzMembersAreSearched()
		{
			using(Scratch scratch = new Scratch("", SearchTest.SearchStrings))
			{
				Directory.CreateDirectory("Made");
				MakePs("Made/Paper.ps");
				Run("tar", "-czf made.tgz Made/Paper.ps");
				Assert.Contains("/archive.tgz/made/paper.ps\t", Search(scratch, "archive.tgz", "made.tgz"));
				// The archive's Made folder must not be left behind under DOWNS after the search.
				Assert.False(Directory.Exists("DOWNS/Made"));
			}
		}

		[Fact]
		public void GzFileIsSearched()
		{
			using(Scratch scratch = new Scratch("", SearchTest.SearchStrings))
			{
				// gzip -N records the original name and replaces paper.pdf with paper.pdf.gz; the
				// log then shows that name as a member under the .gz URL.
				Run("gzip", "-N " + MakePdf("paper.pdf"));
				Assert.Contains("/paper.pdf.gz/paper.pdf\t", Search(scratch, "paper.pdf.gz", "paper.pdf.gz"));
			}
		}
	}
}
