using System;
using System.Windows.Forms;


namespace TeleViewServer {
	/// <summary>
	/// Runs the tray form; Form1 starts the chat server, the VNC viewer and the chat client.
	/// </summary>
	static class Program {
		[STAThread]
		private static void Main() {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Form1());
		}

	}
}
