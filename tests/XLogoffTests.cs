using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using XLogoff;
using XLogoffGUI;
using Xunit;

// The service, started once for all tests (its TCP server thread can't be stopped), in a
// temporary run folder that holds the bundled XLGUI.exe and XLOGOFF.ICO from bin/.
public class RunFolder : IDisposable
{
	public class Service : XLogoffWinService
	{
		public void Start() { OnStart(null); }
		public void Pause() { OnPause(); }
		public void Continue() { OnContinue(); }
		public new void Stop() { OnStop(); }
	}

	public Service service = new Service();
	string cwd = Directory.GetCurrentDirectory();
	string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

	public RunFolder()
	{
		// bin is four levels above the test assembly's folder.
		string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin");
		Directory.CreateDirectory(dir);
		foreach (string name in new string[] {"XLGUI.exe", "XLOGOFF.ICO"})
			File.Copy(Path.Combine(bin, name), Path.Combine(dir, name));
		// From here on, session.dat, XLGUI.exe and XLOGOFF.ICO resolve in this folder.
		Directory.SetCurrentDirectory(dir);
		service.Start();
		service.Pause(); // until the service's own test, which continues it
	}

	public void Dispose()
	{
		service.Stop();
		Directory.SetCurrentDirectory(cwd);
		Directory.Delete(dir, true);
	}
}

// One at a time: the tests share the service's port and session.dat.
public class XLogoffTests : IClassFixture<RunFolder>, IDisposable
{
	RunFolder run;

	public XLogoffTests(RunFolder run)
	{
		this.run = run;
	}

	// Each test ends the programs that it or its restores launched, and its session.dat
	public void Dispose()
	{
		// "sleep 29" matches every program the tests start, sleep 293 to sleep 297.
		foreach (Process p in Running("sleep 29"))
			p.Kill();
		File.Delete("session.dat");
	}

	static List<Process> Running(string cmdLine)
	{
		List<Process> found = new List<Process>();
		foreach (string dir in Directory.GetDirectories("/proc"))
		{
			try
			{
				if (File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Contains(cmdLine))
					found.Add(Process.GetProcessById(int.Parse(Path.GetFileName(dir))));
			}
			catch (Exception)
			{}
		}
		return found;
	}

	static void WaitFor(Func<bool> done)
	{
		// Up to 100 tries 200 ms apart, about 20 seconds, then one last check that fails the test.
		for (int i = 0; i < 100 && !done(); i++)
			Thread.Sleep(200);
		Assert.True(done());
	}

	static object Field(Form1 form, string name)
	{
		return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	static void Raise(object sender, Type type, string handler)
	{
		type.GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sender, new object[] {EventArgs.Empty});
	}

	// Opens the GUI, whose load sends restore, and activates it, as a window manager would
	static Form1 Open()
	{
		Form1 form = new Form1();
		form.Show();
		// form.Show alone brings no activation here. Raising it runs Form1_Activated, which hides
		// the form.
		Raise(form, typeof(Form), "OnActivated");
		return form;
	}

	// Shows the window: a double-click on the tray icon
	static void DoubleClick(Form1 form)
	{
		Raise(Field(form, "notifyIcon1"), typeof(NotifyIcon), "OnDoubleClick");
	}

