namespace TeleViewServer
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.systray_ctrl = new System.Windows.Forms.NotifyIcon(this.components);
            this.systray_context_menu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ok_button = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.chat_port_label = new System.Windows.Forms.Label();
            this.control_port_label = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.chatToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.systray_context_menu.SuspendLayout();
            this.SuspendLayout();
            // 
            // systray_ctrl
            // 
            this.systray_ctrl.ContextMenuStrip = this.systray_context_menu;
            this.systray_ctrl.Icon = ((System.Drawing.Icon)(resources.GetObject("systray_ctrl.Icon")));
            this.systray_ctrl.Text = "TeleView Server";
            this.systray_ctrl.Visible = true;
            this.systray_ctrl.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.systray_ctrl_MouseDoubleClick);
            // 
            // systray_context_menu
            // 
            this.systray_context_menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem,
            this.optionsToolStripMenuItem,
            this.chatToolStripMenuItem});
            this.systray_context_menu.Name = "systray_context_menu";
            this.systray_context_menu.ShowImageMargin = false;
            this.systray_context_menu.Size = new System.Drawing.Size(128, 92);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(127, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(127, 22);
            this.optionsToolStripMenuItem.Text = "Settings";
            this.optionsToolStripMenuItem.Click += new System.EventHandler(this.optionsToolStripMenuItem_Click);
            // 
            // ok_button
            // 
            this.ok_button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ok_button.Location = new System.Drawing.Point(62, 66);
            this.ok_button.Name = "ok_button";
            this.ok_button.Size = new System.Drawing.Size(75, 28);
            this.ok_button.TabIndex = 1;
            this.ok_button.Text = "OK";
            this.ok_button.UseVisualStyleBackColor = true;
            this.ok_button.Click += new System.EventHandler(this.ok_button_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(48, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(54, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Chat Port:";
            // 
            // chat_port_label
            // 
            this.chat_port_label.AutoSize = true;
            this.chat_port_label.Location = new System.Drawing.Point(123, 18);
            this.chat_port_label.Name = "chat_port_label";
            this.chat_port_label.Size = new System.Drawing.Size(10, 13);
            this.chat_port_label.TabIndex = 3;
            this.chat_port_label.Text = "-";
            // 
            // control_port_label
            // 
            this.control_port_label.AutoSize = true;
            this.control_port_label.Location = new System.Drawing.Point(123, 37);
            this.control_port_label.Name = "control_port_label";
            this.control_port_label.Size = new System.Drawing.Size(10, 13);
            this.control_port_label.TabIndex = 5;
            this.control_port_label.Text = "-";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(48, 37);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(65, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Control Port:";
            // 
            // chatToolStripMenuItem
            // 
            this.chatToolStripMenuItem.Name = "chatToolStripMenuItem";
            this.chatToolStripMenuItem.Size = new System.Drawing.Size(127, 22);
            this.chatToolStripMenuItem.Text = "Chat";
            this.chatToolStripMenuItem.Click += new System.EventHandler(this.chatToolStripMenuItem_Click);
            // 
            // Form1
            // 
            this.AcceptButton = this.ok_button;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ok_button;
            this.ClientSize = new System.Drawing.Size(198, 102);
            this.Controls.Add(this.control_port_label);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.chat_port_label);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ok_button);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TeleView Server";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Resize += new System.EventHandler(this.Form1_Resize);
            this.systray_context_menu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.NotifyIcon systray_ctrl;
        private System.Windows.Forms.ContextMenuStrip systray_context_menu;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.Button ok_button;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label chat_port_label;
        private System.Windows.Forms.Label control_port_label;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ToolStripMenuItem chatToolStripMenuItem;
    }
}
