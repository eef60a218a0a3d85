using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Management;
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

		protected override void OnStop()
		{
			// Stop the threads
			timer1.Enabled = false;
			timer1.Stop();

			// Check GUI (stop)
			CheckGUI(false);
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
					int maxProcesses = 1;

					if (len < maxProcesses)
					{
						try
						{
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
