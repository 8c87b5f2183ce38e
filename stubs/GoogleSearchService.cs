// STAND-IN for the SOAP proxy of the retired Google Web APIs (namespace Google_Web_APIs_Demo.Google),
// a service that was shut down and cannot be had. It answers from a local index file in the working
// folder, google.txt: one page a line, its URL, a tab, the page's text. Only the members that
// CiteSeeker calls are here. The key is not checked (the stand-in has no accounts).
using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace Google_Web_APIs_Demo.Google
{
	public class ResultElement
	{
		public string URL;
	}

	public class GoogleSearchResult
	{
		public ResultElement[] resultElements;
	}

	public class GoogleSearchService
	{
		public const string indexFile = "google.txt";

		/// <summary>
		/// Each term of q is a word or a quoted phrase; "a OR b" takes either. A page matches when
		/// its text holds every term, case-insensitive. Returns the matches from index start, at
		/// most maxResults of them, in the file's order. Throws when there is no index file.
		/// </summary>
		public GoogleSearchResult doGoogleSearch(string key, string q, int start, int maxResults, bool filter,
			string restrict, bool safeSearch, string lr, string ie, string oe)
		{
			// each term is the list of its alternatives
			ArrayList terms = new ArrayList();
			bool isAlternative = false;
			foreach(Match match in Regex.Matches(q, "\"([^\"]*)\"|(\\S+)"))
			{
				string term = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
				if(!match.Groups[1].Success && term == "OR")
				{
					isAlternative = terms.Count > 0;
					continue;
				}
				if(!isAlternative)
					terms.Add(new ArrayList());
				((ArrayList) terms[terms.Count - 1]).Add(term.ToLower());
				isAlternative = false;
			}

			ArrayList matches = new ArrayList();
			foreach(string line in File.ReadAllLines(indexFile))
			{
				int tab = line.IndexOf('\t');
				if(tab == -1)
					continue;
				string text = line.Substring(tab + 1).ToLower();
				bool isMatch = true;
				foreach(ArrayList alternatives in terms)
				{
					bool isFound = false;
					foreach(string alternative in alternatives)
						isFound |= text.IndexOf(alternative) != -1;
					isMatch &= isFound;
				}
				if(isMatch)
				{
					ResultElement element = new ResultElement();
					element.URL = line.Substring(0, tab);
					matches.Add(element);
				}
			}

			GoogleSearchResult result = new GoogleSearchResult();
			int count = Math.Max(0, Math.Min(maxResults, matches.Count - start));
			result.resultElements = new ResultElement[count];
			if(count > 0)
				matches.CopyTo(start, result.resultElements, 0, count);
			return result;
		}
	}
}
