using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BrightExplorer.Properties;
using Xunit;

[CollectionDefinition("Shell")]
public class ShellCollection : ICollectionFixture<Shell>
{
}

/// <summary>
/// The real Form1, started once on a UI thread of its own, as Program.Main starts it: the
/// stand-ins from the output folder on PATH and the favourites file in a folder of the tests'.
/// </summary>
public class Shell : IDisposable
{
	public const int GWL_STYLE = -16;
	public const uint WM_CLOSE = 0x0010;

	[DllImport("user32.dll")]
	public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
	[DllImport("user32.dll")]
	public static extern IntPtr GetParent(IntPtr hWnd);
	[DllImport("user32.dll")]
	public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);
	[DllImport("user32.dll")]
	public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
	[DllImport("user32.dll")]
	public static extern IntPtr WindowFromPhysicalPoint(Point point);

	public Form1 Form;
	public TabPage StartPage;
	public readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "tabshell-tests-" + Process.GetCurrentProcess().Id);
	private static int unique;

	public Shell()
	{
		string output = Path.GetDirectoryName(typeof(Shell).Assembly.Location);
		Environment.SetEnvironmentVariable("PATH", output + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
		Directory.CreateDirectory(ConfigHome);
		File.WriteAllText(FavouritesFile, "Home\t/tmp\n\tEtc\t/etc\n");

		ManualResetEvent shown = new ManualResetEvent(false);
		Thread ui = new Thread(delegate()
		{
			Form = new Form1();
			Form.Shown += delegate { shown.Set(); };
			Application.Run(Form);
		});
		ui.SetApartmentState(ApartmentState.STA);
		ui.IsBackground = true;
		ui.Start();
		shown.WaitOne();
		WaitFor(() => (StartPage = Page(Settings.Default.strFirstPath)) != null, "the first tab");
	}

	public void Dispose()
	{
		Directory.Delete(ConfigHome, true);
	}

	public CustomTabControl Tabs
	{
		get { return Form.tabControl1; }
	}

	public string FavouritesFile
	{
		get { return Path.Combine(ConfigHome, "TabShell.Favourites.txt"); }
	}

	public T On<T>(Func<T> function)
	{
		return (T)Form.Invoke(function);
	}

	public void On(Action action)
	{
		Form.Invoke(action);
	}

	public static void WaitFor(Func<bool> condition, string what)
	{
		for (int tries = 0; !condition(); tries++)
		{
			Assert.True(tries < 150, "timed out waiting for " + what);
			Thread.Sleep(100);
		}
	}

	/// <summary>
	/// A folder path no other tab has, for an explorer window to be told by its title.
	/// </summary>
	public static string Unique(string name)
	{
		return "/tmp/tabshell-" + name + "-" + Interlocked.Increment(ref unique);
	}

	/// <summary>
	/// Back to the start page and the new-tab page, nothing selected, the threads running and
	/// the pointer over the page.
	/// </summary>
	public void Reset()
	{
		Form.windowsThreadSleeping = false;
		Form.windowsThreadEnabled = true;
		On(delegate
		{
			foreach (TabPage page in Tabs.TabPages.Cast<TabPage>().ToList())
			{
				if (page != StartPage && page != Tabs.TabPages[Tabs.TabCount - 1])
				{
					Tabs.TabPages.Remove(page);
					page.Dispose();
				}
				else
					Box(page).Checked = false;
			}
			Tabs.SelectedIndex = 1;
			Tabs.SelectedIndex = 0;
		});
		foreach (IntPtr hWnd in TopLevelExplorers())
			PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
		// A window set free lies over the tabs until it has gone.
		WaitFor(() => TopLevelExplorers().Count == 0, "the free explorer windows to close");
		Form1.arClosedPaths.Clear();
		Cursor.Position = On(() => Tabs.PointToScreen(new Point(Tabs.Width / 2, Tabs.Height / 2)));
	}

	/// <summary>
	/// Opens a folder as the program does and waits for the windows thread to adopt it.
	/// </summary>
	public TabPage Open(string path)
	{
		Form.RunExec(Form.theExe[0].ToString(), path, true);
		WaitFor(() => Page(path) != null, "a tab for " + path);
		return Page(path);
	}

	public TabPage Page(string text)
	{
		return On(() => Tabs.TabPages.Cast<TabPage>().FirstOrDefault(page => page.Text == text));
	}

	public string[] Texts()
	{
		return On(() => Tabs.TabPages.Cast<TabPage>().Select(page => page.Text).ToArray());
	}

	public int IndexOf(TabPage page)
	{
		return On(() => Tabs.TabPages.IndexOf(page));
	}

	public static CheckBox Box(TabPage page)
	{
		return page.Controls.Find("cbSelected", true)[0] as CheckBox;
	}

	public bool[] Checked()
	{
		return On(() => Tabs.TabPages.Cast<TabPage>().Select(page => Box(page).Checked).ToArray());
	}

	public static ApplicationControl Hosted(TabPage page)
	{
		return page.Controls.Find("appControl", true)[0] as ApplicationControl;
	}

	public static List<IntPtr> TopLevelExplorers()
	{
		List<IntPtr> windows = new List<IntPtr>();
		IntPtr hWnd = IntPtr.Zero;
		while ((hWnd = FindWindowEx(IntPtr.Zero, hWnd, "CabinetWClass", null)) != IntPtr.Zero)
			windows.Add(hWnd);
		return windows;
	}

	/// <summary>
	/// Whether an explorer process for this folder is still running.
	/// </summary>
	public static bool ExplorerRunning(string path)
	{
		foreach (string process in Directory.GetDirectories("/proc"))
		{
			try
			{
				if (File.ReadAllText(process + "/cmdline").Split('\0').Contains(path))
					return true;
			}
			catch (IOException)
			{
			}
		}
		return false;
	}

	public static void Xdo(string arguments)
	{
		ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments);
		info.UseShellExecute = false;
		Process.Start(info).WaitForExit();
	}

	/// <summary>
	/// A point on the screen inside the tab at index, left of its closer.
	/// </summary>
	public Point OnTab(int index, int x)
	{
		return On(delegate
		{
			Rectangle tab = Tabs.GetTabRect(index);
			return Tabs.PointToScreen(new Point(tab.X + x, tab.Y + tab.Height / 2));
		});
	}

	public void Click(Point point, int button, string modifier)
	{
		Xdo("mousemove " + point.X + " " + point.Y);
		if (modifier != null)
			Xdo("keydown " + modifier);
		Xdo("click " + button);
		if (modifier != null)
			Xdo("keyup " + modifier);
		Thread.Sleep(300);
		On(() => Application.DoEvents());
	}

	/// <summary>
	/// Opens the tab menu with a right click on the tab at index and clicks one of its items.
	/// </summary>
	public void Menu(int index, Func<CustomTabControl, ToolStripMenuItem> item)
	{
		Click(OnTab(index, 8), 3, null);
		WaitFor(() => On(() => Tabs.contextMenuStrip1.Visible), "the tab menu");
		On(delegate
		{
			item(Tabs).PerformClick();
			Tabs.contextMenuStrip1.Close();
		});
	}

	/// <summary>
	/// Holds the keys for 0.5 s, several passes of the key thread, with the pointer over the main
	/// window.
	/// </summary>
	public void Hold(string keys)
	{
		Cursor.Position = On(() => Tabs.PointToScreen(new Point(Tabs.Width / 2, Tabs.Height / 2)));
		Xdo("keydown " + keys);
		Thread.Sleep(500);
		Xdo("keyup " + keys);
	}
}
