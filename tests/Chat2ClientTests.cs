/*
 * Drives Chat2Client's connect dialog and chat window inside the test process against a real
 * TeleViewServer child process. Each test fills the dialog's text boxes or hands it a command line
 * built by CommandLine, then pumps the message loop until the chat window shows. It checks the
 * server's side through ServerProcess.Chat, the test's own remoting proxy to the room. The tests
 * belong to the "settings" collection, so SavedSettings puts the registry values back once they
 * have run.
 */
namespace Chat2Tests
{
    using System.Drawing;
    using System.Runtime.Remoting.Channels;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Xunit;
    using Chat2Client;
    using static TestHelpers;

    /// <summary>
    /// Chat2Client's connect dialog and chat window in the test process, against TeleViewServer.exe
    /// in a child process.
    /// </summary>
    [Collection("settings")]
    public class Chat2ClientTests
    {
        /// <summary>
        /// Waits until the dialog has a chat_wnd that is visible while the dialog itself is hidden.
        /// It reads the private field on every pass, since a second connect puts a new window
        /// there.
        /// </summary>
        private static ChatWnd ConnectedChat(ConnectWnd wnd)
        {
            ChatWnd chat = null;
            Assert.True(Pump(() => (chat = Field<ChatWnd>(wnd, "chat_wnd")) != null && chat.Visible && !wnd.Visible));
            return chat;
        }

        /// <summary>
        /// Sets command_line before Show, in the form Program gives it, so the arguments act as the
        /// dialog starts.
        /// </summary>
        private static ConnectWnd StartWithCommandLine(params object[] args)
        {
            ConnectWnd wnd = new ConnectWnd();
            wnd.command_line = CommandLine(args);
            wnd.Show();
            return wnd;
        }

        [Fact]
        public void ConnectByDialogOpensTheChatWindowAtTheBottomRight()
        {
            using (ServerProcess server = new ServerProcess())
            {
                ConnectWnd wnd = new ConnectWnd();
                wnd.Show();
                wnd.Controls["user_name_textbox"].Text = "Ann";
                wnd.Controls["ip_address_textbox"].Text = "localhost";
                wnd.Controls["port_textbox"].Text = server.Port.ToString();
                ((Button)wnd.Controls["connect_button"]).PerformClick();
                ChatWnd chat = ConnectedChat(wnd);
                Size screen = SystemInformation.PrimaryMonitorSize;
                // The chat window sits at the primary screen's right edge, 40 pixels above the
                // bottom. For example, on 1024x768 a 300x400 window is expected at (724, 328).
                Assert.Equal(new Point(screen.Width - chat.Width, screen.Height - chat.Height - 40), chat.Location);
                // A refused join proves that the dialog's click joined Ann on the server.
                Assert.False(server.Chat.ChatJoin("Ann"));
                chat.Close();
            }
        }

        [Fact]
        public void TakenNameIsWarnedAndNoServerEndsTheDialog()
        {
            using (ServerProcess server = new ServerProcess())
            {
                // Takes the name through the test's proxy first, so the dialog's join is refused.
                server.Chat.ChatJoin("Ann");
                ConnectWnd wnd = new ConnectWnd();
                wnd.Show();
                wnd.Controls["user_name_textbox"].Text = "Ann";
                wnd.Controls["ip_address_textbox"].Text = "localhost";
                wnd.Controls["port_textbox"].Text = server.Port.ToString();
                Button connect = (Button)wnd.Controls["connect_button"];
                Assert.Equal("Ann is already connected.\r\nPlease use different name.", CloseMessageBox(connect.PerformClick));
                // After a refused name, no "tcp" channel is left registered and the dialog stays
                // open for another try.
                Assert.Null(ChannelServices.GetChannel("tcp"));
                Assert.True(wnd.Visible);

                // FreePort's listener is already stopped, so nothing answers on this port.
                wnd.Controls["port_textbox"].Text = FreePort().ToString();
                // A failed connection disposes the dialog but leaves its channel registered, so
                // the channel is removed here to keep it out of the following tests.
                Assert.Equal("Cannot connect to server.", CloseMessageBox(connect.PerformClick));
                Assert.True(wnd.IsDisposed);
                UnregisterTcpChannel();
            }
        }

        [Fact]
        public void SettingsAreShownAndAPortThatDoesNotParseIsSavedAsZero()
        {
            SetSetting("chat_port", 5311);
            SetSetting("chat_server_ip", "chathost");
            ConnectWnd wnd = new ConnectWnd();
            // The saved port and address already show in the new dialog before Show.
            Assert.Equal("5311", wnd.Controls["port_textbox"].Text);
            Assert.Equal("chathost", wnd.Controls["ip_address_textbox"].Text);

            wnd.Show();
            wnd.Controls["ip_address_textbox"].Text = "otherhost";
            wnd.Controls["port_textbox"].Text = "abc";
            // An empty user name only gives a warning; closing afterwards still stores the edited
            // address and port.
            Assert.Equal("Please enter User Name.", CloseMessageBox(((Button)wnd.Controls["connect_button"]).PerformClick));
            ((Button)wnd.Controls["close_button"]).PerformClick();
            Assert.True(wnd.IsDisposed);

            RegistryValueKind kind;
            // The unparsable "abc" is stored as the number 0, and a new dialog shows that 0.
            Assert.Equal(0, GetSetting("chat_port", out kind));
            Assert.Equal("otherhost", GetSetting("chat_server_ip", out kind));
            Assert.Equal("0", new ConnectWnd().Controls["port_textbox"].Text);
        }

