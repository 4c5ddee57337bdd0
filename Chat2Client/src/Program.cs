/*
 * Keeps one instance of the client running, then opens the connection window. A named mutex
 * detects an earlier instance; the command line is then forwarded to each same-named process that
 * has a main window, and same-named processes without one are killed. The new process exits unless
 * it killed one. Otherwise the joined command line is passed to the connection window before the
 * message loop starts.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;


namespace Chat2Client {
	static class Program {
		private static Mutex single_instance_mutex = null;

		[STAThread]
		private static void Main() {
			// prevent multiple instances
			bool result = true;
			single_instance_mutex = new Mutex(true, "A18EBDA5-7BD3-4744-8161-D479D17B8CD9", out result);
			// result is false when another process already owns the mutex name.
			if (!result) {
				bool kill_ok = true;
				Process process = Process.GetCurrentProcess();
				Process[] process_arr = null;
				if (process != null) {
					process_arr = Process.GetProcessesByName(process.ProcessName);
				}
				if (null != process_arr) {
					foreach (Process p in process_arr) {
						if (p.Id != process.Id) {
							IntPtr ptr = p.MainWindowHandle;
							if (ptr != IntPtr.Zero) {
								// send
								try {
									string[] args = Environment.GetCommandLineArgs();
									// Arguments are joined into one string with "^#^" between
									// them, so "a.exe" and "x" become "a.exe^#^x".
									string args_str = String.Join("^#^", args);
									CopyDataCls cc = new CopyDataCls();
									cc.SendString2(IntPtr.Zero, ptr, (int)MSG_Const.CopyDataMsg_cmdlineStr, args_str);
								} catch (Exception) {
								}
							} else {
								// Finding a windowless process clears kill_ok, so this instance
								// starts after killing it.
								kill_ok = false;
								// kill
								try {
									p.Kill();
									p.WaitForExit(5000);
								} catch (Exception) {
								}
							}
						}
					}
				}
				// If no other process was found, kill_ok stays true and this instance also exits.
				if (kill_ok) {
					return;
				}
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			ConnectWnd connectWnd = new ConnectWnd();
			try {
				string[] args = Environment.GetCommandLineArgs();
				string args_str = String.Join("^#^", args);
				connectWnd.command_line = args_str;
			} catch (Exception) {
			}
			try {
				GC.KeepAlive(single_instance_mutex);
			} catch (Exception) {
			}
			Application.Run(connectWnd);
		}

	}
}
