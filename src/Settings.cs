/*
 * Holds the program's shared configuration as static members: relative paths for working
 * directories, logs, inputs, data and downloads, names of helper executables, numeric limits, form
 * and object references, and runtime flags. InitializeSettings marks a run as started, creates the
 * working directories, opens each log through CreateOrOpenFile so that it gains a timestamp header
 * line, and then closes the four main writers again. The debug writer, when opened, stays open
 * until Finalize closes it. InitializeGoogleKeywords and InitializePermittedFormats each replace
 * their list with a new fixed set, so calling either one again discards anything added since.
 */
namespace CiteSeeker
{
	using System;
	using System.IO;
	using System.Collections;

	public class Settings
	{
		// GENERAL SETTINGS
        public const string  logsDirectory 			            = "LOGS/";	
        /// <summary>
        /// Directory paths are relative, so they resolve against the process's current working
        /// directory, and each ends with a slash.
        /// </summary>
        public const string  inputsDirectory 			        = "INPUTS/";	
        public const string  dataDirectory 				        = "DATA/";								
        public const string  downsDirectory 			        = "DOWNS/";							
        public const string  tempDirectory 				        = "TEMP/";								

		// OUTPUT FILES
        public const string  emailsLogFile 			            = @"LOGS/emails.log";
        /// <summary>
        /// Each file path repeats its directory's text as a literal instead of building on the
        /// directory constants, so renaming a directory means editing both places.
        /// </summary>
        public const string  summaryLogFile 			        = @"LOGS/summary.log";
        public const string  successLogFile 			        = @"LOGS/success.log";
        public const string  errorLogFile 				        = @"LOGS/errors.log";
        public const string  debugLogFile 				        = @"LOGS/debug.log";
        public const string  completedLogFile 			        = @"LOGS/completed.log";				

		// INPUT FILES
        public const string  startPointsFile 			        = @"INPUTS/startpoints.txt";			
        public const string  searchStringsFile		            = @"INPUTS/searchstrings.txt";			
		public const string  forbiddenDomainsFile		        = @"INPUTS/forbiddendomains.txt";		
		public const string  stayWithinDomainsFile		        = @"INPUTS/staywithindomains.txt";		

		// LOCAL DATA FILES
        public const string  pendingServersQueueFile            = @"DATA/pendingServersQueue.dat";
        public const string  completedServersTableFile          = @"DATA/completedServersTable.dat";
		public const string  currentServerFile 			        = @"DATA/currentServer.dat";			

		// LOCAL TEMP FILES
        public const string  zipFile 					        = @"DOWNS/cstemp01.zip";
        public const string  gzFile 					        = @"DOWNS/cstemp01.gz";
        public const string  tarFile 					        = @"DOWNS/cstemp01.tar";
        public const string  tgzFile 					        = @"DOWNS/cstemp01.tgz";
        public const string  tempFile1 					        = @"TEMP/cstemp01.txt";					
        public const string  tempFile2 					        = @"TEMP/cstemp02.txt";					
        public const string  tempFile3 					        = @"TEMP/cstemp03.txt";					

		// OTHER FILES
        public const string  thisProgram 				        = @"CiteSeeker.exe";					
		public const string	 configFile							= @"CiteSeeker.cfg";					
        public const string  unzip 						        = "pkunzip.exe";						
        public const string  gzip 						        = "gzip.exe";							
        public const string  tar 						        = "tar-11~1.exe";						
		public const string  pstotext					        = @"pstotxt3.exe";						
		public const string  pdftotext					        = @"pdftotext.exe";						
		public const string	 fstrcmp							= @"fstrcmp.exe";						
		
		public const int     maxGoogleQueryTerms 		    = 10;									
        public const int     maxUriSegments                     = 10;                                   
        public const int     maxSameUriSegments                 = 2;                                    
		public const int	 paperHeaderLength	                = 100;		

        // VARIABLES

		// FILE STREAMS
		public static StreamWriter successLog;
		public static StreamWriter summaryLog;
		public static StreamWriter errorLog;
		public static StreamWriter emailsLog;
		public static StreamWriter debugLog;
		public static StreamWriter completedLog;

		// LAST STATUS BAR MESSAGE (USED TO TEMPORARILY CHANGE STATUS BAR MESSAGE)
		public static string textBoxBackBuffer;

		// FORMS
		public static MainForm		form;
		public static SettingsForm	settingsForm;
		public static AboutForm		aboutForm;
		public static MemoryUsageForm  memoryUsageForm;

        // OBJECTS
        public static Server        currentServer;
        public static ArrayList     permittedFormats;
        public static ArrayList		googleKeywords;
		public static ArrayList		keywords;

        // VALUES CONFIGURABLE FROM GUI (LOADED FROM CONFIG FILE)
        public static int           flushInterval                   = 100;
        public static double        fuzzyLimit                      = 0.75;							
        public static int			fuzzySearchPartLength			= 200;				
        public static int			minExactSearchDistance			= 30;					
        public static int           windowBufferSize                = 300;                  
		public static int			swapBuffersInterval				= 50;
		public static int			maxGoogleResults				= 10;

        // DEBUG MODE
        public static bool          isDebugMode                     = true;                 
        
        // RESUMED SEARCH
        public static bool          isResumedSearch                 = false;                

        // BOOLEAN VARIABLES
        public static bool          isGoogleEnabled                 = true;                 
        public static bool          isRunning                       = false;                
        public static bool          isPaused                        = false;                
        public static bool          isGoogleFiltered                = true;                 
        public static bool          isCurrentServerSkipped          = false;                

