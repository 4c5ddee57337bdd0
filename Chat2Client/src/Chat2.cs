/*
 * Implements a two-window chat client over .NET Remoting: ConnectWnd collects a user name, server
 * address and port, and ChatWnd shows and sends the conversation. ConnectWnd loads the saved
 * address and port from the registry. On Connect, or on a -connect command, it saves them back,
 * registers a TCP channel, gets a proxy to the server object and joins under the user name, then
 * gives the proxy to a new ChatWnd and hides itself. ChatWnd polls the server for messages by
 * index every 500 ms and sends typed lines prefixed with the user name. Commands from command_line
 * and from WM_COPYDATA sent to either window all pass through ProcessExternalCommand. Closing the
 * chat window leaves the chat, unregisters the channel and exits the application.
 */
namespace Chat2Client
{
    using System;
    using System.Windows.Forms;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Remoting.Channels;
    using Chat2CommonObj;

    /// <summary>
    /// Connection dialog and owner of the remoting channel and the chat window; it stays hidden
    /// while a chat window is shown.
    /// </summary>
    public class ConnectWnd : Form
    {
        private System.ComponentModel.IContainer components = null;
        private TextBox user_name_textbox;
        private Label label3;
        private Label label1;
        private TextBox ip_address_textbox;
        private Button connect_button;
        private Label label2;
        private TextBox port_textbox;
        private Button close_button;
        /// <summary>
        /// Set by ConnectToChatServer and kept only when the join succeeds; while it is non-null,
        /// further calls to ConnectToChatServer do nothing, so -connect and the Exit button clear
        /// it after unregistering.
        /// </summary>
        private TcpChannel channel = null;
        private ChatWnd chat_wnd = null;

        /// <summary>
        /// Latest user name, address and port, taken from the text boxes or from command options;
        /// -connect copies them back into the boxes before connecting, so option values that come
        /// earlier in the same command string replace what was typed.
        /// </summary>
        private string user_name_str = null;
        private string ip_address_str = null;
        private string port_str = null;
        /// <summary>
        /// Set by -caption and applied to the chat window when a connection succeeds; while empty,
        /// the chat window keeps its designer caption because SetCaption ignores empty strings.
        /// </summary>
        private string caption_str = null;

        /// <summary>
        /// Must be assigned before the form's control is created, because OnCreateControl reads it
        /// only then.
        /// </summary>
        public string command_line = null;

