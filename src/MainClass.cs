using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;

namespace CiteSeeker
{
	/// <summary>
	/// Contains the main class of the CiteSeeker application.
	/// </summary>
	public class MainClass
	{	
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Settings.form = new MainForm();
			Settings.InitializePermittedFormats();
			Settings.InitializeGoogleKeywords();
			SettingsForm.LoadConfig();
			Application.Run(Settings.form);
		}

		/// <summary>
		/// Gets called when the application is terminating.
		/// </summary>
        private static void Finalize()
        {
			// if the user is de facto suspending
			// the search then serialize the data structures
			// to the disk.
            if (!Settings.isRunning)
            {
                // A cleared running flag means the search is being suspended. Only then are the
                // queue and the completed table saved, and this must happen before they are
                // cleared below.
                IOoperation.Serialize(Server.pendingServersQueue, Settings.pendingServersQueueFile);
                IOoperation.Serialize(Server.completedServersTable, Settings.completedServersTableFile);
            }
			
			// clear the memory
			Server.pendingServersQueue.Clear();
			// The pending table is cleared but never serialized.
			Server.pendingServersTable.Clear();
			Server.completedServersTable.Clear();
			Settings.currentServer = null;
			
			// reset the user interface
			Settings.form.menuItemSuspend.Enabled = false;
			Settings.form.menuItemPause.Enabled = false;
			Settings.form.menuItemSettings.Enabled = true;
			Settings.form.menuItemResume.Enabled = true;
			Settings.form.menuItemNew.Enabled = true;
			Settings.form.menuItemQuit.Enabled = true;
			Settings.form.menuItemSkipCurrentServer.Enabled = false;
			
			// finalize settings
			Settings.Finalize();
        }

		/// <summary>
		/// Determines whether a given string contains only delimiters
		/// </summary>
		/// <param name="s">The tested string</param>
		/// <param name="c">The delimiter character</param>
		/// <returns>true if the string holds only the delimiter and whitespace, false otherwise</returns>
		private static bool ContainsOnlyDelimiters(string s, char c)
		{
			int i;
			for (i = 0; i < s.Length; ++i)
			{
				// Any character other than the delimiter or whitespace means there is content. An
				// empty string returns true.
				if (s[i] != c && s[i] != ' ' &&
					s[i] != '\n' && s[i] != '\r' && s[i] != '\t')
					return false;
			}
			return true;
		}

		/// <summary>
		/// Initializes the authors and search strings fields.
		/// </summary>
		private static void InitializeKeywords()
		{
			int i;
			string[] paragraphs = IOoperation.GetStrings(Settings.searchStringsFile, false);
			Settings.keywords = new ArrayList();
			ArrayList authors = new ArrayList();
			ArrayList searchStrings = new ArrayList();
			for (i = 0; i < paragraphs.Length; ++i)
			{
				if (paragraphs[i].ToLower().StartsWith("author="))
				{
					// A bare "author=" or one holding only '+' and whitespace leaves the current
					// authors in place, so the lines after it still belong to the previous group.
					if (paragraphs[i].Length != ("author=").Length)
					{
						// Author names are lowercased and trimmed, but search strings are stored
						// as read.
						string authorsTmp = paragraphs[i].ToLower().Substring(("author=").Length).Trim();
						if (!MainClass.ContainsOnlyDelimiters(authorsTmp, '+'))
						{
							// A new author line closes the previous group, but only if it has
							// search strings. Search strings that come before the first author
							// line are not discarded; they join the first group. For example,
							// "author=a+b", "X", "author=c", "Y" gives two groups: {a, b} with X,
							// and {c} with Y.
							if (authors.Count > 0 && searchStrings.Count > 0)
							{
								Settings.keywords.Add(new AuthorsAndPublications(authors, searchStrings));
								searchStrings = new ArrayList();
							}
							string[] names = authorsTmp.Split('+');
							authors = new ArrayList();
							int j;
							for (j = 0; j < names.Length; ++j)
							{
								authors.Add(names[j].Trim());
							}
						}
					}
				}
				else
				{
					searchStrings.Add(paragraphs[i]);
				}
			}
			if (authors.Count > 0 && searchStrings.Count > 0)
				Settings.keywords.Add(new AuthorsAndPublications(authors, searchStrings));
			// This exception is caught in ReadSearchStrings and reported there as a missing or
			// corrupt file.
			if (Settings.keywords.Count == 0) throw new Exception("File empty.");
		}
		
