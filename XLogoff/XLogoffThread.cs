using System;
using System.Collections;
using System.Threading;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using SnippetsCPU;

namespace XLogoff
{
	public partial class XLogoffThread
	{
		static string prevSession;

		static string DATA_FILE = "session.dat";
		static ArrayList baseline = new ArrayList();

		public static Mutex mut = new Mutex();
		static ProcessAsUser cpau = new SnippetsCPU.ProcessAsUser();
		static int PORT = 47011;

		public static void Run()
		{
			// Serve the GUI: one command a connection, after the key that the GUI inherited from the service
			string key = Environment.GetEnvironmentVariable("XLOGOFF_KEY");
			TcpListener listener = new TcpListener(IPAddress.Loopback, PORT);
			listener.Start();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				// A client that sends nothing makes the reads below throw after 2 seconds, so it
				// holds up the single accept loop no longer than that.
				client.ReceiveTimeout = 2000;
				try
				{
					StreamReader str = new StreamReader(client.GetStream());
					// A message whose first line is not the key is still read to the end, then
					// dropped.
					bool known = key.Equals(str.ReadLine());
					// ReadToEnd waits until the client closes its side, so the command is
					// everything after the key line, with no trailing newline.
					string msg = str.ReadToEnd();
					client.Close();
					if (known)
						ProcessCmd(msg);
				}
				catch (Exception)
				{
					// Timeouts, resets and exceptions thrown by a command all end here, and the
					// loop goes on with the next client.
					client.Close();
				}
			}
		}
		
		/// <summary>
		/// Commands are compared whole and exactly, and an unknown one does nothing. The mutex lets
		/// only one command run at a time.
		/// </summary>
		static void ProcessCmd(string msg)
		{
			mut.WaitOne();
			if (msg.Equals("save"))
				SaveSession();
			else if (msg.Equals("keep"))
				KeepSession();
			else if (msg.Equals("clear"))
				ClearSession();
         if (msg.Equals("logoff"))
				ProcessLogoff();
			else if (msg.Equals("shutdown"))
				ProcessShutdown();
			else if (msg.Equals("restart"))
				ProcessRestart();
			else if (msg.Equals("restore"))
			{
				// The baseline is taken before the restore, so the restored programs count as the
				// session and a later save writes them. prevSession then holds the file as it was
				// restored.
				SaveBaseline();
				RestoreSession();
				SavePrevSession();
			}
			mut.ReleaseMutex();
		}

		static ArrayList GetCommandLines()
		{
			// Command lines of the running processes, but for those with none
			ArrayList cmdLines = new ArrayList();
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process");
			foreach (ManagementObject mo in searcher.Get())
			{
				object cmdLine = mo["CommandLine"];
				if (cmdLine != null)
					cmdLines.Add(cmdLine.ToString());
			}
			return cmdLines;
		}

		static void SaveBaseline()
		{
			// Processes running before the session's
			baseline = GetCommandLines();
		}

		static void SaveSession()
		{
			// Write the processes started since the baseline to the session data file
			StreamWriter stw = null;
			stw = new StreamWriter(DATA_FILE);
			if (stw != null)
			{
				foreach (string cmdLine in GetCommandLines())
				{
					// Matching is by whole command line, so a program started with the same
					// command line as a baseline one is not saved. Two instances of one program
					// write two lines. Before any restore the baseline is empty, so every process
					// is saved.
					if (!baseline.Contains(cmdLine))
						stw.WriteLine(cmdLine);
				}
				stw.Close();
			}
		}

		static void RestoreSession()
		{
			// Launch each program of the saved session as the user
			if (File.Exists(DATA_FILE))
			{
				foreach (string cmdLine in File.ReadAllLines(DATA_FILE))
				{
					// Skips blank lines, such as a trailing empty one.
					if (cmdLine.Length > 0)
						cpau.Launch(cmdLine);
				}
			}
		}

		static void ProcessLogoff()
		{
			Win32Shutdown(0);
		}

		static void ProcessShutdown()
		{
			Win32Shutdown(1);
		}

		static void ProcessRestart()
		{
			Win32Shutdown(2);
		}

		static void Win32Shutdown(int flags)
		{
			// Ask the operating system through WMI, with the privileges that it requires
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
			searcher.Scope.Options.EnablePrivileges = true;
			foreach (ManagementObject mo in searcher.Get())
				mo.InvokeMethod("Win32Shutdown", new object[] {flags, 0});
		}
		
		static void SavePrevSession()
		{
			// Get current session as text
			StreamReader str = null;
			str = new StreamReader(DATA_FILE);
			if (str != null)
			{
				prevSession = str.ReadToEnd();
				str.Close();
			}
		}
		
		static void KeepSession()
		{
			// Attempt to write/restore session data from file
			StreamWriter stw = null;
			stw = new StreamWriter(DATA_FILE);
			if (stw != null)
			{
				// If no restore has read the file, prevSession is null and keep leaves the file
				// empty.
				if (prevSession != null)
					stw.Write (prevSession);
				stw.Close();
			}
		}
		
		static void ClearSession()
		{
			// Truncate the session data file
			StreamWriter stw = null;
			stw = new StreamWriter(DATA_FILE);
			if (stw != null)
			{
				stw.Close();
			}
		}
	}
}