        [Fact]
        public void ChatRoomShowsEveryLineAndSendsTypedOnes()
        {
            using (ServerProcess server = new ServerProcess())
            {
                ConnectWnd wnd = StartWithCommandLine("-ip_addr", "localhost", "-ip_port", server.Port, "-user", "Ann", "-connect");
                ChatWnd chat = ConnectedChat(wnd);
                TextBox all_text = Find<TextBox>(chat, "all_text_textbox");
                // A line put on the server directly reaches the room text with no action in the
                // chat window.
                server.Chat.ChatSendMessageToServer("Bob > hi\r\n");
                Assert.True(Pump(() => all_text.Text == "Bob > hi\r\n"));

                // idx is the index the next line will take, so the typed line must land there.
                int idx = server.Chat.ChatGetCurrentMessageIdx();
                // A message of blanks and a line break sends nothing. The next send is trimmed and
                // prefixed, so " hello " becomes "Ann > hello\r\n" at idx.
                Find<TextBox>(chat, "msg_text_textbox").Text = "  \r\n";
                Find<Button>(chat, "msg_send_button").PerformClick();
                Find<TextBox>(chat, "msg_text_textbox").Text = " hello ";
                Find<Button>(chat, "msg_send_button").PerformClick();
                Assert.Equal("Ann > hello\r\n", server.Chat.ChatGetMessageFromServer(idx));
                Assert.True(Pump(() => all_text.Text == "Bob > hi\r\nAnn > hello\r\n"));

                // With the server gone, the client appends a two-line warning to the room text.
                server.Process.Kill();
                Assert.True(Pump(() => all_text.Text.EndsWith("SERVER NOT RESPONDING.\r\nPLEASE RESTART CHAT.\r\n")));
                chat.Close();
            }
        }

        [Fact]
        public void ClosingTheChatWindowLeavesTheRoomAndEndsTheProgram()
        {
            using (ServerProcess server = new ServerProcess())
            {
                ConnectWnd wnd = StartWithCommandLine("-ip_addr", "localhost", "-ip_port", server.Port, "-user", "Ann", "-connect");
                // Closing the chat frees the name on the server, unregisters the channel and
                // disposes the dialog.
                ConnectedChat(wnd).Close();
                Assert.True(server.Chat.ChatJoin("Ann"));
                Assert.Null(ChannelServices.GetChannel("tcp"));
                Assert.True(wnd.IsDisposed);
            }
        }

        [Fact]
        public void CommandLineConnectsSilentlyUnderAGeneratedNameWhenTaken()
        {
            using (ServerProcess server = new ServerProcess())
            {
                server.Chat.ChatJoin("Ann");
                // -caption sets the chat window's title.
                ConnectWnd wnd = StartWithCommandLine("-caption", "Chat (TEST)", "-ip_addr", "localhost", "-ip_port", server.Port, "-user", "Ann", "-connect");
                ChatWnd chat = ConnectedChat(wnd);
                Assert.Equal("Chat (TEST)", chat.Text);
                string name = Field<string>(chat, "user_name");
                // Started from the command line with a taken name, the client shows no message box
                // and joins as CLN followed by nine digits.
                Assert.Matches("^CLN[0-9]{9}$", name);
                Assert.False(server.Chat.ChatJoin(name));

                // -activate brings a minimized chat window back to normal.
                chat.WindowState = FormWindowState.Minimized;
                wnd.ProcessExternalCommand((int)MSG_Const.CopyDataMsg_cmdlineStr, CommandLine("-activate"));
                Assert.Equal(FormWindowState.Normal, chat.WindowState);

                // -exit closes both windows but leaves the channel, which is removed here.
                wnd.ProcessExternalCommand((int)MSG_Const.CopyDataMsg_cmdlineStr, CommandLine("-exit"));
                Assert.True(Pump(() => wnd.IsDisposed && chat.IsDisposed));
                UnregisterTcpChannel();
            }
        }

        [Fact]
        public void CopyDataToEitherWindowRunsItsCommandsInTheConnectWindow()
        {
            using (ServerProcess server = new ServerProcess())
            {
                ConnectWnd wnd = new ConnectWnd();
                wnd.Show();
                // The command line arrives through WndProc as a WM_COPYDATA message, and its
                // arguments fill the dialog's boxes before it connects.
                SendCopyData(wnd, CommandLine("-ip_addr", "localhost", "-ip_port", server.Port, "-user", "Ann", "-connect"));
                ChatWnd chat = ConnectedChat(wnd);
                Assert.Equal("Ann", wnd.Controls["user_name_textbox"].Text);
                Assert.Equal("localhost", wnd.Controls["ip_address_textbox"].Text);
                Assert.Equal(server.Port.ToString(), wnd.Controls["port_textbox"].Text);

                // Sent to the chat window, the commands still act in the dialog: it reconnects as
                // Bob in a new chat window and frees Ann's name.
                SendCopyData(chat, CommandLine("-user", "Bob", "-connect"));
                ChatWnd chat2 = ConnectedChat(wnd);
                Assert.NotSame(chat, chat2);
                Assert.Equal("Bob", wnd.Controls["user_name_textbox"].Text);
                Assert.False(server.Chat.ChatJoin("Bob"));
                Assert.True(server.Chat.ChatJoin("Ann"));
                chat2.Close();
            }
        }
    }
}
