using System;
using System.IO;
using System.Diagnostics;
using System.Collections;

namespace CiteSeeker
{
	/// <summary>
	/// This class is used for searching on keyword lists.
	/// It is used for each engine that produces a stream that does not flash search results.
	/// </summary>
	public class Searcher
	{
		private string contentString;
		private int start, end;
		private string URL;
		private bool searchOK;
		private bool exception;
		private string stringsFound;
		private string fuzzyOutput;
		private string searchPart;

		public bool SearchOK
		{
			get{return searchOK;}
		}

		public bool Exception
		{
			get{return exception;}
		}

		public string StringsFound
		{
			get {return stringsFound;}
		}

		public Searcher (string contentString, int start, int end, string URL)
		{
			this.contentString = contentString;
			this.start = start;
			this.end	 = end;
			this.URL			 = URL;
			searchOK			 = false;
			exception			 = false;
			stringsFound	 = null;
			fuzzyOutput		 = null;
			searchPart		 = null;
		}

		/// <summary>
		/// Runs fstrcmp.exe on a temp file that holds the similarity, the pattern and the text, one
		/// per line. Returns 1 on a match, with output set to the two lines after the first, joined
		/// by a tab. Returns 0 for no match and -1 for anything else. The temp file names are
		/// fixed, so calls must not overlap.
		/// </summary>
		private int SearchFuzzy (double minSimilarity, string searchString, string contentString, ref string output)
		{
			// get rid of commas in minSimilarity
			string minSimilarityStr = minSimilarity.ToString ();
			// Only the first comma is replaced, so 0,85 becomes 0.85.
			int commaLocation = minSimilarityStr.IndexOf (",");
			if (commaLocation != -1)		// comma found
			{
				minSimilarityStr = minSimilarityStr.Remove (commaLocation, 1);
				minSimilarityStr = minSimilarityStr.Insert (commaLocation, ".");	// the above two steps convert a culture-specific numeric value to one acceptable by all cultures
			}
		
			// open up a file
			StreamWriter sw = File.CreateText (Settings.tempFile2);
		
			// write to this file
			sw.WriteLine (minSimilarityStr);
			sw.WriteLine (searchString);
			sw.WriteLine (contentString);
			sw.Close();		// close the file
		
			// now start processing
			Process fastProcess = new Process();
			fastProcess.StartInfo.FileName = Settings.fstrcmp;
			fastProcess.StartInfo.Arguments = Settings.tempFile2 + " " + Settings.tempFile1;
			fastProcess.StartInfo.UseShellExecute = false;
			fastProcess.StartInfo.CreateNoWindow = true;
			
			fastProcess.Start();
			fastProcess.WaitForExit ();

			// open the file with a reader; a perfect match (similarity = 100%) leaves no file
			TextReader sr = File.Exists (Settings.tempFile1) ? (TextReader) File.OpenText (Settings.tempFile1) : new StringReader ("OK.\n1\n" + searchString);
			// read into output
			output = sr.ReadToEnd ();
			try
			{
				sr.Close ();
				File.Delete (Settings.tempFile1);
				File.Delete (Settings.tempFile2);
			}
			catch	// usually catches an exception when file deletion fails because the process has already deleted the file or has not created it at all (happens when similarity = 100% between searchString & contentString)
			{}	// do nothing since no error message is necessary

			fastProcess.Close ();
			fastProcess = null;

			if (output.IndexOf ("OK.") != -1)		// fuzzy match found
			{	// get similarity, content and pattern from output
				StringReader sR	 = new StringReader (output);
				sR.ReadLine ();
				output = sR.ReadLine()+"\t"+sR.ReadLine();	// get similarity, content and pattern
				return 1;
			}
			else if (output.IndexOf ("Not found.") != -1)	// no match found
				return 0;
			else
				return -1;	// exception found during processing
		} // end of SearchFuzzy()

		/// <summary>
		/// True when position is closer than minExactSearchDistance to any stored offset. With a
		/// limit of 50 and offsets {100}, 140 is too close and 150 is not.
		/// </summary>
		private bool IsTooClose (int position, ArrayList positions)
		{
			for (int i = 0; i < positions.Count; i++)
			{
				if (Math.Abs(position-(int)positions[i]) < Settings.minExactSearchDistance)
				{
					return true;	// there is already an offset near this
				}
			}
			return false;
		} // end of IsTooClose ()

