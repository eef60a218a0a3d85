using System;
using System.Collections;
using System.Threading;
using System.IO;
using System.Management;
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
				SaveBaseline();
				RestoreSession();
				SavePrevSession();
			}
			mut.ReleaseMutex();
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