        // SUPPORTED PROTOCOLS
        public static readonly string[] supportedProtocols  = { "http://", "https://", "file://" };

        // FORBIDDEN DOMAINS
        public static string[]      forbiddenDomains                = null;

        // STAY WITHIN DOMAINS
        public static string[]      stayWithinDomains               = null;

        // GOOGLE API KEY
		public static string		googleKey						= @"YOUR_GOOGLE_API_KEY";	
		public static string		referencesIntroduction			= "references".ToLower();				

		// STATIC METHODS
        public static void InitializeSettings()
        {
            // INITIALIZE
            isRunning = true;
            // The skip flag is reset on every start, so a skip requested in an earlier run does
            // not carry over.
            isCurrentServerSkipped = false;

            // Any failure while creating directories or opening logs lands in the catch blocks
            // below instead of reaching the caller.
            try
            {
                // CREATE DIRECTORIES
                CreateDirectories();

                // OPEN LOG FILES
                successLog		= CreateOrOpenFile(successLogFile);						
                summaryLog		= CreateOrOpenFile(summaryLogFile);						
                errorLog		= CreateOrOpenFile(errorLogFile);						
                completedLog	= CreateOrOpenFile(completedLogFile);					

                // DEBUG MODE
				if(isDebugMode)
				{
					debugLog	= CreateOrOpenFile(debugLogFile);	
				}
			}
			catch(OutOfMemoryException exception)
			{
				// Out-of-memory is passed to the caller instead of being reported as a log-opening
				// error.
				throw exception;
			}
			catch
			{
                // One message covers every other failure, whichever directory or file caused it.
                string message = @"In Statistics.Settings(): Error opening log files.";							
				IOoperation.WriteLine("\t" + message);
                // The error writer is still null when its own opening failed on a first run, so
                // writing the error is only attempted once that writer has been assigned.
                if (Settings.errorLog != null)
                {
                    IOoperation.WriteError(message);															
				}
			}

			// CLOSE OPENNED LOG FILES
			try
			{
				// Closing right after opening leaves each file holding just its new timestamp
				// line, and the closed writers stay in the static fields. An exception from any
				// Close is swallowed, and the Close calls after it in this block do not run.
				successLog.Close();						
				summaryLog.Close();						
				errorLog.Close();						
				completedLog.Close();					
			}
			catch
			{}
        }

		/// <summary>
		/// Directory.CreateDirectory does nothing for a directory that already exists, so this can
		/// run at the start of every search.
		/// </summary>
		public static void CreateDirectories()
		{
            // CREATE DIRECTORIES
            Directory.CreateDirectory(logsDirectory);
            Directory.CreateDirectory(dataDirectory);
            Directory.CreateDirectory(downsDirectory);
			Directory.CreateDirectory(tempDirectory);
		}
		
		/// <summary>
		/// The keyword list is rebuilt with three fixed entries on every call.
		/// </summary>
		public static void InitializeGoogleKeywords()
		{
			// INITIALIZE
			googleKeywords		= new ArrayList();

			// KEYWORDS
			googleKeywords.Add("computer graphics");
			googleKeywords.Add("visualization");
			googleKeywords.Add("parallel processing");
		}

        /// <summary>
        /// Entries are lower case with a leading dot, so any comparison against them needs an
        /// extension in the same form.
        /// </summary>
        public static void InitializePermittedFormats()
        {
			// INITIALIZE
            permittedFormats    = new ArrayList(); 

            // FORMATS
            permittedFormats.Add(".htm");
            permittedFormats.Add(".html");
            permittedFormats.Add(".shtml");
            permittedFormats.Add(".dhtml");
            permittedFormats.Add(".xml");						
			permittedFormats.Add(".php");
            permittedFormats.Add(".php3");
            permittedFormats.Add(".php4");
            permittedFormats.Add(".asp");
            permittedFormats.Add(".aspx");
            permittedFormats.Add(".txt");
            permittedFormats.Add(".rtf");
            permittedFormats.Add(".doc");
            permittedFormats.Add(".ppt");
            permittedFormats.Add(".pdf");
            permittedFormats.Add(".ps");

			// Archive and compressed extensions are listed after the document formats.
			permittedFormats.Add(".zip");
			permittedFormats.Add(".gz");
            permittedFormats.Add(".z");
            permittedFormats.Add(".tar");
            permittedFormats.Add(".tgz");
            permittedFormats.Add(".taz");
        }

        // CREATE OR OPEN FILE FOR WRITING AND RETURN STREAMWRITER
		private static StreamWriter CreateOrOpenFile(string file)						
		{
			StreamWriter output;
			// An existing log is appended to, so earlier runs' entries are kept, and a missing one
			// is created.
			if(File.Exists(file))
			{
				output = File.AppendText(file);
			}
			else
			{
				output = File.CreateText(file);
			}

			DateTime currentTime = DateTime.Now;			
			// Date and time parts are not zero-padded, so a time of nine hours, seven minutes and
			// three seconds prints as 9:7:3 between the rows of asterisks.
			output.WriteLine("**********\t" + currentTime.Day + "." + currentTime.Month + "." + currentTime.Year + "  " + currentTime.Hour + ":" + currentTime.Minute + ":" + currentTime.Second + "\t**********");
 
			return output;
		}

        /// <summary>
        /// Only the debug log is closed here, because InitializeSettings has already closed the
        /// other writers.
        /// </summary>
        public static void Finalize()
        {
			// the debug log stays null when an earlier log failed to open on the first search
			if(isDebugMode && debugLog != null)
			{
				debugLog.Close();	
			}
        }
	};
};
