// Stand-in for SnippetsCPU.ProcessAsUser, outside code that a service uses to launch a program
// in the logged-on user's session, which can't be had here. It launches the command line
// (the program, then its arguments) as the current user.
using System;
using System.Diagnostics;

namespace SnippetsCPU
{
	public class ProcessAsUser
	{
		public bool Launch(string cmdLine)
		{
			string[] parts = cmdLine.Trim().Split(new char[] {' '}, 2);
			ProcessStartInfo info = new ProcessStartInfo(parts[0], parts.Length > 1 ? parts[1] : "");
			info.UseShellExecute = false;
			try
			{
				Process.Start(info).Dispose();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
