/*
 * Runs a tray-icon form whose buttons, radio options and tray menu items each turn into a one-word
 * command sent over local TCP. Every handler goes through Send, which opens a new connection to
 * the loopback port, writes a key taken from the XLOGOFF_KEY environment variable on the first
 * line, writes the command after it, then closes. The form starts hidden: the bShow flag makes it
 * hide itself on activation until the tray icon is double-clicked. Loading the form also sends a
 * restore command.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;

class Module
{
	[System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig),System.Security.SuppressUnmanagedCodeSecurity] 
	public static extern uint _WinMainCRTStartup ();
	
	/// <summary>
	/// Sets the thread to STA before starting the message loop, as Windows Forms requires, and
	/// returns 0 once the form's loop ends.
	/// </summary>
	public static int WinMain (IntPtr hInstance, IntPtr hPrevInstance, String lpCmdLine, int nCmdShow)
    {
        System.Threading.Thread.CurrentThread.ApartmentState = System.Threading.ApartmentState.STA;
        Application.Run(new XLogoffGUI.Form1 ());
        return 0;
    }

	[STAThread]
	public static void Main ()
	{
		Application.Run(new XLogoffGUI.Form1 ());
	}
}

namespace XLogoffGUI
{
	public partial class Form1 : System.Windows.Forms.Form
	{        
		private System.Windows.Forms.Button logoffBtn;
        private System.Windows.Forms.Button shutdownBtn;
        private System.Windows.Forms.Button cancelBtn;
        private System.Windows.Forms.RadioButton saveCurrentRadioBtn;
        private System.Windows.Forms.RadioButton keepPreviousRadioBtn;
        private System.Windows.Forms.RadioButton dontSaveRadioBtn;
        private System.Windows.Forms.Button restartBtn;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.ContextMenu contextMenu1;
        private System.Windows.Forms.MenuItem logoffItem;
        private System.Windows.Forms.MenuItem shutdownItem;
        private System.Windows.Forms.MenuItem restartItem;

        /// <summary>
        /// Stays false from load until the first tray double-click and is never reset, so after
        /// that the form no longer hides itself when activated.
        /// </summary>
        bool bShow;
        /// <summary>
        /// The icon is loaded by relative path, so the file must be in the process's working
        /// directory or Form1_Load throws.
        /// </summary>
        static string ICON_NAME = "XLOGOFF.ICO";
        /// <summary>
        /// Port on the loopback address that Send connects to for every command.
        /// </summary>
        static int PORT = 47011;

        public Form1()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.logoffBtn = new System.Windows.Forms.Button();
            this.shutdownBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.saveCurrentRadioBtn = new System.Windows.Forms.RadioButton();
            this.keepPreviousRadioBtn = new System.Windows.Forms.RadioButton();
            this.dontSaveRadioBtn = new System.Windows.Forms.RadioButton();
            this.restartBtn = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.logoffItem = new System.Windows.Forms.MenuItem();
            this.shutdownItem = new System.Windows.Forms.MenuItem();
            this.restartItem = new System.Windows.Forms.MenuItem();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.SuspendLayout();
            // 
            // logoffBtn
            // 
            this.logoffBtn.Location = new System.Drawing.Point(176, 168);
            this.logoffBtn.Name = "logoffBtn";
            this.logoffBtn.TabIndex = 0;
            this.logoffBtn.Text = "&Logoff";
            this.logoffBtn.Click += new System.EventHandler(this.logoffBtn_Click);
            // 
            // shutdownBtn
            // 
            this.shutdownBtn.Location = new System.Drawing.Point(16, 168);
            this.shutdownBtn.Name = "shutdownBtn";
            this.shutdownBtn.TabIndex = 1;
            this.shutdownBtn.Text = "&Shutdown";
            this.shutdownBtn.Click += new System.EventHandler(this.shutdownBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.Location = new System.Drawing.Point(288, 168);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.TabIndex = 2;
            this.cancelBtn.Text = "&Close";
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // saveCurrentRadioBtn
            // 
            this.saveCurrentRadioBtn.Location = new System.Drawing.Point(112, 80);
            this.saveCurrentRadioBtn.Name = "saveCurrentRadioBtn";
            this.saveCurrentRadioBtn.Size = new System.Drawing.Size(144, 16);
            this.saveCurrentRadioBtn.TabIndex = 3;
            this.saveCurrentRadioBtn.Text = "Save current session";
            this.saveCurrentRadioBtn.Click += new System.EventHandler(this.saveCurrentRadioBtn_Click);
            // 
            // keepPreviousRadioBtn
            // 
            this.keepPreviousRadioBtn.Checked = true;
            this.keepPreviousRadioBtn.Location = new System.Drawing.Point(112, 48);
            this.keepPreviousRadioBtn.Name = "keepPreviousRadioBtn";
            this.keepPreviousRadioBtn.Size = new System.Drawing.Size(144, 16);
            this.keepPreviousRadioBtn.TabIndex = 4;
            this.keepPreviousRadioBtn.TabStop = true;
            this.keepPreviousRadioBtn.Text = "Keep previous session";
            this.keepPreviousRadioBtn.Click += new System.EventHandler(this.keepPreviousRadioBtn_Click);
            // 
            // dontSaveRadioBtn
            // 
            this.dontSaveRadioBtn.Location = new System.Drawing.Point(112, 112);
            this.dontSaveRadioBtn.Name = "dontSaveRadioBtn";
            this.dontSaveRadioBtn.Size = new System.Drawing.Size(168, 16);
            this.dontSaveRadioBtn.TabIndex = 5;
            this.dontSaveRadioBtn.Text = "Don\'t save/keep any session";
            this.dontSaveRadioBtn.Click += new System.EventHandler(this.dontSaveRadioBtn_Click);
            // 
            // restartBtn
            // 
            this.restartBtn.Location = new System.Drawing.Point(96, 168);
            this.restartBtn.Name = "restartBtn";
            this.restartBtn.TabIndex = 6;
            this.restartBtn.Text = "&Restart";
            this.restartBtn.Click += new System.EventHandler(this.restartBtn_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenu = this.contextMenu1;
            this.notifyIcon1.Text = "XLogoff - Double Click to Activate";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            // 
            // contextMenu1
            // 
            this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                          this.logoffItem,
                                                                                          this.shutdownItem,
                                                                                          this.restartItem});
            // 
            // logoffItem
            // 
            this.logoffItem.Index = 0;
            this.logoffItem.Text = "&Logoff";
            this.logoffItem.Click += new System.EventHandler(this.logoffItem_Click);
            // 
            // shutdownItem
            // 
            this.shutdownItem.Index = 1;
            this.shutdownItem.Text = "&Shutdown";
            this.shutdownItem.Click += new System.EventHandler(this.shutdownItem_Click);
            // 
            // restartItem
            // 
            this.restartItem.Index = 2;
            this.restartItem.Text = "&Restart";
            this.restartItem.Click += new System.EventHandler(this.restartItem_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(16, 16);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(344, 128);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Logout Options";
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(376, 216);
            this.Controls.Add(this.restartBtn);
            this.Controls.Add(this.dontSaveRadioBtn);
            this.Controls.Add(this.keepPreviousRadioBtn);
            this.Controls.Add(this.saveCurrentRadioBtn);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.shutdownBtn);
            this.Controls.Add(this.logoffBtn);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.Text = "XLogoff";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Activated += new System.EventHandler(this.Form1_Activated);
            this.ResumeLayout(false);
        }
        #endregion

        private void cancelBtn_Click(object sender, System.EventArgs e)
        {
            // Only hides the form; the application and its tray icon keep running, and the form
            // can be reopened from the tray.
            this.Hide();
        }

        private void shutdownBtn_Click(object sender, System.EventArgs e)
        {
            Send("shutdown");
        }

        private void logoffBtn_Click(object sender, System.EventArgs e)
        {
            Send("logoff");
        }
		
        private void restartBtn_Click(object sender, System.EventArgs e)
        {
            Send("restart");
        }

        private void Form1_Load(object sender, System.EventArgs e)
        {
            bShow = false;
            notifyIcon1.Icon = new Icon (ICON_NAME);
            this.Icon = new Icon (ICON_NAME);
            // Sent on every start, after both icons are set; like every send, its outcome is not
            // checked.
            Send("restore");
        }

        private void Form1_Activated(object sender, System.EventArgs e)
        {
            // Hides the form on each activation until bShow is set, which keeps it out of sight at
            // startup.
            if (!bShow)
                this.Hide ();
        }
        
        private void notifyIcon1_DoubleClick(object sender, System.EventArgs e)
        {
            bShow = true;
            this.Show ();
            // Keeps the form above other windows once it is opened from the tray.
            this.TopMost = true;
        }

        private void saveCurrentRadioBtn_Click(object sender, System.EventArgs e)
        {
            // Each radio button sends its option as soon as it is clicked; the initial check on
            // keepPreviousRadioBtn sends nothing, because setting Checked in code does not raise
            // Click.
            Send ("save");
        }

        private void keepPreviousRadioBtn_Click(object sender, System.EventArgs e)
        {
            Send ("keep");
        }

        private void dontSaveRadioBtn_Click(object sender, System.EventArgs e)
        {
            Send ("clear");
        }

        private void logoffItem_Click(object sender, System.EventArgs e)
        {
            Send ("logoff");
        }

        private void shutdownItem_Click(object sender, System.EventArgs e)
        {
            Send ("shutdown");
        }

        private void restartItem_Click(object sender, System.EventArgs e)
        {
            Send ("restart");
        }

        private void Send(string msg)
        {
            // Hand the command to the XLogoff service, if it is there
            try
            {
                // Each command opens its own connection, and any failure, such as nothing
                // listening on the port, is swallowed, so the user sees no error.
                TcpClient client = new TcpClient();
                client.Connect(IPAddress.Loopback, PORT);
                StreamWriter stw = new StreamWriter(client.GetStream());
                stw.WriteLine(Environment.GetEnvironmentVariable("XLOGOFF_KEY"));
                // The command follows the key line without a trailing newline; closing the writer
                // flushes both lines and closes the network stream.
                stw.Write(msg);
                stw.Close();
                client.Close();
            }
            catch (Exception)
            {}
        }
	}
}