		/// <summary>
		/// Checks keyword entries from start through end, both inclusive. Each author is searched
		/// from the end of the text backwards. The text after each accepted hit is tested against
		/// that entry's publications.
		/// </summary>
		public void SearchForKeywords ()
		{
			try
			{
				// check if contentString is appropriate (not null or length 0)
				if (contentString == null || contentString.Length == 0)
				{
					return;		// do nothing
				}

				// do the searching
				for (int i = start; i <= end; i++)
				{
					AuthorsAndPublications entry	 = (AuthorsAndPublications)(Settings.keywords[i]);
					// Offsets are shared by all authors of one entry, so a hit near another
					// author's accepted hit is skipped.
					ArrayList offsets = new ArrayList ();
					for (int j = 0; j < entry.Authors.Count; j++)
					{
						string author	 = (string)(entry.Authors[j]);
						// find the hits of this author
						int index = contentString.Length-1, previousIndex = -1;	// check author backwards in list (gives chance for publications correctly)
						while ((index = contentString.LastIndexOf (author, index)) != -1)
						{
							// previousIndex still moves here, so a run of closely spaced hits
							// keeps at most the last one in the text.
							if (previousIndex != -1 && previousIndex-index < Settings.minExactSearchDistance)
							{// this hit is too near to the previous one and therefore likely a false hit
								previousIndex = index;
							}
							else
							{
								previousIndex = index;

								// see if there is already an offset near this hit
								if (!IsTooClose (index, offsets))
								{	// as long as this offset is not too close to other offsets, add this offset
									offsets.Add (index);

									Server.WaitOnPause ();

									index += author.Length;
									// This break also ends the scan of this author's earlier hits.
									if (index >= contentString.Length)	// index out of range
									{
										break;
									}
									// get the searchPart = the part of contentString after the author, included in this work
									searchPart = contentString.Substring (index, (contentString.Length-index > Settings.fuzzySearchPartLength ? Settings.fuzzySearchPartLength : contentString.Length-index));
									index -= author.Length;	// so that the next author search can continue

									// remove extra whitespace from searchPart
									searchPart = Document.ReduceWhiteSpace (ref searchPart);

									// A limit of 1 means exact substring matching; any other value
									// is passed to the tool as the minimum similarity. In both
									// modes only the first matching publication is recorded for
									// each hit.
									if (Settings.fuzzyLimit == 1)
									{		// exact search
										for (int k = 0; k < entry.Publications.Count; k++)
										{
											if (searchPart.IndexOf ((string)entry.Publications[k]) != -1)
											{
												IOoperation.WriteLine ("\tSearch successful on "+entry.Authors[j]+": "+entry.Publications[k]);
												searchOK = true;
												stringsFound += "\t"+entry.Authors[j]+": "+entry.Publications[k];
												break;
											}	// end of if
										}	// end of for k
									}	// end of if
									else
									{	// fuzzy search
										for (int k = 0; k < entry.Publications.Count; k++)
										{
											try
											{
												if (SearchFuzzy(Settings.fuzzyLimit, (string)(entry.Publications[k]), searchPart, ref fuzzyOutput) == 1)
												{	// search successful
													IOoperation.WriteLine ("\tSearch successful on "+entry.Authors[j]+": "+entry.Publications[k]+"\t\t"+fuzzyOutput);
													searchOK = true;
													stringsFound += "\t"+entry.Authors[j]+": "+entry.Publications[k]+"\t"+fuzzyOutput;
													break;
												}	// end of if
											}	// end of try
											catch (OutOfMemoryException oMe)
											{throw oMe;}
											catch (Exception e)
											{
												string message = "In Concurrency.SearchForKeywords(): Exception while searching for "+entry.Publications[k]+"  "+e.Message;
												IOoperation.WriteLine ("\t"+message);
												IOoperation.WriteError (URL+"\t"+message);
												// The error is flagged and the next publication is
												// still tried.
												exception = true;
											}	// end of catch
										}	// end of for k
									}	// end of else
								}	// end of if not too close to other hits
							}	// end of if not too near to previous hit
						}	// end of while
					}	// end of for j
				}	// end of for i
			} // end of try
			catch (OutOfMemoryException oMe)
			{throw oMe;}
			catch (Exception e)
			{
				// Any other error ends the whole search, and results found so far are kept.
				StreamWriter sw = File.AppendText ("emergency.txt");
				sw.WriteLine ("In Searcher.SearchForKeywords(): "+e.Message);
				sw.Close();
			}
		} // end of SearchForKeywords ()
	} // end of Searcher class
} // end of namespace
