/*
 * Checks the settings dialog and the About box by filling the form's controls, clicking its
 * buttons and reading the static Settings values and the config file. The first test stores values
 * with OK, then overwrites them and calls LoadConfig to prove they come back from the file. The
 * second test gets two input errors refused in turn and checks that nothing was stored. Settings
 * holds static state shared by every test, so the first test resets Google use at the end.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CiteSeeker;
using Xunit;

namespace CiteSeeker.Tests
{
	public class SettingsTest
	{
		/// <summary>
		/// valueControls is indexed in parallel with fieldNames, so a field name maps to its
		/// control by position; a name missing from fieldNames gives index -1, and the lookup
		/// fails.
		/// </summary>
		private static Control ControlOf(SettingsForm form, string field)
		{
			return form.valueControls[Array.IndexOf(SettingsForm.fieldNames, field)];
		}

		[Fact]
		public void OkStoresTheValuesAndTheConfigFileBringsThemBack()
		{
			using(Scratch scratch = new Scratch("", ""))
			using(SettingsForm form = new SettingsForm())
			{
				form.Show();
				ControlOf(form, "fuzzyLimit").Text = "1";
				ControlOf(form, "maxGoogleResults").Text = "25";
				((CheckBox) ControlOf(form, "isGoogleEnabled")).Checked = true;
				ControlOf(form, "googleKey").Text = "key";
				// The empty middle line is typed on purpose: the assertion after OK expects only
				// the two non-blank keywords.
				form.textBoxGoogleKeywords.Lines = new string[] { "volume rendering", "", "shading OR" };

				form.buttonOK.PerformClick();

				Assert.Equal(DialogResult.OK, form.DialogResult);
				Assert.Equal(1.0, Settings.fuzzyLimit);
				Assert.Equal(25, Settings.maxGoogleResults);
				Assert.True(Settings.isGoogleEnabled);
				Assert.Equal(new object[] { "volume rendering", "shading OR" }, Settings.googleKeywords.ToArray());
				// The config file holds one name=value line per setting, each ending in a bare
				// newline.
				Assert.Contains("maxGoogleResults=25\n", scratch.Read(Settings.configFile));

				// Overwriting every value in memory first means the assertions below can only pass
				// if LoadConfig reads them back from the file.
				Settings.fuzzyLimit = 0.75;
				Settings.maxGoogleResults = 10;
				Settings.isGoogleEnabled = false;
				Settings.googleKey = "";
				Settings.InitializeGoogleKeywords();
				SettingsForm.LoadConfig();
				Assert.Equal(1.0, Settings.fuzzyLimit);
				Assert.Equal(25, Settings.maxGoogleResults);
				Assert.True(Settings.isGoogleEnabled);
				Assert.Equal("key", Settings.googleKey);
				Assert.Equal(new object[] { "volume rendering", "shading OR" }, Settings.googleKeywords.ToArray());
				Settings.isGoogleEnabled = false;
			}
		}

		[Fact]
		public void ValueThatDoesNotParseOrFlushIntervalBelowOneIsRefused()
		{
			// The closer gathers the text of each message box raised inside the block, and the
			// asserts count those texts.
			using(Scratch scratch = new Scratch("", ""))
			using(SettingsForm form = new SettingsForm())
			using(ModalCloser closer = new ModalCloser())
			{
				form.Show();
				ControlOf(form, "maxGoogleResults").Text = "25";
				// "2x0" does not parse as a number, so this first OK is refused; the next pass
				// fixes it and breaks flushInterval instead.
				ControlOf(form, "fuzzySearchPartLength").Text = "2x0";
				form.buttonOK.PerformClick();
				ControlOf(form, "fuzzySearchPartLength").Text = "200";
				ControlOf(form, "flushInterval").Text = "0";
				form.buttonOK.PerformClick();

				Assert.Equal(2, closer.Texts.Count);
				Assert.StartsWith("Settings", closer.Texts[0]);
				Assert.NotEqual(DialogResult.OK, form.DialogResult);
				// maxGoogleResults still holds 10 although 25 was typed, so a refused OK stores
				// none of the fields.
				Assert.Equal(10, Settings.maxGoogleResults);
				Assert.Equal(100, Settings.flushInterval);
				Assert.False(File.Exists(Settings.configFile));
			}
		}

		[Fact]
		public void AboutShowsTheNameAndVersion()
		{
			using(Scratch scratch = new Scratch("", ""))
			using(ModalCloser closer = new ModalCloser())
			{
				// The About entry belongs to the shared main form, and its message box must be the
				// only one raised.
				Settings.form.Show();
				Settings.form.menuItemAbout.PerformClick();
				Assert.Contains("CiteSeeker\nVersion 1.0.0.0", Assert.Single(closer.Texts));
			}
		}
	}
}
