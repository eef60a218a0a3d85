// Stand-in for System.Management (WMI), whose Mono build only throws NotImplementedException.
// Only the members that XLogoff calls: Win32_Process with its CommandLine, read from /proc,
// and Win32_OperatingSystem, whose Win32Shutdown prints the request that it was given and
// does nothing else: it never logs off, halts or reboots this machine.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ConnectionOptions
	{
		public bool EnablePrivileges { get; set; }
	}

	public class ManagementScope
	{
		public ConnectionOptions Options { get; } = new ConnectionOptions();
	}

	public class ManagementObjectSearcher
	{
		string className;

		public ManagementScope Scope { get; } = new ManagementScope();

		// queryString: "SELECT * FROM <class>"
		public ManagementObjectSearcher(string queryString)
		{
			string[] words = queryString.Split(' ');
			className = words[words.Length - 1];
		}

		public List<ManagementObject> Get()
		{
			List<ManagementObject> found = new List<ManagementObject>();
			if (className == "Win32_OperatingSystem")
				found.Add(new ManagementObject());
			else if (className == "Win32_Process")
			{
				foreach (string dir in Directory.GetDirectories("/proc"))
				{
					int pid;
					if (!int.TryParse(Path.GetFileName(dir), out pid))
						continue;
					string cmdLine;
					try
					{
						cmdLine = File.ReadAllText(dir + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
					}
					catch (IOException)
					{
						continue; // ended meanwhile
					}
					ManagementObject process = new ManagementObject();
					process.properties["CommandLine"] = cmdLine.Length > 0 ? cmdLine : null;
					found.Add(process);
				}
			}
			return found;
		}
	}

	public class ManagementObject
	{
		internal Dictionary<string, object> properties = new Dictionary<string, object>();

		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
		}

		/// <summary>
		/// Only prints the call and returns 0, unlike System.Management, which runs the WMI method.
		/// </summary>
		public object InvokeMethod(string methodName, object[] args)
		{
			Console.WriteLine(methodName + "(" + string.Join(", ", args) + ") requested; not carried out here");
			return 0;
		}
	}
}