	static System.Timers.Timer Timer()
	{
		return (System.Timers.Timer)typeof(XLogoffWinService).GetField("timer1", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
	}

	[Fact]
	public void ServiceStartsTheGuiOnceAndPausesContinuesAndStops()
	{
		// Written before the timer runs again, so the XLGUI that the timer starts restores this
		// session.
		File.WriteAllText("session.dat", "sleep 297\n");
		run.service.Continue();
		// the timer started XLGUI, whose restore reached the server and launched the session
		WaitFor(() => Running("sleep 297").Count == 1);
		// This is longer than one 5-second tick, so a second check ran, and it must not have
		// started another XLGUI.
		Thread.Sleep(6000);
		Assert.Single(Process.GetProcessesByName("XLGUI"));
		run.service.Pause();
		Assert.False(Timer().Enabled);
		run.service.Continue();
		Assert.True(Timer().Enabled);
		run.service.Stop();
		Assert.False(Timer().Enabled);
		WaitFor(() => Process.GetProcessesByName("XLGUI").Length == 0);
	}

	[Fact]
	public void GuiStartHidesInTheTrayAndRestoresTheSession()
	{
		// The trailing blank line must be skipped, not launched.
		File.WriteAllText("session.dat", "sleep 296\n\n");
		using (Form1 form = Open())
		{
			WaitFor(() => Running("sleep 296").Count == 1);
			Assert.NotNull(((NotifyIcon)Field(form, "notifyIcon1")).Icon);
			Assert.False(form.Visible);
		}
	}

	[Fact]
	public void TrayDoubleClickShowsTheWindowOnTopAndCloseHidesIt()
	{
		using (Form1 form = Open())
		{
			DoubleClick(form);
			Assert.True(form.Visible);
			Assert.True(form.TopMost);
			((Button)Field(form, "cancelBtn")).PerformClick();
			Assert.False(form.Visible);
		}
	}

	[Fact]
	public void SessionOptionsSaveClearAndKeep()
	{
		// Started before the restore, so it is in the baseline and must not be saved.
		Process.Start("sleep", "293"); // running before the restore
		WaitFor(() => Running("sleep 293").Count == 1);
		File.WriteAllText("session.dat", "sleep 295\n");
		using (Form1 form = Open())
		{
			WaitFor(() => Running("sleep 295").Count == 1);
			Process.Start("sleep", "294");
			WaitFor(() => Running("sleep 294").Count == 1); // until it shows its own command line, not the forked test host's
			DoubleClick(form);
			((RadioButton)Field(form, "saveCurrentRadioBtn")).PerformClick();
			WaitFor(() => File.ReadAllText("session.dat").Contains("sleep 294\n"));
			Assert.Contains("sleep 295\n", File.ReadAllText("session.dat"));
			Assert.DoesNotContain("sleep 293", File.ReadAllText("session.dat"));
			((RadioButton)Field(form, "dontSaveRadioBtn")).PerformClick();
			WaitFor(() => File.ReadAllText("session.dat") == "");
			((RadioButton)Field(form, "keepPreviousRadioBtn")).PerformClick();
			// keep writes back the text read at the restore, not what save wrote since.
			WaitFor(() => File.ReadAllText("session.dat") == "sleep 295\n");
		}
	}

	[Fact]
	public void PowerButtonsAndTrayItemsAskWmiToShutdown()
	{
		TextWriter stdout = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try
		{
			// a command without the service's key is not carried out, and a client that sends nothing holds up no other
			foreach (string msg in new string[] {"logoff", "\nlogoff"})
			{
				TcpClient stranger = new TcpClient("127.0.0.1", 47011);
				stranger.GetStream().Write(Encoding.ASCII.GetBytes(msg), 0, msg.Length);
				stranger.Close();
			}
			// with no session.dat, the restore on load fails, and the server goes on
			using (TcpClient silent = new TcpClient("127.0.0.1", 47011))
			using (Form1 form = Open())
			{
				// The silent client connected first and times out after 2 seconds. Only then does
				// the server read the restore and these clicks.
				DoubleClick(form);
				foreach (string name in new string[] {"logoffBtn", "shutdownBtn", "restartBtn"})
					((Button)Field(form, name)).PerformClick();
				foreach (string name in new string[] {"logoffItem", "shutdownItem", "restartItem"})
					((MenuItem)Field(form, name)).PerformClick();
				// Six printed lines split into seven pieces.
				WaitFor(() => output.ToString().Split('\n').Length > 6);
			}
		}
		finally
		{
			Console.SetOut(stdout);
		}
		string requests = "";
		// Requests arrive in click order, since the server handles one connection at a time.
		foreach (int flags in new int[] {0, 1, 2, 0, 1, 2})
			requests += "Win32Shutdown(" + flags + ", 0) requested; not carried out here\n";
		Assert.Equal(requests, output.ToString());
	}
}
