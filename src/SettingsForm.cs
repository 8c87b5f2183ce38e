/*
 * Edits the static fields of Settings named in fieldNames, plus the keyword list, and stores them
 * in a name=value text file. The constructor reads each field by reflection and gives it a check
 * box if it is a bool, otherwise a text box. OK parses every control with Parse before writing any
 * field, then calls SaveConfig. LoadConfig reads the same format back through the same Parse,
 * using the invariant culture on both sides so that numbers round-trip on any locale.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;

namespace CiteSeeker
{
	/// <summary>
	/// Shows and edits the values of Settings configurable from the GUI and keeps them in
	/// Settings.configFile, one name=value a line.
	/// </summary>
	public class SettingsForm : Form
	{
		// THE FIELDS OF Settings SHOWN HERE, ONE CONTROL EACH
		public static readonly string[] fieldNames = { "flushInterval", "fuzzyLimit", "fuzzySearchPartLength",
			"minExactSearchDistance", "maxGoogleResults", "isDebugMode", "isGoogleEnabled", "isGoogleFiltered", "googleKey" };
		private const string googleKeywordName = "googleKeywords";

		public Control[] valueControls;
		public TextBox textBoxGoogleKeywords;
		public Button buttonOK;
		public Button buttonCancel;

		public SettingsForm()
		{
			// Rows are 26 pixels apart starting at 10, so the nine fields end at 244. The keyword
			// box sits at 244, and top then grows by 90 to 334 for the buttons, which gives a
			// client height of 374.
			int top = 10;
			valueControls = new Control[fieldNames.Length];
			for(int i = 0; i < fieldNames.Length; i++, top += 26)
			{
				object value = typeof(Settings).GetField(fieldNames[i]).GetValue(null);
				if(value is bool)
				{
					CheckBox checkBox = new CheckBox();
					checkBox.Checked = (bool) value;
					valueControls[i] = checkBox;
				}
				else
				{
					valueControls[i] = new TextBox();
					// Invariant formatting writes numbers the way Parse reads them back.
					valueControls[i].Text = Convert.ToString(value, CultureInfo.InvariantCulture);
				}
				valueControls[i].SetBounds(180, top, 200, 22);
				AddLabel(fieldNames[i], top);
				Controls.Add(valueControls[i]);
			}

			AddLabel("Google keywords:", top);
			textBoxGoogleKeywords = new TextBox();
			textBoxGoogleKeywords.Multiline = true;
			textBoxGoogleKeywords.ScrollBars = ScrollBars.Vertical;
			// The cast needs every item in the keyword list to be a string.
			textBoxGoogleKeywords.Lines = (string[]) Settings.googleKeywords.ToArray(typeof(string));
			textBoxGoogleKeywords.SetBounds(180, top, 200, 80);
			Controls.Add(textBoxGoogleKeywords);
			top += 90;

			buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.SetBounds(180, top, 95, 26);
			// OK has no DialogResult of its own, so a click closes the dialog only when
			// buttonOK_Click sets one after every value has parsed.
			buttonOK.Click += new EventHandler(buttonOK_Click);
			buttonCancel = new Button();
			buttonCancel.Text = "Cancel";
			buttonCancel.SetBounds(285, top, 95, 26);
			buttonCancel.DialogResult = DialogResult.Cancel;
			Controls.Add(buttonOK);
			Controls.Add(buttonCancel);

			Text = "Settings";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			AcceptButton = buttonOK;
			CancelButton = buttonCancel;
			ClientSize = new System.Drawing.Size(400, top + 40);
		}

		private void AddLabel(string text, int top)
		{
			Label label = new Label();
			label.Text = text;
			label.SetBounds(10, top + 3, 165, 20);
			Controls.Add(label);
		}

		/// <summary>
		/// Converts text to the type of the named field of Settings; throws if it doesn't parse.
		/// </summary>
		private static object Parse(string name, string text)
		{
			FieldInfo field = typeof(Settings).GetField(name);
			// Trimming drops stray spaces; for a bool field, ChangeType accepts "True" or "False"
			// in any case, which is what a check box's Checked.ToString() gives.
			object value = Convert.ChangeType(text.Trim(), field.FieldType, CultureInfo.InvariantCulture);
			// the search divides by flushInterval
			if(name == "flushInterval" && (int) value < 1)
				throw new FormatException("It must be at least 1.");
			return value;
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			object[] values = new object[fieldNames.Length];
			// i is declared outside the loop so the catch can name the field that failed.
			int i = 0;
			try
			{
				for(i = 0; i < fieldNames.Length; i++)
				{
					values[i] = Parse(fieldNames[i], valueControls[i] is CheckBox ?
						((CheckBox) valueControls[i]).Checked.ToString() : valueControls[i].Text);
				}
			}
			catch(Exception exception)
			{
				MessageBox.Show("The value of " + fieldNames[i] + " is not valid. " + exception.Message,
					"Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Fields are assigned only after every value has parsed, so one bad entry leaves all
			// of Settings unchanged.
			for(i = 0; i < fieldNames.Length; i++)
			{
				typeof(Settings).GetField(fieldNames[i]).SetValue(null, values[i]);
			}
			Settings.googleKeywords = new ArrayList();
			// Blank lines are dropped and each keyword is trimmed, so the saved list has no empty
			// entries.
			foreach(string keyword in textBoxGoogleKeywords.Lines)
			{
				if(keyword.Trim() != "")
					Settings.googleKeywords.Add(keyword.Trim());
			}
			SaveConfig();
			DialogResult = DialogResult.OK;
		}

		public static void SaveConfig()
		{
			// CreateText replaces any existing file; each field gets one name=value line, followed
			// by one googleKeywords= line per keyword.
			StreamWriter writer = File.CreateText(Settings.configFile);
			foreach(string name in fieldNames)
			{
				writer.WriteLine(name + "=" + Convert.ToString(typeof(Settings).GetField(name).GetValue(null), CultureInfo.InvariantCulture));
			}
			foreach(string keyword in Settings.googleKeywords)
			{
				writer.WriteLine(googleKeywordName + "=" + keyword);
			}
			writer.Close();
		}

		/// <summary>
		/// Loads Settings.configFile when it exists; its keywords replace the defaults. A line that
		/// doesn't parse is left out.
		/// </summary>
		public static void LoadConfig()
		{
			if(!File.Exists(Settings.configFile))
				return;
			// The list is emptied only once the file is known to exist, so a file without keyword
			// lines leaves no keywords, while a missing file leaves the list as it was.
			Settings.googleKeywords = new ArrayList();
			foreach(string line in File.ReadAllLines(Settings.configFile))
			{
				// Splitting at the first '=' lets a value contain '='; the name is compared
				// exactly as written, so spaces around it stop a line from matching.
				int equals = line.IndexOf('=');
				if(equals == -1)
					continue;
				string name = line.Substring(0, equals);
				string text = line.Substring(equals + 1);
				if(name == googleKeywordName)
					Settings.googleKeywords.Add(text);
				else if(Array.IndexOf(fieldNames, name) != -1)
				{
					try
					{
						// A value that fails Parse is skipped, and the field keeps its previous
						// value.
						typeof(Settings).GetField(name).SetValue(null, Parse(name, text));
					}
					catch
					{}
				}
			}
		}
	}
}