		/// <summary>
		/// Initializes the statistics, the settings and the user interface
		/// for a starting search.
		/// </summary>
		private static void Initialize()
		{
			Statistics.InitializeStatistics();
			Settings.InitializeSettings();
			// update the status bar to show that the search was started
			Settings.form.statusBarPanel1.Text = "Starting search...";
			// update the user interface - enable suspend and pause
			// disable resume and new
			Settings.form.menuItemSuspend.Enabled = true;
            // These menu states are the reverse of those set in Finalize; keep the two lists
            // matched.
            Settings.form.menuItemPause.Enabled = true;
			Settings.form.menuItemResume.Enabled = false;
            Settings.form.menuItemNew.Enabled = false;
			Settings.form.menuItemSettings.Enabled = false;
            Settings.form.menuItemQuit.Enabled = false;
			Settings.form.menuItemSkipCurrentServer.Enabled = true;
		}

		/// <summary>
		/// Initializes the stay within domains.
		/// </summary>
		/// <returns>0 if successful, 1 otherwise</returns>
		private static int ReadStayWithinDomains()
		{
			int returnValue = 0;
			// read the domains that must not be exceeded during the search
			try
			{
				// A missing file is not an error; the search just runs without a domain limit.
				if (File.Exists(Settings.stayWithinDomainsFile))
				{
					Settings.form.statusBarPanel1.Text = "Getting stay-within domains...";
					Settings.stayWithinDomains = IOoperation.GetStrings(Settings.stayWithinDomainsFile, true);
				}
			}
			catch (OutOfMemoryException exc)
			{
				// Out-of-memory is rethrown so it reaches the handler in Start instead of the
				// generic catch below.
				throw exc;
			}
			catch (FileEmptyException)
			{
				// this means that the INPUTS\staywithindomains.txt
				// file is empty.
			}
			catch (Exception)
			{
				string message = "In MainClass.ReadStayWithinDomains(): File INPUTS\\staywithindomains.txt is corrupt.";
				MessageBox.Show(message, "IO Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				IOoperation.WriteLine(message);
				IOoperation.WriteError(message);
				// Each error path finalizes and sets the status itself. It returns 1 so that Start
				// only returns and does not finalize a second time.
				Finalize();
				Settings.form.statusBarPanel1.Text = "The search has been finished.";
				returnValue = 1;
			}
			return returnValue;
		}

		/// <summary>
		/// Initializes the forbidden domains.
		/// </summary>
		/// <returns>0 if successful, 1 otherwise</returns>
		private static int ReadForbiddendDomains()
		{
			int returnValue = 0;
			// Forbidden domains are read only when no stay-within domains were loaded, so
			// stay-within domains take precedence. This is why ReadStayWithinDomains must run
			// first.
			if (Settings.stayWithinDomains == null || Settings.stayWithinDomains.Length == 0)
			{
				try
				{
					// read the forbidden domains
					if (File.Exists(Settings.forbiddenDomainsFile))
					{
						Settings.form.statusBarPanel1.Text = "Getting forbidden domains...";
						Settings.forbiddenDomains = IOoperation.GetStrings(Settings.forbiddenDomainsFile, true);
					}
				}
				catch (OutOfMemoryException exc)
				{
					throw exc;
				}
				catch (FileEmptyException)
				{
					// this means that the INPUTS\forbiddendomains.txt
					// file is empty.
				}
				catch
				{
					string message = "In MainClass.ReadForbiddendDomains(): File INPUTS\\forbiddendomains.txt is corrupt.";
					MessageBox.Show(message, "IO Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					IOoperation.WriteLine(message);
					IOoperation.WriteError(message);
					Finalize();
					Settings.form.statusBarPanel1.Text = "The search has been finished.";
					returnValue = 1;
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Reads data structures if the user is resuming the search.
		/// </summary>
		/// <returns>The completed server that was being traversed the last time
		/// the search was suspended</returns>
		private static Server LoadData()
		{
			Server currentServer = null;
			IOoperation.WriteLine("Resuming suspended search.");
			Settings.form.statusBarPanel1.Text = "Resuming suspended search. Loading data structures...";
			try
			{
				currentServer = IOoperation.LoadDataStructures();
			}
			catch (OutOfMemoryException exc)
			{
				throw exc;
			}
			catch
			{
				string message = "In MainClass.LoadData(): Error while loading data structures.";
				IOoperation.WriteLine(message);
				IOoperation.WriteError(message);
				Finalize();
				Settings.form.statusBarPanel1.Text = "The search has been finished.";
				// Finalize has already run, so the rethrow only tells Start to return. No message
				// box is shown on this path.
				throw;
			}
			return currentServer;
		}

		/// <summary>
		/// Initializes the start points of the search.
		/// </summary>
		/// <returns>0 if successful, 1 otherwise</returns>
		private static int ReadStartPoints()
		{
			int returnValue = 0;
			Settings.form.statusBarPanel1.Text = "Getting start points...";
			// open a stream to read the start points from the file
			try
			{
				string[] mainServers = IOoperation.GetStrings(Settings.startPointsFile, true);
				// set the servers as start points of the search (main servers)
				IOoperation.SetStartPoints(mainServers);
				// invoke Google if it has been enabled
				if (Settings.isGoogleEnabled)
				{
					Settings.form.statusBarPanel1.Text = "Invoking Google...";
					string[] googleStartPoints = IOoperation.SearchWithGoogle();
					IOoperation.WriteLine("BEGIN OF GOOGLE OUTPUT");
					// A null result adds no start points, but the begin and end markers are still
					// logged.
					if (googleStartPoints != null)
					{
						// set the Google search strings as start points of the search
						IOoperation.SetStartPoints(googleStartPoints);
					}
					IOoperation.WriteLine("END OF GOOGLE OUTPUT");
				}
			}
			catch (OutOfMemoryException exc)
			{
				throw exc;
			}
			catch (Exception)
			{
				string message = "In MainClass.ReadStartPoints(): File INPUTS\\startpoints.txt does not exist or is corrupt.";
				MessageBox.Show(message, "IO Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				IOoperation.WriteLine(message);
				IOoperation.WriteError(message);
				Finalize();
				Settings.form.statusBarPanel1.Text = "The search has been finished.";
				returnValue = 1;
			}
			return returnValue;
		}

		/// <summary>
		/// Initializes the search strings
		/// </summary>
		/// <returns>0 if successful, 1 otherwise</returns>
		private static int ReadSearchStrings()
		{
			int returnValue = 0;
			try
			{
				// read search strings
				Settings.form.statusBarPanel1.Text = "Getting search strings...";
				InitializeKeywords();
			}
			catch (OutOfMemoryException exc)
			{
				throw exc;
			}
			catch
			{
				string message = "In MainClass.ReadSearchStrings(): File INPUTS\\searchstrings.txt does not exist or is corrupt.";
				MessageBox.Show(message, "IO Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				IOoperation.WriteLine(message);
				IOoperation.WriteError(message);
				Finalize();
				Settings.form.statusBarPanel1.Text = "The search has been finished.";
				returnValue = 1;
			}
			return returnValue;
		}
		
		/// <summary>
		/// Resumes the search if any was suspended.
		/// </summary>
		/// <param name="currentServer">The server that was being traversed when the search was last suspended</param>
		/// <param name="myWeb">The object encapsulating access to the Web</param>
		private static void ResumeSearch(ref Server currentServer, WebConnectivity myWeb)
		{
			try
			{
				currentServer.SearchDocuments(myWeb);
			}
			catch (OutOfMemoryException exc)
			{
				throw exc;
			}
			catch (SearchSuspendedException)
			{
			}
			catch (SkipCurrentServerException exc)
			{
				IOoperation.WriteLine(exc.Message);
			}
			catch (Exception exc)
			{
				string message = "In MainClass.ResumeSearch(): " + exc.Message;
				IOoperation.WriteLine(message);
				IOoperation.WriteError(message);
			}
			// The resumed server and the resume flag are cleared whatever the outcome, so the
			// remaining servers go through the normal loop.
			currentServer = null;
			Settings.isResumedSearch = false;
		}
		
		/// <summary>
		/// Traverses the servers and searches for the given keywords.
		/// </summary>
		/// <param name="myWeb">The object encapsulating access to the Web</param>
		private static void IterateThroughAllServers(WebConnectivity myWeb)
		{
		    // The loop stops when the queue is empty or the running flag is cleared. A suspension
		    // breaks out at once, while a skipped or failed server is logged and the next one is
		    // taken.
		    while (Settings.isRunning && Server.pendingServersQueue.Count > 0)
            {
				try
				{
	                // The server is taken off the queue before it is searched, so a server that
	                // throws is not tried again.
	                Server server = Server.PopMostReferencedServer();
					server.SearchDocuments(myWeb);
				}
				catch (OutOfMemoryException exc)
				{
					throw exc;
				}
				catch (SearchSuspendedException)
				{
					break;
				}
				catch (SkipCurrentServerException exc)
				{
					IOoperation.WriteLine(exc.Message);
				}
				catch (Exception exc)
				{
					string message = "In MainClass.IterateThroughAllServers(): " + exc.Message;
					IOoperation.WriteLine(message);
					IOoperation.WriteError(message);
				}
            }
		}
		
		/// <summary>
		/// Starts the search.
		/// </summary>
		public static void Start()
		{ 
			try
			{
				// this object will encapsulate the Web connectivity
				// through which the application will access the Web
				WebConnectivity myWeb;
				
				// server that was being traversed when the search was last suspended
				Server currentServer = null;

				// initialize the user interface elements, settings and statistics container
				Initialize();
				
				try
				{
					myWeb = new WebConnectivity();
				}
				catch
				{
					// Any failure to construct the connection is reported as lack of memory.
					string message = "In MainClass.Start(): Not enough memory to start the application.";
					IOoperation.WriteLine(message);
					IOoperation.WriteError(message);
					Finalize();
					return;
				}
				// start a stopwatch for gathering statistics
				Statistics.executionStartTime = DateTime.Now;
				if (ReadStayWithinDomains() == 1)
					return;
				if (ReadForbiddendDomains() == 1)
					return;
				// load data structures if the user is resuming the search
				if (Settings.isResumedSearch)
				{
					try
					{
						// Saved structures are loaded before the start points and search strings
						// are read.
						currentServer = LoadData();
					}
					catch (OutOfMemoryException exc)
					{
						throw exc;
					}
					catch
					{
						return;
					}
				}
				// read the start points
				if (ReadStartPoints() == 1)
					return;
				// read the search strings
				if (ReadSearchStrings() == 1)
					return;
				// update the status bar
				Settings.form.statusBarPanel1.Text = "Searching...";
				// if resuming the search
				if (currentServer != null)
				{
					ResumeSearch(ref currentServer, myWeb);
				}
				IterateThroughAllServers(myWeb);
               
                // close the stopwatch and count the time
                DateTime executionEndTime = DateTime.Now;
				string endMessage = "The search has been ";
				// A running flag still set here means the queue ran empty; a cleared flag means
				// the loop was stopped by suspension.
				endMessage += (Settings.isRunning ? "finished." : "suspended.");
				IOoperation.WriteLine(endMessage);
				Settings.form.statusBarPanel1.Text = endMessage;
				IOoperation.CountTime(Statistics.executionStartTime, executionEndTime, "Execution time:\t");
				IOoperation.CountDocs(null);
				// write ending statistics
				Settings.summaryLog = File.AppendText(Settings.summaryLogFile);
				Settings.summaryLog.WriteLine("The search has been " + (Settings.isRunning ? "finished." : "suspended."));
				Statistics.CountTime(Statistics.executionStartTime, executionEndTime, "Execution time:\t", Settings.summaryLog);
				Statistics.CountDocs(null, Settings.summaryLog, true);
				Settings.summaryLog.Close();
                // free resources, if necessary serialize
                Finalize();
			}
			catch (OutOfMemoryException)
			{
				string message = "Not enough memory to continue!";
				MessageBox.Show(message, "Out of Memory", MessageBoxButtons.OK, MessageBoxIcon.Error);
				IOoperation.WriteLine(message);
				IOoperation.WriteError(message);
				// Setting the running flag makes Finalize skip serialization, so after running out
				// of memory the half-built queue and table are not written over the saved state.
				Settings.isRunning = true;
				Finalize();
			}
			catch (Exception exc)
			{
				// This is the last-resort handler: it writes only to this file, then frees the
				// resources and resets the interface.
				StreamWriter emergency = File.AppendText("emergency.txt");
				emergency.WriteLine("In MainClass.Start(): " + exc.Message);
				emergency.Close();
				Finalize();
			}
		}
	}
}
