/*
 * Builds a fixed dialog whose label is a single snapshot, taken in the constructor, of managed
 * heap size and the server queues. When Settings.currentServer is set, it also shows that server's
 * document queues.
 */
using System;
using System.Windows.Forms;

namespace CiteSeeker
{
	/// <summary>
	/// Shows what the search holds in memory while it is paused.
	/// </summary>
	public class MemoryUsageForm : Form
	{
		public Label labelMemoryUsage;
		public Button buttonOK;

		public MemoryUsageForm()
		{
			// GetTotalMemory(false) reads the heap size without forcing a collection, so the
			// figure includes garbage not yet collected.
			string text = "Managed memory in use:\t" + GC.GetTotalMemory(false) + " bytes\n"
				+ "Pending servers:\t" + Server.pendingServersQueue.Count + "\n"
				+ "Completed servers:\t" + Server.completedServersTable.Count + "\n";
			Server server = Settings.currentServer;
			if(server != null)
			{
				text += "Current server:\t" + server.Name + "\n"
					+ "Pending documents:\t" + server.PendingDocsQueue.Count + "\n"
					+ "Completed documents:\t" + server.CompletedDocsTable.Count + "\n";
			}
			else
			{
				text += "Current server:\tnone\n";
			}
			// This is the size that CalculateSize last recorded, not a fresh measurement, so it
			// can lag behind the live counts above.
			text += "Current server size (last measured):\t" + Statistics.currentServerSize + " bytes";

			labelMemoryUsage = new Label();
			labelMemoryUsage.Text = text;
			labelMemoryUsage.SetBounds(10, 10, 460, 110);
			buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.SetBounds(190, 125, 95, 26);
			Controls.Add(labelMemoryUsage);
			Controls.Add(buttonOK);

			Text = "Memory usage";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			AcceptButton = buttonOK;
			ClientSize = new System.Drawing.Size(480, 160);
		}
	}
}
