/*
 * Runs as a hidden tray application that sets up a local chat and remote-view endpoint and manages
 * its helper programs. The constructor calls StartServers. StartServers reads the ports and the
 * application folder from the local-machine registry and writes the ports back through WritePort.
 * It hosts a .NET Remoting singleton on the chat port, launches the viewer in listen mode on the
 * control port, and then starts or activates the local chat client through StartChat. The tray
 * menu can show the settings form, restart the chat client, or exit; StopServers unregisters the
 * channel and shuts the helper programs down. The channel field is the only state shared between
 * starting and stopping.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Diagnostics;
using Chat2CommonObj;
namespace TeleViewServer
{
    public partial class Form1 : Form
    {
        #region [API]
        //********************************************************************************
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// ShowWindowAsync posts the show command to the target window's thread and returns without
        /// waiting for that thread to handle it.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern Int32 ShowWindowAsync(IntPtr hWnd, Int32 swCommand);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// These are the Win32 show-window command codes passed to ShowWindowAsync.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_NORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_MAXIMIZE = 3;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_SHOW = 5;
        private const int SW_MINIMIZE = 6;
        private const int SW_RESTORE = 9;

        //********************************************************************************
        #endregion

        // .NET Remoting channel
        private TcpChannel channel;

        //********************************************************************************
        public Form1()
        {
            // Must run before StartServers, because StartServers writes the port numbers into
            // chat_port_label and control_port_label.
            InitializeComponent();

            // visible only after we volunterilly show it
            Visible = false;

            // Servers and helper processes are started once, from construction of the form, not
            // from any later event.
            StartServers();
        }
        //********************************************************************************
        private void StartServers()
        {
            // if key missing, create it
            try
            {
                // CreateSubKey opens a key that already exists, so this chain is harmless when the
                // keys are present. If write access to the local-machine hive is denied, the
                // exception is swallowed, the reads below find no key, and the default ports
                // apply.
                RegistryKey baseKey = null, baseKey2 = null, subKey = null;
                baseKey = Registry.LocalMachine.OpenSubKey("SOFTWARE",true);
                if (baseKey != null) baseKey2=baseKey.CreateSubKey("GARVIZA");
                if (baseKey2 != null) subKey = baseKey2.CreateSubKey("TeleView2");
                if (subKey != null) subKey.Close();
                if (baseKey2 != null) baseKey2.Close();
                if (baseKey != null) baseKey.Close();
                baseKey = null;
                baseKey2 = null;
                subKey = null;

            }
            catch (Exception)
            {
            }

            // read our chat port
            int chat_port = 5200;

            try
            {
                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\GARVIZA\\TeleView2");

                if (key != null)
                {
                    object o;
                    //********************************************************
                    o = key.GetValue("chat_server_port");
                    // The (int) cast succeeds only for a DWORD value, which arrives boxed as an
                    // int. A string value such as "5300" throws, and the default 5200 is kept.
                    if (o != null)
                    {
                        try
                        {
                            chat_port = (int)o;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Writes back whatever port was resolved, so a missing or non-DWORD value is
                    // replaced by a DWORD default. For example, a string "5300" becomes the DWORD
                    // 5200.
                    WritePort("chat_server_port", chat_port);
                    //********************************************************
                    key.Close();
                }
            }
            catch (Exception)
            {
            }

            // start our Remoting server
            try
            {
                // Registers the channel at most once while the field is set; StopServers clears
                // the field again.
                if (channel == null)
                {
                    // The label is set before binding, so it shows the configured port even if the
                    // channel below fails to open.
                    chat_port_label.Text = chat_port.ToString();

                    // The channel listens on the chat port. If that port is already in use,
                    // construction throws, the catch swallows it, and channel stays null, so no
                    // chat service is hosted.
                    channel = new TcpChannel(chat_port);
                    ChannelServices.RegisterChannel(channel, false);
                    RemotingConfiguration.RegisterWellKnownServiceType(typeof(Chat2CommonObj.Chat2CommonObj), "Chat1", WellKnownObjectMode.Singleton);
                }
            }
            catch (Exception)
            {
            }
            //********************************************************************************
            // read our control port
            int control_port = 5500;
            string AppPath = "";
            try
            {
                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\GARVIZA\\TeleView2");

                if (key != null)
                {
                    object o;
                    //********************************************************
                    o = key.GetValue("control_server_port");
                    if (o != null)
                    {
                        try
                        {
                            // Same DWORD-only cast as for the chat port; otherwise the default
                            // 5500 stays.
                            control_port = (int)o;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    WritePort("control_server_port", control_port);
                    //***********************
                    o = key.GetValue("AppPath");
                    if (o != null)
                    {
                        try
                        {
                            // RegistryKey.GetValue already expands a REG_EXPAND_SZ value. A plain
                            // string value may still hold %VAR% references, which are expanded
                            // further down.
                            AppPath = (string)o;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // A missing or empty folder becomes "", so the path tested below is
                    // "\vncviewer.exe" at the root of the current drive.
                    if (string.IsNullOrEmpty(AppPath)) AppPath = "";
                    //********************************************************
                    key.Close();
                }
            }
            catch (Exception)
            {
            }
            //********************************************************
            control_port_label.Text = control_port.ToString();

            string app_path = "", app_args = "";

            //** start the TCP server at the control port
            try
            {
                // ExpandEnvironmentVariables turns %VAR% references in a plain REG_SZ folder value
                // into a real path before the file check.
                AppPath = Environment.ExpandEnvironmentVariables(AppPath);
                app_path = AppPath;
                app_path += "\\vncviewer.exe";

                // If the viewer is absent from the folder, no control listener is started and
                // nothing is reported.
                if (File.Exists(app_path))
                {
                    // For control port 5500 the arguments become: -listen 5500 -encodings "hextile
                    // copyrect".
                    app_args = " -listen ";
                    app_args += control_port.ToString();
                    app_args += " -encodings \"hextile copyrect\"";
                    // With start_only_once set, any process already named vncviewer, from any
                    // folder or port, prevents a second launch.
                    StartProcess(app_path, AppPath, app_args, true, false, false);
                }
            }
            catch (Exception)
            {
            }

            //******************************************************
            StartChat(true);
        }
        //********************************************************
        private void StartChat(bool activate_if_started)
        {
            // read our chat port
            int chat_port = 5200;
            // Reads the registry again on every call, so a port or folder changed since startup
            // applies when Chat is chosen from the menu.
            string AppPath = "";
            try
            {
                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\GARVIZA\\TeleView2");

                if (key != null)
                {
                    object o;
                    //********************************************************
                    o = key.GetValue("chat_server_port");
                    if (o != null)
                    {
                        try
                        {
                            chat_port = (int)o;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    WritePort("chat_server_port", chat_port);
                    //***********************
                    o = key.GetValue("AppPath");
                    if (o != null)
                    {
                        try
                        {
                            AppPath = (string)o;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (string.IsNullOrEmpty(AppPath)) AppPath = "";
                    //********************************************************
                    key.Close();
                }
            }
            catch (Exception)
            {
            }
            //********************************************************
            string app_path = "", app_args = "", app_path_full = "";
            try
            {
                app_path = AppPath;
                app_path = Environment.ExpandEnvironmentVariables(app_path);
                app_path_full = app_path;
                app_path_full += "\\Chat2Client.exe";

                if (File.Exists(app_path_full))
                {
                    bool app_started=false;
                    Process chat_process = null;
                    // Matches only by file name, so a Chat2Client process started from any folder
                    // counts as running.
                    chat_process = GetProcessByName2(app_path_full);
                    if (chat_process != null) app_started = true;

                    // When activation is requested and the client is running, only -activate is
                    // passed. Otherwise a full connect command line is built. Both callers in this
                    // form pass true.
                    if (activate_if_started && app_started != false)
                    {
                        app_args = " -activate";
                    }
                    else
                    {
                        app_args = "";
                        app_args += " -caption \"Chat (SERVER)\"";
                        app_args += " -ip_addr localhost";
                        app_args += " -ip_port ";
                        app_args += chat_port.ToString();
                        app_args += " ";
                        app_args += " -user ";
                        app_args += "\"";
                        DateTime dtm = DateTime.Now;
                        // The user name encodes the local time as HHmmss: at 14:05:09 it is
                        // "SRV140509". With port 5200 the full arguments read: -caption "Chat
                        // (SERVER)" -ip_addr localhost -ip_port 5200  -user "SRV140509" -connect.
                        app_args += "SRV" + dtm.Hour.ToString("00") + dtm.Minute.ToString("00") + dtm.Second.ToString("00");
                        app_args += "\"";
                        app_args += " -connect";
                    }
                    // start_only_once is false, so a new Chat2Client process is always launched,
                    // including in the -activate case.
                    StartProcess(app_path_full, app_path, app_args, false, false, false);
                }
            }
            catch (Exception)
            {
            }
        }
        //********************************************************
        // writes a port back where the user may write; the settings are read through a read-only key
        private void WritePort(string name, int port)
        {
            // If the key is missing, OpenSubKey returns null and SetValue throws. Access denial
            // also ends in the catch, so the port is simply not stored.
            try
            {
                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\GARVIZA\\TeleView2", true);
                // Storing a DWORD keeps the value in the form that the (int) casts in StartServers
                // and StartChat accept.
                key.SetValue(name, port, RegistryValueKind.DWord);
                key.Close();
            }
            catch (Exception)
            {
            }
        }
        //********************************************************
        private Process GetProcessByName2(string proc_name)
        {
            // A null or empty name yields null, which callers treat as "not running".
            if (string.IsNullOrEmpty(proc_name)) return null;

            // Process names carry neither folder nor extension, so "C:\x\Chat2Client.exe" is
            // reduced to "chat2client" before the lookup.
            proc_name=Path.GetFileNameWithoutExtension(proc_name);
            proc_name = proc_name.ToLowerInvariant();

            // GetProcessesByName returns an empty array when nothing matches. The loop then does
            // not run and null is returned; otherwise the first match is returned.
            Process[] proc_array=Process.GetProcessesByName(proc_name);
            if (proc_array != null)
            {
                foreach (Process p in proc_array)
                {
                    return p;
                }
            }
            return null;
        }
        //********************************************************
        private void StartProcess(string exe_path, string app_path, string app_args, bool start_only_once, bool bring_to_front, bool wait_for_input_idle)
        {
            // Silently does nothing without an executable path.
            if (string.IsNullOrEmpty(exe_path)) return;

            try
            {
                string file_name = Path.GetFileNameWithoutExtension(exe_path);
                file_name = file_name.ToLowerInvariant();

                ProcessStartInfo info = new ProcessStartInfo();
                // Shell execute starts the program with WorkingDirectory as its current folder, so
                // it runs from the application folder.
                info.UseShellExecute = true;
                info.FileName = exe_path;
                info.WorkingDirectory = app_path;
                info.Arguments = app_args;

                bool app_started = false; // is our application running currently?

                // The running check uses the bare file name, the same way GetProcessByName2 does.
                if (start_only_once)
                {
                    Process[] app_array = Process.GetProcessesByName(file_name);

                    if (app_array != null)
                    {
                        foreach (Process p in app_array)
                        {
                            app_started = true;
                            // MainWindowHandle is IntPtr.Zero for a process without a visible main
                            // window, so such a process is found but not brought forward.
                            IntPtr handle = p.MainWindowHandle;

                            if (bring_to_front && handle != IntPtr.Zero)
                            {
                                // restore if minimized
                                if (IsIconic(handle)) ShowWindowAsync(handle, SW_RESTORE);
                                // bring to the front
                                SetForegroundWindow(handle);
                            }
                            // Returns at the first match, so no new instance is launched when one
                            // already runs.
                            return;
                        }
                    }
                    if (app_started) return;
                }
                //*********************************
                // aux code
                Process runme = Process.Start(info);
                // Waits at most 7000 ms for the new process to become idle. Process.Start may
                // return null under shell execute, hence the null checks.
                if (wait_for_input_idle)
                    if (runme != null) runme.WaitForInputIdle(7000);
                // Disposing releases only this process handle; the started program keeps running.
                if (runme != null) runme.Dispose();
            }
            catch (Exception)
            {
            }
        }
        //********************************************************************************
        private void StopServers()
        {
            try
            {
                // Without a registered channel the whole method returns here, so the helper
                // processes below are left alone. This happens when binding failed at startup, or
                // on a second call after an earlier stop.
                if (channel == null) return;

                ChannelServices.UnregisterChannel(channel);
                // Clearing the field lets a repeated call return early instead of unregistering a
                // second time.
                channel = null;
            }
            catch (Exception)
            {
            }
            //********************************************************
            // read our app path
            string AppPath = "";

            try
            {
                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\GARVIZA\\TeleView2");

                if (key != null)
                {
                    object o;
                    //***********************
                    o = key.GetValue("AppPath");
                    if (o != null)
                    {
                        try
                        {
                            AppPath = (string)o;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (string.IsNullOrEmpty(AppPath)) AppPath = "";
                    //********************************************************
                    key.Close();
                }
            }
            catch (Exception)
            {
            }
            //********************************************************
            string app_path = "", app_args = "";
            
            // stop TCP server by sending him a message
            try
            {
                Process proc = null;
                // StartServers never launches this server. The -kill request is sent only if a
                // process of that name runs and the executable exists in the application folder.
                proc = GetProcessByName2("winvnc.exe");
                if (proc != null)
                {
                    AppPath = Environment.ExpandEnvironmentVariables(AppPath);
                    app_path = AppPath;
                    app_path += "\\winvnc.exe";
                    if (File.Exists(app_path))
                    {
                        app_args = " -kill";
                        StartProcess(app_path, AppPath, app_args, false, false, false);
                    }
                }
            }
            catch (Exception)
            {
            }
            //********************************************************
            // stop local TCP viewer
            string sAppPath = "", sAppPathFull = "";

            try
            {
                sAppPath = AppPath;
                Process proc = null;
                // The viewer is killed directly rather than asked to exit. The check only confirms
                // that the file exists in the folder; the process killed is the first one with
                // that name, from wherever it was started.
                proc = GetProcessByName2("vncviewer.exe");
                if (proc != null)
                {
                    sAppPath = Environment.ExpandEnvironmentVariables(sAppPath);
                    sAppPathFull = sAppPath;
                    sAppPathFull += "\\vncviewer.exe";
                    if (File.Exists(sAppPathFull))
                    {
                        proc.Kill();
                    }
                }
            }
            catch (Exception)
            {
            }
            //********************************************************
            // stop chat client
            string chat_app_path = "", chat_app_path_full = "", chat_app_args ="";

            try
            {
                chat_app_path = AppPath;
                Process chat_process = null;
                // Shutdown is requested by launching a further client instance with -exit, which
                // leaves the exit itself to Chat2Client.
                chat_process = GetProcessByName2("Chat2Client.exe");

                if (chat_process != null)
                {
                    // ask the chat client to exit
                    chat_app_path = Environment.ExpandEnvironmentVariables(chat_app_path);
                    chat_app_path_full = chat_app_path;
                    chat_app_path_full += @"\Chat2Client.exe";
                    if (File.Exists(chat_app_path_full))
                    {
                        chat_app_args = " -exit";
                        StartProcess(chat_app_path_full, chat_app_path, chat_app_args, false, false, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        //********************************************************
        private void OptionsWindowShow()
        {
            try
            {
                // The designer creates the form minimized. Setting Normal after Show keeps
                // Form1_Resize from hiding it again at once.
                base.Show();
                WindowState = FormWindowState.Normal;
                ShowInTaskbar = true;
            }
            catch (Exception)
            {
            }
        }
        //********************************************************************************
        private void OptionsWindowHide()
        {
            try
            {
                // Clearing the taskbar entry before hiding leaves only the tray icon as the way
                // back.
                ShowInTaskbar = false;
                this.Hide();
            }
            catch (Exception)
            {
            }
        }
        #region [Event handlers]
        //********************************************************************************
        private void systray_ctrl_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // show the options window
            OptionsWindowShow();
        }
        //********************************************************************************
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // StopServers runs before Application.Exit. If the exit then raises FormClosing
                // with a non-user reason, the second StopServers call returns at once, because
                // channel is already null.
                StopServers();
                System.Windows.Forms.Application.Exit();
            }
            catch (Exception)
            {
            }
        }
        //********************************************************************************
        private void optionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the same settings window as double-clicking the tray icon.
            OptionsWindowShow();
        }
        //********************************************************************************
        private void Form1_Resize(object sender, EventArgs e)
        {
            //check if window state is minimized. In case avoid showing in Taskbar
            if (WindowState == FormWindowState.Minimized) OptionsWindowHide();
        }
        //********************************************************************************
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            //check whether close called by user
            if (e.CloseReason == CloseReason.UserClosing)
            {
                //cancel closing of form from system close button
                e.Cancel = true;
                //hide the form instead
                OptionsWindowHide();
            }
            else
            {
                // call during Windows sign out
                StopServers();
            }
        }
        //********************************************************************************
        private void ok_button_Click(object sender, EventArgs e)
        {
            // hide the options window
            OptionsWindowHide();
        }
        //********************************************************************************
        private void chatToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // With activation requested, a running client receives -activate; otherwise a new
            // client connects to the local chat port.
            StartChat(true); // start if it hasn't been started already
        }
        #endregion
    }
}