        /// <summary>
        /// While true, ClosingChatWindow returns at once, so disposing the chat window during
        /// -connect does not leave the chat or exit the application.
        /// </summary>
        public bool closing_chat_window_proc_disabled;
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Connect is the AcceptButton and Exit the CancelButton, so Enter starts a connection and
        /// Escape runs close_button_Click.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectWnd));
            this.user_name_textbox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.ip_address_textbox = new System.Windows.Forms.TextBox();
            this.connect_button = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.port_textbox = new System.Windows.Forms.TextBox();
            this.close_button = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // user_name_textbox
            // 
            this.user_name_textbox.Location = new System.Drawing.Point(112, 24);
            this.user_name_textbox.Name = "user_name_textbox";
            this.user_name_textbox.Size = new System.Drawing.Size(137, 20);
            this.user_name_textbox.TabIndex = 1;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(27, 28);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(63, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "User Name:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(27, 62);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(61, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "IP Address:";
            // 
            // ip_address_textbox
            // 
            this.ip_address_textbox.Location = new System.Drawing.Point(112, 58);
            this.ip_address_textbox.Name = "ip_address_textbox";
            this.ip_address_textbox.Size = new System.Drawing.Size(137, 20);
            this.ip_address_textbox.TabIndex = 3;
            // 
            // connect_button
            // 
            this.connect_button.Location = new System.Drawing.Point(60, 140);
            this.connect_button.Name = "connect_button";
            this.connect_button.Size = new System.Drawing.Size(75, 36);
            this.connect_button.TabIndex = 6;
            this.connect_button.Text = "Connect";
            this.connect_button.UseVisualStyleBackColor = true;
            this.connect_button.Click += new System.EventHandler(this.connect_button_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(27, 96);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(29, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Port:";
            // 
            // port_textbox
            // 
            this.port_textbox.Location = new System.Drawing.Point(112, 92);
            this.port_textbox.Name = "port_textbox";
            this.port_textbox.Size = new System.Drawing.Size(137, 20);
            this.port_textbox.TabIndex = 5;
            // 
            // close_button
            // 
            this.close_button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.close_button.Location = new System.Drawing.Point(156, 140);
            this.close_button.Name = "close_button";
            this.close_button.Size = new System.Drawing.Size(75, 36);
            this.close_button.TabIndex = 7;
            this.close_button.Text = "Exit";
            this.close_button.UseVisualStyleBackColor = true;
            this.close_button.Click += new System.EventHandler(this.close_button_Click);
            // 
            // ConnectWnd
            // 
            this.AcceptButton = this.connect_button;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.close_button;
            this.ClientSize = new System.Drawing.Size(291, 193);
            this.Controls.Add(this.close_button);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.port_textbox);
            this.Controls.Add(this.connect_button);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ip_address_textbox);
            this.Controls.Add(this.user_name_textbox);
            this.Controls.Add(this.label3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "ConnectWnd";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connect to Chat Server";
            this.TopMost = true;
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.ConnectWnd_Layout);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// InitializeControls has to run after InitializeComponent because it writes into the text
        /// boxes created there.
        /// </summary>
        public ConnectWnd()
        {
            InitializeComponent();
            closing_chat_window_proc_disabled = false;
            caption_str = "";
            InitializeControls();
        }

        /// <summary>
        /// Runs the command string once the window handle exists, so a -connect option in it can
        /// hide this form and open the chat window straight away.
        /// </summary>
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            ProcessExternalCommand((int)MSG_Const.CopyDataMsg_cmdlineStr, command_line);
        }

