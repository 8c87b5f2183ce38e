/*
 * Gathers starting URLs, from a file or from Google web search results, groups them by server and
 * crawls each server's documents depth first. Progress is saved with BinaryFormatter so that a
 * later run can resume. The static queue and tables on Server are the shared state. SetStartPoints
 * registers servers and documents in them, PopMostReferencedServer takes one out, and
 * SearchDocuments walks it. CompleteServer then moves the server's name from the pending table to
 * the completed table and logs it. LoadDataStructures rebuilds the same static state from the
 * saved files before a resumed search.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Remoting.Messaging;
using Google_Web_APIs_Demo.Google;

namespace CiteSeeker
{
	#region Serialization
	/// <summary>
	/// Marked serializable so that IOoperation.Serialize can write a whole server to the
	/// current-server file and LoadDataStructures can read it back. That includes its URL queue,
	/// its lookup tables and its stack of partly searched documents.
	/// </summary>
	[Serializable]
	public class Server
	{
		private string name;
		
		/// <summary>
		/// The queue keeps the order in which URLs are searched. The pending table holds the same
		/// URLs as keys with null values, so that a duplicate check does not scan the queue.
		/// </summary>
		private Queue pendingDocsQueue;
		private Hashtable pendingDocsTable;
		private Hashtable completedDocsTable;
		
		/// <summary>
		/// Holds the path of the depth-first search: the top is the document being worked on and
		/// the entries below it are its ancestors. Because it is serialized, a resumed search can
		/// continue from the top.
		/// </summary>
		private Stack docsStack;

		/// <summary>
		/// Counts every AddDocument call that passes the URL check, duplicates included, so a URL
		/// met many times raises the server's rank in PopMostReferencedServer.
		/// </summary>
		private uint references;


		#region Static Fields
		
		/// <summary>
		/// These are static, so they are not part of a serialized Server. LoadDataStructures
		/// restores them from their own files.
		/// </summary>
		public static Queue pendingServersQueue;
		public static Hashtable pendingServersTable;
		public static Hashtable completedServersTable;

		#endregion Static Fields


		#region Properties

		public string Name
		{
			get
			{
				return name;
			}
		}
		
		public Queue PendingDocsQueue
		{
			get
			{
				return pendingDocsQueue;
			}
		}

		public Hashtable CompletedDocsTable
		{
			get
			{
				return completedDocsTable;
			}
		}

		public Hashtable PendingDocsTable
		{
			get
			{
				return pendingDocsTable;
			}
		}

		public Stack DocsStack
		{
			get
			{
				return docsStack;
			}
		}

		#endregion Properties


		public Server(string name)
		{
			if(name[name.Length - 1] != '/')
			{
				name += "/";
			}
			this.name = name;
			
			pendingDocsQueue = new Queue();
			pendingDocsTable = new Hashtable();
			completedDocsTable = new Hashtable();
			
			docsStack = new Stack();
		}


		#region Static Members

		static Server()
		{
			pendingServersQueue = new Queue();
			pendingServersTable = new Hashtable();
			completedServersTable = new Hashtable();
		}

		#endregion Static Members


		public void AddDocument(string URL)
		{
			if(!Document.IsSafeURL(URL))
			{	
				return;
			}
			// Incremented before the duplicate check, so the rank reflects how often the server is
			// referenced, not how many distinct URLs it has.
			references++;

			if(!completedDocsTable.ContainsKey(URL) && !pendingDocsTable.ContainsKey(URL))
			{
				pendingDocsQueue.Enqueue(URL);
				IOoperation.WriteLine("Added to server: " + URL);

				pendingDocsTable.Add(URL, null);
			}
		}

		/// <summary>
		/// Picks the server with the highest reference count and rebuilds the queue without it,
		/// keeping the order of the others. With `&gt;=`, a tie goes to the later server: counts 3,
		/// 5, 5 select index 2. An empty queue makes arrayList[0] throw.
		/// </summary>
		public static Server PopMostReferencedServer()
		{
			uint indexReferences = 0;
			int indexFoundOn = 0;
			Server returnServer;
			int i = 0;
			Settings.form.statusBarPanel1.Text = "Popping most referenced server...";

			ArrayList arrayList = new ArrayList();
			foreach(Server server in pendingServersQueue)
			{
				if(server.references >= indexReferences)
				{
					indexReferences = server.references;
					indexFoundOn = i;
				}
				arrayList.Add(server);
				i++;
			}

			returnServer = ((Server) arrayList[indexFoundOn]);
			arrayList.RemoveAt(indexFoundOn);

			pendingServersQueue = new Queue(arrayList);
			return returnServer;
		}

		/// <summary>
		/// Spins without sleeping until Settings.isPaused is cleared elsewhere. The memory-usage
		/// menu item is enabled only while this method runs.
		/// </summary>
		public static void WaitOnPause()
		{
			Settings.form.menuItemMemoryUsage.Enabled = true;
			if(Settings.isPaused)
			{
				Settings.form.statusBarPanel1.Text = "Search paused.";
			}
			while(Settings.isPaused);
			Settings.form.menuItemMemoryUsage.Enabled = false;
		}

		/// <summary>
		/// Walks the documents depth first with an explicit stack. Each pass first honours pause,
		/// stop and skip requests; the stop and skip requests throw to SearchDocuments. It then
		/// either pushes the next unvisited reference, removing it from its parent's list, or pops
		/// a finished document. mustSearch is false after a pop, so a parent that comes back to the
		/// top is not searched a second time.
		/// </summary>
		private void SearchTree(Document document, WebConnectivity web)
		{
			bool mustSearch = true;
			int skipSerializeCounter = 0;

			docsStack.Push(document);

			while(docsStack.Count > 0)
			{
				WaitOnPause();
				
				Settings.form.statusBarPanel1.Text = "Searching...";

				if(!Settings.isRunning)
				{
					string message = "Search suspended.";
					Settings.form.statusBarPanel1.Text = message;
					throw new SearchSuspendedException(message);
				}

				if(Settings.isCurrentServerSkipped)
				{
					Settings.isCurrentServerSkipped = false;

					string message = "Server " + this.name + " skipped.";
					Settings.form.statusBarPanel1.Text = message;

					throw new SkipCurrentServerException(message);
				}

				// The parameter is reused to hold whichever document is on top of the stack.
				document = (Document) docsStack.Peek();
				
				if(mustSearch)
				{
					document.Search(web);
				}

				if(document.References != null && document.References.Count > 0)
				{
					skipSerializeCounter = 0;
						
					
					docsStack.Push(document.References[0]);
					document.References.RemoveAt(0);

					mustSearch = true;
					
					// Statistics.statisticsCount is advanced by IOoperation.CountDocs, and the
					// size is calculated only on pushes where it is a multiple of the flush
					// interval.
					if((Statistics.statisticsCount % Settings.flushInterval) == 0)
					{
						Statistics.CalculateSize(this, Settings.currentServerFile);
					}
				}
				else if((document.References == null) || (document.References.Count == 0))
				{
					docsStack.Pop();
					mustSearch = false;

					// Counts pops in a row, and any push resets the count. With flushInterval 10,
					// the tenth pop in a row saves the server, which keeps the stack on disk
					// reasonably current while the search climbs back out of deep branches.
					if(++skipSerializeCounter % Settings.flushInterval == 0)
					{
						IOoperation.Serialize(this, Settings.currentServerFile);
					}
				}
			}
		}

		/// <summary>
		/// Searches each pending URL as the root of its own tree and then the server's root URL. An
		/// error in one tree other than memory, stop or skip is logged, and the loop moves on to
		/// the next URL.
		/// </summary>
		public void SearchDocuments(WebConnectivity web)
		{
			Document document;
			bool isFirst = true;
			Settings.currentServer = this;

			// On a resumed search, isFirst lets the loop run once even when the queue is empty, so
			// the saved stack is finished first.
			while(pendingDocsQueue.Count > 0 || (Settings.isResumedSearch && isFirst))
			{
				if(Settings.isResumedSearch && isFirst)
				{
					// The top document is popped and pushed again by SearchTree, which searches it
					// anew. Its ancestors stay below it and are only popped later, because
					// mustSearch is false after each pop.
					document = (Document) docsStack.Pop();
				}
				else
				{
					document = new Document(this, (string) pendingDocsQueue.Dequeue());
				}

				isFirst = false;

				try
				{
					SearchTree(document, web);
				}
				catch(OutOfMemoryException e)
				{
					throw e;
				}
					// search suspended
				catch(SearchSuspendedException e)
				{
					// Saves the current stack so that the search can resume exactly where it
					// stopped.
					IOoperation.Serialize(this, Settings.currentServerFile);
					throw e;
				}
					// skip current server
				catch(SkipCurrentServerException e)
				{
					// A skipped server is marked completed before the exception goes to the
					// caller, so it is not searched again.
					CompleteServer(true, true);
					throw e;
				}
				catch(Exception e)
				{
					string message = "\tIn Server.SearchDocuments(): " + e.Message;
					IOoperation.WriteLine(message);
					IOoperation.WriteError(message);
				}
			}
			
			// name always ends in '/', so this document is the server's root URL.
			document = new Document(this, this.name);
			
			try
			{
				SearchTree(document, web);
			}
			catch(OutOfMemoryException e)
			{
				throw e;
			}
			catch(WebException)
			{
				CompleteServer(false, false);
				return;
			}
				// search suspended
			catch(SearchSuspendedException e)
			{
				IOoperation.Serialize(this, Settings.currentServerFile);
				throw e;
			}
				// skip current server
			catch(SkipCurrentServerException e)
			{
				CompleteServer(true, true);
				throw e;
			}
			
			CompleteServer(false, true);
		}

		/// <summary>
		/// Logs the name followed by "\t(skipped)", "\t(connection error)" or nothing. isSkipped
		/// wins over isOK. The Add call sits outside the try, so a name that is already completed
		/// throws before anything is logged.
		/// </summary>
		private void CompleteServer(bool isSkipped, bool isOK)
		{
			completedServersTable.Add(name, null);
			pendingServersTable.Remove(name);

			try
			{
				Settings.completedLog = File.AppendText(Settings.completedLogFile);
				Settings.completedLog.Write(name);
				if(isSkipped)
				{
					Settings.completedLog.WriteLine("\t(skipped)");
				}
				else if(!isOK)
				{
					Settings.completedLog.WriteLine("\t(connection error)");
				}
				else
				{
					Settings.completedLog.WriteLine();
				}
				Settings.completedLog.Close();
			}
			catch(OutOfMemoryException e)
			{
				throw e;
			}
			catch
			{
				string message = "In Server.LogName(): Error appending " + name +
					" to completed log file.";
				IOoperation.WriteLine("\t" + message);
				IOoperation.WriteError("\t" + message);
			}
			// Clearing currentServer after the log write means a failed log still ends the
			// server's turn.
			Settings.currentServer = null;
		}
	}
	#endregion

	#region Exceptions

	public class InvalidReferenceException : Exception
	{
		public InvalidReferenceException(string msg) : base(msg) {}
	}
	public class FileEmptyException : Exception
	{
		public FileEmptyException(string msg) : base(msg) {}
	}
	
	public class SearchSuspendedException : Exception
	{
		public SearchSuspendedException(string msg) : base(msg) {}
	}
	public class SkipCurrentServerException : Exception
	{
		public SkipCurrentServerException(string msg) : base(msg) {}
	}

	#endregion Exceptions

	#region WebConnectivity

	public class WebConnectivity
	{
		#region Attributes

		/// <summary>
		/// Caps both unknown and oversized content lengths, as described on
		/// CopyStreamIntoByteArray.
		/// </summary>
		private const int maxDownloadSize = 10000000;
		private const int bytesInKilo = 1024;

		private WebRequest myRequest;
		private WebResponse myResponse;
		private Stream helperStream;
		
		private byte[] response;

		#endregion Attributes

		#region Private Methods

		/// <summary>
		/// A length of zero or less (unknown) or above 10,000,000 bytes gets a buffer of that size,
		/// and longer bodies are cut at it. Reading stops when the buffer is full, because Read with
		/// zero bytes left returns 0.
		/// </summary>
		private void CopyStreamIntoByteArray(long contentLength)
		{
			if(contentLength <= 0 || contentLength > maxDownloadSize)
			{
				contentLength = maxDownloadSize;
			}
			byte[] newResponse = new byte[contentLength];

			int totalBytesRead = 0;
			int bytesRead = 0;

			int bytesLeftToRead = (int) contentLength;
			
			while((bytesRead =
				helperStream.Read(newResponse, totalBytesRead, bytesLeftToRead)) > 0)
			{
				totalBytesRead += bytesRead;
				bytesLeftToRead -= bytesRead;
			}

			// Uses integer division, so 1500 bytes adds 1 kilobyte and 1023 bytes adds none.
			Statistics.kilobytesDownloaded += (uint) (totalBytesRead / bytesInKilo);

			// Copies into an array of the exact size, so callers get no trailing zero bytes from
			// the larger buffer.
			response = new byte[totalBytesRead];
			Array.Copy(newResponse, response, totalBytesRead);
		}

		#endregion Private Methods


		#region Public Methods

		/// <summary>
		/// Downloads the body at URL and returns it. fullUri receives the response's final address,
		/// which differs from URL after a redirect. Exceptions from creating the request or getting
		/// the response are not caught here and reach the caller.
		/// </summary>
		public byte[] ConnectToNet(string URL, ref string fullUri)
		{
			Settings.form.statusBarPanel1.Text = "Downloading...";
			
			myRequest = WebRequest.Create(URL);

			myResponse = myRequest.GetResponse();
			fullUri = myResponse.ResponseUri.AbsoluteUri;

			helperStream = myResponse.GetResponseStream();

			try
			{
				CopyStreamIntoByteArray(myResponse.ContentLength);
			}
			finally
			{
				// Runs even when the read fails, so the response and its stream are always closed.
				myResponse.Close();
				helperStream.Close();
			}

			// eliminate any referencing
			myRequest = null;
			myResponse = null;
			helperStream = null;
			
			// The field keeps the returned array alive until ReleaseResponse is called.
			return response;
		}

		/// <summary>
		/// Drops this object's reference so that the buffer can be collected once the caller no
		/// longer holds it.
		/// </summary>
		public void ReleaseResponse()
		{
			response = null;
		}

        #endregion Public Methods
    }

	#endregion WebConnectivity

	#region Serialization

	#region IOoperation

	public class IOoperation
	{
		// the error log's writer is replaced on each call, so writers lock on this instead
		private static object errorLogLock = new object();

		// responsible for displaying debug messages
		public static void WriteLine(string output)
		{
			// Locks the form's text box, and further down the debug writer, so that messages
			// written at the same time do not interleave.
			lock(Settings.form.richTextBox1)
			{
				Settings.form.AppendText(output + "\n");
			}

			if(Settings.isDebugMode)
			{
				try
				{
					lock(Settings.debugLog)
					{
						Settings.debugLog.WriteLine(output);
						Settings.debugLog.Flush();
					}
				}
				catch(OutOfMemoryException e)
				{
					throw e;
				}
				catch
				{
					WriteError("Error while writing to debug.");
				}
			}
		}
		/// <summary>
		/// Opens the file, writes and closes it on every call. All failures except out-of-memory
		/// are swallowed, so logging an error never throws into the code that reports it.
		/// </summary>
		public static void WriteError(string error)
		{
			lock(errorLogLock)
			{
				try
				{
					Settings.errorLog = File.AppendText(Settings.errorLogFile);
					Settings.errorLog.WriteLine(error);
					Settings.errorLog.Close();
				}
				catch(OutOfMemoryException e)
				{
					throw e;
				}
				catch
				{
				}
			}
		}
		
		public static void CountTime(DateTime startTime, DateTime endTime, string description)
		{
			Statistics.CountTime(startTime, endTime, description);

			if(Settings.isDebugMode)
			{
				try
				{
					Statistics.CountTime(startTime, endTime, description, Settings.debugLog);
					Settings.debugLog.Flush();
				}
				catch(OutOfMemoryException e)
				{
					throw e;
				}
				catch
				{
				}
			}
		}

		public static void CountDocs(Server server)
		{
			try
			{
				// Incremented once per call. With flushInterval 50, calls 50, 100 and so on pass
				// true for a flushing count.
				Statistics.statisticsCount++;
				// only when loading is performed should it by flushed
				if((Statistics.statisticsCount % Settings.flushInterval) == 0)
				{
					Statistics.CountDocs(server, true);
				}
				else
				{
					Statistics.CountDocs(server, false);
				}

				if(Settings.isDebugMode)
				{
					try
					{
						if((Statistics.statisticsCount % Settings.flushInterval) == 0)
						{
							Statistics.CountDocs(server, Settings.debugLog, true);
						}
						else
						{
							Statistics.CountDocs(server, Settings.debugLog, false);
						}
						Settings.debugLog.Flush();
					}
					catch(OutOfMemoryException e)
					{
						throw e;
					}
					catch
					{
					}
				}
			}
			catch(OutOfMemoryException e)
			{
				throw e;
			}
			catch(System.Exception e)
			{
				WriteError("In IOoperation.CountDocs(): " + e.Message);
			}
		}

		/// <summary>
		/// Trims and joins the keywords. Any keyword containing a space or tab is quoted. A
		/// trailing " OR" is kept only between keywords and dropped after the last one. For
		/// example, "neural networks OR" followed by "svm" gives "\"neural networks\" OR svm " with
		/// a trailing space. With no keywords the result is null.
		/// </summary>
		private static string BuildGoogleQuery()
		{
			string keyword = null;
			string query = null;

			if(Settings.googleKeywords != null && Settings.googleKeywords.Count > 0)
			{
				// OR operator is used for compatibility with Google
				for(int i = 0; i < Settings.googleKeywords.Count; i++)
				{
					keyword = ((string) Settings.googleKeywords[i]).Trim();
					if(keyword.EndsWith(" OR"))
					{
						keyword = keyword.Remove(keyword.Length - 3, 3).Trim();
						if(keyword.IndexOf(' ') != -1 || keyword.IndexOf('\t') != -1)
						{
							keyword = '\"' + keyword + '\"';
						}
						if(i != Settings.googleKeywords.Count - 1)
						{
							keyword += " OR";
						}
					}
					else if(keyword.IndexOf(' ') != -1 || keyword.IndexOf('\t') != -1)
					{
						keyword = "\"" + keyword + "\"";
					}
					query += keyword + " ";
				}
			}

			return query;
		}

		public static string[] SearchWithGoogle()
		{
			string query = null;
			ArrayList URLs = new ArrayList();

			// round the number of requested results up to a multiple of 10
			int maxResults = Settings.maxGoogleResults % 10 == 0 ? Settings.maxGoogleResults : (Settings.maxGoogleResults / 10) * 10 + 10;
			
			if((query = BuildGoogleQuery()) == null)
			{
				string message = "No valid Google query found. Google not invoked.";
				WriteLine("\t" + message);
				WriteError(message);
				return null;
			}

			GoogleSearchService google = new GoogleSearchService();

			GoogleSearchResult searchResult;
			try
			{
				int totalSearched = 0;
				// Requests pages of 10. With maxResults 25, rounded up to 30, the offsets are 0,
				// 10 and 20, and totalSearched stops the third page after 5 URLs. A page shorter
				// than 10 means there are no more results.
				for(int offset = 0; offset < maxResults; offset += 10)
				{
					searchResult =
						google.doGoogleSearch(Settings.googleKey, query, offset, 10,
						Settings.isGoogleFiltered, "", false, "", "", "");
					for(int i = 0; i < searchResult.resultElements.Length && totalSearched < Settings.maxGoogleResults; i++, totalSearched++)
					{
						URLs.Add(searchResult.resultElements[i].URL);
					}

					if(searchResult.resultElements.Length < 10)
					{
						break;
					}
				}
			}
			catch(OutOfMemoryException e)
			{
				throw e;
			}
			catch(Exception e)
			{
				string message = "In IOoperation.SearchWithGoogle(): " + e.Message;
				WriteLine("\t" + message);
				WriteError(message);
			}

			string[] startPoints = null;
			if(URLs.Count > 0)
			{
				startPoints = new string[URLs.Count];
				URLs.CopyTo(startPoints);
			}

			return startPoints;
		}

		/// <summary>
		/// Rewrites each entry of the array in place. A URL that cannot be parsed, uses an
		/// unsupported protocol or fails a domain or format check is skipped. Servers that are
		/// already completed are ignored entirely, and a new server is created the first time its
		/// name appears.
		/// </summary>
		public static void SetStartPoints(string[] startPoints)
		{
			System.Uri uri = null;
			
			for(int i = 0; i < startPoints.Length; i++)
			{
				try
				{
					uri = new System.Uri(startPoints[i]);

					Document.RemoveFragmentsFromURL(uri, ref startPoints[i]);
				}
				catch(Exception e)
				{
					string message = "In IOoperation.SetStartPoints(): " + e.Message;
					WriteLine("\t" + message);
					WriteError(message);
					continue;
				}

				string serverName = uri.Scheme + "://" + uri.Authority + '/';
				startPoints[i] = ParseUri(startPoints[i]);

				try
				{
					if(!Document.IsSupportedProtocol(startPoints[i]))
					{
						throw new Exception("Protocol not supported.");
					}

					Document.CheckWildcardDomains(serverName);

					Document.CheckIfPermittedDomain(startPoints[i]);
					Document.CheckIfPermittedFormat(startPoints[i], uri);
				}
				catch(OutOfMemoryException e)
				{
					throw e;
				}
				catch
				{
					continue;
				}

				if(!Server.completedServersTable.ContainsKey(serverName))
				{
					if(!Server.pendingServersTable.ContainsKey(serverName))
					{
						Server server = new Server(serverName);
						Server.pendingServersQueue.Enqueue(server);
						Server.pendingServersTable.Add(serverName, server);
						WriteLine("New server: " + serverName);
						Statistics.newServersFound++;
					}

					if(startPoints[i].CompareTo(serverName) > 0)
					{
						((Server) Server.pendingServersTable[serverName]).
							AddDocument(startPoints[i]);
					}
				}
			}
		}
		public static string ParseUri(string URL)
		{
			System.Uri uri = new System.Uri(URL);
			string serverName = uri.Scheme + "://" + uri.Authority + '/';
			int pathStart = URL.IndexOf('/', uri.Scheme.Length + 3) + 1;
			return serverName +
				(pathStart > 0 ? URL.Substring(pathStart) : "");
		}
		/// <summary>
		/// Reads the whole file and throws FileEmptyException when it holds only whitespace. Lines
		/// are split on '\n', and Trim removes any '\r'. The '#' check runs before trimming, so an
		/// indented '#' line is not skipped.
		/// </summary>
		public static string[] GetStrings(string file, bool isURL)
		{
			StreamReader streamReaderFile = System.IO.File.OpenText(file);
			string contents = streamReaderFile.ReadToEnd();

			streamReaderFile.Close();

			if(contents.Trim() == "")
			{
				throw new FileEmptyException("File is empty.");
			}

			string[] contentList = contents.Split('\n');
			
			ArrayList arrayList = new ArrayList();
			for(int i = 0; i < contentList.Length; i++)
			{
				// skip commented URL lines
				if(!contentList[i].StartsWith("#"))
				{
					// Trim any line endings
					// Trim operation also potentially removes some space characters from
					// domain strings
					contentList[i] = contentList[i].Trim();

					// In URL mode, a line starting with '.' is handled like a non-URL line: it is
					// lowercased and its whitespace reduced. A URL that fails to parse is dropped.
					if(isURL && !contentList[i].StartsWith("."))
					{
						try
						{
							// remove any illegal characters from URL
							contentList[i] = ParseUri(contentList[i]);
						}
						catch
						{
							continue;
						}
					}
					else
					{
						contentList[i] = contentList[i].ToLower();
						contentList[i] = Document.ReduceWhiteSpace(ref contentList[i]);
					}
					
					// ignore blank lines
					if(contentList[i] != "")
					{
						arrayList.Add(contentList[i]);
					}
				}
			}
			contentList = null;

			string[] strings = new string[arrayList.Count];
			arrayList.CopyTo(strings);

			return strings;
		}

		#region Serialization

		/// <summary>
		/// Rebuilds the name lookup from the queue. A name that appears twice in the queue makes
		/// Add throw.
		/// </summary>
		private static void BuildPendingServersTable()
		{
			Settings.form.statusBarPanel1.Text = "Building Pending Servers table...";

			Server.pendingServersTable.Clear();
			if(Server.pendingServersQueue.Count > 0) 
			{
				foreach(Server server in Server.pendingServersQueue)
				{
					Server.pendingServersTable.Add(server.Name, server);
				}
			}
		}
		/// <summary>
		/// Loads the current server, the pending queue and the completed table. A missing file
		/// makes the FileStream constructor throw to the caller.
		/// </summary>
		public static Server LoadDataStructures()
		{
			Stream stream;
			
			BinaryFormatter binaryFormatter = new BinaryFormatter();
			Server server = null;

			stream = new FileStream(Settings.currentServerFile,
				FileMode.Open, FileAccess.Read);
			server = (Server) binaryFormatter.Deserialize(stream);
			stream.Close();
				
				
			stream = new FileStream(Settings.pendingServersQueueFile,
				FileMode.Open, FileAccess.Read);
			Server.pendingServersQueue = (Queue) binaryFormatter.Deserialize(stream);
			stream.Close();

			BuildPendingServersTable();
				
			// Added after the rebuild, because the Clear in BuildPendingServersTable would
			// otherwise remove it.
			Server.pendingServersTable.Add(server.Name, server);
				
			stream = new FileStream(Settings.completedServersTableFile,
				FileMode.Open, FileAccess.Read);
			Server.completedServersTable = (Hashtable) binaryFormatter.Deserialize(stream);
			stream.Close();

			return server;
		}
		
		
		/// <summary>
		/// FileMode.Create overwrites any earlier save. Failures other than out-of-memory are shown
		/// in a message box and logged but not thrown, so a search continues after a failed save.
		/// </summary>
		public static void Serialize(object graph, string file)
		{
			try
			{
				Stream stream;
				stream = new FileStream(file, FileMode.Create, FileAccess.Write);
				BinaryFormatter binaryFormatter = new BinaryFormatter();
				binaryFormatter.Serialize(stream, graph);
				stream.Close();
			}
			catch(OutOfMemoryException e)
			{
				throw e;
			}
			catch
			{
				string message = "In IOoperation.Serialize(): Error while saving data.";
				MessageBox.Show(message, "IO Error", MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				WriteLine(message);
				WriteError(message);
			}
		}

		#endregion Serialization
    }

    #endregion IOoperation

    #region AuthorsAndPublications

    /// <summary>
    /// Keeps the caller's two lists themselves, so later changes to those lists show through the
    /// properties.
    /// </summary>
    public class AuthorsAndPublications
    {
        private ArrayList authors;
        private ArrayList publications;

	
        public ArrayList Authors
        {
            get
            {
                return authors;
            }
        }
        public ArrayList Publications
        {
            get
            {
                return publications;
            }
        }

        public AuthorsAndPublications(ArrayList authors, ArrayList publications)
	{
	    this.authors = authors;
	    this.publications = publications;
	}
    }
    #endregion AuthorsAndPublications
}
	#endregion
