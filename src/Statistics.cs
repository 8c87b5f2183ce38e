/*
 * Holds static counters for a search and turns them into tab-separated text lines. Each report
 * comes as a pair of overloads: one sends the text to the main window through
 * Settings.form.AppendText, the other writes the same text to a given StreamWriter.
 * InitializeStatistics resets every field, including the private extraction timings that
 * CountPsPdfTime accumulates and DocsText averages.
 */
namespace CiteSeeker
{
	using System;
	using System.IO;

	/// <summary>
	/// Counts what a search does and writes those counts to the screen or to a log.
	/// </summary>
	public class Statistics
	{
		public static DateTime		executionStartTime;
		public static int			statisticsCount;
		public static uint			kilobytesDownloaded;
		public static int			newServersFound;
		public static int			documentsSearched;
		public static int			documentsSuccessfullySearched;
		public static int			archivesChecked;
		public static int			psPdfChecked;
		public static int			ghostscriptErrors;

		// SIZE OF THE CURRENT SERVER LAST MEASURED BY CalculateSize (BYTES)
		public static long			currentServerSize;

		// TEXT EXTRACTION TIMES
		private static TimeSpan		pdfTime;
		private static TimeSpan		psTime;
		private static int			pdfCount;
		private static int			psCount;

		public static void InitializeStatistics()
		{
			executionStartTime				= DateTime.Now;
			statisticsCount					= 0;
			kilobytesDownloaded				= 0;
			newServersFound					= 0;
			documentsSearched				= 0;
			documentsSuccessfullySearched	= 0;
			archivesChecked					= 0;
			psPdfChecked					= 0;
			ghostscriptErrors				= 0;
			currentServerSize				= 0;
			pdfTime							= TimeSpan.Zero;
			psTime							= TimeSpan.Zero;
			pdfCount						= 0;
			psCount							= 0;
		}

		private static string TimeText(DateTime start, DateTime end, string description)
		{
			// Subtracting gives a TimeSpan in its default form; a start of 10:00:00 and an end of
			// 10:01:05 give "00:01:05".
			return description + "\t" + (end - start) + "\n";
		}

		public static void CountTime(DateTime start, DateTime end, string description)
		{
			Settings.form.AppendText(TimeText(start, end, description));
		}

		public static void CountTime(DateTime start, DateTime end, string description, StreamWriter writer)
		{
			writer.Write(TimeText(start, end, description));
		}

		private static string AverageText(TimeSpan total, int count)
		{
			// The average uses integer division of ticks, and a count of 0 prints "-" rather than
			// dividing by zero. For 3 PDFs taking 1.5 s in all, 15,000,000 ticks / 3 = 5,000,000
			// ticks, shown as 00:00:00.5000000.
			return count == 0 ? "-" : TimeSpan.FromTicks(total.Ticks / count).ToString();
		}

		private static string DocsText(Server server, bool flag)
		{
			string text = "Documents counted:\t" + statisticsCount
				+ "\nDocuments searched:\t" + documentsSearched
				+ "\nDocuments successfully searched:\t" + documentsSuccessfullySearched
				+ "\nArchives checked:\t" + archivesChecked
				+ "\nPS and PDF documents checked:\t" + psPdfChecked
				+ "\nGhostscript errors:\t" + ghostscriptErrors
				+ "\nNew servers found:\t" + newServersFound
				+ "\nKilobytes downloaded:\t" + kilobytesDownloaded + "\n";
			// A null server leaves out the per-server line; flag adds the server queue totals and
			// the average extraction times.
			if(server != null)
			{
				text += "Server:\t" + server.Name
					+ "\tpending documents:\t" + server.PendingDocsQueue.Count
					+ "\tcompleted documents:\t" + server.CompletedDocsTable.Count + "\n";
			}
			if(flag)
			{
				text += "Pending servers:\t" + Server.pendingServersQueue.Count
					+ "\nCompleted servers:\t" + Server.completedServersTable.Count
					+ "\nAverage PDF text extraction time:\t" + AverageText(pdfTime, pdfCount)
					+ "\nAverage PS text extraction time:\t" + AverageText(psTime, psCount) + "\n";
			}
			return text;
		}

		public static void CountDocs(Server server, bool flag)
		{
			Settings.form.AppendText(DocsText(server, flag));
		}

		public static void CountDocs(Server server, StreamWriter writer, bool flag)
		{
			writer.Write(DocsText(server, flag));
		}

		public static void CountPsPdfTime(bool isPdf, DateTime start, DateTime end)
		{
			// Any call with isPdf false counts as PostScript.
			if(isPdf)
			{
				pdfTime += end - start;
				pdfCount++;
			}
			else
			{
				psTime += end - start;
				psCount++;
			}
		}

		public static void CalculateSize(Server server, string file)
		{
			// Serializing both writes that file and provides the measure: the server's size is the
			// length of its serialized form, not its footprint in memory.
			IOoperation.Serialize(server, file);
			currentServerSize = new FileInfo(file).Length;
		}
	}
}