        /// <summary>
        /// Fills the address and port boxes from the registry, falling back to the defaults below.
        /// Every failure is swallowed so the form still opens when the registry cannot be read or
        /// written.
        /// </summary>
        private void InitializeControls()
        {
            try
            {
                ip_address_textbox.Text = "";

                // create registry keys
                try
                {
                    Microsoft.Win32.RegistryKey rk1 = null;
                    Microsoft.Win32.RegistryKey rk2 = null;
                    Microsoft.Win32.RegistryKey rk3 = null;

                    // Opening the key for writing and creating subkeys needs write access to
                    // LocalMachine; without it this block throws and is ignored.
                    rk1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                    if (rk1 != null)
                    {
                        rk2 = rk1.CreateSubKey("GARVIZA");
                    }

                    if (rk2 != null)
                    {
                        rk3 = rk2.CreateSubKey("TeleView2");
                    }

                    // The keys are closed innermost first, the reverse of the order they were
                    // opened.
                    if (rk3 != null)
                    {
                        rk3.Close();
                    }

                    if (rk2 != null)
                    {
                        rk2.Close();
                    }

                    if (rk1 != null)
                    {
                        rk1.Close();
                    }

                    rk1 = null;
                    rk2 = null;
                    rk3 = null;
                }
                catch (Exception)
                {
                }

                // Defaults shown when the key or a value is missing or cannot be read as the
                // expected type.
                int port = 5200;
                string ip_addr = "";

                try
                {
                    object o;
                    Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GARVIZA\TeleView2");
                    if (rk != null)
                    {
                        o = rk.GetValue("chat_port");
                        if (o != null)
                        {
                            try
                            {
                                // The cast works only for a value stored as a DWord; any other
                                // kind throws, the error is ignored, and the default port stays.
                                port = (int)o;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        o = rk.GetValue("chat_server_ip");
                        if (o != null)
                        {
                            try
                            {
                                ip_addr = (string)o;
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // The port is always written back so that the value exists as a DWord on
                        // later runs. That needs write rights under LocalMachine; without them the
                        // saved values are still shown, and the port is not written.
                        try
                        {
                            Microsoft.Win32.RegistryKey write_rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GARVIZA\TeleView2", true);
                            write_rk.SetValue("chat_port", port, Microsoft.Win32.RegistryValueKind.DWord);
                            write_rk.Close();
                        }
                        catch (Exception)
                        {
                        }

                        rk.Close();
                    }
                }
                catch (Exception)
                {
                }

                // The string fields start equal to what is displayed, so a -connect with no
                // -ip_port or -ip_addr option uses the saved values.
                port_textbox.Text = port.ToString();
                ip_address_textbox.Text = ip_addr;

                port_str = port_textbox.Text;
                ip_address_str = ip_address_textbox.Text;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores the boxes' trimmed contents in the string fields and writes the port and address
        /// to the registry; the user name is never written. Write failures are ignored.
        /// </summary>
        private void SaveConnectionData()
        {
            try
            {
                // user name
                user_name_str = user_name_textbox.Text;

                // ip address
                ip_address_str = ip_address_textbox.Text;

                // ip port 
                port_str = port_textbox.Text;

                // check for strings
                if (string.IsNullOrEmpty(user_name_str))
                {
                    user_name_str = "";
                }
                if (string.IsNullOrEmpty(ip_address_str))
                {
                    ip_address_str = "";
                }
                if (string.IsNullOrEmpty(port_str))
                {
                    port_str = "";
                }

                // trim
                user_name_str = user_name_str.Trim();
                ip_address_str = ip_address_str.Trim();
                port_str = port_str.Trim();

                // get value for port
                int port = 0;
                // When parsing fails the port stays 0, so "abc" or an empty box is saved as 0.
                int.TryParse(port_str, out port);

                // write port and ip address
                try
                {
                    Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GARVIZA\TeleView2", true);
                    if (rk != null)
                    {
                        rk.SetValue("chat_port", port, Microsoft.Win32.RegistryValueKind.DWord);
                        rk.SetValue("chat_server_ip", ip_address_str, Microsoft.Win32.RegistryValueKind.String);
                        rk.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The boxes are read again here rather than taken from the fields, and ConnectToChatServer
        /// repeats the null check and trimming itself.
        /// </summary>
        private void connect_button_Click(object sender, EventArgs e)
        {
            SaveConnectionData();
            ConnectToChatServer(user_name_textbox.Text, ip_address_textbox.Text, port_textbox.Text, false);
        }

        /// <summary>
        /// Checks the inputs, builds the remote URL, and only when no channel exists yet creates
        /// the channel, the chat window and the proxy, then tries to join. Returns true on a
        /// successful join. In silent mode no message boxes appear, an empty user name is allowed
        /// and replaced by generated names, and a connection failure exits the application.
        /// </summary>
        private bool ConnectToChatServer(string user_name, string ip_address, string port, bool silent)
        {
            bool res = false;

            try
            {
                // user name
                if (string.IsNullOrEmpty(user_name))
                {
                    user_name = "";
                }

                // ip address
                if (string.IsNullOrEmpty(ip_address))
                {
                    ip_address = "";
                }

                // ip port 
                if (string.IsNullOrEmpty(port))
                {
                    port = "";
                }

                // trim
                user_name = user_name.Trim();
                ip_address = ip_address.Trim();
                port = port.Trim();

                // The trimmed values become the current fields even if validation below then
                // fails.
                user_name_str = user_name;
                ip_address_str = ip_address;
                port_str = port;

                // In silent mode an empty user name is not rejected; the join loop below then
                // makes up a name.
                if (string.IsNullOrEmpty(user_name) && !silent)
                {
                    MessageBox.Show("Please enter User Name.", "WARNING");
                    return false;
                }
                if (string.IsNullOrEmpty(ip_address))
                {
                    if (silent)
                    {
                        return false;
                    }
                    MessageBox.Show("Please enter IP Address.", "WARNING");
                    return false;
                }
                if (string.IsNullOrEmpty(port))
                {
                    if (silent)
                    {
                        return false;
                    }
                    MessageBox.Show("Please enter connection Port.", "WARNING");
                    return false;
                }

                // form remote object path
                string str = "";
                str += "tcp://";
                str += ip_address;
                str += ":";
                str += port;
                str += "/Chat1";

                // create channel
                if (channel == null)
                {
                    // create channel
                    channel = new TcpChannel();
                    // Only reached when no channel exists yet. The parameterless TcpChannel is a
                    // client channel, which is enough for the outgoing calls made through the
                    // proxy.
                    ChannelServices.RegisterChannel(channel, false);

                    // create chat wnd
                    chat_wnd = new ChatWnd();
                    // Back reference used by the chat window to report its closing and to forward
                    // WM_COPYDATA commands.
                    chat_wnd.main_wnd = this;

                    // set chat wnd position
                    int x = SystemInformation.PrimaryMonitorSize.Width - chat_wnd.Width;
                    // Puts the chat window at the right edge of the primary monitor, with its
                    // bottom 40 pixels above the screen bottom; for a 1920x1080 screen and a
                    // 216x351 window the corner is (1704, 689).
                    int y = SystemInformation.PrimaryMonitorSize.Height - chat_wnd.Height - 40;
                    chat_wnd.Location = new System.Drawing.Point(x, y);

                    // connect remote object
                    chat_wnd.remote_chat_obj = (Chat2CommonObj)Activator.GetObject(typeof(Chat2CommonObj), str);

                    // try with modified names
                    bool join = false;
                    // Up to five join attempts. After a success the remaining passes do nothing.
                    // In non-silent mode the same name is tried each time; in silent mode a failed
                    // attempt (or an empty name) is followed by a newly generated name.
                    for (int i = 0; i < 5; i++)
                    {
                        // try
                        if (!join)
                        {
                            if (!string.IsNullOrEmpty(user_name))
                            {
                                join = chat_wnd.remote_chat_obj.ChatJoin(user_name);
                            }
                        }
                        if (!join)
                        {
                            if (silent)
                            {
                                // form name
                                DateTime dt = DateTime.Now;
                                // Name built from the current time, for example 14:05:09.042 gives
                                // "CLN140509042".
                                user_name = "CLN" + dt.Hour.ToString("00") + dt.Minute.ToString("00") + dt.Second.ToString("00") + dt.Millisecond.ToString("000");
                            }
                        }
                    }

                    // check joined
                    if (!join)
                    {
                        // unregister channel
                        if (!silent)
                        {
                            // In silent mode user_name here is the last generated name, but no
                            // message is shown then.
                            MessageBox.Show(user_name + " is already connected.\r\nPlease use different name.", "WARNING");
                        }
                        // Clearing the channel and chat window lets a later call build everything
                        // again from scratch.
                        ChannelServices.UnregisterChannel(channel);
                        channel = null;
                        chat_wnd.Dispose();
                        chat_wnd = null;
                        return false;
                    }

                    // set connection flag
                    res = true;

                    // get current message index
                    chat_wnd.current_msg_idx = chat_wnd.remote_chat_obj.ChatGetCurrentMessageIdx();
                    // Starting at the server's current index means only messages posted after the
                    // join are shown. The name stored here is the one that actually joined, which
                    // may be a generated one in silent mode, so messages and ChatLeave use it.
                    chat_wnd.user_name = user_name;

                    // set caption
                    chat_wnd.SetCaption(caption_str);

                    // switch wnds
                    this.Hide();
                    // Hiding this form first keeps it out of view; ConnectWnd_Layout also hides it
                    // again whenever its layout runs while the chat window is visible.
                    chat_wnd.Show();

                    // return
                    return true;
                }
            }
            catch (Exception)
            {
                // exit, because thera is no meaning to wait
                if (!silent)
                {
                    // Closing this form is how a failed interactive connection ends.
                    MessageBox.Show("Cannot connect to server.", "WARNING");
                    Close();
                    return false;
                }
                else
                {
                    // After this, control falls through to the silent check below, which calls
                    // Application.Exit again since res is still false.
                    Application.Exit();
                }
            }

            // Reached in silent mode when a channel already existed or the catch block ran; the
            // early validation returns above do not exit.
            if (silent)
            {
                if (!res)
                {
                    Application.Exit();
                }
            }

            // Also the result when a channel already exists, because nothing is attempted then.
            return false;
        }

        /// <summary>
        /// Called when the chat window closes. Each step has its own try block so a failing
        /// ChatLeave does not keep the channel from being unregistered or the application from
        /// exiting.
        /// </summary>
        public void ClosingChatWindow()
        {
            if (closing_chat_window_proc_disabled)
            {
                return;
            }

            try
            {
                // The timer is stopped before ChatLeave so no poll runs against the server during
                // or after leaving.
                if (chat_wnd != null)
                {
                    // stop timers
                    chat_wnd.StopTimers();

                    // leave
                    if (chat_wnd.remote_chat_obj != null)
                    {
                        chat_wnd.remote_chat_obj.ChatLeave(chat_wnd.user_name);
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (channel != null)
                {
                    // unregister channel
                    ChannelServices.UnregisterChannel(channel);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // exit, because thera is no meaning to wait
                Application.Exit();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Splits str on "^#^" and acts on each token in order. Option tokens like -user take the
        /// next token as their value, and -connect uses whatever values have been set so far.
        /// Errors on one token are ignored and the next token is still processed.
        /// </summary>
        public void ProcessExternalCommand(int id, string str)
        {
            try
            {
                if (string.IsNullOrEmpty(str))
                {
                    return;
                }

                string[] sep = { "^#^" };

                // For example "-user^#^guest^#^-ip_port^#^5200^#^-connect" gives five tokens;
                // -connect then runs with user "guest", port "5200" and the address already held.
                string[] args = str.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        try
                        {
                            string s = args[i];
                            // Only the copy used for matching is lowercased; option values are
                            // read from args unchanged, so their case is kept.
                            s = s.ToLowerInvariant();
                            s = s.Trim();
                            if (!string.IsNullOrEmpty(s))
                            {
                                if (string.Compare(s, "-exit") == 0)
                                {
                                    // exit
                                    Application.Exit();
                                }
                                else if (string.Compare(s, "-activate") == 0)
                                {
                                    // activate
                                    if (chat_wnd != null)
                                    {
                                        // Acts on the chat window when one exists, otherwise on
                                        // this form, and only while it is visible, so a hidden
                                        // connect form stays hidden.
                                        if (chat_wnd.WindowState == FormWindowState.Minimized)
                                        {
                                            chat_wnd.WindowState = FormWindowState.Normal;
                                        }
                                        else
                                        {
                                            chat_wnd.WindowState = FormWindowState.Minimized;
                                            chat_wnd.WindowState = FormWindowState.Normal;
                                        }
                                        chat_wnd.Activate();
                                    }
                                    else
                                    {
                                        if (this.Visible)
                                        {
                                            if (this.WindowState == FormWindowState.Minimized)
                                            {
                                                this.WindowState = FormWindowState.Normal;
                                            }
                                            else
                                            {
                                                this.WindowState = FormWindowState.Minimized;
                                                this.WindowState = FormWindowState.Normal;
                                            }
                                            this.Activate();
                                        }
                                    }
                                }
                                else if (string.Compare(s, "-ip_addr") == 0)
                                {
                                    // ip address
                                    string v = "";
                                    // The value is the next token, which is also examined on the
                                    // next pass but matches nothing unless it looks like an
                                    // option. A missing or blank value leaves the field unchanged.
                                    if (args.Length > (i + 1))
                                    {
                                        v = args[i + 1];
                                    }
                                    v = v.Trim();
                                    if (!string.IsNullOrEmpty(v))
                                    {
                                        ip_address_str = v;
                                    }
                                }
                                else if (string.Compare(s, "-caption") == 0)
                                {
                                    // caption
                                    string v = "";
                                    if (args.Length > (i + 1))
                                    {
                                        v = args[i + 1];
                                    }
                                    v = v.Trim();
                                    if (!string.IsNullOrEmpty(v))
                                    {
                                        caption_str = v;
                                    }
                                }
                                else if (string.Compare(s, "-ip_port") == 0)
                                {
                                    // ip port
                                    string v = "";
                                    if (args.Length > (i + 1))
                                    {
                                        v = args[i + 1];
                                    }
                                    v = v.Trim();
                                    if (!string.IsNullOrEmpty(v))
                                    {
                                        port_str = v;
                                    }
                                }
                                else if (string.Compare(s, "-user") == 0)
                                {
                                    // user name
                                    string v = "";
                                    if (args.Length > (i + 1))
                                    {
                                        v = args[i + 1];
                                    }
                                    v = v.Trim();
                                    if (!string.IsNullOrEmpty(v))
                                    {
                                        user_name_str = v;
                                    }
                                }

                                // A separate test rather than part of the chain above; one token
                                // cannot match both, so at most one branch runs per token.
                                if (string.Compare(s, "-connect") == 0)
                                {
                                    // connect
                                    if (chat_wnd != null)
                                    {
                                        // leave
                                        if (chat_wnd.remote_chat_obj != null)
                                        {
                                            // remote chat client
                                            chat_wnd.remote_chat_obj.ChatLeave(chat_wnd.user_name);
                                        }

                                        // unregister channel
                                        if (channel != null)
                                        {
                                            // Clearing the channel is what lets
                                            // ConnectToChatServer below build a new channel and
                                            // chat window.
                                            ChannelServices.UnregisterChannel(channel);
                                            channel = null;
                                        }

                                        // close chat window
                                        closing_chat_window_proc_disabled = true;
                                        chat_wnd.Dispose();
                                        chat_wnd = null;
                                        closing_chat_window_proc_disabled = false;

                                        // hide connection windows
                                        this.Hide();
                                    }

                                    // hide connection windows
                                    this.Hide();

                                    // display parameters
                                    user_name_textbox.Text = user_name_str;
                                    // The stored values are shown in the boxes first because
                                    // SaveConnectionData reads from the boxes.
                                    ip_address_textbox.Text = ip_address_str;
                                    // The connect call runs in silent mode, so a failure exits the
                                    // application instead of showing this form again.
                                    port_textbox.Text = port_str;

                                    // save connection parameters
                                    SaveConnectionData();

                                    // connect
                                    ConnectToChatServer(user_name_str, ip_address_str, port_str, true);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles WM_COPYDATA sent to the connect window; errors are swallowed, and in that case
        /// base processing is skipped as well.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            try
            {
                // For WM_COPYDATA, CopyDataCls extracts an id and a string, which are run as
                // commands. Setting Result to 1 reports the message as handled, and base
                // processing still follows.
                if (m.Msg == CopyDataCls.WM_COPYDATA)
                {
                    int id = -1;
                    string s = "";
                    CopyDataCls cd = new CopyDataCls();
                    cd.GetStringAndId(ref m, ref id, ref s);
                    ProcessExternalCommand(id, s);
                    m.Result = (System.IntPtr)(1);
                }

                base.WndProc(ref m);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Also runs on Escape because this button is the CancelButton.
        /// </summary>
        private void close_button_Click(object sender, EventArgs e)
        {
            try
            {
                // unregister channel
                if (channel != null)
                {
                    ChannelServices.UnregisterChannel(channel);
                    channel = null;
                }

                // close
                this.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the connect form hidden while a visible chat window exists, whatever caused its
        /// layout to run.
        /// </summary>
        private void ConnectWnd_Layout(object sender, LayoutEventArgs e)
        {
            try
            {
                if (chat_wnd != null)
                {
                    if (chat_wnd.Visible)
                    {
                        if (this.Visible)
                        {
                            // hide
                            this.Hide();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Chat window: shows messages polled from the server and sends typed lines, using the proxy,
    /// message index and user name set by ConnectWnd.
    /// </summary>
    public class ChatWnd : Form
    {
        private System.ComponentModel.IContainer components = null;

        public ConnectWnd main_wnd = null;

        /// <summary>
        /// Null means no server connection; polling and sending stop once an error sets it to null.
        /// </summary>
        internal Chat2CommonObj remote_chat_obj = null;
        /// <summary>
        /// Index of the next message to ask the server for; it advances by one for each non-empty
        /// message received.
        /// </summary>
        internal int current_msg_idx = 0;
        /// <summary>
        /// The name prefixed to sent messages and passed to ChatLeave.
        /// </summary>
        internal string user_name = null;

        private Button msg_send_button;
        private TextBox msg_text_textbox;
        private Timer timer1;
        private TextBox all_text_textbox;
        private TableLayoutPanel tableLayoutPanel1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer is enabled here and ticks every 500 ms from creation, but does nothing until
        /// remote_chat_obj is set. The send button is the AcceptButton, so Enter in the message box
        /// sends.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChatWnd));
            this.msg_send_button = new System.Windows.Forms.Button();
            this.msg_text_textbox = new System.Windows.Forms.TextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.all_text_textbox = new System.Windows.Forms.TextBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // msg_send_button
            // 
            this.msg_send_button.Dock = System.Windows.Forms.DockStyle.Fill;
            this.msg_send_button.Location = new System.Drawing.Point(177, 283);
            this.msg_send_button.Margin = new System.Windows.Forms.Padding(5, 3, 3, 3);
            this.msg_send_button.Name = "msg_send_button";
            this.msg_send_button.Size = new System.Drawing.Size(36, 65);
            this.msg_send_button.TabIndex = 1;
            this.msg_send_button.Text = ">";
            this.msg_send_button.UseVisualStyleBackColor = true;
            this.msg_send_button.Click += new System.EventHandler(this.msg_send_button_Click);
            // 
            // msg_text_textbox
            // 
            this.msg_text_textbox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.msg_text_textbox.Location = new System.Drawing.Point(3, 283);
            this.msg_text_textbox.Margin = new System.Windows.Forms.Padding(3, 3, 5, 3);
            this.msg_text_textbox.Multiline = true;
            this.msg_text_textbox.Name = "msg_text_textbox";
            this.msg_text_textbox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.msg_text_textbox.Size = new System.Drawing.Size(164, 65);
            this.msg_text_textbox.TabIndex = 0;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // all_text_textbox
            // 
            this.all_text_textbox.BackColor = System.Drawing.SystemColors.Window;
            this.tableLayoutPanel1.SetColumnSpan(this.all_text_textbox, 2);
            this.all_text_textbox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.all_text_textbox.Location = new System.Drawing.Point(3, 3);
            this.all_text_textbox.MaxLength = 10000000;
            this.all_text_textbox.Multiline = true;
            this.all_text_textbox.Name = "all_text_textbox";
            this.all_text_textbox.ReadOnly = true;
            this.all_text_textbox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.all_text_textbox.Size = new System.Drawing.Size(210, 274);
            this.all_text_textbox.TabIndex = 2;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 80F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableLayoutPanel1.Controls.Add(this.msg_send_button, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.msg_text_textbox, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.all_text_textbox, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.FixedSize;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 80F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(216, 351);
            this.tableLayoutPanel1.TabIndex = 6;
            // 
            // ChatWnd
            // 
            this.AcceptButton = this.msg_send_button;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(216, 351);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ChatWnd";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Chat";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ChatWnd_FormClosed);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

        }

        public ChatWnd()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An empty or null caption leaves the current title unchanged.
        /// </summary>
        public void SetCaption(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return;
            }

            this.Text = str;
        }

        private void msg_send_button_Click(object sender, EventArgs e)
        {
            SendMessage();
        }

        /// <summary>
        /// Fetches at most one message per tick, so at most two messages a second are shown. An
        /// empty reply means nothing new and the index stays. Any exception drops the proxy, which
        /// stops all later polling and sending.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (remote_chat_obj == null)
            {
                return;
            }

            try
            {
                // get text
                string str = remote_chat_obj.ChatGetMessageFromServer(current_msg_idx);

                // display text
                if (!string.IsNullOrEmpty(str))
                {
                    // increment index
                    current_msg_idx++;

                    // display
                    AddTextToTextBox(str);
                }
            }
            catch (Exception)
            {
                // stop service application
                remote_chat_obj = null;

                // display
                AddTextToTextBox("SERVER NOT RESPONDING.\r\nPLEASE RESTART CHAT.\r\n");
            }
        }

        /// <summary>
        /// Appends str at the end of the read-only history. Once the text is longer than half of
        /// MaxLength (5,000,000 characters), the first half of the current text is removed; at
        /// 5,000,002 characters the first 2,500,001 are deleted.
        /// </summary>
        private void AddTextToTextBox(string str)
        {
            try
            {
                if (all_text_textbox.TextLength > (all_text_textbox.MaxLength / 2))
                {
                    // remove beginning
                    all_text_textbox.Select(0, (all_text_textbox.TextLength / 2));
                    all_text_textbox.SelectedText = "";
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // add message
                all_text_textbox.Select(all_text_textbox.TextLength, 0);
                // Pasting at the end with an empty selection appends without rebuilding the whole
                // Text; if that fails, the history is cleared.
                all_text_textbox.Paste(str);
            }
            catch (Exception)
            {
                all_text_textbox.Text = "";
            }
        }

        /// <summary>
        /// Sends the trimmed text prefixed with the user name, for example "guest" and "  hi " give
        /// "guest &gt; hi" plus CRLF. The input box is cleared before the checks, so blank input is
        /// discarded silently.
        /// </summary>
        private void SendMessage()
        {
            try
            {
                if (remote_chat_obj == null)
                {
                    return;
                }

                // get text from text box
                string str = msg_text_textbox.Text;

                // clear text box
                msg_text_textbox.Text = "";

                if (string.IsNullOrEmpty(str))
                {
                    return;
                }

                // trim
                str = str.Trim();

                if (string.IsNullOrEmpty(str))
                {
                    return;
                }

                // add text to user name
                str = user_name + " > " + str + "\r\n";

                // send text to server
                remote_chat_obj.ChatSendMessageToServer(str);
            }
            catch (Exception)
            {
                // stop service application
                remote_chat_obj = null;

                // display
                AddTextToTextBox("SERVER NOT RESPONDING.\r\nPLEASE RESTART CHAT.\r\n");
            }
        }

        /// <summary>
        /// Closing this window ends the whole application through ClosingChatWindow unless its
        /// disable flag is set.
        /// </summary>
        private void ChatWnd_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // notify main that chat window is closing
                if (main_wnd != null)
                {
                    main_wnd.ClosingChatWindow();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called by ClosingChatWindow before ChatLeave so no poll runs while leaving.
        /// </summary>
        public void StopTimers()
        {
            try
            {
                timer1.Stop();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Forwards WM_COPYDATA commands to the connect window, so a command sent to either window
        /// is handled the same way.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            try
            {
                if (m.Msg == CopyDataCls.WM_COPYDATA)
                {
                    int id = -1;
                    string s = "";
                    CopyDataCls cd = new CopyDataCls();
                    cd.GetStringAndId(ref m, ref id, ref s);
                    if (main_wnd != null)
                    {
                        main_wnd.ProcessExternalCommand(id, s);
                    }
                    m.Result = (System.IntPtr)(1);
                }

                base.WndProc(ref m);
            }
            catch (Exception)
            {
            }
        }
    }
}
