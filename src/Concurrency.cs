using System;
using System.IO;
using System.Threading;		// for Thread
using System.Diagnostics;	// for Process

namespace CiteSeeker
{
	/// <summary>
	/// This class and those inherited from it are responsible for concurrent search engines
	/// eg. This class reads the contents of a search engine's stream reader.
	/// </summary>
	public class Concurrency
	{
		private StreamReader streamReader;
		private string output;

		public string Output
		{
			get
			{return output;}
		}

		public Concurrency (StreamReader streamReader)
		{
			this.streamReader = streamReader;

			output = null;
		}

		/// <summary>
		/// Reads the whole stream and lowercases it. On any error except running out of memory, the
		/// message goes to emergency.txt and Output stays null.
		/// </summary>
		public void ReadFromStreamReader ()
		{
			try
			{
				output = streamReader.ReadToEnd().ToLower();
			}
			catch (OutOfMemoryException oMe)
			{throw oMe;}
			catch (Exception e)
			{
				StreamWriter sw = File.AppendText ("emergency.txt");
				sw.WriteLine ("In Concurrency.ReadFromStreamReader(): "+e.Message);
				sw.Close();
			}
		} // end of ReadFromStreamReader()
	} // end of Concurrency class
} // end of namespace
