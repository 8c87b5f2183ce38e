/*
 * Crawls one web address: it downloads the content, records the address as completed, unpacks ZIP,
 * tar and gzip archives, and turns PDF and PostScript into text through outside tools. Each text
 * is searched for keywords, and HTML is also scanned for href links. Search is the entry point:
 * Initialize downloads the content, then one handler is picked by file extension, and every
 * handler ends in ScheduleSearchForKeywords. SearchForReferences passes each link through
 * ExamineReferencedURL, which normalises it, filters it and routes it. Links on the same host
 * become new Document objects in References. Links to other hosts create or extend pending Server
 * entries in the static Server tables.
 */
using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace CiteSeeker
{
	[Serializable]
	public class Document
	{
		/// <summary>
		/// Tells SearchForReferences whether a link stays on this document's host, and so goes into
		/// References, or points to another host.
		/// </summary>
		private enum DocumentLocation { OnTheServer, Elsewhere}

		/// <summary>
		/// The address currently being processed. Initialize replaces it with the redirect target,
		/// and the archive handlers briefly set it to "archive/entry" so that log lines and results
		/// name the entry.
		/// </summary>
		private	string URL;
		/// <summary>
		/// Raw downloaded or file bytes. Each handler sets it to null once it has copied or written
		/// the bytes out, and Search clears it in its finally block.
		/// </summary>
		private	byte[] content;
		/// <summary>
		/// Stays null until AddToReferences finds the first same-host link that is neither pending
		/// nor completed.
		/// </summary>
		private ArrayList references;
		/// <summary>
		/// The owning host. Its CompletedDocsTable and PendingDocsTable are updated here so the
		/// same address is not queued twice.
		/// </summary>
		private	Server server;

		/// <summary>
		/// Same-host documents found by SearchForReferences. The value is null when no new link was
		/// found.
		/// </summary>
		public ArrayList References
		{
			get
			{
				return references;
			}
		}

		/// <summary>
		/// Only stores the host and the address; nothing is downloaded until Search runs.
		/// </summary>
		public Document(Server server, string URL)
		{
			this.server = server;
			this.URL = URL;
			content = null;
			references = null;
		}

		/// <summary>
		/// A download failure is logged and the method returns quietly, except a WebException on
		/// the host's own root address. That case is rethrown so the caller sees the host itself as
		/// unreachable. An OutOfMemoryException is always rethrown. The timing and document
		/// counters run only when both stages succeed, because both catch blocks return early.
		/// </summary>
		public void Search(WebConnectivity web)
		{
			DateTime t1 = DateTime.Now;

			try
			{
				Initialize(web);
			}
			catch(OutOfMemoryException oMEx1)
			{
				throw oMEx1;
			}
			catch(Exception ex1)
			{
				string exMessage = "In Document.Search(): " + ex1.Message;
				IOoperation.WriteLine("\t" + exMessage);
				IOoperation.WriteError(URL + "\t" + exMessage);
				content = null;
				if(ex1.ToString().StartsWith ("System.Net.WebException") && server.Name == URL)
					throw new WebException ("Host connection failed.");
				return;
			}

			try
			{
				// Order matters: the tar suffixes are tested before ".gz", so "a.tar.gz" goes to
				// Untar and not to Gunzip. Anything not matched by a suffix is treated as HTML or
				// text.
				if(URL.ToLower().EndsWith(".zip"))
					Unzip();
				else if(URL.ToLower().EndsWith(".tar") || URL.ToLower().EndsWith(".tgz") || URL.ToLower().EndsWith(".taz") || URL.ToLower().EndsWith(".tar.gz"))
					Untar();
				else if(URL.ToLower().EndsWith(".gz") || URL.ToLower().EndsWith(".z"))
					Gunzip();
				else if(URL.ToLower().EndsWith(".pdf"))
					SearchPdf(null);
				else if(URL.ToLower().EndsWith(".ps"))
					SearchPs(null,null);
				else
					SearchForReferences(null,null);
			}
			catch(OutOfMemoryException oMEx2)
			{
				throw oMEx2;
			}
			catch(Exception ex2)
			{
				string exMessage = "In Document.Search(): " + ex2.Message;
				IOoperation.WriteLine("\t" + exMessage);
				IOoperation.WriteError(URL + "\t" + exMessage);
				return;
			}
			finally
			{
				// Releases the downloaded bytes whether the handler succeeded or threw.
				content = null;
			}

			DateTime t2 = DateTime.Now;
			IOoperation.CountTime(t1,t2,"Total time:\t");
			IOoperation.CountTime(Statistics.executionStartTime,t2,"Execution time:\t");
			IOoperation.CountDocs(server);
		}

		/// <summary>
		/// Downloads the bytes through the shared WebConnectivity and releases the response at
		/// once. When the final address differs from the requested one, its query and fragment are
		/// stripped. Both addresses are then marked completed, and URL becomes the final one so
		/// later relative links resolve against it.
		/// </summary>
		private void Initialize(WebConnectivity web)
		{
			IOoperation.WriteLine(URL);
			Settings.CreateDirectories();
			string fullURL = "";
			string fragmentlessURL = URL;

			DateTime dtStart = DateTime.Now;
			// ConnectToNet fills fullURL with the address actually reached, so a difference from
			// URL means a redirect happened.
			content = web.ConnectToNet(URL, ref fullURL);
			web.ReleaseResponse();
			DateTime dtEnd = DateTime.Now;
			IOoperation.CountTime(dtStart,dtEnd,"Download time:\t");

			//if redirected
			if(URL != fullURL)
			{
				IOoperation.WriteLine("Full URL: " + fullURL);
				Uri myUri = new Uri(fullURL);
				RemoveFragmentsFromURL(myUri,ref fullURL);
			}

			// The finally block marks the original address as completed even if adding the
			// redirected address throws.
			try
			{
				//mark the redirected URL as completed
				if(URL != fullURL)
					server.CompletedDocsTable.Add(fullURL, null);
			}
			finally
			{
				//mark the original URL as completed
				server.CompletedDocsTable.Add(URL, null);
				if(URL != fullURL)
					URL = fullURL;
			}
			// fragmentlessURL keeps the address as requested, because URL may have been
			// overwritten above.
			server.PendingDocsTable.Remove(fragmentlessURL);
		}

		/// <summary>
		/// Group 1 holds the link text. For example, href="papers/a.pdf" yields papers/a.pdf,
		/// because the lazy group stops at the first whitespace, '&gt;' or quote.
		/// </summary>
		static Regex hrefPattern = new Regex("(?:href\\s*=)"						//find 'href='
			+ "(?:[\\s\"']*)"											//allow arbitrary number of whitespaces, quotations
			+ "(?!location.|javascript|[^\\s>]*css|[^\\s>]*this\\.)"	//must not begine with location. or javascript, nor hold css or this. before a whitespace or tag delimiter
			+ "(.*?)"													//then accepts anything lazily
			+ "(?:[\\s>\"'])",											//up until a whitespace, tag delimiter, or quote
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private void MakeAbsoluteURL(ref string baseURL, ref string URL)
		{
			//If absolute
			if(URL.StartsWith("/"))
			{
				// A link starting with "/" is rooted at the host, so the base becomes server.Name
				// and the leading slash is dropped to avoid doubling it.
				baseURL = server.Name;
				URL = URL.Remove(0,1);
				return;
			}

			//Cut from last "/" to the end of baseURL
			if(!this.URL.StartsWith("/"))
			{
				// The slash index comes from this.URL, which equals baseURL here, because
				// ModifyURL passes this.URL in as the base.
				int slashIndex = this.URL.LastIndexOf('/');
				baseURL = baseURL.Remove(slashIndex+1, baseURL.Length-1-slashIndex);
			}

			//if base
			if(URL.StartsWith("./"))
			{
				URL = URL.Substring(2);
				return;
			}

			//if parent directory
			if(URL.StartsWith("../"))
			{
				// Each pass removes the trailing slash, cuts back to the previous slash, and
				// consumes one "../" from the link.
				while(URL.StartsWith("../"))
				{
					//strip one directory from baseURL
					baseURL = baseURL.Remove(baseURL.Length-1, 1);
					int slashIndex = baseURL.LastIndexOf('/');
					baseURL = baseURL.Remove(slashIndex+1, baseURL.Length-1-slashIndex);
					//strip 1 parent directory from URL
					URL = URL.Substring(3);
				}
				return;
			}
		}

		/// <summary>
		/// Matches the address against Settings.permittedFormats as a case-insensitive suffix, so
		/// ".PDF" matches ".pdf". An empty list permits nothing.
		/// </summary>
		private static bool IsPermittedFormat(string URL)
		{
			bool urlPermitted = false;

			for(int i = 0; i < Settings.permittedFormats.Count; i++)
				if(URL.ToLower().EndsWith(( (string)Settings.permittedFormats[i]).ToLower()))
				{
					urlPermitted = true;
					break;
				}

			return urlPermitted;
		}

		/// <summary>
		/// Only list entries that begin with "." count as domain suffixes here. The stay-within
		/// list wins: the forbidden list is consulted only when no stay-within list is set.
		/// </summary>
		public static void CheckWildcardDomains(string serverName)
		{
			//Check Stay-Within domains (if any)
			if(serverName.EndsWith("/"))
				serverName = serverName.Remove(serverName.Length-1,1);

			if(Settings.stayWithinDomains != null && Settings.stayWithinDomains.Length>0)
			{
				int incompleteDomains = 0, inappropriateDomains = 0;
				for(int i = 0; i < Settings.stayWithinDomains.Length; i++)
					if(Settings.stayWithinDomains[i].StartsWith("."))
					{
						incompleteDomains++;
						if(!serverName.EndsWith(Settings.stayWithinDomains[i].ToLower()))
							inappropriateDomains++;
					}

				if(incompleteDomains!=0 && incompleteDomains == inappropriateDomains)
					throw new InvalidReferenceException("Omitted: not stay-within domain");
			}
				// Check forbidden domains (if any)
			else if(Settings.forbiddenDomains != null)
			{
				for(int i = 0; i < Settings.forbiddenDomains.Length; i++)
					if(Settings.forbiddenDomains[i].StartsWith(".") && (serverName.ToLower().EndsWith(Settings.forbiddenDomains[i])))
						throw new InvalidReferenceException("Omitted: forbidden domain");
			}
		}

		public static void CheckIfPermittedDomain(string URL)
		{
				//Check Stay-Within domains (if any)
				if(Settings.stayWithinDomains != null && Settings.stayWithinDomains.Length>0)
				{
					int notMatchingDomains = 0, matchingDomains = 0;
					for(int i = 0; i < Settings.stayWithinDomains.Length; i++)
					{
						if(Settings.stayWithinDomains[i].EndsWith("/"))
							Settings.stayWithinDomains[i] = Settings.stayWithinDomains[i].Remove(Settings.stayWithinDomains[i].Length-1,1);
						if(!Settings.stayWithinDomains[i].StartsWith("."))
						{
							matchingDomains++;
							if(!URL.StartsWith(Settings.stayWithinDomains[i]))
								notMatchingDomains++;
						}
					}
					// As with the suffixes, the link is rejected only when prefix entries exist
					// and none of them begins the URL.
					if(matchingDomains > 0 && notMatchingDomains == matchingDomains)
						throw new InvalidReferenceException("Omitted: not stay-within domain");
				}
					// Check forbidden domains (if any)
				else if(Settings.forbiddenDomains != null)
				{
					for(int i = 0; i < Settings.forbiddenDomains.Length; i++)
					{
						if(Settings.forbiddenDomains[i].EndsWith("/"))
							Settings.forbiddenDomains[i] = Settings.forbiddenDomains[i].Remove(Settings.forbiddenDomains[i].Length-1,1);
						if(URL.StartsWith(Settings.forbiddenDomains[i]))
							throw new InvalidReferenceException("Omitted: forbidden domain");
					}
				}
		}

		/// <summary>
		/// Rejects the mail, news, telnet, ftp, gopher and same-page "#" links by throwing
		/// InvalidReferenceException, which SearchForReferences skips silently. A link without a
		/// supported protocol is resolved against this document's address.
		/// </summary>
		private void ModifyURL(ref string URL)
		{
			string baseURL;
			
			//check links to exclude
			if(URL.ToLower().StartsWith("mailto:"))
				throw new InvalidReferenceException("Omitted: mailto:");
			if(URL.ToLower().StartsWith("news://"))
				throw new InvalidReferenceException("Omitted: news://");
			if(URL.ToLower().StartsWith("telnet://"))
				throw new InvalidReferenceException("Omitted: telnet://");
			if(URL.ToLower().StartsWith("ftp://"))
				throw new InvalidReferenceException("Omitted: ftp://");
			if(URL.ToLower().StartsWith("gopher://"))
				throw new InvalidReferenceException("Omitted: gopher://");
			//"#sample_section" - local links within the page are omitted
			if(URL.StartsWith("#"))
				throw new InvalidReferenceException("Omitted: #");

			//make complete and absolute URLs
			baseURL = this.URL;
			// A link that already starts with a supported protocol is kept as it is. Any other
			// link is made absolute by prefixing the base computed by MakeAbsoluteURL.
			if( !IsSupportedProtocol(URL) )
			{
				MakeAbsoluteURL(ref baseURL, ref URL);
				URL = URL.Insert(0, baseURL);
				baseURL = null;
			}			
		}

		public static bool IsSupportedProtocol(string URL)
		{
			for(int i = 0; i < Settings.supportedProtocols.Length; i++)
				if(URL.ToLower().StartsWith(Settings.supportedProtocols[i].ToLower()))
					return true;
			return false;
		}

		public static void RemoveFragmentsFromURL(Uri myUri, ref string URL)
		{
			//remove fragment identifiers ("#") and their contents and queries ("?")
			string fragment = myUri.Fragment; 
			string query = myUri.Query;
			if(query != "")
				URL = URL.Remove(URL.IndexOf(query), query.Length);
			// The trailing slash is trimmed only when a fragment was removed.
			if(fragment != "")
			{
				URL = URL.Remove(URL.IndexOf(fragment), fragment.Length);
				if(URL.EndsWith("/"))
					URL = URL.Remove(URL.Length-1,1);
			}
			fragment = null;
			query = null;
		}

		public static void CheckIfPermittedFormat(string URL, Uri myUri)
		{
			//check if the format is permitted
			if(!URL.EndsWith("/") && !IsPermittedFormat(URL))
			{
				string file = URL.Substring(URL.LastIndexOf("/")+1);
				if(myUri.Host.ToLower() != file.ToLower() && file.IndexOf(".")!=-1)
					throw new InvalidReferenceException("Omitted: forbidden file format");
			}
		}

		private DocumentLocation ExamineReferencedURL(ref string URL)
		{
			ModifyURL(ref URL); //throws InvalidReference & UriFormatException
			
			Uri myUri = new Uri(URL); //throws UriFormatException
			RemoveFragmentsFromURL(myUri,ref URL);
			CheckIfPermittedFormat(URL,myUri);
			//create a server name from the URL
			string serverName = myUri.Scheme + "://" + myUri.Authority + '/';
			CheckWildcardDomains(serverName); //throws InvalidReference
			//modify URL (trim URL for being longer than serverName!)
			URL = IOoperation.ParseUri(URL);
			CheckIfPermittedDomain(URL); //throws InvalidReference

				//Initiate the servername and document location.
				DocumentLocation docLocation = DocumentLocation.Elsewhere;

				//if it is on the same server (host), we have nothing to do
				if(server.Name == serverName)
					docLocation = DocumentLocation.OnTheServer;

					//else if it was completed before, we can ignore it (there are no new documents to look in it)
				else if(!Server.completedServersTable.ContainsKey(serverName))
					//if pending previously but yet unsearched, add the URL to the relevant server host
					if(!Server.pendingServersTable.ContainsKey(serverName))
					{ //if it doesn't exist previously, create a new pending server with the first URL from it
						// A host seen for the first time is queued and indexed together, so later
						// links to it take the else branch. The host counter goes up once per new
						// host.
						Server newServer = new Server(serverName);
						Server.pendingServersQueue.Enqueue(newServer);
						Server.pendingServersTable.Add(serverName, newServer);
						IOoperation.WriteLine("New server: " + serverName);
						Statistics.newServersFound++;
						// The document is added only when the address sorts after the bare server
						// name under CompareTo, as an address that extends it with a path does.
						if(URL.CompareTo(serverName) > 0)
							((Server)Server.pendingServersTable[serverName]).AddDocument(URL); //adding (possibly duplicate) to just created server which will be ignored when searched
					}
					else
						if(URL.CompareTo(serverName) > 0)
							((Server)Server.pendingServersTable[serverName]).AddDocument(URL);
			serverName = null;
			myUri = null;
			return docLocation;
		}

		/// <summary>
		/// Forward search returns the smallest index at or after start of any delimiter, or the
		/// string length when none is found. Backward search returns the largest index at or before
		/// start, or -1. For "a b@c;" with start 3, the forward result is 5 (';') and the backward
		/// result is 1 (' ').
		/// </summary>
		private int FindFirstDelimiter(char[] delimitersArray, int start, string contentString, bool forward)
		{
			int firstDelimiter;

			if(forward)
			{
				firstDelimiter = contentString.Length;
				for (int i = 0; i < delimitersArray.Length; i++)
				{
					int foundDelimiter = contentString.IndexOf(delimitersArray[i], start);
					if (foundDelimiter != -1 && foundDelimiter  < firstDelimiter)
						firstDelimiter = foundDelimiter;
				}
			}
			else
			{
				firstDelimiter = -1;
				for (int i = 0; i < delimitersArray.Length; i++)
				{
					int foundDelimiter = contentString.LastIndexOf(delimitersArray[i], start);
					if (foundDelimiter > firstDelimiter)
						firstDelimiter = foundDelimiter;
				}
			}

			return firstDelimiter;
		}

		/// <summary>
		/// For every '@', the candidate address is the text between the nearest delimiter before it
		/// and the first delimiter after it. Each address found is appended to the shared emails
		/// log and flushed at once.
		/// </summary>
		private void SearchForEmails(string contentString)
		{
			int start;
			int atIndex = 0;
			int firstDelimiter,beginDelimiter;
			string email = null;

			char[] delimitersArray1 = new char[] {'>', '<', ' ', '\t', '\n', '\"', ',', ';'} ;
			char[] delimitersArray2 = new char[] {':','>', ' ', '\t', '\n', '\"'} ;

			while((start = contentString.IndexOf("@",atIndex))!=-1)
			{
				// The first set ends at characters that follow an address, such as ';' and ','.
				// The second set starts after characters that precede one, including ':' as in
				// "mailto:bob@x".
				firstDelimiter = FindFirstDelimiter(delimitersArray1,start, contentString,true);
				beginDelimiter = FindFirstDelimiter(delimitersArray2,start, contentString,false);
				email = contentString.Substring(beginDelimiter+1,firstDelimiter-beginDelimiter-1);
				atIndex = start + 1;
				// Skipped when the '@' touches a delimiter on either side, because then nothing
				// stands before or after it.
				if(start-beginDelimiter!=1 && firstDelimiter-start!=1)
					try
					{
						Settings.emailsLog.WriteLine(email);
						Settings.emailsLog.Flush();
					}
					catch(OutOfMemoryException oMEx)
					{
						throw oMEx;
					}
					catch(Exception ex)
					{
						string exMessage = "In Document.SearchForEmails(): " + ex.Message;
						IOoperation.WriteLine("\t" + exMessage);
						IOoperation.WriteError(URL + "\t" + exMessage);
					}
			}
		}

		private string FindReferencesSection(string contentString)
		{
			int refsIndex = 0;
			int referencesIntroductionLength = Settings.referencesIntroduction.Length;
			string referencesSection = null;
			//search for the start of the references section
			while((refsIndex = contentString.IndexOf(Settings.referencesIntroduction.ToLower(), refsIndex)) != -1)
			{
				// The skip uses the original introduction's length; lowercasing a string normally
				// keeps its length, so the skip still lines up with the lowercased text being
				// searched. A match counts only if the text after it, once leading whitespace is
				// trimmed, starts with "[". Otherwise the search goes on from past this
				// occurrence, and null is returned when none qualifies.
				refsIndex += referencesIntroductionLength;
				referencesSection = contentString.Substring(refsIndex).TrimStart();
				if(referencesSection.StartsWith("["))
					break;
				else
					referencesSection = null;
			}
			return referencesSection;
		}

		/// <summary>
		/// Lowercases the text and runs one Searcher over the whole keyword range, indices 0 to
		/// count-1, on its own thread. Join makes the call wait for it. When the search succeeds, a
		/// line is appended to the success log: the running count, the address, the document's
		/// opening text with whitespace collapsed, and the matched strings.
		/// </summary>
		private void ScheduleSearchForKeywords(string contentString)
		{
			Settings.form.statusBarPanel1.Text = "Searching for keywords...";
			DateTime starttime = DateTime.Now;
			
			contentString = contentString.ToLower();
			
			int keywordsCount = Settings.keywords.Count;
			Searcher searcher = new Searcher(contentString, 0, keywordsCount - 1, URL);
			Thread searchThread1 = new Thread(new ThreadStart(searcher.SearchForKeywords));
			searchThread1.Name = "Search Thread 1";

			try
			{
				searchThread1.Start(); 
				// If starting the thread fails, the method returns before any counter or timing is
				// recorded.
				searchThread1.Join();
			}
			catch(OutOfMemoryException oMEx)
			{
				throw oMEx;
			}
			catch(Exception ex)
			{
				string exMessage = "In Document.ScheduleSearchForKeywords(): " + ex.Message;
				IOoperation.WriteLine("\t" + exMessage);
				IOoperation.WriteError(URL + "\t" + exMessage);
				return;
			}

			DateTime endtime = DateTime.Now;

			// The opening is capped at Settings.paperHeaderLength characters, or the whole text
			// when it is shorter.
			string beginning = contentString.Substring(0,contentString.Length>Settings.paperHeaderLength ? Settings.paperHeaderLength : contentString.Length);
			beginning = ReduceWhiteSpace(ref beginning);
			string foundStrings = searcher.StringsFound;

			// documentsSearched counts every document whose search raised no exception.
			// documentsSuccessfullySearched counts only documents where SearchOK was set.
			if(!searcher.Exception)
				Statistics.documentsSearched++;
			if(searcher.SearchOK)
			{
				Statistics.documentsSuccessfullySearched++;
				try
				{
					// The success log is reopened in append mode and closed for every hit, so each
					// line is on disk before the next document is processed.
					Settings.successLog = File.AppendText(Settings.successLogFile);
					Settings.successLog.WriteLine(Statistics.documentsSuccessfullySearched + "\t" + URL + "\t" + beginning + foundStrings);
					Settings.successLog.Close();
				}
				catch(OutOfMemoryException oMEx)
				{
					throw oMEx;
				}
				catch
				{
					string exMessage = "In Document.ScheduleSearchForKeywords(): Error appending " + foundStrings + " to success log file.";
					IOoperation.WriteLine("\t" + exMessage);
					IOoperation.WriteError(URL + "\t" + exMessage); 
				}
			}
			
			IOoperation.CountTime(starttime, endtime,"Keywords search time:");
		}

		/// <summary>
		/// Split(null) splits on any whitespace character; the non-empty pieces are joined with
		/// single spaces. For example, "  a\n\tb " becomes "a b". The result is also written back
		/// through the ref parameter.
		/// </summary>
		public static string ReduceWhiteSpace(ref string contentString)
		{
			string [] words = contentString.Split(null);
			contentString = "";
			for(int i = 0; i < words.Length; i++)
				if(words[i].Trim() != "")
					contentString += words[i] + " ";
			if(contentString.Length > 0)
				contentString = contentString.Remove(contentString.Length-1,1);
			return contentString;
		}

		/// <summary>
		/// Each byte becomes the char with the same numeric value. No text decoding is done, so
		/// multi-byte characters come through as separate chars.
		/// </summary>
		private string GetStringFromContent()
		{
			
			char[] charContent = new Char[content.Length];
			content.CopyTo(charContent, 0); 
			return new string (charContent);
		}

		public static bool IsSafeURL(string URL)
		{
			Uri myUri = new Uri(URL);
			if(myUri.Segments.Length > Settings.maxUriSegments)
				return false;
			int rep_count = 0, max_rep_count = 0;
			for(int i = 1; i < myUri.Segments.Length; i++)
				if(myUri.Segments[i] == myUri.Segments[i-1])
				{
					if(++rep_count > max_rep_count)
						max_rep_count = rep_count;
				}
				else
					rep_count = 0;
			if(max_rep_count >= Settings.maxSameUriSegments)
				return false;
			return true;
		}

		/// <summary>
		/// Marking the address pending right after queuing it makes a later duplicate link on the
		/// same page fail the check below. The new Document shares this document's server.
		/// </summary>
		private void AddToReferences(string URL)
		{
			if(!IsSafeURL(URL)) return;
			if(references == null)
				references = new ArrayList();
			if(!server.CompletedDocsTable.ContainsKey(URL) && !server.PendingDocsTable.ContainsKey(URL))
			{
				IOoperation.WriteLine("\tReference: " + URL);
				references.Add(new Document(server, URL));
				server.PendingDocsTable.Add(URL, null);
			}
		}

		/// <summary>
		/// Runs the configured unzip tool with "-vt" and collects the text after each "Filename: "
		/// label, up to the character before the line end. The final whitespace split leaves empty
		/// strings, which Unzip skips.
		/// </summary>
		private string[] FindZipFileNames(string fileName)
		{
			Process myCommand = new Process();
			myCommand.StartInfo.FileName = Settings.unzip;
			myCommand.StartInfo.Arguments = "-vt" + ' ' + fileName;
			myCommand.StartInfo.UseShellExecute = false;
			myCommand.StartInfo.CreateNoWindow = true;
			myCommand.StartInfo.RedirectStandardOutput = true;
			myCommand.Start();
			string stringArchive = myCommand.StandardOutput.ReadToEnd();
			myCommand.WaitForExit();

			string stringNames = "";
			int start;
			int index = 0;
			while((start = stringArchive.IndexOf("Filename: ", index)) != -1)
			{
				index = start + "Filename: ".Length;
				stringNames += stringArchive.Substring(index, stringArchive.IndexOf('\n', index)-index-1) + '\n';
			}
			string[] names = stringNames.Split(null);
			return names;
		}

		/// <summary>
		/// Extracts one entry into Settings.downsDirectory. The working directory is process-wide,
		/// so it is switched only for the tool run and restored in finally.
		/// </summary>
		private void UnzipPdf (string archive, string file)
		{
			string currentDir = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(Settings.downsDirectory);
			Process myCommand = null;
			try
			{
				// The archive path must begin with Settings.downsDirectory: the prefix is cut so
				// the path is relative to the new working directory. The tool path gets "../" for
				// the same reason.
				archive = archive.Substring(Settings.downsDirectory.Length);
				myCommand = new Process();
				myCommand.StartInfo.FileName = "../" + Settings.unzip;
				myCommand.StartInfo.Arguments = "-e -o" + ' ' + archive + ' ' + file;
				myCommand.StartInfo.UseShellExecute = false;
				myCommand.StartInfo.CreateNoWindow = true;
				myCommand.Start();
				myCommand.WaitForExit();
			}
			finally
			{
				Directory.SetCurrentDirectory(currentDir);
				myCommand.Close();
				myCommand = null;
			}
		}

		/// <summary>
		/// Captures one entry's extracted text from the tool's standard output.
		/// </summary>
		private string UnzipPs(string archive, string file)
		{
			Process myCommand = new Process();
			myCommand.StartInfo.FileName = Settings.unzip;
			myCommand.StartInfo.Arguments = "-c " + archive + ' ' + file;
			myCommand.StartInfo.UseShellExecute = false;
			myCommand.StartInfo.CreateNoWindow = true;
			myCommand.StartInfo.RedirectStandardOutput = true;
			myCommand.Start();
			string output = myCommand.StandardOutput.ReadToEnd();
			myCommand.WaitForExit();

			// Drops everything up to the "<to console>" marker plus four characters, and the final
			// two characters, so only the entry's text remains.
			output = output.Remove(0,output.IndexOf("<to console>")+"<to console>".Length+4);
			output = output.Remove(output.Length-2,2);
			myCommand.Close();
			myCommand = null;
			return output;
		}

		private void WriteContentToFile(string file)
		{
			// FileMode.Create overwrites any file left from an earlier document.
			FileStream writeFile = new FileStream(file, FileMode.Create,FileAccess.Write);
				writeFile.Write(content,0,content.Length);
			writeFile.Close();
			writeFile = null;
		}

		/// <summary>
		/// Writes the downloaded archive to Settings.zipFile, lists its entries and handles each
		/// listed entry with a permitted, relative name. PDF entries are extracted to disk, and
		/// other entries are read as text from the tool's output. A failure on one entry is logged,
		/// and the loop moves on to the next entry.
		/// </summary>
		private void Unzip()
		{
			Settings.form.statusBarPanel1.Text = "Unpacking...";
			Statistics.archivesChecked++;
			string archive = Settings.zipFile;
			WriteContentToFile(archive);
			content = null;
			string[] nameArchive = FindZipFileNames(archive);
			string output = null;
			string origURL = URL;

			for(int i = 0; i < nameArchive.Length; i++)
			{
				// Checked once per entry, so a long archive can be paused between entries.
				Server.WaitOnPause();
				nameArchive[i] = nameArchive[i].Trim().ToLower();
				if(nameArchive[i] == "" || nameArchive[i].EndsWith("/") || nameArchive[i].EndsWith("\\") || !IsPermittedFormat(nameArchive[i]) || !IsLocalEntryName(nameArchive[i]))
					continue;
				// Entries are reported as "archive-URL/entry", for example ".../papers.zip/a.pdf".
				URL = origURL + '/' + nameArchive[i];
				IOoperation.WriteLine("\t" + URL);

				DateTime startTime = DateTime.Now;
				try
				{
					if(nameArchive[i].EndsWith(".pdf"))
						UnzipPdf(archive,nameArchive[i]);
					else
						output = UnzipPs(archive,nameArchive[i]);
				}
				catch(OutOfMemoryException oMEx)
				{
					throw oMEx;
				}
				catch(Exception ex)
				{
					string exMessage = "In Document.Unzip(): " + ex.Message;
					IOoperation.WriteLine("\t" + exMessage);
					IOoperation.WriteError(URL + "\t" + exMessage);
					output = null;
					continue;
				}
				DateTime endTime = DateTime.Now;
				IOoperation.CountTime(startTime,endTime,"Decompression time:");
				
				try
				{
					// The PDF is looked for under its shortened 8.3-style name in the downloads
					// directory.
					if(nameArchive[i].EndsWith(".pdf"))
						SearchPdf(Settings.downsDirectory + MakeShortFileName(nameArchive[i]));
					else if(nameArchive[i].EndsWith(".ps"))
						SearchPs(null, output);
					else
					{
						// For HTML entries URL goes back to the archive address, so relative links
						// resolve against the archive's directory.
						URL = origURL;
						SearchForReferences(null, output);
					}
				}
				catch(OutOfMemoryException oMEx)
				{
					throw oMEx;
				}
				catch(Exception ex)
				{
					string exMessage = "In Document.Unzip(): " + ex.Message;
					IOoperation.WriteLine("\t" + exMessage);
					IOoperation.WriteError(URL + "\t" + exMessage);
				}
				output = null;
			}
			// URL is restored after the loop, because each entry changed it.
			File.Delete(archive);
			URL = origURL;
		}

		/// <summary>
		/// Keeps the last path segment and cuts the base name to 8 characters and the extension to
		/// 3. For example, "dir/introduction.pdf" becomes "introduc.pdf".
		/// </summary>
		private string MakeShortFileName(string name)
		{
			string tempFile = name;
			
			if(name.IndexOf("/") != -1)
				tempFile = tempFile.Substring(tempFile.LastIndexOf("/")+1);

			string extension = null;
			if(tempFile.IndexOf(".") != -1)
			{
				int dotIndex = tempFile.LastIndexOf(".");
				extension = tempFile.Substring(dotIndex + 1);
				tempFile = tempFile.Substring(0,dotIndex);
				extension = extension.Length > 3 ? extension.Substring(0,3) : extension;
			}
			tempFile = tempFile.Length > 8 ? tempFile.Substring(0,8) : tempFile;
			
			return tempFile + (extension != null ? "." + extension : "");
		}

		/// <summary>
		/// Rejects names that start with '-', '/' or '\\', that have a ".." segment, or that have a
		/// character Path.GetInvalidFileNameChars lists in any segment. A leading '-' would
		/// otherwise reach the tool's command line as an option.
		/// </summary>
		private static bool IsLocalEntryName(string name)
		{
			if(name.StartsWith("-") || name.StartsWith("/") || name.StartsWith("\\"))
				return false;
			foreach(string part in name.Split('/', '\\'))
				if(part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
					return false;
			return true;
		}

		private string[] FindTarFileNames(string archive)
		{
			// Only an archive path ending in ".tgz" gets the "z" flag, so whether decompression is
			// used depends on the name chosen in Settings.tgzFile.
			string tgz = "";
			if(archive.EndsWith(".tgz"))
				tgz = "z";
			Process myCommand = new Process();
			myCommand.StartInfo.FileName = Settings.tar;
			myCommand.StartInfo.Arguments = "-t" + tgz + "f " + archive;
			myCommand.StartInfo.UseShellExecute = false;
			myCommand.StartInfo.CreateNoWindow = true;
			myCommand.StartInfo.RedirectStandardOutput = true;
			myCommand.Start();
			string stringArchive = myCommand.StandardOutput.ReadToEnd();
			myCommand.WaitForExit();

			// The listing is split on whitespace, so the blank lines and the final line break give
			// empty entries, which Untar skips.
			string[] names = stringArchive.Split(null);
			return names;
		}

		/// <summary>
		/// Extracts one member, with any directory path it has, into Settings.downsDirectory. The
		/// working directory is restored in finally, as in UnzipPdf.
		/// </summary>
		private void UntarPdfPs (string archive, string file)
		{
			string currentDir = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(Settings.downsDirectory);
			Process myCommand = null;
			try
			{
				archive = archive.Substring(Settings.downsDirectory.Length);
				string tgz = "";
				if(archive.EndsWith(".tgz"))
					tgz = "z";
				myCommand = new Process();
				myCommand.StartInfo.FileName = "../" + Settings.tar;
				myCommand.StartInfo.Arguments = "-xp" + tgz + "f " + archive + ' ' + file;
				myCommand.StartInfo.UseShellExecute = false;
				myCommand.StartInfo.CreateNoWindow = true;
				myCommand.Start();
				myCommand.WaitForExit();
			}
			finally
			{
				Directory.SetCurrentDirectory(currentDir);
				myCommand.Close();
				myCommand = null;
			}
		}

		private void Untar()
		{
			// Handles tar archives like Unzip, but every accepted member is extracted to disk.
			// Each handler reads the extracted file and deletes it. Afterwards any top-level
			// directory left by the member is removed.
			Settings.form.statusBarPanel1.Text = "Unpacking...";
			Statistics.archivesChecked++;
			// Any compressed tar suffix selects Settings.tgzFile, which FindTarFileNames and
			// UntarPdfPs then check for ".tgz".
			string archive = Settings.tarFile;
			if(URL.ToLower().EndsWith(".tgz") || URL.ToLower().EndsWith(".taz") || URL.ToLower().EndsWith(".tar.gz"))
				archive = Settings.tgzFile;
			WriteContentToFile(archive);
			content = null;
			string[] nameArchive = FindTarFileNames(archive);
			string origURL = URL;

			for(int i = 0; i < nameArchive.Length; i++)
			{
				Server.WaitOnPause();
				// Filtering uses the lowercased copy, but the original-case member is passed to
				// tar, because tar matches member names exactly.
				string member = nameArchive[i].Trim();
				nameArchive[i] = member.ToLower();
				if(nameArchive[i] == "" || nameArchive[i].EndsWith("/") || nameArchive[i].EndsWith("\\") || !IsPermittedFormat(nameArchive[i]) || !IsLocalEntryName(nameArchive[i]))
					continue;
				URL = origURL + '/' + nameArchive[i];
				IOoperation.WriteLine("\t" + URL);

				DateTime startTime = DateTime.Now;
				
				try
				{
					UntarPdfPs(archive,member);
				}
				catch(OutOfMemoryException oMEx)
				{
					throw oMEx;
				}
				catch(Exception ex)
				{
					string exMessage = "In Document.Untar(): " + ex.Message;
					IOoperation.WriteLine("\t" + exMessage);
					IOoperation.WriteError(URL + "\t" + exMessage);
					continue;
				}
				DateTime endTime = DateTime.Now;
				IOoperation.CountTime(startTime,endTime,"Decompression time:");
					
				try
				{
					if(nameArchive[i].EndsWith(".pdf"))
						SearchPdf(Settings.downsDirectory + member);
					else if(nameArchive[i].EndsWith(".ps"))
						SearchPs(Settings.downsDirectory + member, null);
					else
					{
						URL = origURL;
						SearchForReferences(Settings.downsDirectory + member, null);
					}
				}
				catch(OutOfMemoryException oMEx)
				{
					throw oMEx;
				}
				catch(Exception ex)
				{
					string exMessage = "In Document.Untar(): " + ex.Message;
					IOoperation.WriteLine("\t" + exMessage);
					IOoperation.WriteError(URL + "\t" + exMessage);
				}

				// For a member such as "dir/sub/a.ps", "dir" is removed recursively. A failed
				// delete is ignored.
				int slashIndex = member.IndexOf("/");
				//delete unnecessary directories
				try
				{
					if(slashIndex != -1)
						Directory.Delete(Settings.downsDirectory + member.Substring(0,slashIndex),true);
				}
				catch {}
			}
			File.Delete(archive);
			URL = origURL;
		}

		/// <summary>
		/// Decompresses the written archive with the tool's own flags. Gunzip then expects the PDF
		/// at Settings.downsDirectory plus the name it read from the archive.
		/// </summary>
		private void GunzipPdf(string archive)
		{
			Process myCommand = new Process();
			myCommand.StartInfo.FileName = Settings.gzip;
			myCommand.StartInfo.Arguments = "-dfN " + archive;
			myCommand.StartInfo.UseShellExecute = false;
			myCommand.StartInfo.CreateNoWindow = true;
			myCommand.Start();
			myCommand.WaitForExit();
			myCommand.Close();
			myCommand = null;
		}

		/// <summary>
		/// Returns the decompressed text from standard output and deletes the archive afterwards.
		/// </summary>
		private string GunzipPs(string archive)
		{
			Process myCommand = new Process();
			myCommand.StartInfo.FileName = Settings.gzip;
			myCommand.StartInfo.Arguments = "-cd " + archive;
			myCommand.StartInfo.UseShellExecute = false;
			myCommand.StartInfo.CreateNoWindow = true;
			myCommand.StartInfo.RedirectStandardOutput = true;
			myCommand.Start();
			string output = myCommand.StandardOutput.ReadToEnd();
			myCommand.WaitForExit();
			File.Delete(archive);
			myCommand.Close();
			myCommand = null;
			return output;
		}

		/// <summary>
		/// Reads the stored file name from the downloaded bytes, checks it and writes the archive.
		/// The archive is decompressed, and the result is routed by that name's extension. A name
		/// that is not permitted ends the method before anything is written to disk.
		/// </summary>
		private void Gunzip()
		{
			Settings.form.statusBarPanel1.Text = "Unpacking...";
			Statistics.archivesChecked++;
			string fileName = null;
			int i;
			// Bytes are read from index 10 up to the first zero byte. If byte 10 is already zero,
			// fileName stays null, and ToLower throws an exception that Search logs.
			for(i = 10; content[i] != 0; i++)
				fileName += (char)content[i];
			fileName = fileName.ToLower();
			if(!IsPermittedFormat(fileName) || !IsLocalEntryName(fileName))
				return;
			string output = null;
			string archive = Settings.gzFile;
			WriteContentToFile(archive);
			content = null;

			DateTime startTime = DateTime.Now;
			if(fileName.EndsWith(".pdf"))
				GunzipPdf(archive);
			else
				output = GunzipPs(archive);
			DateTime endTime = DateTime.Now;
			IOoperation.CountTime(startTime,endTime,"Decompression time:");
			
			string origURL = URL;
			// The entry is reported as "archive-URL/name", as in the other archive handlers.
			URL += '/' + fileName;

			IOoperation.WriteLine("\t" + URL);
			if(fileName.EndsWith(".pdf"))
				SearchPdf(Settings.downsDirectory + fileName);
			else if(fileName.EndsWith(".ps"))
				SearchPs(null, output);
			else
			{
				URL = origURL;
				SearchForReferences(null, output);
			}
		}

		/// <summary>
		/// Reads the whole file into content, looping because Read may return fewer bytes than
		/// asked for. The file length has to fit in an int.
		/// </summary>
		private void ReadFromFileToContent(string file)
		 {
			FileStream readFile = new FileStream(file, FileMode.Open, FileAccess.Read);
			int max = (int) readFile.Length;
			int totalRead = 0;
			int bytesSizeRemains = max;
			int bytesRead;

			content = null;
			byte []arrayBytes = new byte[max];
			while ((bytesRead = readFile.Read(arrayBytes, totalRead, bytesSizeRemains)) > 0)
			{
				totalRead += bytesRead;
				bytesSizeRemains -= bytesRead; 
			}
			content = arrayBytes;
			arrayBytes = null;
			readFile.Close();
			readFile = null;
		}

		/// <summary>
		/// The PostScript comes from a file, which is read and then deleted, from given text, or
		/// from content. The text is piped to the pstotext tool, and the output goes to the keyword
		/// search even when the tool reported errors.
		/// </summary>
		private void SearchPs(string file, string contentString)
		{
			Settings.form.statusBarPanel1.Text = "Extracting text...";
			// Setting the attributes to Archive clears any read-only flag, so the following
			// File.Delete can remove the file.
			if(file != null)
			{
				ReadFromFileToContent(file);
				File.SetAttributes(file, FileAttributes.Archive);
				File.Delete(file);
			}

			if(contentString == null)
				contentString = GetStringFromContent();

			DateTime startTime = DateTime.Now;
			Process myCommand = new Process();
			myCommand.StartInfo.FileName = Settings.pstotext;
			myCommand.StartInfo.UseShellExecute = false;
			myCommand.StartInfo.CreateNoWindow = true;
			myCommand.StartInfo.RedirectStandardInput = true;
			myCommand.StartInfo.RedirectStandardOutput = true;
			myCommand.StartInfo.RedirectStandardError = true;
			myCommand.Start();

			// Closing standard input marks the end of the document for the tool.
			myCommand.StandardInput.Write(contentString);
			myCommand.StandardInput.Close();
			contentString = null;
			string output = null;
			string error = null;
			ReadOutputAndError(myCommand.StandardOutput, myCommand.StandardError, out output, out error);
			myCommand.WaitForExit();

			DateTime endTime = DateTime.Now;
			IOoperation.CountTime(startTime,endTime,"Text extraction time:");

			Statistics.psPdfChecked++;
			// For this tool, any text on standard error counts as a failure. The timing statistics
			// are kept only for clean runs.
			if(error != "")
			{
				Statistics.ghostscriptErrors++;
				IOoperation.WriteLine("GHOSTSCRIPT ERROR!");
				IOoperation.WriteError(URL + "\t" + error); 
			}
			else
				Statistics.CountPsPdfTime(false,startTime,endTime);

			myCommand.Close();
			myCommand = null;
			error = null;
			ScheduleSearchForKeywords(output);
		}

		/// <summary>
		/// Both pipes are drained on separate threads. The child process could block if it filled
		/// one pipe while the other was being read. Both threads are joined before their collected
		/// text is returned.
		/// </summary>
		private void ReadOutputAndError(StreamReader stdOutput, StreamReader stdError, out string output, out string error)
		{
			Concurrency outputter = new Concurrency(stdOutput);
			Concurrency errorer = new Concurrency(stdError);
			Thread outputThread = new Thread(new ThreadStart(outputter.ReadFromStreamReader));
			outputThread.Name = "Output Reader";
			Thread errorThread = new Thread(new ThreadStart(errorer.ReadFromStreamReader));
			errorThread.Name = "Error Reader";

			try
			{
				outputThread.Start();
				errorThread.Start();
			}
			catch(OutOfMemoryException oMEx)
			{
				throw oMEx;
			}
			catch(Exception ex)
			{
				StreamWriter emergency = File.AppendText("emergency.txt");
				emergency.WriteLine("In Document.ReadOutputAndError(): " + ex.Message);
				emergency.Close();
			}

			outputThread.Join();
			errorThread.Join();
			
			output = outputter.Output;
			error = errorer.Output;
		}

		/// <summary>
		/// When no file is given, the downloaded bytes are first written to the downloads directory
		/// under the address's last segment. pdftotext writes the text to standard output through
		/// the "-" argument. Afterwards the PDF is deleted and the text goes to the keyword search.
		/// </summary>
		private void SearchPdf(string file)
		{
			Settings.form.statusBarPanel1.Text = "Extracting text...";
			if(file == null)
			{
				file = Settings.downsDirectory + URL.Substring(URL.LastIndexOf('/') + 1);
				WriteContentToFile(file);
			}

			DateTime startTime = DateTime.Now;

			Process myCommand = new Process();
			myCommand.StartInfo.FileName = Settings.pdftotext;
			myCommand.StartInfo.Arguments = file + " -";
			myCommand.StartInfo.UseShellExecute = false;
			myCommand.StartInfo.CreateNoWindow = true;
			myCommand.StartInfo.RedirectStandardOutput = true;
			myCommand.StartInfo.RedirectStandardError = true;
			myCommand.Start();

			string output = null;
			string error = null;
			ReadOutputAndError(myCommand.StandardOutput, myCommand.StandardError, out output, out error);
			myCommand.WaitForExit();

			DateTime endTime = DateTime.Now;
			IOoperation.CountTime(startTime,endTime,"Text extraction time:");

			Statistics.psPdfChecked++;
			// For PDF files the exit code decides failure. Standard-error text on a successful run
			// is only logged, and the run still counts toward the timing statistics.
			if(myCommand.ExitCode != 0)
			{
				Statistics.ghostscriptErrors++;
				IOoperation.WriteLine("GHOSTSCRIPT ERROR!");
				IOoperation.WriteError(URL + "\t" + error);
			}
			else
			{
				if(error != "")
					IOoperation.WriteError(URL + "\t" + error);
				Statistics.CountPsPdfTime(true,startTime,endTime);
			}

			myCommand.Close();
			myCommand = null;
			error = null;

			File.SetAttributes(file, FileAttributes.Archive);
			File.Delete(file);
			ScheduleSearchForKeywords(output);
		}


		/// <summary>
		/// The text is searched for keywords first, then every href match is examined. Malformed or
		/// filtered links are skipped silently, and other errors are logged under the link. Only
		/// links on this host become References; links to other hosts reach the server queue as a
		/// side effect of ExamineReferencedURL.
		/// </summary>
		private void SearchForReferences(string file, string contentString)
		{
			if(file != null)
			{
				ReadFromFileToContent(file);
				File.SetAttributes(file, FileAttributes.Archive);
				File.Delete(file);
			}

			if(contentString == null)
				contentString = GetStringFromContent();

			ScheduleSearchForKeywords(contentString);

			Settings.form.statusBarPanel1.Text = "Getting URLs...";
			for(Match m = hrefPattern.Match(contentString) ; m.Success ; m = m.NextMatch() )
			{
				// The captured link text, for example "../b/c.html", is rewritten in place to its
				// absolute form by ExamineReferencedURL.
				string refURL = m.Groups[1].ToString();
				DocumentLocation docLocation;
				try
				{
					docLocation = ExamineReferencedURL(ref refURL);
				}
				catch(OutOfMemoryException oMEx)
				{
					throw oMEx;
				}
				catch(UriFormatException)
				{
					continue;
				}
				catch(InvalidReferenceException)
				{
					continue;
				}
				catch(Exception ex)
				{
					string exMessage = "In Document.SearchForReferences(): " + ex.Message;
					IOoperation.WriteLine("\t" + exMessage);
					IOoperation.WriteError(refURL + "\t" + exMessage);
					continue;
				}
				
				if(docLocation == DocumentLocation.OnTheServer)
					AddToReferences(refURL);
			}
		}
	}
}
