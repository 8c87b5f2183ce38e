/*
 * Test helpers that let CiteSeeker run against a local web server inside a throwaway working
 * folder. LoopbackServer answers HTTP requests from its Pages table, logs each requested path and
 * can hold a response until the test releases it. Scratch changes the process's current directory
 * and the static Settings, so tests run one at a time, as the assembly attribute sets.
 * ModalCloser's timer ticks only while the UI thread pumps messages, as WaitFor does through
 * Application.DoEvents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CiteSeeker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CiteSeeker.Tests
{
	/// <summary>
	/// A web server on 127.0.0.1 at a port picked at run time, serving the pages put in it. A path
	/// in Holds is answered only once the test sets its gate.
	/// </summary>
	public class LoopbackServer : IDisposable
	{
		public readonly Dictionary<string, byte[]> Pages = new Dictionary<string, byte[]>();
		public readonly Dictionary<string, ManualResetEventSlim> Holds = new Dictionary<string, ManualResetEventSlim>();
		public readonly List<string> Requests = new List<string>();
		public readonly string Root;
		private readonly HttpListener listener = new HttpListener();

		public LoopbackServer()
		{
			// Binding to port 0 lets the system choose a free port, which is read back and
			// released before HttpListener registers it as the prefix.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
			Root = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(Root);
			listener.Start();
			// A background thread does not keep the test process alive once the tests end.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Add(string path, string text)
		{
			Pages[path] = Encoding.ASCII.GetBytes(text);
		}

		private void Serve()
		{
			while(listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch { return; }
				// Each request is answered on a pool thread, so a request waiting on its gate does
				// not stop later requests from being accepted.
				ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
			}
		}

		private void Answer(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath;
			lock(Requests) Requests.Add(path);
			ManualResetEventSlim gate;
			// A path with no gate is answered at once; a gated one blocks this pool thread until
			// the test calls Set.
			lock(Holds) Holds.TryGetValue(path, out gate);
			if(gate != null)
				gate.Wait();
			byte[] body;
			// A path not in Pages gets status 404 with an empty body.
			if(!Pages.TryGetValue(path, out body))
			{
				context.Response.StatusCode = 404;
				body = new byte[0];
			}
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		public bool WasRequested(string path)
		{
			lock(Requests) return Requests.Contains(path);
		}

		public void Dispose()
		{
			// Releasing every gate lets any held request finish before the listener closes.
			lock(Holds) foreach(ManualResetEventSlim gate in Holds.Values) gate.Set();
			listener.Close();
		}
	}

	/// <summary>
	/// A scratch working folder with INPUTS/, the helper tools as the build lays them out, a new
	/// MainForm in Settings.form and the settings a new program starts with.
	/// </summary>
	public class Scratch : IDisposable
	{
		public readonly string Folder;
		private readonly string oldFolder = Directory.GetCurrentDirectory();

		public Scratch(string startPoints, string searchStrings)
		{
			Folder = Path.Combine(Path.GetTempPath(), "citeseeker-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Folder, "INPUTS"));
			// Copies the helper executables from the test output folder, leaving out those whose
			// names contain CiteSeeker or testhost.
			foreach(string tool in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe"))
				if(!tool.Contains("CiteSeeker") && !tool.Contains("testhost"))
					File.Copy(tool, Path.Combine(Folder, Path.GetFileName(tool)));
			// From here on, relative paths such as INPUTS/startpoints.txt resolve inside the
			// scratch folder until Dispose restores the old directory.
			Directory.SetCurrentDirectory(Folder);
			Write("INPUTS/startpoints.txt", startPoints);
			Write("INPUTS/searchstrings.txt", searchStrings);

			// Settings are static and outlive a test, so each Scratch resets them to the values a
			// new program starts with.
			Settings.form = new MainForm();
			Settings.InitializePermittedFormats();
			Settings.InitializeGoogleKeywords();
			Settings.fuzzyLimit = 1;
			Settings.flushInterval = 100;
			Settings.maxGoogleResults = 10;
			Settings.isGoogleEnabled = false;
			Settings.isDebugMode = true;
			Settings.isPaused = false;
			Settings.isResumedSearch = false;
			Settings.stayWithinDomains = null;
			Settings.forbiddenDomains = null;
		}

		public void Write(string file, string text)
		{
			File.WriteAllText(file, text);
		}

		public string Read(string file)
		{
			// A file that does not exist reads as an empty string, not an exception.
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		/// <summary>Runs Application.DoEvents until condition holds or 60 seconds pass.</summary>
		public static void WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(60);
			while(!condition())
			{
				// A failed Assert throws, so the test fails after 60 seconds instead of hanging.
				Assert.True(DateTime.Now < end, "timed out");
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(oldFolder);
			Settings.form.Dispose();
			// A failure to delete the folder is ignored.
			try { Directory.Delete(Folder, true); } catch {}
		}
	}

	/// <summary>
	/// Closes each modal window that opens, as a user's OK would, keeping its
	/// caption and the texts of its controls.
	/// </summary>
	public class ModalCloser : IDisposable
	{
		public readonly List<string> Texts = new List<string>();
		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

		public ModalCloser()
		{
			timer.Interval = 100;
			timer.Tick += delegate
			{
				// OpenForms is copied first because closing a form changes the collection while it
				// is being walked.
				foreach(Form form in new System.Collections.ArrayList(Application.OpenForms))
				{
					if(!form.Modal || !form.Visible)
						continue;
					string text = form.Text;
					foreach(Control control in form.Controls)
						text += "\n" + control.Text;
					Texts.Add(text);
					form.Close();
				}
			};
			timer.Start();
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
