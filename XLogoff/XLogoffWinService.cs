/*
 * Runs as a Windows service that puts a fresh random key in its own environment, starts the
 * XLogoffThread command server on a background thread, and checks every five seconds that an XLGUI
 * process exists, launching one if not. Launched processes inherit the key, which the server
 * requires before each command. Stopping kills every XLGUI process; pausing stops only the timer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Management;
using System.Security.Cryptography;
using SnippetsCPU;

namespace XLogoff
{
	public class XLogoffWinService : System.ServiceProcess.ServiceBase
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
      
		private static System.Timers.Timer timer1;

		public XLogoffWinService()
		{
			InitializeComponent();
		}

		static void Main()
		{
			System.ServiceProcess.ServiceBase.Run(new XLogoffWinService());
		}
		
		protected override void Dispose( bool disposing )
		{
			// Clean up any resources being used.
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		////////////////////////////////////////////////////////////////////////

		protected override void OnStart(string[] args)
		{
			// A new key for the server to know the GUI's commands: the GUI that the service starts inherits it
			byte[] key = new byte[16];
			new RNGCryptoServiceProvider().GetBytes(key);
			// Set before the server thread starts, because XLogoffThread.Run reads the key once on
			// entry, and before any XLGUI launch, so each GUI inherits it.
			Environment.SetEnvironmentVariable("XLOGOFF_KEY", Convert.ToBase64String(key));

			// Start the threads
			Thread thread = new Thread(new ThreadStart(XLogoffThread.Run));
			// A background thread does not keep the process alive once the service ends.
			thread.IsBackground = true;
			thread.Start();

			// The first check comes five seconds after start, not at once.
			timer1 = new System.Timers.Timer(5000);
			timer1.Elapsed += new ElapsedEventHandler(timer1_Elapsed);
			timer1.Enabled = true;
		}

		private static void timer1_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Check GUI (start)
			CheckGUI(true);
		}

		////////////////////////////////////////////////////////////////////////

		protected override void OnStop()
		{
			// Stop the threads
			timer1.Enabled = false;
			timer1.Stop();

			// Check GUI (stop)
			CheckGUI(false);
		}
		
		////////////////////////////////////////////////////////////////////////
		
		protected override void OnPause()
		{
			// Pause the threads
			timer1.Enabled = false;
			// The command server thread keeps accepting connections while paused.
			timer1.Stop();
		}

		////////////////////////////////////////////////////////////////////////
		
		protected override void OnContinue()
		{
			// Continue the threads
			timer1.Enabled = true;
			timer1.Start();
		}

		////////////////////////////////////////////////////////////////////////

		private void InitializeComponent()
		{
		   this.CanPauseAndContinue = true;
			this.CanShutdown = true;
			this.ServiceName = "XLogoffWinService";
		}

		////////////////////////////////////////////////////////////////////////

		private static void CheckGUI(bool add)
		{
			try
			{
				Process[] p = Process.GetProcessesByName("XLGUI");
				int len = p.Length;

				if (add)
				{
					// A launch happens only when no XLGUI process is found.
					int maxProcesses = 1;

					if (len < maxProcesses)
					{
						try
						{
							// A failed launch is ignored; the next tick tries again.
							Process.Start("XLGUI.exe");
						}
						catch (Exception)
						{}
					}
				}
				else
				{
					if (len > 0)
					{
						for(int i = 0; i < len; i++)
						{
							try
							{
								// Each kill has its own try, so one failure does not stop the
								// rest.
								p[i].Kill();
							}
							catch (Exception)
							{}
						}
					}
				}
			}
			catch (Exception)
			{}	
		}
	}
}
