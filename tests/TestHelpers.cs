[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Chat2Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Chat2Client;
    using Chat2CommonObj;

    /// <summary>
    /// What the tests share: the programs' registry settings, free ports, a message loop that runs
    /// until a condition holds, and reaching into the forms' own fields and handlers.
    /// </summary>
    internal static class TestHelpers
    {
        public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;

        public const string SettingsKey = @"SOFTWARE\GARVIZA\TeleView2";

        public static void SetSetting(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        public static object GetSetting(string name, out RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                kind = key.GetValueKind(name);
                return key.GetValue(name);
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool Listens(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Runs the message loop until cond holds, for 20 seconds at most.</summary>
        public static bool Pump(Func<bool> cond)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!cond() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return cond();
        }

        public static T Field<T>(object obj, string name)
        {
            return (T)obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(obj);
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>The arguments as Program joins them for ConnectWnd.command_line.</summary>
        public static string CommandLine(params object[] args)
        {
            return "Chat2Client.exe^#^" + string.Join("^#^", args);
        }

        /// <summary>Hands str to the form's WndProc as WM_COPYDATA does on Windows.</summary>
        public static void SendCopyData(Form form, string str)
        {
            IntPtr data = Marshal.StringToHGlobalUni(str);
            IntPtr cds = Marshal.AllocHGlobal(IntPtr.Size * 3);
            try
            {
                Marshal.WriteIntPtr(cds, 0, (IntPtr)MSG_Const.CopyDataMsg_cmdlineStr);
                Marshal.WriteInt32(cds, IntPtr.Size, str.Length * 2);
                Marshal.WriteIntPtr(cds, IntPtr.Size * 2, data);
                Message m = Message.Create(form.Handle, CopyDataCls.WM_COPYDATA, IntPtr.Zero, cds);
                form.GetType().GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { m });
            }
            finally
            {
                Marshal.FreeHGlobal(cds);
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>Runs action, closes the message box that it shows and returns its text.</summary>
        public static string CloseMessageBox(Action action)
        {
            // a quit message that an earlier Application.Exit left in the queue would end the box's
            // modal loop at once
            Application.DoEvents();
            string text = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form.GetType().Name == "MessageBoxForm")
                        {
                            text = Field<string>(form, "msgbox_text");
                            form.Close();
                            break;
                        }
                    }
                };
                timer.Start();
                action();
            }
            return text;
        }

        /// <summary>Unregisters the channel "tcp" that a form left registered, as the end of its program would.</summary>
        public static void UnregisterTcpChannel()
        {
            IChannel channel = ChannelServices.GetChannel("tcp");
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }

        /// <summary>The processes whose command line holds part (read from /proc).</summary>
        public static List<Process> ProcessesWith(string part)
        {
            List<Process> found = new List<Process>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                try
                {
                    if (int.TryParse(Path.GetFileName(dir), out pid) && File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Contains(part))
                    {
                        found.Add(Process.GetProcessById(pid));
                    }
                }
                catch (Exception)
                {
                }
            }
            return found;
        }
    }

    /// <summary>
    /// The tests change the programs' settings, which are the machine's: this puts them back as
    /// they stood before, once the tests of the collection "settings" have run.
    /// </summary>
    public sealed class SavedSettings : IDisposable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public SavedSettings()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TestHelpers.SettingsKey))
            {
                foreach (string name in key.GetValueNames())
                {
                    values[name] = key.GetValue(name);
                }
            }
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TestHelpers.SettingsKey))
            {
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
                foreach (KeyValuePair<string, object> value in values)
                {
                    key.SetValue(value.Key, value.Value);
                }
            }
        }
    }

    [Xunit.CollectionDefinition("settings")]
    public class SettingsCollection : Xunit.ICollectionFixture<SavedSettings>
    {
    }

    /// <summary>
    /// TeleViewServer.exe in a child process at a free chat port, with a client channel of the
    /// test's own that reaches its chat object. Dispose ends the server and the chat client that
    /// it started.
    /// </summary>
    internal sealed class ServerProcess : IDisposable
    {
        public readonly int Port = TestHelpers.FreePort();
        public readonly Process Process;
        public readonly Chat2CommonObj Chat;
        private readonly TcpClientChannel channel = new TcpClientChannel("test", null);

        public ServerProcess(string app_path = "")
        {
            TestHelpers.SetSetting("chat_server_port", Port);
            TestHelpers.SetSetting("AppPath", app_path);
            ProcessStartInfo info = new ProcessStartInfo("mono", "TeleViewServer.exe");
            info.UseShellExecute = false;
            info.WorkingDirectory = TestHelpers.OutDir;
            info.EnvironmentVariables["MONO_PATH"] = TestHelpers.OutDir;
            Process = Process.Start(info);
            ChannelServices.RegisterChannel(channel, false);
            Chat = (Chat2CommonObj)Activator.GetObject(typeof(Chat2CommonObj), "tcp://localhost:" + Port + "/Chat1");
            if (!TestHelpers.Pump(() => TestHelpers.Listens(Port)))
            {
                Dispose();
                throw new TimeoutException("TeleViewServer.exe does not listen on " + Port);
            }
        }

        public void Dispose()
        {
            foreach (Process p in TestHelpers.ProcessesWith("-ip_port " + Port + " "))
            {
                p.Kill();
            }
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.WaitForExit();
            ChannelServices.UnregisterChannel(channel);
        }
    }
}
