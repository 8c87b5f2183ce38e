/*
 * Builds a fixed-size About dialog whose title and label come from the running assembly's name and
 * version. Its single OK button closes the dialog.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace CiteSeeker
{
	/// <summary>
	/// Shows the program's name and version.
	/// </summary>
	public class AboutForm : Form
	{
		public Label labelAbout;
		public Button buttonOK;

		public AboutForm()
		{
			AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
			labelAbout = new Label();
			labelAbout.Text = assemblyName.Name + "\nVersion " + assemblyName.Version;
			labelAbout.SetBounds(10, 10, 260, 40);
			buttonOK = new Button();
			buttonOK.Text = "OK";
			// Giving the button DialogResult.OK ends ShowDialog when it is clicked, and
			// AcceptButton below lets Enter do the same.
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.SetBounds(95, 60, 95, 26);
			Controls.Add(labelAbout);
			Controls.Add(buttonOK);

			Text = "About " + assemblyName.Name;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			AcceptButton = buttonOK;
			ClientSize = new System.Drawing.Size(280, 96);
		}
	}
}
