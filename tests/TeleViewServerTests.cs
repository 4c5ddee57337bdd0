/*
 * Runs TeleViewServer either as a child process through ServerProcess or as its Form1 inside the
 * test process. The tests check the ports it writes back to the registry, the processes it starts
 * and its tray menu items. They find processes by their command lines under /proc and windows
 * through xwininfo, so they need Linux and an X display.
 */
namespace Chat2Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.Remoting.Channels;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Xunit;
    using TeleViewServer;
    using static TestHelpers;

    [Collection("settings")]
    public class TeleViewServerTests
    {
        private static void Click(Form1 form, string item)
        {
            // The menu items are Form1's own fields, reached by reflection.
            Field<ToolStripMenuItem>(form, item).PerformClick();
        }

        private static Form1 StartForm1(string app_path, int chat_port, int control_port)
        {
            // Writes the settings that Form1 reads; AppPath names the folder of the programs it
            // launches, as the stubs and OutDir cases below show.
            SetSetting("chat_server_port", chat_port);
            SetSetting("control_server_port", control_port);
            SetSetting("AppPath", app_path);
            Form1 form = new Form1();
            // as Application.Run does; minimized, it hides itself
            form.Show();
            Assert.True(Pump(() => !form.Visible));
            return form;
        }

        [Fact]
        public void StartHostsTheChatObjectAndWritesThePortsBack()
        {
            // With control_server_port removed, the server writes 5500 back, stored as a DWord
            // like the chat port.
            SetSetting("control_server_port", null);
            using (ServerProcess server = new ServerProcess())
            {
                Assert.True(server.Chat.ChatJoin("Ann"));
                RegistryValueKind kind;
                Assert.Equal(server.Port, GetSetting("chat_server_port", out kind));
                Assert.Equal(RegistryValueKind.DWord, kind);
                Assert.Equal(5500, GetSetting("control_server_port", out kind));
                Assert.Equal(RegistryValueKind.DWord, kind);
            }
        }

        [Fact]
        public void ViewerListensOnTheControlPortAndExitEndsItAndWinvnc()
        {
            int chat_port = FreePort(), control_port = FreePort();
            // Starts winvnc.exe from the stubs folder, so the exit path has that process to end.
            Process winvnc = Process.Start(Path.Combine(OutDir, "stubs", "winvnc.exe"));
            try
            {
                Form1 form = StartForm1(Path.Combine(OutDir, "stubs"), chat_port, control_port);
                Assert.True(Pump(() => Listens(control_port)));
                // Exactly one process runs with the viewer's listen arguments for the control
                // port.
                Assert.Single(ProcessesWith("-listen " + control_port + " -encodings hextile copyrect"));
                Assert.True(Listens(chat_port));

                Click(form, "exitToolStripMenuItem");
                Assert.True(Pump(() => winvnc.HasExited && !Listens(control_port)));
                // Exit also stops the chat listener and disposes the form.
                Assert.False(Listens(chat_port));
                Assert.True(form.IsDisposed);
            }
            finally
            {
                // Runs whether or not an assertion failed, so no channel or started process
                // outlives the test.
                UnregisterTcpChannel();
                foreach (Process p in ProcessesWith("-listen " + control_port + " "))
                {
                    p.Kill();
                }
                if (!winvnc.HasExited)
                {
                    winvnc.Kill();
                }
            }
        }

        [Fact]
        public void ServerStartsItsOwnChatClientConnectedAsSrv()
        {
            using (ServerProcess server = new ServerProcess(OutDir))
            {
                // The trailing space keeps a port such as 5000 from matching "-ip_port 50001".
                Assert.True(Pump(() => ProcessesWith("-ip_port " + server.Port + " ").Count == 1));
                // /proc's cmdline separates arguments with NUL bytes, and replacing them gives one
                // matchable line.
                string args = File.ReadAllText("/proc/" + ProcessesWith("-ip_port " + server.Port + " ")[0].Id + "/cmdline").Replace('\0', ' ');
                // Expects the server's own client under the caption "Chat (SERVER)" and a name of
                // SRV followed by six digits. One or more spaces may follow the port.
                Match user = Regex.Match(args, "Chat2Client.exe -caption Chat \\(SERVER\\) -ip_addr localhost -ip_port [0-9]+ +-user (SRV[0-9]{6}) -connect");
                Assert.True(user.Success, args);

                // the window shows only once the client has joined
                Assert.True(Pump(() => XWinInfo("-root -tree").Contains("\"Chat (SERVER)\"")));
                // The server's client holds its generated name in the room.
                Assert.False(server.Chat.ChatJoin(user.Groups[1].Value));
            }
        }

        private static string XWinInfo(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("xwininfo", args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process p = Process.Start(info))
            {
                return p.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void SettingsShowsBothPortsAndOkHidesIt()
        {
            int chat_port = FreePort(), control_port = FreePort();
            Form1 form = StartForm1("", chat_port, control_port);
            try
            {
                Click(form, "optionsToolStripMenuItem");
                // xwininfo reports IsViewable once the form's window is mapped, and IsUnMapped
                // after OK hides it again.
                Assert.True(Pump(() => XWinInfo("-id " + form.Handle).Contains("IsViewable")));
                Assert.Equal(chat_port.ToString(), Field<Label>(form, "chat_port_label").Text);
                Assert.Equal(control_port.ToString(), Field<Label>(form, "control_port_label").Text);
                Field<Button>(form, "ok_button").PerformClick();
                Assert.True(Pump(() => XWinInfo("-id " + form.Handle).Contains("IsUnMapped")));
            }
            finally
            {
                // Exit in finally ends the form even when an assertion fails; afterwards no "tcp"
                // channel remains.
                Click(form, "exitToolStripMenuItem");
            }
            Assert.Null(ChannelServices.GetChannel("tcp"));
        }
    }
}
